namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les trois monnaies du jeu, dans l'ordre des tables qui les indexent :
    /// Or (les baps), Cristal Violet (les crédits), Cristal Bleu (les jetons).
    /// </summary>
    public enum UI2Monnaie
    {
        Or,
        CristalViolet,
        CristalBleu,
    }
}
