namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>Ce qu'un collisionneur touché représente pour le moteur.</summary>
    public enum PlayerMotorColliderKind
    {
        None,
        StaticEnvironment,
        Player,
        Decoy,
        DynamicBody,
        DynamicOrTrigger,
        Unsupported
    }
}
