using System;

namespace SOLVEDEX.UI2
{
    /// La demande du reçu, et sa reprise quand il n'est pas là.
    ///
    /// L'horloge est passée en argument, jamais lue. Pur : ni état global, ni réseau, ni temps.
    public sealed class UI2DemandeDuRecu
    {
        /// Les délais des redemandes après un reçu absent, une par entrée au plus.
        public static readonly float[] Redemandes = { 2f, 4f, 8f, 16f };

        public enum Issue
        {
            /// Le serveur a servi le reçu final.
            Servi,
            /// Le réseau a rendu quelque chose qui n'est pas un reçu servi.
            Absent,
            /// Le transport a lâché : délai dépassé, injoignable.
            Panne
        }

        private string identite = string.Empty;
        private int redemandesFaites;
        private bool enVol;
        private bool ferme;
        /// <summary>
        /// A negative deadline means no retry is scheduled.
        /// </summary>
        private float echeance = -1f;

        public string Identite => identite;
        public bool EnVol => enVol;
        /// Demandée sans être revenue, ou attendant l'heure de la suivante.
        public bool EnCours => enVol || echeance >= 0f;
        public int RedemandesFaites => redemandesFaites;
        public float Echeance => echeance;

        /// Arme la reprise pour `identiteCourante` ; retourne true si une demande a été faite. `demander` reçoit l'id à
        /// servir.
        public bool Ouvrir(string identiteCourante, float maintenant, Action<string> demander)
        {
            string id = identiteCourante ?? string.Empty;
            ferme = false;
            // An empty identity clears all state, so a later non-empty id always starts fresh.
            if (id.Length == 0) { Arreter(); return false; }           // pas d'identité, rien à servir, rien à reprendre
            // Reopening the same identity sends nothing and keeps the retry count, so calling this
            // every frame is harmless.
            if (string.Equals(id, identite, StringComparison.Ordinal)) return false;
            identite = id; redemandesFaites = 0; echeance = -1f;
            Envoyer(demander);
            return true;
        }

        public void Rendre(string identiteRendue, Issue issue, float maintenant)
        {
            // A reply for a stale or different identity is ignored, so a late answer cannot
            // schedule retries for the current one.
            if (identite.Length == 0 || !string.Equals(identiteRendue, identite, StringComparison.Ordinal)) return;
            enVol = false;
            // Only an absent receipt is retried, using the delay for the current retry count; a
            // failure, a served receipt, a closed request or four retries already done leave
            // nothing scheduled.
            echeance = !ferme && issue == Issue.Absent && redemandesFaites < Redemandes.Length
                ? maintenant + Redemandes[redemandesFaites] : -1f;
        }

        /// La cadence, battue à chaque image ; retourne true si une demande est partie ou si l'état a changé.
        public bool Battre(string identiteCourante, float maintenant, Action<string> demander)
        {
            string id = identiteCourante ?? string.Empty;
            if (!string.Equals(id, identite, StringComparison.Ordinal))
            {
                // L'identité a changé : on rouvre pour la nouvelle.
                bool ceEnCours = EnCours;
                // This also reports true when switching to an empty id stops a request that was
                // running.
                return Ouvrir(id, maintenant, demander) || ceEnCours != EnCours;
            }
            // No new request is sent while one is still in flight, even if the deadline has
            // passed.
            if (echeance < 0f || enVol || maintenant < echeance) return false;
            echeance = -1f; redemandesFaites++; Envoyer(demander);
            return true;
        }

        /// <summary>
        /// Closing keeps an in-flight request, but its reply will no longer schedule a retry;
        /// Ouvrir clears the flag.
        /// </summary>
        public void Fermer() { ferme = true; echeance = -1f; }

        private void Arreter()
        {
            identite = string.Empty; redemandesFaites = 0; enVol = false; echeance = -1f;
        }

        private void Envoyer(Action<string> demander)
        {
            enVol = true;
            if (demander != null) demander(identite);
        }
    }
}
