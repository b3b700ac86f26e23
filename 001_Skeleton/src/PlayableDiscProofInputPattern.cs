/// <summary>
/// The scripted input of the disc-proof client, one 240-tick cycle (4 s) at a time. Each cycle
/// takes the next aim mode: Spacing backs away from the opponent and throws across, Target
/// closes in and throws at the opponent, Wall throws along x into the arena's wall. In a cycle
/// the client moves for 60 ticks, holds the throw from tick 60 to 99 aiming with the stick,
/// releases at tick 100, attacks at tick 160 and dashes at tick 200. Without a snapshot the
/// opponent is taken to lie along x: to the right of slot 0, to the left of slot 1.
/// </summary>
public static class PlayableDiscProofInputPattern
{
    public const uint CycleTicks = 240u;
    public const uint MoveEndTick = 60u;
    public const uint ThrowReleaseTick = 100u;
    public const uint AttackTick = 160u;
    public const uint DashTick = 200u;

    /// <summary>The distance Spacing keeps and Target closes to, in world units.</summary>
    public const float SpacingDistance = 6f;

    public static PlayableDiscProofInputSample Sample(
        uint tick,
        int slot,
        bool hasVisual,
        float selfX,
        float selfY,
        float remoteX,
        float remoteY)
    {
        uint cycle = tick / CycleTicks;
        uint phase = tick % CycleTicks;
        PlayableDiscProofAimMode mode = (PlayableDiscProofAimMode)(cycle % 3u);

        float towardX = slot == 0 ? 1f : -1f;
        float towardY = 0f;
        float distance = float.PositiveInfinity;
        if (hasVisual)
        {
            float dx = remoteX - selfX;
            float dy = remoteY - selfY;
            distance = (float)System.Math.Sqrt(dx * dx + dy * dy);
            if (distance > 0.0001f)
            {
                towardX = dx / distance;
                towardY = dy / distance;
            }
        }

        float moveX = 0f;
        float moveY = 0f;
        float aimX;
        float aimY;
        switch (mode)
        {
            case PlayableDiscProofAimMode.Spacing:
                if (distance < SpacingDistance)
                {
                    moveX = -towardX;
                    moveY = -towardY;
                }
                // Across the line to the opponent.
                aimX = -towardY;
                aimY = towardX;
                break;
            case PlayableDiscProofAimMode.Target:
                if (distance > SpacingDistance)
                {
                    moveX = towardX;
                    moveY = towardY;
                }
                aimX = towardX;
                aimY = towardY;
                break;
            default:
                aimX = slot == 0 ? -1f : 1f;
                aimY = 0f;
                break;
        }

        var sample = new PlayableDiscProofInputSample
        {
            AimMode = mode,
            Cycle = cycle
        };
        if (phase < MoveEndTick)
        {
            sample.MoveX = moveX;
            sample.MoveY = moveY;
        }
        else if (phase <= ThrowReleaseTick)
        {
            sample.MoveX = aimX;
            sample.MoveY = aimY;
            sample.ThrowHeld = phase < ThrowReleaseTick;
            sample.ThrowReleased = phase == ThrowReleaseTick;
        }
        sample.AttackPressed = phase == AttackTick;
        sample.DashPressed = phase == DashTick;
        return sample;
    }
}
