using System;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

// The server's capture of one authoritative tick: match, actors with their exact motor and action
// states, discs, pickups, decoys, the kept events and the dynamic registry.
public sealed partial class PlayableOnlineRuntime
{
    private int serverDynamicRefreshCursor;

    /// <summary>
    /// Fills the frame from the live world of serverTick. False when there is no game to capture.
    /// The causal scan of a departure captures the same way but is not shown to the trace and the
    /// replay, which already saw this tick's registry.
    /// </summary>
    private bool TryCaptureSnapshot(out PlayableOnlineSnapshotFrame frame)
    {
        frame = default(PlayableOnlineSnapshotFrame);
        if (!Singleton<GameManager>.InstanceExists || serverActorFrameScratch == null) return false;
        GameManager manager = Singleton<GameManager>.Instance;

        Array.Clear(serverActorSeenScratch, 0, serverActorSeenScratch.Length);
        if (manager.players != null)
        {
            foreach (Player player in manager.players)
            {
                if (player == null) continue;
                int slot = player.playerID;
                // The first player holding a seat wins it.
                if (slot < 0 || slot >= ActorCount || serverActorSeenScratch[slot]) continue;
                serverActorSeenScratch[slot] = true;
                NetInputSink sink = NetInputSink.ForSeat(slot);
                serverInputSinkScratch[slot] = sink;
                uint ackedInputTick = sink != null ? sink.LastAppliedInputTick : 0u;
                serverActorFrameScratch[slot] = CaptureServerActorFrame(player, slot, ackedInputTick);
                // The motor state is stamped with the input it acknowledges, never ahead of it.
                serverMotorStateScratch[slot] = player.G05CaptureMotorState(ackedInputTick);
                serverActionStateScratch[slot] = player.G05CaptureActionState();
            }
        }
        for (int slot = 0; slot < ActorCount; slot++)
        {
            if (serverActorSeenScratch[slot]) continue;
            // A seat without a player reads as dead, with nothing acknowledged.
            serverInputSinkScratch[slot] = null;
            serverActorFrameScratch[slot] = new PlayableOnlineActorFrame
            {
                Slot = slot,
                ActorState = Actor.ActorState.Dead,
                DisguiseIndex = -1
            };
            serverMotorStateScratch[slot] = default(PlayerMotorState);
            serverActionStateScratch[slot] = default(PlayableOnlineActionState);
        }
        matchTraceWireCaptureTick = serverTick;

        PlayableOnlineDiscFrame[] discs = CaptureServerDiscs(manager);
        PlayableOnlineSnapshotPowerupWireV14[] powerups = CaptureServerPowerups(manager);
        PlayableOnlineSnapshotDecoyWireV14[] decoys = CaptureServerDecoys(manager);

        // The match block is read after the discs, whose first sight in flight may append a throw.
        PlayableOnlineMatchFrame match = CaptureMatchFrame(manager);
        PlayableOnlineEventFrame[] events = serverEventFrameCache.Get(eventJournal.Count);
        eventJournal.CopyRecent(events);

        // Between levels (the next one still loading) there is no registry to carry.
        int registrySize = PlayableOnlineWorldReplication.IsDynamicRegistryLevelLive
            ? PlayableOnlineWorldReplication.DynamicRegistryCount : 0;
        if (serverDynamicRegistryStateScratch == null || serverDynamicRegistryStateScratch.Length < registrySize)
            serverDynamicRegistryStateScratch = new PlayableOnlineDynamicStateWireV14[registrySize];
        uint generation = 0u;
        int registryCount = registrySize > 0
            ? PlayableOnlineWorldReplication.CaptureDynamicRegistryFrame(serverTick, serverDynamicRegistryStateScratch, out generation)
            : 0;
        if (!captureIsPeerLeftCausalScan)
        {
            MatchTraceRegistryCaptured(registryCount);
            ReplayRegistryCaptured(registryCount);
        }
        // Each snapshot carries a few registry entries in turn, so every entry is refreshed
        // within CoverageEmissionCount snapshots.
        int stateCount = PlayableOnlineDynamicRefreshPolicyV14.StateCountForEmission(registryCount);
        for (int i = 0; i < stateCount; i++)
        {
            if (serverDynamicRefreshCursor >= registryCount) serverDynamicRefreshCursor = 0;
            serverDynamicStateScratch[i] = serverDynamicRegistryStateScratch[serverDynamicRefreshCursor++];
        }

        frame = new PlayableOnlineSnapshotFrame
        {
            SnapshotTick = serverTick,
            ServerTick = serverTick,
            Match = match,
            Actors = serverActorFrameScratch,
            Discs = discs,
            DiscTotalCount = discs.Length,
            DiscPageStart = 0,
            Powerups = powerups,
            Decoys = decoys,
            Events = events,
            DynamicTotalCount = registryCount,
            DynamicStates = serverDynamicStateScratch,
            DynamicStateCount = stateCount,
            CapturedMotorStates = serverMotorStateScratch,
            CapturedActionStates = serverActionStateScratch,
            CapturedDynamicRegistryStates = serverDynamicRegistryStateScratch,
            CapturedDynamicRegistryStateCount = registryCount,
            DynamicRegistryGeneration = generation
        };
        return true;
    }

