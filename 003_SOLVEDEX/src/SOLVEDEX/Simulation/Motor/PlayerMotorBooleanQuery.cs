namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>Réponse oui/non d'un environnement; value n'a de sens que si Supported.</summary>
    public struct PlayerMotorBooleanQuery
    {
        public PlayerMotorEnvironmentQueryStatus status;
        public bool value;

        public static PlayerMotorBooleanQuery Supported(bool value)
        {
            return new PlayerMotorBooleanQuery { status = PlayerMotorEnvironmentQueryStatus.Supported, value = value };
        }

        public static PlayerMotorBooleanQuery Unsupported()
        {
            return new PlayerMotorBooleanQuery { status = PlayerMotorEnvironmentQueryStatus.Unsupported };
        }

        public static PlayerMotorBooleanQuery Invalid()
        {
            return new PlayerMotorBooleanQuery { status = PlayerMotorEnvironmentQueryStatus.Invalid };
        }
    }
}
