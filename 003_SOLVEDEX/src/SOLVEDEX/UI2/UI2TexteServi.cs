using System;

namespace SOLVEDEX.UI2
{
    /// <summary>Forme sérialisée d'un texte servi en français et en anglais.</summary>
    [Serializable]
    public sealed class UI2TexteServiWire
    {
        public string fr;
        public string en;
    }

    /// <summary>Texte servi en deux langues, nettoyé à la lecture.</summary>
    public struct UI2TexteServi
    {
        public string fr;
        public string en;

        public bool Servi => !string.IsNullOrEmpty(fr) || !string.IsNullOrEmpty(en);

        /// <summary>Le texte dans la langue demandée (code « fr », « en-US »…),
        /// ou null s'il n'est pas servi dans cette langue.</summary>
        public string Dans(string langue)
        {
            // Only the part before the first '-' or '_' counts, lowercased: "en-US" and "EN_gb"
            // both give "en".
            switch (Langue(langue))
            {
                case "fr":
                    return string.IsNullOrEmpty(fr) ? null : fr;
                case "en":
                    return string.IsNullOrEmpty(en) ? null : en;
                default:
                    return null;
            }
        }

        public static UI2TexteServi Lu(UI2TexteServiWire wire)
        {
            if (wire == null) return default(UI2TexteServi);
            return new UI2TexteServi { fr = Propre(wire.fr), en = Propre(wire.en) };
        }

        /// <summary>
        /// Blank or whitespace-only text becomes null, so Servi and Dans treat it as absent.
        /// </summary>
        private static string Propre(string texte) =>
            string.IsNullOrWhiteSpace(texte) ? null : texte.Trim();

        private static readonly char[] SeparateursDeRegion = { '-', '_' };

        private static string Langue(string code)
        {
            if (string.IsNullOrEmpty(code)) return string.Empty;
            int separateur = code.IndexOfAny(SeparateursDeRegion);
            // A separator at position 0 is not a region split, so the whole code is kept, e.g.
            // "-fr" stays "-fr" and matches no language.
            return (separateur > 0 ? code.Substring(0, separateur) : code).Trim().ToLowerInvariant();
        }
    }
}
