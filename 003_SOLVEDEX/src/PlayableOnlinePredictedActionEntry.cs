/// <summary>
/// One local action the client predicted: its kind, the input tick it was predicted at, the
/// variant it was presented with and the discs held then; once the server confirms it, the
/// entity the server gave it.
/// </summary>
public struct PlayableOnlinePredictedActionEntry
{
    public PlayableOnlinePredictedActionKind kind;
    public uint inputTick;
    public int variant;
    public int heldDiscCount;
    public uint entityId;
    public bool confirmed;
}
