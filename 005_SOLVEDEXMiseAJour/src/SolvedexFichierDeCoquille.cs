namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Un fichier du manifeste de la coquille : son chemin relatif (barres obliques, sans
    /// barre de tête), sa taille et son SHA-256 en hexadécimal.
    /// </summary>
    public sealed class SolvedexFichierDeCoquille
    {
        public SolvedexFichierDeCoquille(string chemin, long taille, string sha256)
        {
            Chemin = chemin;
            Taille = taille;
            Sha256 = sha256;
        }

        public string Chemin { get; private set; }
        public long Taille { get; private set; }
        public string Sha256 { get; private set; }
    }
}
