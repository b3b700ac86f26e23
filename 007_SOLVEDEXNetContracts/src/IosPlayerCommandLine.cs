namespace SOLVEDEX.Net.Contracts
{
    /// <summary>
    /// Porte de décision pure pour la ligne de commande du <em>Player</em> sous iOS.
    ///
    /// La méthode <see cref="Forme"/> distingue un tableau nul, un tableau vide et
    /// un tableau dont <c>[0]</c> est vide ; <see cref="Normaliser"/> remplace
    /// toute forme non normale par <c>[0]</c> = le nom du produit, ou
    /// <see cref="NomDeRepli"/> à défaut.
    ///
    /// Un tableau nul ou vide donne un nouveau tableau d'un élément, et un
    /// tableau dont <c>[0]</c> est vide se clone pour ne pas muter l'original.
    /// </summary>
    public static class IosPlayerCommandLine
    {
        public const string NomDeRepli = "CaldeVik";

        public const string FormeNormale = "normal";
        public const string FormeNulle = "nul";
        public const string FormeVide = "vide";
        public const string FormeArgv0Vide = "argv0-vide";

        /// <summary>
        /// Order matters: null is checked before Length, and Length before indexing [0].
        /// </summary>
        public static string Forme(string[] argv)
        {
            if (argv == null)
            {
                return FormeNulle;
            }

            if (argv.Length == 0)
            {
                return FormeVide;
            }

            if (!string.IsNullOrEmpty(argv[0]))
            {
                return FormeNormale;
            }

            return FormeArgv0Vide;
        }

        /// <summary>
        /// A normal argv is returned as is, same instance; only null, empty or empty-[0] forms are
        /// replaced.
        /// </summary>
        public static string[] Normaliser(string[] argv, string nomDuProduit)
        {
            if (argv != null && argv.Length > 0 && !string.IsNullOrEmpty(argv[0]))
            {
                return argv;
            }

            // An empty or null product name falls back to NomDeRepli, so [0] is never empty
            // afterwards.
            string malus = string.IsNullOrEmpty(nomDuProduit) ? NomDeRepli : nomDuProduit;

            if (argv == null || argv.Length == 0)
            {
                return new[] { malus };
            }

            // Clone so the caller's array stays unchanged; the other elements are kept in place.
            string[] clone = (string[])argv.Clone();
            clone[0] = malus;
            return clone;
        }
    }
}
