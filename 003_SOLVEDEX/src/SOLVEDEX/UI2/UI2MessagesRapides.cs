namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les messages rapides du fil privé : la phrase du rang choisi dans le menu rapide, dans la
    /// langue du joueur. Les phrases sont des termes de la table des libellés ; un terme sans
    /// libellé rend une phrase vide, que le jugement de l'envoi refuse.
    /// </summary>
    public static class UI2MessagesRapides
    {
        public const string PrefixeDesTermes = "ui2_social_message_rapide_";

        public static string Phrase(int rang, string langue)
        {
            if (rang < 0) return string.Empty;
            return UI2Strings.Resolve(PrefixeDesTermes + (rang + 1), langue, string.Empty);
        }
    }
}
