using SOLVEDEX.Simulation.Motor;
using UnityEngine;

/// <summary>
/// Presentation-only bridge for a client without prediction: while every piece of evidence says
/// the local actor only walks on a clear path, the echo presents the last acknowledged motor state
/// walked forward through the commands sent since, with Actor's step rules. Any action, status,
/// event, input gap or shared authority on the path hands the presentation back to the
/// authoritative pose. It never sends, and never changes the actor.
/// </summary>
public sealed class PlayableOnlineLocalPathEcho
{
    private const int HistorySize = 128;
    /// <summary>Distance at an acknowledged tick beyond which the echo no longer trusts its path.</summary>
    private const float AckDivergenceLimit = 0.25f;

    private readonly PlayerMotorConfig config;
    private readonly IPlayableOnlineLocalPathEchoEnvironment environment;
    private readonly PlayableOnlineLocalPathEchoInput[] commands = new PlayableOnlineLocalPathEchoInput[HistorySize];
    private readonly bool[] commandRecorded = new bool[HistorySize];
    private readonly PlayerMotorState[] presented = new PlayerMotorState[HistorySize];
    private readonly bool[] presentedRecorded = new bool[HistorySize];

    private PlayableOnlineLocalPathEchoPhase phase;
    private PlayerMotorState state;
    private PlayableOnlineLocalPathEchoSnapshot evidence;
    private bool hasEvidence;
    /// <summary>After an exit on a command, a gap or an event, no entry until a snapshot acknowledges this tick.</summary>
    private bool blocked;
    private uint blockedThroughTick;

    public PlayableOnlineLocalPathEcho(in PlayerMotorConfig motorConfig, IPlayableOnlineLocalPathEchoEnvironment pathEnvironment)
    {
        config = motorConfig;
        environment = pathEnvironment;
    }

    public PlayableOnlineLocalPathEchoPhase Phase => phase;

    public void Reset()
    {
        phase = PlayableOnlineLocalPathEchoPhase.Authority;
        state = default;
        evidence = default;
        hasEvidence = false;
        blocked = false;
        blockedThroughTick = 0U;
        System.Array.Clear(commandRecorded, 0, HistorySize);
        System.Array.Clear(presentedRecorded, 0, HistorySize);
    }

    public bool TryGetPose(out PlayableOnlineLocalPathEchoPose pose)
    {
        if (phase != PlayableOnlineLocalPathEchoPhase.Echo)
        {
            pose = default;
            return false;
        }
        pose = new PlayableOnlineLocalPathEchoPose
        {
            position = state.position,
            rotation = state.rotation,
            velocity = state.velocity
        };
        return true;
    }

    public PlayableOnlineLocalPathEchoTransition RecordCommand(in PlayableOnlineLocalPathEchoInput command)
    {
        int slot = (int)(command.tick % HistorySize);
        commands[slot] = command;
        commandRecorded[slot] = true;
        PlayableOnlineLocalPathEchoPhase previousPhase = phase;
        if (phase != PlayableOnlineLocalPathEchoPhase.Echo)
            return Transition(previousPhase, PlayableOnlineLocalPathEchoExitCause.None);
        PlayableOnlineLocalPathEchoExitCause cause = Advance(ref state, in command);
        if (cause != PlayableOnlineLocalPathEchoExitCause.None)
        {
            Exit(command.tick);
            return Transition(previousPhase, cause);
        }
        return Transition(previousPhase, PlayableOnlineLocalPathEchoExitCause.None);
    }

