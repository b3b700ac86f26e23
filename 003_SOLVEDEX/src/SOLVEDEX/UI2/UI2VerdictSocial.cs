namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le jugement d'une réponse sociale — acceptée ou refusée — et son motif.
    /// </summary>
    public struct UI2VerdictSocial
    {
        /// <summary>La réponse a été acceptée.</summary>
        public bool Reussi;

        /// <summary>Le motif du serveur, vide sur un succès.</summary>
        public string Raison;

        /// <summary>Vrai si le joueur peut retenter.</summary>
        public bool Retentable;

        /// <summary>Le délai avant de retenter, donné par le serveur.</summary>
        public int RetryAfter;

        /// <summary>L'étape au moment de la réponse, vide par défaut.</summary>
        public string Statut;

        /// <summary>Le succès.</summary>
        public static UI2VerdictSocial Succes()
        {
            // Retentable stays false and RetryAfter stays 0.
            return new UI2VerdictSocial { Reussi = true, Raison = string.Empty, Statut = string.Empty };
        }

        /// <summary>Le succès qui porte une étape.</summary>
        public static UI2VerdictSocial SuccesAvecStatut(string statut)
        {
            return new UI2VerdictSocial { Reussi = true, Raison = string.Empty, Statut = statut ?? string.Empty };
        }

        /// <summary>
        /// A refusal with no delay: RetryAfter stays 0. A null reason becomes empty.
        /// </summary>
        public static UI2VerdictSocial Refus(string raison, bool retentable)
        {
            return new UI2VerdictSocial { Reussi = false, Raison = raison ?? string.Empty, Retentable = retentable, Statut = string.Empty };
        }

        /// <summary>Un refus retentable dont le serveur donne le délai.</summary>
        public static UI2VerdictSocial RefusAvecDelai(string raison, int retryAfter)
        {
            // A refusal with a delay can always be retried.
            return new UI2VerdictSocial { Reussi = false, Raison = raison ?? string.Empty, Retentable = true, RetryAfter = retryAfter, Statut = string.Empty };
        }
    }
}
