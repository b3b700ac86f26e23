using System;
using UnityEngine;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Les motifs de refus du service qui portent sur le contenu : la release visée refusée, une
    /// session en retard sur le contrat de contenu, une flotte sans la release.
    /// </summary>
    public static class SolvedexMotifsDeContenuRefuse
    {
        public static SolvedexCauseDeContenuRefuse Classer(string motif)
        {
            switch ((motif ?? string.Empty).Trim())
            {
                case "content_release_mismatch": return SolvedexCauseDeContenuRefuse.ReleaseVisee;
                case "session_content_release_outdated": return SolvedexCauseDeContenuRefuse.RejoueAuContrat;
                case "match_release_unavailable": return SolvedexCauseDeContenuRefuse.FlotteSansRelease;
                default: return SolvedexCauseDeContenuRefuse.Aucune;
            }
        }

        public static bool EstUnRefusDeContenu(string motif) => Classer(motif) != SolvedexCauseDeContenuRefuse.Aucune;

        /// <summary>La release attendue que le détail du refus nomme ; null si le corps n'en dit rien.</summary>
        public static string LireLaReleaseAttendue(string corpsDuRefus)
        {
            if (string.IsNullOrEmpty(corpsDuRefus)) return null;
            try
            {
                var refus = JsonUtility.FromJson<CorpsDuRefus>(corpsDuRefus);
                string attendue = refus != null && refus.detail != null ? refus.detail.expected_content_release_id : null;
                return string.IsNullOrWhiteSpace(attendue) ? null : attendue.Trim();
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        [Serializable]
        private sealed class CorpsDuRefus
        {
            public DetailDuRefus detail;
        }

        [Serializable]
        private sealed class DetailDuRefus
        {
            public string reason_code;
            public string expected_content_release_id;
        }
    }
}
