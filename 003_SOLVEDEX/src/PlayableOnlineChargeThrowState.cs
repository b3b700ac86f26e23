/// <summary>
/// The client's mirror of the server's aim charge and throw for the local player, stepped once per
/// input tick. It follows PlayerInput and Player: holding the throw button with a disc in hand
/// charges the aim (not while recalling or frozen); releasing it throws; a dash or an interruption
/// while the button is held blocks the throw until the next release, which is swallowed.
/// </summary>
public struct PlayableOnlineChargeThrowState
{
    public bool aimHeld;
    public bool throwBlocked;
    public uint aimAccumulatedTicks;
    public uint aimStartTick;

    /// <summary>What one step changed, for the presentation to react to.</summary>
    public struct Transition
    {
        public bool aimStarted;
        public bool aimClosedByDash;
        public bool throwPredicted;
        public bool throwRefusedByServerGates;
        public bool throwUnblocked;
    }

    public Transition Step(ref PlayableOnlineChargeThrowInput input)
    {
        Transition transition = default;
        if (input.releaseEdge)
        {
            if (throwBlocked)
            {
                // The blocked release is dropped and lifts the block (inputThrowIsBlocked).
                throwBlocked = false;
                transition.throwUnblocked = true;
            }
            else if (input.discAvailable)
            {
                if (input.throwBudgetAvailable && !input.frozen)
                {
                    transition.throwPredicted = true;
                }
                else
                {
                    transition.throwRefusedByServerGates = true;
                }
            }
            ClearAim();
            return transition;
        }
        if (!input.held)
        {
            ClearAim();
            return transition;
        }
        if (throwBlocked)
        {
            return transition;
        }
        if (input.dashAccepted && aimHeld)
        {
            // Actor.Dash stops aiming; with the button still held the throw is blocked.
            ClearAim();
            throwBlocked = true;
            transition.aimClosedByDash = true;
            return transition;
        }
        if (input.discAvailable && !input.retrieveActive && !input.frozen)
        {
            if (!aimHeld)
            {
                aimHeld = true;
                aimStartTick = input.tick;
                transition.aimStarted = true;
            }
            aimAccumulatedTicks++;
        }
        return transition;
    }

    /// <summary>
    /// The aim shows once the charge time (ticks at the tick length, scaled by the puppet's time
    /// scale) reaches the puppet's aim start.
    /// </summary>
    public bool IsAimVisible(float tickSeconds, float timeScale, float aimStartSeconds)
    {
        return aimHeld && aimAccumulatedTicks * tickSeconds * timeScale >= aimStartSeconds;
    }

    /// <summary>A release while prediction was unavailable still consumes the block.</summary>
    public void NotifyReleaseWhileUnavailable()
    {
        throwBlocked = false;
        ClearAim();
    }

    /// <summary>Player.StopAiming: the aim ends and a still-held button is blocked.</summary>
    public void NotifyInterruption(bool throwHeld)
    {
        ClearAim();
        if (throwHeld)
        {
            throwBlocked = true;
        }
    }

    /// <summary>Player.Aim: a recall that refilled the hands blocks the held button.</summary>
    public void NotifyDiscRecoveredWhileHeld()
    {
        ClearAim();
        throwBlocked = true;
    }

    private void ClearAim()
    {
        aimHeld = false;
        aimAccumulatedTicks = 0u;
        aimStartTick = 0u;
    }
}