    private static PlayableOnlineActorFrame CaptureServerActorFrame(Player player, int slot, uint ackedInputTick)
    {
        Vector2 position = player.transform.position;
        return new PlayableOnlineActorFrame
        {
            Slot = slot,
            Position = position,
            RotationDegrees = player.transform.eulerAngles.z,
            Velocity = player.velocity,
            ActorState = player.actorState,
            IsDashing = player.IsDashing,
            IsStunned = player.IsStunned,
            IsAiming = player.IsAiming,
            AimPower = player.aimPower,
            CharacterVisible = player.character == null || player.character.IsVisible,
            HeldDiscCount = player.HasDiscs,
            AckedInputTick = ackedInputTick,
            RetrieveCharge = QuantizeRetrieveCharge(player.retrieveCharge),
            StatusFlags = CaptureStatusFlags(player),
            ActivePowerup = player.activePowerup,
            ReversePowerupTimer = player.CaptureOnlineReversePowerupTimer(),
            DisguiseIndex = player.CaptureOnlineDisguiseIndex(),
            DisguiseSeed = player.CaptureOnlineDisguiseSeed(),
            CounterchargeRemaining = player.CounterchargeRemaining,
            RescueSpentThisRound = player.RescueSpentThisRound,
            DecoySpentThisRound = player.DecoySpentThisRound,
            ReviveProgressNormalized = player.ReviveProgressNormalized,
            TeleportTargetDiscId = CaptureTeleportTargetDiscId(player),
            IsInvulnerable = player.IsInvulnerable,
            IsSlimeTiming = player.IsSlimeTimingOnline
        };
    }

    private PlayableOnlineDiscFrame[] CaptureServerDiscs(GameManager manager)
    {
        int count = 0;
        if (manager.activeDiscs != null)
        {
            if (serverDiscFrameScratch == null || serverDiscFrameScratch.Length < manager.activeDiscs.Count)
                serverDiscFrameScratch = new PlayableOnlineDiscFrame[Math.Max(16, manager.activeDiscs.Count)];
            foreach (Disc disc in manager.activeDiscs)
            {
                if (disc == null || !disc.gameObject.activeInHierarchy) continue;
                uint id = GetOrAssignDiscEntityId(disc);
                Player owner = disc.DiscOwner;
                int ownerSlot = owner != null && owner.playerID >= 0 && owner.playerID < ActorCount ? owner.playerID : -1;
                // A disc first seen in flight gets its throw before it is shown.
                if (ownerSlot >= 0 && disc.movement == Projectile.Movement.Throwing)
                {
                    int discSlot = owner.thrownDiscs != null ? owner.thrownDiscs.IndexOf(disc) + 1 : 0;
                    RecordDiscThrowIfNeeded(id, ownerSlot, disc.movement, discSlot, disc.aimPower);
                }
                serverDiscFrameScratch[count++] = new PlayableOnlineDiscFrame
                {
                    EntityId = id,
                    OwnerSlot = ownerSlot,
                    Movement = disc.movement,
                    Position = disc.transform.position,
                    Velocity = disc.velocity,
                    RotationDegrees = disc.transform.eulerAngles.z,
                    CanBePickedUp = disc.canBePickedUp,
                    IsGolden = disc.IsGoldenDisc,
                    DiscPowerup = disc.discPowerup,
                    IsMiniDisc = disc.isMiniDisc,
                    PowerupTrailFlags = disc.CaptureOnlinePowerupTrailFlags(),
                    BankShotSpent = disc.BankShotSpent
                };
            }
        }
        if (serverDiscFrameCache == null)
            serverDiscFrameCache = new PlayableOnlineExactArrayCache<PlayableOnlineDiscFrame>(12);
        PlayableOnlineDiscFrame[] discs = serverDiscFrameCache.Get(count);
        if (count > 0) Array.Copy(serverDiscFrameScratch, discs, count);
        return discs;
    }

