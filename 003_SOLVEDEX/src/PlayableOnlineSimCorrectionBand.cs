/// <summary>
/// How far the client simulation was from the authoritative snapshot it was reconciled with:
/// close enough to keep its history rebased on the snapshot, far enough for a smooth correction,
/// or so far that the presentation must jump.
/// </summary>
public enum PlayableOnlineSimCorrectionBand : byte
{
    HistoryRebase,
    SmoothCorrectionRequired,
    HardTeleportRequired
}
