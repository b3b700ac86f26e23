namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Un geste de l'échange noté au journal : le fichier installé <see cref="De"/> a été déplacé
    /// en <see cref="Vers"/> ; la restauration le remet. Chemins relatifs à la racine du jeu.
    /// </summary>
    public sealed class SolvedexDeplacement
    {
        public SolvedexDeplacement(string de, string vers)
        {
            De = de;
            Vers = vers;
        }

        public string De { get; private set; }
        public string Vers { get; private set; }
    }
}
