using UnityEngine;

/// <summary>
/// One client tick of input as the client simulation replays it: movement and aim, the edges of
/// dash, attack and throw release, the throw hold now and on the previous tick, and the budgets
/// the presentation allowed.
/// </summary>
public struct PlayableOnlineSimInput
{
    public uint tick;
    public Vector2 move;
    public Vector2 aim;
    public bool aimExplicit;
    public bool dashEdge;
    public bool attackEdge;
    public bool throwReleaseEdge;
    public bool throwHeld;
    public bool throwHeldPreviousTick;
    public bool attackBudgetAvailable;
    public bool discAvailable;
    public int heldDiscCount;
    public bool throwBudgetAvailable;
}
