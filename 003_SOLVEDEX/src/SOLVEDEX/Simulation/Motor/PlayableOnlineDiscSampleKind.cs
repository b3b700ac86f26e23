namespace SOLVEDEX.Simulation.Motor
{
    /// <summary>
    /// What a sample in a disc's path stands for: a snapshot sample, the basis of a disc's
    /// evaluation, a transition from a reliable event (flight, drop, pickup, throw) or a boundary
    /// where the path stops being continuous (catch, projectile death).
    /// </summary>
    public enum PlayableOnlineDiscSampleKind : byte
    {
        Snapshot = 0,
        Basis = 1,
        FlightVelocity = 2,
        Drop = 3,
        Pickup = 4,
        ThrowTransition = 5,
        PickupDiscontinuityMarker = 6,
        CatchBoundary = 7,
        ProjectileDeath = 8,
    }
}
