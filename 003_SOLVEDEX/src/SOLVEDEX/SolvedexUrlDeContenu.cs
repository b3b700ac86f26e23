using System;

namespace SOLVEDEX
{
    /// <summary>
    /// Les adresses et empreintes de contenu annoncées par le service, mises sous une forme unique
    /// ou refusées (null).
    /// </summary>
    public static class SolvedexUrlDeContenu
    {
        /// <summary>
        /// Une URL absolue en https, sans identifiants ni fragment ; http clair seulement vers la
        /// boucle locale et quand <paramref name="autoriserLaBoucleLocaleEnClair"/> le permet.
        /// Rend la forme absolue de l'URL, ou null.
        /// </summary>
        public static string Normaliser(string url, bool autoriserLaBoucleLocaleEnClair)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return null;
            bool https = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            bool boucleEnClair = autoriserLaBoucleLocaleEnClair
                && string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && uri.IsLoopback;
            if (!https && !boucleEnClair) return null;
            // Credentials in a URL would end up in logs; a fragment is never sent.
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)) return null;
            return uri.AbsoluteUri;
        }

        /// <summary>Un SHA-256 en 64 chiffres hexadécimaux, rendu en minuscules ; null sinon.</summary>
        public static string NormaliserLEmpreinte(string empreinte)
        {
            if (empreinte == null || empreinte.Length != 64) return null;
            for (int i = 0; i < empreinte.Length; i++)
            {
                char c = empreinte[i];
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return null;
            }
            return empreinte.ToLowerInvariant();
        }
    }
}
