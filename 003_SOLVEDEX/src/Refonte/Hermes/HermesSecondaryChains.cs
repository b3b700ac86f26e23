using System;
using System.Collections.Generic;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>Les chaînes souples du corps (oreilles, côtés, queue) : repérage des saillies.</summary>
    public static class HermesSecondaryChains
    {
        /// <summary>Nombre de tranches de hauteur le long de l'axe.</summary>
        const int Tranches = 16;
        /// <summary>Au-delà de ce multiple du rayon médian de sa tranche, un sommet sort du noyau.</summary>
        const float RayonDeSaillie = 1.6f;

        /// <summary>
        /// Les sommets en saillie du noyau : au-dessus du haut de l'axe, ou plus loin de l'axe que
        /// <see cref="RayonDeSaillie"/> fois le rayon médian des sommets de la même tranche.
        /// </summary>
        public static bool[] ComputeProtrusionCandidates(Vector3[] vertices, Vector3 origin, Vector3 axis, float height)
        {
            var resultat = new bool[vertices != null ? vertices.Length : 0];
            if (resultat.Length == 0 || !(height > 0f) || axis.sqrMagnitude < 1e-12f) return resultat;
            axis.Normalize();
            var t = new float[resultat.Length];
            var rayon = new float[resultat.Length];
            var parTranche = new List<float>[Tranches];
            for (int k = 0; k < Tranches; k++) parTranche[k] = new List<float>();
            for (int i = 0; i < resultat.Length; i++)
            {
                var d = vertices[i] - origin;
                t[i] = Vector3.Dot(d, axis);
                rayon[i] = (d - axis * t[i]).magnitude;
                if (t[i] >= 0f && t[i] <= height) parTranche[Tranche(t[i], height)].Add(rayon[i]);
            }
            var mediane = new float[Tranches];
            for (int k = 0; k < Tranches; k++)
            {
                var l = parTranche[k];
                if (l.Count == 0) { mediane[k] = float.PositiveInfinity; continue; }
                l.Sort();
                mediane[k] = l[l.Count / 2];
            }
            for (int i = 0; i < resultat.Length; i++)
            {
                if (t[i] > height) { resultat[i] = true; continue; }
                if (t[i] < 0f) continue;
                resultat[i] = rayon[i] > RayonDeSaillie * mediane[Tranche(t[i], height)];
            }
            return resultat;
        }

        static int Tranche(float t, float height)
        {
            return Mathf.Clamp((int)(t / height * Tranches), 0, Tranches - 1);
        }
    }
}