    /// <summary>
    /// Takes a snapshot's evidence. In the echo, the path is compared with the authoritative state
    /// at the acknowledged input, then re-based there and walked again up to the client tick; out
    /// of it, clean evidence lets the echo enter the same way.
    /// </summary>
    public PlayableOnlineLocalPathEchoTransition ObserveSnapshot(in PlayableOnlineLocalPathEchoSnapshot snapshot, uint clientTick)
    {
        PlayableOnlineLocalPathEchoPhase previousPhase = phase;
        // A reordered snapshot is older evidence than the one held.
        if (hasEvidence && IsTickAfter(evidence.snapshotSequence, snapshot.snapshotSequence))
            return Transition(previousPhase, PlayableOnlineLocalPathEchoExitCause.None);
        evidence = snapshot;
        hasEvidence = true;
        uint ack = snapshot.ackedInputTick;
        if (blocked && !IsTickAfter(blockedThroughTick, ack))
            blocked = false;

        var transition = new PlayableOnlineLocalPathEchoTransition();
        int ackSlot = (int)(ack % HistorySize);
        if (phase == PlayableOnlineLocalPathEchoPhase.Echo && presentedRecorded[ackSlot] && presented[ackSlot].fixedTick == ack)
        {
            PlayerMotorState echoed = presented[ackSlot];
            transition.hasAckComparison = true;
            transition.ackPositionError = Vector2.Distance(echoed.position, snapshot.motor.position);
            transition.ackRotationErrorDegrees = Quaternion.Angle(echoed.rotation, snapshot.motor.rotation);
            transition.ackVelocityError = Vector2.Distance(echoed.velocity, snapshot.motor.velocity);
        }

        PlayableOnlineLocalPathEchoExitCause cause = EvidenceCause(in snapshot);
        if (cause == PlayableOnlineLocalPathEchoExitCause.None && transition.hasAckComparison &&
            transition.ackPositionError > AckDivergenceLimit)
            cause = PlayableOnlineLocalPathEchoExitCause.AckDivergence;
        if (cause == PlayableOnlineLocalPathEchoExitCause.None && !blocked)
        {
            PlayerMotorState walked = snapshot.motor;
            walked.fixedTick = ack;
            presented[ackSlot] = walked;
            presentedRecorded[ackSlot] = true;
            uint tick = ack;
            while (cause == PlayableOnlineLocalPathEchoExitCause.None && IsTickAfter(clientTick, tick))
            {
                tick++;
                int slot = (int)(tick % HistorySize);
                if (commandRecorded[slot] && commands[slot].tick == tick)
                    cause = Advance(ref walked, in commands[slot]);
            }
            if (cause == PlayableOnlineLocalPathEchoExitCause.None)
            {
                state = walked;
                phase = PlayableOnlineLocalPathEchoPhase.Echo;
            }
            else if (phase != PlayableOnlineLocalPathEchoPhase.Echo)
            {
                // Refused entry: the authoritative pose simply stays.
                cause = PlayableOnlineLocalPathEchoExitCause.None;
            }
            else
            {
                Exit(tick);
            }
        }
        else if (phase == PlayableOnlineLocalPathEchoPhase.Echo)
        {
            phase = PlayableOnlineLocalPathEchoPhase.Authority;
        }
        else
        {
            cause = PlayableOnlineLocalPathEchoExitCause.None;
        }

        Fill(ref transition, previousPhase, cause);
        return transition;
    }

    /// <summary>The server saw a gap in the inputs: the path from that input on is not the one the server walks.</summary>
    public PlayableOnlineLocalPathEchoTransition NotifyInputGap(uint causalTick)
    {
        PlayableOnlineLocalPathEchoPhase previousPhase = phase;
        Exit(causalTick);
        return Transition(previousPhase, previousPhase == PlayableOnlineLocalPathEchoPhase.Echo
            ? PlayableOnlineLocalPathEchoExitCause.InputGap
            : PlayableOnlineLocalPathEchoExitCause.None);
    }

    /// <summary>
    /// A critical event reached the local actor. A game-over restart also forgets the evidence and
    /// the history, so the next round enters only from its own snapshots.
    /// </summary>
    public PlayableOnlineLocalPathEchoTransition NotifyAuthoritativeEvent(uint causalInputTick, bool gameOverRestart)
    {
        PlayableOnlineLocalPathEchoPhase previousPhase = phase;
        Exit(causalInputTick);
        if (gameOverRestart)
        {
            hasEvidence = false;
            evidence = default;
            System.Array.Clear(commandRecorded, 0, HistorySize);
            System.Array.Clear(presentedRecorded, 0, HistorySize);
        }
        if (previousPhase != PlayableOnlineLocalPathEchoPhase.Echo)
            return Transition(previousPhase, PlayableOnlineLocalPathEchoExitCause.None);
        return Transition(previousPhase, gameOverRestart
            ? PlayableOnlineLocalPathEchoExitCause.GameOverRestart
            : PlayableOnlineLocalPathEchoExitCause.AuthoritativeEvent);
    }

