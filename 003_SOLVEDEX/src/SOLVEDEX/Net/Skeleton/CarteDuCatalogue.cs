namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Une carte du catalogue des cartes : son id de réseau, sa clé de contenu, le chemin de sa
    /// scène, sa présence dans la rotation aléatoire, et ses noms anglais et français.
    /// </summary>
    public sealed class CarteDuCatalogue
    {
        public int Id { get; }
        public string Cle { get; }
        public string CheminDeScene { get; }
        /// <summary>La carte entre dans la rotation aléatoire.</summary>
        public bool Rotation { get; }
        public string NomAnglais { get; }
        public string NomFrancais { get; }

        public CarteDuCatalogue(int id, string cle, string cheminDeScene, bool rotation, string nomAnglais, string nomFrancais)
        {
            Id = id;
            Cle = cle;
            CheminDeScene = cheminDeScene;
            Rotation = rotation;
            NomAnglais = nomAnglais;
            NomFrancais = nomFrancais;
        }

        /// <summary>Vrai quand le catalogue donne les deux noms.</summary>
        public bool ANomsReels => !string.IsNullOrEmpty(NomAnglais) && !string.IsNullOrEmpty(NomFrancais);
    }
}
