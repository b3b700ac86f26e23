/*
 * Reads a text resource once and exposes its trimmed contents as the current build version. The
 * version counts as valid only when HermesRuntimeCompilerCore.IsSha256 accepts it.
 */
using UnityEngine;

namespace Refonte.Hermes
{
    public static class HermesVersionDeFabrique
    {
        public const string Ressource = "Refonte/HermesVersionDeFabrique";

        public const string VerificationEditeur = "SOLVEDEX_FABRIQUE_VERSION_VERIFIEE";

        private static TextAsset version;

        public static string Courante
        {
            get
            {
                // If the resource is missing, every access tries the load again and returns an
                // empty string.
                if (version == null) version = Resources.Load<TextAsset>(Ressource);
                return version != null ? version.text.Trim() : string.Empty;
            }
        }

        public static bool Valide => HermesRuntimeCompilerCore.IsSha256(Courante);
    }
}
