namespace SOLVEDEX.MiseAJour
{
    /// <summary>L'archive installée comparée à l'empreinte notée plus tôt.</summary>
    public enum SolvedexChangementDArchive
    {
        Meme = 0,
        /// <summary>L'archive n'est plus celle qui a été notée : une autre a été installée depuis.</summary>
        Autre = 1,
        /// <summary>L'une des deux empreintes ne se lit pas : rien ne se décide.</summary>
        Illisible = 2,
    }
}
