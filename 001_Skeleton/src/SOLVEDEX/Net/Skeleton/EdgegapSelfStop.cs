using System;
using System.Threading;
using UnityEngine;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// L'auto-arrêt Edgegap : l'hébergeur donne au déploiement l'URL et le jeton de sa propre
    /// suppression. Ici seule leur présence est journalisée, une fois par processus ; les valeurs
    /// ne sont jamais écrites.
    /// </summary>
    public static class EdgegapSelfStop
    {
        public const string DeleteUrlName = "ARBITRIUM_DELETE_URL";
        public const string DeleteTokenName = "ARBITRIUM_DELETE_TOKEN";

        private static int logged;

        public static void LogPresenceOnce()
        {
            if (Interlocked.CompareExchange(ref logged, 1, 0) != 0)
            {
                return;
            }
            string url = Environment.GetEnvironmentVariable(DeleteUrlName);
            string jeton = Environment.GetEnvironmentVariable(DeleteTokenName);
            bool urlValide = Uri.TryCreate(url, UriKind.Absolute, out Uri cible)
                && (cible.Scheme == Uri.UriSchemeHttps || cible.Scheme == Uri.UriSchemeHttp);
            bool present = urlValide && !string.IsNullOrEmpty(jeton);
            string line = "[SOLVEDEXNet] EDGEGAP_SELF_STOP present=" + (present ? "true" : "false")
                + " url=" + (string.IsNullOrEmpty(url) ? "absente" : urlValide ? "presente" : "invalide")
                + " jeton=" + (string.IsNullOrEmpty(jeton) ? "absent" : "present");
            if (present)
            {
                Debug.Log(line);
            }
            else
            {
                Debug.LogWarning(line);
            }
        }
    }
}
