namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// Supported : la réponse vaut pour le moteur. Unsupported : l'autorité qui répondrait manque.
    /// Invalid : la requête elle-même est inutilisable (valeur non finie, rayon nul…).
    /// </summary>
    public enum PlayerMotorEnvironmentQueryStatus
    {
        Invalid,
        Unsupported,
        Supported
    }
}
