using System;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Nomme, pour le journal, un refus du service en ligne déjà présenté au joueur par une surface
    /// (coquille périmée, plateforme indisponible, mode fermé, compte) : la cause journalisée et ce
    /// qui en découle.
    /// </summary>
    public static class SolvedexJournalDuRefusPresente
    {
        public static void Qualifier(string code, out string cause, out string consequence)
        {
            if (string.Equals(code, "content_platform_unavailable", StringComparison.Ordinal))
            {
                cause = "ONLINE_PLATEFORME_INDISPONIBLE";
                consequence = "alerte-plateforme";
                return;
            }
            if (!string.IsNullOrEmpty(code)
                && (code.IndexOf("version", StringComparison.OrdinalIgnoreCase) >= 0
                    || code.IndexOf("protocol", StringComparison.OrdinalIgnoreCase) >= 0
                    || code.IndexOf("shell", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                cause = "ONLINE_COQUILLE_PERIMEE";
                consequence = "mise-a-jour-proposee";
                return;
            }
            cause = "ONLINE_REFUS_PRESENTE";
            consequence = "surface-du-refus";
        }
    }
}
