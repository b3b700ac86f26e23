using System;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Les motifs de refus du service qui disent la coquille, le protocole ou le contenu du client
    /// en cause. Un motif inconnu ne décide rien.
    /// </summary>
    public static class SolvedexMotifsDeCoquillePerimee
    {
        public static SolvedexCauseDeMiseAJour Classer(string motif)
        {
            switch ((motif ?? string.Empty).Trim())
            {
                case "shell_update_required":
                case "version_outdated":
                    return SolvedexCauseDeMiseAJour.Coquille;
                case "queue_protocol_unsupported":
                case "protocol_version_incompatible":
                    return SolvedexCauseDeMiseAJour.Protocole;
                case "content_release_mismatch":
                    return SolvedexCauseDeMiseAJour.Content;
                case "session_content_release_outdated":
                    return SolvedexCauseDeMiseAJour.PartieInjouableContenu;
                default:
                    return SolvedexCauseDeMiseAJour.Aucune;
            }
        }

        /// <summary>Vrai pour un motif qui dit la coquille ou le protocole du client périmés.</summary>
        public static bool EstUneCoquillePerimee(string motif)
        {
            SolvedexCauseDeMiseAJour cause = Classer(motif);
            return cause == SolvedexCauseDeMiseAJour.Coquille || cause == SolvedexCauseDeMiseAJour.Protocole;
        }
    }
}