    public static string ExitCauseToken(PlayableOnlineLocalPathEchoExitCause cause)
    {
        switch (cause)
        {
            case PlayableOnlineLocalPathEchoExitCause.None: return "none";
            case PlayableOnlineLocalPathEchoExitCause.Reset: return "reset";
            case PlayableOnlineLocalPathEchoExitCause.InputGap: return "input-gap";
            case PlayableOnlineLocalPathEchoExitCause.AuthoritativeEvent: return "authoritative-event";
            case PlayableOnlineLocalPathEchoExitCause.GameOverRestart: return "game-over-restart";
            case PlayableOnlineLocalPathEchoExitCause.ActorNotAlive: return "actor-not-alive";
            case PlayableOnlineLocalPathEchoExitCause.CharacterHidden: return "character-hidden";
            case PlayableOnlineLocalPathEchoExitCause.StatusActive: return "status-active";
            case PlayableOnlineLocalPathEchoExitCause.PowerupActive: return "powerup-active";
            case PlayableOnlineLocalPathEchoExitCause.MovingSupport: return "moving-support";
            case PlayableOnlineLocalPathEchoExitCause.Teleported: return "teleported";
            case PlayableOnlineLocalPathEchoExitCause.LocalAction: return "local-action";
            case PlayableOnlineLocalPathEchoExitCause.AuthoritativeAction: return "authoritative-action";
            case PlayableOnlineLocalPathEchoExitCause.RemoteStatus: return "remote-status";
            case PlayableOnlineLocalPathEchoExitCause.SharedObstacle: return "shared-obstacle";
            case PlayableOnlineLocalPathEchoExitCause.NonBlockingContact: return "non-blocking-contact";
            case PlayableOnlineLocalPathEchoExitCause.SharedOccupancy: return "shared-occupancy";
            case PlayableOnlineLocalPathEchoExitCause.UnsafeSurface: return "unsafe-surface";
            case PlayableOnlineLocalPathEchoExitCause.OutOfBounds: return "out-of-bounds";
            case PlayableOnlineLocalPathEchoExitCause.DynamicObstacle: return "dynamic-obstacle";
            case PlayableOnlineLocalPathEchoExitCause.UnsupportedDynamicAuthority: return "unsupported-dynamic-authority";
            case PlayableOnlineLocalPathEchoExitCause.AckDivergence: return "ack-divergence";
            default: return "unknown";
        }
    }

    /// <summary>Walks one command forward, or names why it cannot be presented locally.</summary>
    private PlayableOnlineLocalPathEchoExitCause Advance(ref PlayerMotorState walked, in PlayableOnlineLocalPathEchoInput command)
    {
        if (command.actions != PlayableOnlineLocalPathEchoActionFlags.None)
            return PlayableOnlineLocalPathEchoExitCause.LocalAction;
        uint estimatedServerTick = unchecked(evidence.serverTick + (command.tick - evidence.ackedInputTick));
        PlayableOnlineLocalPathEchoClearance clearance = environment.ProbeLocalPath(
            in walked, command.move, estimatedServerTick, evidence.serverTick,
            evidence.remotePosition, evidence.remoteVelocity, evidence.remoteCollidable);
        if (clearance != PlayableOnlineLocalPathEchoClearance.Safe)
            return ClearanceCause(clearance);
        // The probe found the path clear, so the step runs without static collision.
        PlayableOnlineClientSimulation.Step(ref walked, in config, null, command.move, Vector2.zero, false, Vector2.zero, false);
        walked.fixedTick = command.tick;
        int slot = (int)(command.tick % HistorySize);
        presented[slot] = walked;
        presentedRecorded[slot] = true;
        return PlayableOnlineLocalPathEchoExitCause.None;
    }

