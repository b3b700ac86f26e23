namespace SOLVEDEX.Online
{
    /// <summary>Un contenu retiré : son genre (créature ou cosmétique), sa clé et son remplaçant (vide sans remplaçant).</summary>
    public sealed class SolvedexArticleRetire
    {
        public SolvedexArticleRetire(string genre, string cle, string remplacant)
        {
            Genre = genre ?? string.Empty;
            Cle = cle ?? string.Empty;
            Remplacant = remplacant ?? string.Empty;
        }

        public string Genre { get; }
        public string Cle { get; }
        public string Remplacant { get; }

        public override string ToString()
        {
            return Genre + ":" + Cle + (Remplacant.Length > 0 ? "->" + Remplacant : string.Empty);
        }
    }
}
