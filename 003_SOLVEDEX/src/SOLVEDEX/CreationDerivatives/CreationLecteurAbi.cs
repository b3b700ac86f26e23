/*
 * ScriptableObject holding four text assets and a shader array, together with constants for its
 * Resources load path and its asset path.
 */
using ScriptableObject = UnityEngine.ScriptableObject;
using TextAsset = UnityEngine.TextAsset;
using Shader = UnityEngine.Shader;

namespace SOLVEDEX.CreationDerivatives
{
    /// <summary>La seule donnée de tuning : la liste blanche des shaders du contrat.</summary>
    public sealed class CreationLecteurAbi : ScriptableObject
    {
        /// <summary>
        /// Unity convention: the path is relative to a Resources folder and has no extension. It
        /// names the same asset as CheminDeLActif.
        /// </summary>
        public const string CheminResources = "Refonte/CreationLecteurAbi";
        public const string CheminDeLActif =
            "Assets/Resources/Refonte/CreationLecteurAbi.asset";

        public TextAsset abiDonneur;
        public TextAsset abiRegistre;
        public TextAsset abiRendu;
        public TextAsset abiManifeste;
        public Shader[] contratDeRendu = new Shader[0];
    }
}
