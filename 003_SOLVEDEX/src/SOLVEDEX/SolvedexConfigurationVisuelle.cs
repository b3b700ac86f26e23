namespace SOLVEDEX
{
    /// <summary>La configuration visuelle des gestes de combat.</summary>
    public static class SolvedexConfigurationVisuelle
    {
        /// <summary>Les actions des gestes montrés, à leur identifiant d'action des commandes ; le lancer rappelle aussi le disque.</summary>
        public enum Action
        {
            Dash = 2,
            Melee = 3,
            Rappeler = 4,
        }
    }
}