    private void Exit(uint throughTick)
    {
        phase = PlayableOnlineLocalPathEchoPhase.Authority;
        if (!blocked || IsTickAfter(throughTick, blockedThroughTick))
            blockedThroughTick = throughTick;
        blocked = true;
    }

    private static PlayableOnlineLocalPathEchoExitCause EvidenceCause(in PlayableOnlineLocalPathEchoSnapshot snapshot)
    {
        if (!snapshot.actorAlive) return PlayableOnlineLocalPathEchoExitCause.ActorNotAlive;
        if (!snapshot.characterVisible) return PlayableOnlineLocalPathEchoExitCause.CharacterHidden;
        if (snapshot.statusActive) return PlayableOnlineLocalPathEchoExitCause.StatusActive;
        if (snapshot.powerupActive) return PlayableOnlineLocalPathEchoExitCause.PowerupActive;
        if (snapshot.movingSupportActive) return PlayableOnlineLocalPathEchoExitCause.MovingSupport;
        if (snapshot.authoritativeEvent) return PlayableOnlineLocalPathEchoExitCause.AuthoritativeEvent;
        if (snapshot.teleported) return PlayableOnlineLocalPathEchoExitCause.Teleported;
        if (snapshot.actions != PlayableOnlineLocalPathEchoActionFlags.None) return PlayableOnlineLocalPathEchoExitCause.AuthoritativeAction;
        if (snapshot.remoteStatusActive || snapshot.remotePowerupActive) return PlayableOnlineLocalPathEchoExitCause.RemoteStatus;
        return PlayableOnlineLocalPathEchoExitCause.None;
    }

    private static PlayableOnlineLocalPathEchoExitCause ClearanceCause(PlayableOnlineLocalPathEchoClearance clearance)
    {
        switch (clearance)
        {
            case PlayableOnlineLocalPathEchoClearance.SharedObstacle: return PlayableOnlineLocalPathEchoExitCause.SharedObstacle;
            case PlayableOnlineLocalPathEchoClearance.NonBlockingContact: return PlayableOnlineLocalPathEchoExitCause.NonBlockingContact;
            case PlayableOnlineLocalPathEchoClearance.SharedOccupancy: return PlayableOnlineLocalPathEchoExitCause.SharedOccupancy;
            case PlayableOnlineLocalPathEchoClearance.UnsafeSurface: return PlayableOnlineLocalPathEchoExitCause.UnsafeSurface;
            case PlayableOnlineLocalPathEchoClearance.OutOfBounds: return PlayableOnlineLocalPathEchoExitCause.OutOfBounds;
            case PlayableOnlineLocalPathEchoClearance.DynamicObstacle: return PlayableOnlineLocalPathEchoExitCause.DynamicObstacle;
            case PlayableOnlineLocalPathEchoClearance.Safe: return PlayableOnlineLocalPathEchoExitCause.None;
            default: return PlayableOnlineLocalPathEchoExitCause.UnsupportedDynamicAuthority;
        }
    }

    private PlayableOnlineLocalPathEchoTransition Transition(PlayableOnlineLocalPathEchoPhase previousPhase, PlayableOnlineLocalPathEchoExitCause cause)
    {
        var transition = new PlayableOnlineLocalPathEchoTransition();
        Fill(ref transition, previousPhase, cause);
        return transition;
    }

    private void Fill(ref PlayableOnlineLocalPathEchoTransition transition, PlayableOnlineLocalPathEchoPhase previousPhase, PlayableOnlineLocalPathEchoExitCause cause)
    {
        transition.previousPhase = previousPhase;
        transition.phase = phase;
        transition.enteredEcho = previousPhase != PlayableOnlineLocalPathEchoPhase.Echo && phase == PlayableOnlineLocalPathEchoPhase.Echo;
        transition.exitedEcho = previousPhase == PlayableOnlineLocalPathEchoPhase.Echo && phase != PlayableOnlineLocalPathEchoPhase.Echo;
        transition.exitCause = cause;
    }

    private static bool IsTickAfter(uint left, uint right)
    {
        return unchecked((int)(left - right)) > 0;
    }
}