    private PlayableOnlineSnapshotPowerupWireV14[] CaptureServerPowerups(GameManager manager)
    {
        int count = 0;
        if (manager.spawnedPowerups != null)
        {
            foreach (GameObject spawned in manager.spawnedPowerups)
            {
                if (spawned == null || !spawned.activeInHierarchy || !spawned.TryGetComponent<Powerup>(out Powerup powerup)) continue;
                // Only a pickup with a live entity is shown; an exceptional power-up exists once.
                if (!powerupEntityLifecycle.TryResolve(powerup.GetInstanceID(), out uint entity)) continue;
                if (count >= serverPowerupFrameScratch.Length) break;
                serverPowerupFrameScratch[count++] = new PlayableOnlineSnapshotPowerupWireV14
                {
                    EntityId = entity,
                    Power = (int)powerup.power,
                    Position = powerup.transform.position,
                    State = (byte)(int)powerup.powerupState,
                    Flags = 0
                };
            }
        }
        PlayableOnlineSnapshotPowerupWireV14[] powerups = serverPowerupFrameCache.Get(count);
        if (count > 0) Array.Copy(serverPowerupFrameScratch, powerups, count);
        return powerups;
    }

    private PlayableOnlineSnapshotDecoyWireV14[] CaptureServerDecoys(GameManager manager)
    {
        int count = 0;
        if (manager.activeDecoys != null)
        {
            if (serverDecoyFrameScratch == null || serverDecoyFrameScratch.Length < manager.activeDecoys.Count)
                serverDecoyFrameScratch = new PlayableOnlineSnapshotDecoyWireV14[Math.Max(8, manager.activeDecoys.Count)];
            foreach (Decoy decoy in manager.activeDecoys)
            {
                if (decoy == null || !decoy.gameObject.activeInHierarchy) continue;
                if (!decoyEntityLifecycle.TryResolve(decoy.GetInstanceID(), out uint entity)) continue;
                serverDecoyFrameScratch[count++] = new PlayableOnlineSnapshotDecoyWireV14
                {
                    EntityId = entity,
                    OwnerSlot = decoy.owner != null ? decoy.owner.playerID : -1,
                    ActorState = (byte)(int)decoy.actorState,
                    Flags = DecoyWireFlags(decoy),
                    HeldDiscCount = (byte)Mathf.Clamp(decoy.HasDiscs, 0, 255),
                    Position = decoy.transform.position,
                    Velocity = decoy.velocity,
                    RotationDegrees = decoy.transform.eulerAngles.z,
                    ActivePowerup = (int)decoy.activePowerup
                };
            }
        }
        if (serverDecoyFrameCache == null)
            serverDecoyFrameCache = new PlayableOnlineExactArrayCache<PlayableOnlineSnapshotDecoyWireV14>(8);
        PlayableOnlineSnapshotDecoyWireV14[] decoys = serverDecoyFrameCache.Get(count);
        if (count > 0) Array.Copy(serverDecoyFrameScratch, decoys, count);
        return decoys;
    }

    /// <summary>
    /// Bits: 1 dashing, 2 can dash, 4 attacking, 8 out of bounds, 0x10 frozen, 0x20 shielded,
    /// 0x40 stunned (the order ReplaySnapshotProjection.DecoyFrame rebuilds).
    /// </summary>
    private static byte DecoyWireFlags(Decoy decoy)
    {
        byte flags = 0;
        if (decoy.IsDashing) flags |= 1;
        if (decoy.canDash) flags |= 2;
        if (decoy.IsAttacking) flags |= 4;
        if (decoy.isOutOfBounds) flags |= 8;
        if (decoy.IsFrozen) flags |= 0x10;
        if (decoy.IsShielded) flags |= 0x20;
        if (decoy.IsStunned) flags |= 0x40;
        return flags;
    }
}
