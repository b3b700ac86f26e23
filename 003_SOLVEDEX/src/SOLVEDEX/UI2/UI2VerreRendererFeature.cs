using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La feature de rendu du verre : sa passe floute la scène derrière les surfaces de verre et,
    /// quand le miroir est armé pour un tir de capture, publie la scène nette et le verre flou avec
    /// le jeton du tir et la caméra qui les a rendus. Elle publie aussi ce qu'elle a obtenu (formats,
    /// taille de la source, passes résolues) et sa provenance, que les réglages journalisent.
    /// Tant qu'aucune passe n'a tourné, rien n'est publié : provenance vide, miroirs nuls.
    /// </summary>
    public sealed class UI2VerreRendererFeature : ScriptableRendererFeature
    {
        private static bool miroirArme;
        private static int jetonDeTir;
        private static int jetonDuMiroir;

        /// <summary>Le jeton du dernier tir armé.</summary>
        public static int JetonDeTir => jetonDeTir;

        /// <summary>L'identifiant de la caméra qui a rendu le miroir publié ; 0 sans miroir.</summary>
        public static int CameraDuMiroir { get; private set; }

        /// <summary>La scène nette du dernier rendu armé.</summary>
        public static RenderTexture MiroirNet { get; private set; }

        /// <summary>Le verre flou du dernier rendu armé.</summary>
        public static RenderTexture MiroirFlou { get; private set; }

        /// <summary>D'où viennent les réglages effectivement rendus ; vide tant qu'aucune passe n'a publié.</summary>
        public static string ProvenanceEffective { get; private set; } = string.Empty;

        public static RenderTextureFormat FormatPyramideObtenu { get; private set; }
        public static RenderTextureFormat FormatSourceObtenu { get; private set; }
        public static Vector2Int TailleSourceObtenue { get; private set; }

        /// <summary>Les indices des passes résolues (descente, flou, remontée).</summary>
        public static Vector3Int IndicesResolus { get; private set; }

        /// <summary>
        /// Arme (ou désarme) le miroir. Armer ouvre un nouveau tir : les miroirs d'un tir précédent
        /// sont oubliés. Rend le jeton du tir courant.
        /// </summary>
        public static int ArmerLeMiroir(bool armer)
        {
            miroirArme = armer;
            if (armer)
            {
                jetonDeTir++;
                jetonDuMiroir = 0;
                CameraDuMiroir = 0;
                MiroirNet = null;
                MiroirFlou = null;
            }
            return jetonDeTir;
        }

        /// <summary>Vrai quand le miroir publié l'a été pour ce tir, pendant qu'il était armé.</summary>
        public static bool MiroirEstDuTir(int jeton)
        {
            return miroirArme && jeton != 0 && jetonDuMiroir == jeton;
        }

        /// <summary>Une autre matrice de réglages s'annonce : la provenance publiée ne vaut plus.</summary>
        public static void OublierLaProvenance()
        {
            ProvenanceEffective = string.Empty;
        }

        public override void Create()
        {
        }
    }
}
