/// <summary>A server tick reserved by the tick clock, and whether a snapshot is due on it.</summary>
public struct PlayableOnlineServerTickReservation
{
    public uint ServerTick;
    public bool EmitSnapshot;
}
