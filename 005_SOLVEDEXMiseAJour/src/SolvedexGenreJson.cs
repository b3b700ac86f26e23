namespace SOLVEDEX.MiseAJour
{
    /// <summary>Le genre d'une valeur JSON lue strictement.</summary>
    public enum SolvedexGenreJson
    {
        Nul,
        Booleen,
        Entier,
        Texte,
        Tableau,
        Objet,
    }
}
