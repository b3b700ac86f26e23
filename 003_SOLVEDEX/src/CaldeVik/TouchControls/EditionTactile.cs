namespace CaldeVik.TouchControls {
    /// <summary>
    /// Demandes émises par un appelant sans référence au mode tactile,
    /// levées jusqu'à ce qu'elles soient servies.
    /// </summary>
    public static class EditionTactile {
        public static bool Demandee { get; private set; }

        /// <summary>
        /// Repeated requests collapse into one: the flag stays raised until Servir clears it,
        /// however many times this is called.
        /// </summary>
        public static void Demander() {
            Demandee = true;
        }

        internal static void Servir() {
            Demandee = false;
        }

        /// <summary>
        /// La demande de sortie, distincte de la première demande.
        /// </summary>
        public static bool SortieDemandee { get; private set; }

        public static void DemanderLaSortie() {
            SortieDemandee = true;
        }

        internal static void ServirLaSortie() {
            SortieDemandee = false;
        }
    }
}
