namespace Refonte.Hermes
{
    /// <summary>
    /// Versions de format de package que cette installation sait lire.
    /// </summary>
    public static class HermesPackageFormats
    {
        /// <summary>Premier format de manifest.</summary>
        public const int Historique = 1;
        /// <summary>Manifest sans le bloc optionnel `archivistique`.</summary>
        public const int SansArchivistique = 2;

        /// <summary>La version la plus haute lue.</summary>
        public const int PlusHautLu = SansArchivistique;

        /// <summary>Nom de l'en-tête HTTP qui annonce les versions lues.</summary>
        public const string EnTeteHttp = "X-SOLVEDEX-Package-Formats";

        /// <summary>
        /// Accepts only the listed versions; any other value, including 0 or a higher future
        /// version, is unreadable.
        /// </summary>
        public static bool Lit(long version)
        {
            return version == Historique || version == SansArchivistique;
        }

        /// <summary>
        /// Comma without space, for example "1,2", for the header value; VersionsLues adds a space
        /// for display.
        /// </summary>
        public static string ValeurDEnTete => Historique + "," + SansArchivistique;

        /// <summary>"1, 2" — forme lisible des versions lues.</summary>
        public static string VersionsLues => Historique + ", " + SansArchivistique;
    }
}
