using System;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>
    /// Le mouvement secondaire des chaînes souples (ear_N, side_N, tail_N) : chaque os traîne
    /// derrière le déplacement de sa racine, ressort amorti vers sa pose de repos.
    /// </summary>
    public class CanonicalSecondaryMotion : MonoBehaviour
    {
        [Serializable]
        public class Chain
        {
            public string label;
            public Transform[] bones;
            public float stiffness = 60f;
            public float damping = 8f;
            public float maxAngle = 25f;
        }

        public Chain[] chains = new Chain[0];

        [NonSerialized] Quaternion[][] repos;
        [NonSerialized] Vector3[][] angles;
        [NonSerialized] Vector3[][] vitesses;
        [NonSerialized] Vector3[] dernieresRacines;

        void OnEnable()
        {
            int n = chains != null ? chains.Length : 0;
            repos = new Quaternion[n][];
            angles = new Vector3[n][];
            vitesses = new Vector3[n][];
            dernieresRacines = new Vector3[n];
            for (int c = 0; c < n; c++)
            {
                var os = chains[c] != null && chains[c].bones != null ? chains[c].bones : new Transform[0];
                repos[c] = new Quaternion[os.Length];
                angles[c] = new Vector3[os.Length];
                vitesses[c] = new Vector3[os.Length];
                for (int i = 0; i < os.Length; i++) if (os[i] != null) repos[c][i] = os[i].localRotation;
                dernieresRacines[c] = os.Length > 0 && os[0] != null ? os[0].position : Vector3.zero;
            }
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (repos == null || !(dt > 0f)) return;
            for (int c = 0; c < chains.Length && c < repos.Length; c++)
            {
                var chaine = chains[c];
                if (chaine == null || chaine.bones == null || chaine.bones.Length == 0 || chaine.bones[0] == null) continue;
                Vector3 racine = chaine.bones[0].position;
                // The root's velocity pushes each bone the other way; the spring brings it back.
                Vector3 poussee = -(racine - dernieresRacines[c]) / dt;
                dernieresRacines[c] = racine;
                for (int i = 0; i < chaine.bones.Length && i < repos[c].Length; i++)
                {
                    var os = chaine.bones[i];
                    if (os == null) continue;
                    Vector3 cible = os.parent != null ? os.parent.InverseTransformDirection(Vector3.Cross(Vector3.up, poussee)) : Vector3.zero;
                    Vector3 acceleration = chaine.stiffness * (cible - angles[c][i]) - chaine.damping * vitesses[c][i];
                    vitesses[c][i] += acceleration * dt;
                    angles[c][i] = Vector3.ClampMagnitude(angles[c][i] + vitesses[c][i] * dt, chaine.maxAngle);
                    os.localRotation = Quaternion.Euler(angles[c][i]) * repos[c][i];
                }
            }
        }
    }
}
