namespace SOLVEDEX.Online
{
    /// <summary>Relance d'un démarrage de match qui échoue en `502 match_start_failed` côté serveur.</summary>
    /// <remarks>
    /// Un seul essai supplémentaire, pas une boucle : après un second 502, l'échec est rendu à
    /// l'appelant. Seule la combinaison du statut 502 et du code `match_start_failed` mérite
    /// une relance ; tout autre refus ne se résoudrait pas par une seconde tentative.
    /// </remarks>
    public static class SolvedexRelanceDeCreation
    {
        /// <summary>Code de refus que le serveur sort en 502 sur un abandon de démarrage.</summary>
        public const string CodeDemarrageEchoue = "match_start_failed";

        /// <summary>Numéro HTTP de la passerelle : 502 Bad Gateway.</summary>
        public const long StatutDemarrageEchoue = 502L;

        /// <summary>Essais avant abandon, initial compris.</summary>
        public const int EssaisMaximum = 2;

        /// <summary>Pause entre le premier 502 et la relance, en secondes.</summary>
        public const float PauseAvantRelanceSecondes = 5f;

        /// <summary>
        /// Vrai si la création mérite une relance. Les conditions sont combinées : un statut
        /// non 502 ou un code différent de <c>match_start_failed</c> désignent un refus qui ne se
        /// résoudra pas par une seconde tentative.
        /// </summary>
        public static bool DoitRelancer(long statut, string codeServi, int essaisFaits)
        {
            // essaisFaits counts attempts already made, so only 1 passes: 0 means nothing was
            // tried, and 2 reaches EssaisMaximum. The code is compared ordinally, so a null code
            // or one in different case gets no retry.
            return essaisFaits >= 1
                && essaisFaits < EssaisMaximum
                && statut == StatutDemarrageEchoue
                && string.Equals(codeServi, CodeDemarrageEchoue, System.StringComparison.Ordinal);
        }
    }
}
