/*
 * Estimates how tall a creature stands along a reference transform's local y axis, measured from a
 * base height and divided by a scale factor. HauteurAuSommet takes the highest of a fixed skull
 * height and the renderers under the hat and face joints. HauteurRendueAuSommet also checks every
 * mesh renderer of the model, except those under the named hand and foot proxies. Bounds are
 * world-aligned boxes, so all eight corners of each box are tested.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    public static class UI2CreatureSommet
    {
        public const float SommetRenduDuCastLePlusHaut = 2.71f;
        /// <summary>
        /// Returns SommetDuCrane unchanged for a null model or reference or a near-zero scale, so
        /// the result never falls below 1.9.
        /// </summary>
        public static float HauteurAuSommet(Character modele, Transform repere, float echelle, float racineY)
        {
            float sommet = SommetDuCrane;
            if (modele == null || repere == null || echelle <= 0.0001f) return sommet;
            sommet = Mathf.Max(sommet, HauteurDuJoint(modele.hatJoint, repere, echelle, racineY));
            sommet = Mathf.Max(sommet, HauteurDuJoint(modele.faceJoint, repere, echelle, racineY));
            return sommet;
        }
        public static float HauteurRendueAuSommet(Character modele, Transform repere, float echelle, float racineY)
        {
            float sommet = HauteurAuSommet(modele, repere, echelle, racineY);
            // The guard is repeated because HauteurAuSommet returns the floor value instead of
            // failing.
            if (modele == null || repere == null || echelle <= 0.0001f) return sommet;
            Transform racine = modele.transform;
            tamponDesRendus.Clear();
            modele.GetComponentsInChildren<Renderer>(false, tamponDesRendus);
            float plusHaut = float.MinValue;
            for (int i = 0; i < tamponDesRendus.Count; i++)
            {
                var rendu = tamponDesRendus[i];
                if (rendu == null || !rendu.enabled) continue;
                if (rendu is MeshRenderer == false && rendu is SkinnedMeshRenderer == false) continue;
                // Renderers under the hand and foot proxies are left out of the height.
                if (SousUnProxyDExtremite(rendu.transform, racine)) continue;
                var boite = rendu.bounds;
                for (int d = 0; d < 8; d++)
                {
                    var coin = new Vector3(
                        (d & 1) == 0 ? boite.min.x : boite.max.x,
                        (d & 2) == 0 ? boite.min.y : boite.max.y,
                        (d & 4) == 0 ? boite.min.z : boite.max.z);
                    plusHaut = Mathf.Max(plusHaut, repere.InverseTransformPoint(coin).y);
                }
            }
            tamponDesRendus.Clear();
            // If plusHaut is still near float.MinValue, no renderer contributed, so only the
            // joint-based height counts.
            if (plusHaut <= float.MinValue * 0.5f) return sommet;
            // Example: a top corner at y = 3.2 with racineY = 0.2 and echelle = 1.5 gives 2.0,
            // which is above the 1.9 floor.
            return Mathf.Max(sommet, (plusHaut - racineY) / echelle);
        }
        private static bool SousUnProxyDExtremite(Transform noeud, Transform racine)
        {
            // Checks the node and each ancestor below the model root by exact name; the root
            // itself is not checked.
            for (var tete = noeud; tete != null && tete != racine; tete = tete.parent)
            {
                for (int i = 0; i < ProxysDExtremites.Length; i++)
                {
                    if (string.Equals(tete.name, ProxysDExtremites[i], System.StringComparison.Ordinal))
                        return true;
                }
            }
            return false;
        }
        public static float SommetDuCrane { get { return 1.9f; } }
        private static readonly string[] ProxysDExtremites = new[] { "Avo_LFoot", "Avo_RFoot", "Avo_LHand", "Avo_RHand" };
        /// <summary>
        /// Shared buffer reused on every call and emptied after use, so it holds no renderer
        /// references between calls.
        /// </summary>
        private static readonly List<Renderer> tamponDesRendus = new List<Renderer>();
        /// <summary>
        /// Returns float.MinValue for a missing joint or one with no enabled renderers on active
        /// objects, so the caller's Mathf.Max ignores it. Otherwise returns the highest box corner
        /// above racineY, divided by echelle.
        /// </summary>
        private static float HauteurDuJoint(Transform joint, Transform repere, float echelle, float racineY)
        {
            if (joint == null) return float.MinValue;
            var rendus = joint.GetComponentsInChildren<Renderer>(false);
            float plusHaut = float.MinValue;
            for (int i = 0; i < rendus.Length; i++)
            {
                var rendu = rendus[i];
                if (rendu == null || !rendu.enabled) continue;
                var b = rendu.bounds;
                for (int d = 0; d < 8; d++)
                {
                    var coin = new Vector3(
                        (d & 1) == 0 ? b.min.x : b.max.x,
                        (d & 2) == 0 ? b.min.y : b.max.y,
                        (d & 4) == 0 ? b.min.z : b.max.z);
                    plusHaut = Mathf.Max(plusHaut, repere.InverseTransformPoint(coin).y);
                }
            }
            if (plusHaut <= float.MinValue * 0.5f) return float.MinValue;
            return (plusHaut - racineY) / echelle;
        }
    }
}
