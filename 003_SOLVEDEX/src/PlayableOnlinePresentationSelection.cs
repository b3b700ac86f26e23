/// <summary>
/// The two buffered snapshots a presentation frame blends between, and the render tick between
/// them.
/// </summary>
public struct PlayableOnlinePresentationSelection
{
    public int FromIndex;
    public int ToIndex;
    public double RenderServerTick;
}
