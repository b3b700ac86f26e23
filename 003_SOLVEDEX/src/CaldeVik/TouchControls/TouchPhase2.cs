namespace CaldeVik.TouchControls
{
    /// <summary>La phase d'un doigt, la même pour l'écran tactile et la souris.</summary>
    public enum TouchPhase2
    {
        Began,
        Held,
        Ended,
    }
}
