/// <summary>
/// One input tick as the client's charge-and-throw prediction sees it: the throw button's level
/// and release edge, the gates the server's Player.Aim and Player.ThrowDisc apply, and whether a
/// dash or an attack edge came with it.
/// </summary>
public struct PlayableOnlineChargeThrowInput
{
    public uint tick;
    public bool held;
    public bool heldPreviousTick;
    public bool releaseEdge;
    public bool dashAccepted;
    public bool frozen;
    public bool discAvailable;
    public bool attackEdge;
    public bool throwBudgetAvailable;
    public bool retrieveActive;
}
