/// <summary>
/// Verdict de la sonde du chemin local prédit. Seul Safe laisse l'écho présenter le chemin
/// local; chaque autre valeur dit quelle autorité partagée le chemin touche.
/// </summary>
public enum PlayableOnlineLocalPathEchoClearance : byte
{
    Safe,
    SharedObstacle,
    NonBlockingContact,
    SharedOccupancy,
    UnsafeSurface,
    OutOfBounds,
    DynamicObstacle,
    UnsupportedDynamicAuthority
}
