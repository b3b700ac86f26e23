using System;

/// <summary>
/// Keeps the shared random stream of the match untouched by work that draws from it outside the
/// simulation (the match awards): the state is taken when the scope opens and put back when it is
/// disposed, so both sides keep drawing the same numbers afterwards.
/// </summary>
public struct PlayableOnlineSharedRandomStateScopeV19 : IDisposable
{
    private UnityEngine.Random.State state;
    private bool captured;

    public static PlayableOnlineSharedRandomStateScopeV19 Capture()
    {
        return new PlayableOnlineSharedRandomStateScopeV19
        {
            state = UnityEngine.Random.state,
            captured = true
        };
    }

    public void Dispose()
    {
        if (!captured)
        {
            return;
        }
        UnityEngine.Random.state = state;
        captured = false;
    }
}
