/*
 * Server-side hooks let gameplay code report authoritative outcomes: disc kills, disc pickups,
 * death types, killers, melee clashes and feedback, and player attacks. Each hook returns silently
 * unless this runtime is the initialized, non-failed server and every slot falls in
 * 0..ActorCount-1; it then appends a server event stamped with a freshly captured match frame.
 * Per-slot pending values (death type codes, killer slots, moving-floor crush causes) are stashed
 * by one call and read-and-cleared by a later one, so each value is used at most once. The second
 * half builds one peer's V28 snapshot wire frame from a captured snapshot, sanitizing powerup
 * words, trimming events and refusing frames that break wire rules, with refusals escalating to a
 * seat or match failure. Small helpers pack actor status bits and quantize the retrieve charge
 * into one byte.
 */
using System;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Credits a disc kill to authoritativeOwnerSlot, not to anything read from the disc. The
    /// victim must already be in the Dead state, so gameplay has to set that state before calling.
    /// The disc gets its entity id and a throw record, then a DiscDeath event is appended and the
    /// victim's slot is added to exactDiscDeathSlots.
    /// </summary>
    public static void NotifyAuthoritativeDiscKill(Disc disc, Actor victim, int authoritativeOwnerSlot)
    {
        PlayableOnlineRuntime runtime = Instance;
        var victimPlayer = victim as Player;
        if (runtime == null || !runtime.isServer || !runtime.initialized || runtime.failed ||
            disc == null || victimPlayer == null || victimPlayer.actorState != Actor.ActorState.Dead ||
            victimPlayer.playerID < 0 || victimPlayer.playerID >= runtime.ActorCount ||
            authoritativeOwnerSlot < 0 || authoritativeOwnerSlot >= runtime.ActorCount ||
            !GameManager.InstanceExists)
        {
            return;
        }

        uint entityId = runtime.GetOrAssignDiscEntityId(disc);
        int killerSlot = authoritativeOwnerSlot;
        // The throw record must exist before the death event that names this entity id; the 0
        // argument is passed unchanged to RecordDiscThrowIfNeeded.
        runtime.RecordDiscThrowIfNeeded(entityId, killerSlot, disc.movement, 0, disc.aimPower);
        PlayableOnlineMatchFrame match = runtime.CaptureMatchFrame(GameManager.Instance);
        // Drops any pending moving-floor crush cause for the victim, so a floor event cannot later
        // be attributed to a death that a disc caused.
        runtime.ClearFloorDeathCause(victimPlayer.playerID);
        // The death type code is read and reset here. If NotifyAuthoritativeDeathType was not
        // called for this death, the event carries 0.
        PlayableOnlineEventFrame evt = runtime.AppendServerEvent(
            PlayableOnlineEventType.DiscDeath, 0u, victimPlayer.playerID, killerSlot, entityId, match,
            runtime.ConsumeDeathTypeCode(victimPlayer.playerID));
        runtime.exactDiscDeathSlots.Add(victimPlayer.playerID);
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_KILL_SERVER entity=" + entityId +
                " victim=" + victimPlayer.playerID + " killer=" + killerSlot +
                " eventId=" + evt.EventId + " serverTick=" + runtime.serverTick +
                " score=" + match.Score0 + "-" + match.Score1);
        }
    }

    /// <summary>
    /// Records the first pickup of each disc entity id as a DiscPickup event. The event carries the
    /// disc's position and velocity and the collector's position. The owner slot is -1 when the
    /// disc has no owner.
    /// </summary>
    public static void NotifyAuthoritativeDiscPickedUp(Disc disc, Player collector)
    {
        PlayableOnlineRuntime runtime = Instance;
        if (runtime == null || !runtime.isServer || !runtime.initialized || runtime.failed ||
            disc == null || collector == null ||
            collector.playerID < 0 || collector.playerID >= runtime.ActorCount ||
            !GameManager.InstanceExists)
        {
            return;
        }

        uint entityId = runtime.GetOrAssignDiscEntityId(disc);
        // HashSet.Add returns false when the id is already present, so repeated notifications for
        // the same entity append only one pickup event.
        if (!runtime.recordedDiscPickups.Add(entityId))
        {
            return;
        }

        int ownerSlot = disc.DiscOwner != null ? disc.DiscOwner.playerID : -1;
        runtime.RecordDiscThrowIfNeeded(entityId, ownerSlot, disc.movement, 0, disc.aimPower);
        PlayableOnlineMatchFrame match = runtime.CaptureMatchFrame(GameManager.Instance);
        Vector2 discPosition = disc.transform.position;
        Vector2 collectorPosition = collector.transform.position;
        PlayableOnlineEventFrame evt = runtime.AppendServerEvent(
            PlayableOnlineEventType.DiscPickup, 0u, collector.playerID, ownerSlot, entityId, match,
            0, 0f, 0f, 0f, discPosition.x, discPosition.y, disc.velocity.x, disc.velocity.y,
            collectorPosition.x, collectorPosition.y);
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_PICKUP_SERVER entity=" + entityId +
                " collector=" + collector.playerID + " owner=" + ownerSlot +
                " eventId=" + evt.EventId + " serverTick=" + runtime.serverTick);
        }
        // Removes the instance-id-to-entity-id mapping, so a later lookup for this disc object no
        // longer finds this entity id in discEntityIds.
        runtime.discEntityIds.Remove(disc.GetInstanceID());
    }

    /// <summary>
    /// Stashes the victim's death type for the next death event on that slot, where
    /// ConsumeDeathTypeCode reads it and clears it.
    /// </summary>
    public static void NotifyAuthoritativeDeathType(Actor actor, Actor.DeathType deathType)
    {
        PlayableOnlineRuntime runtime = Instance;
        var player = actor as Player;
        if (runtime == null || !runtime.isServer || !runtime.initialized || runtime.failed ||
            player == null || player.playerID < 0 || player.playerID >= runtime.ActorCount)
        {
            return;
        }

        // Stored as enum value + 1 so that 0 can mean "nothing recorded". For example, underlying
        // value 4 is stored as 5, the code that TryConsumeFloorDeathCause looks for.
        runtime.lastDeathTypeCodes[player.playerID] = (byte)((int)deathType + 1);
    }

    /// <summary>
    /// Remembers who killed each victim slot until ConsumeKillerSlot reads it. Both actors must be
    /// Players inside the slot range.
    /// </summary>
    public static void NotifyAuthoritativeKiller(Actor victim, Actor killer)
    {
        PlayableOnlineRuntime runtime = Instance;
        var victimPlayer = victim as Player;
        var killerPlayer = killer as Player;
        if (runtime == null || !runtime.isServer || !runtime.initialized || runtime.failed ||
            runtime.lastKillerSlots == null || victimPlayer == null || killerPlayer == null ||
            victimPlayer.playerID < 0 || victimPlayer.playerID >= runtime.ActorCount ||
            killerPlayer.playerID < 0 || killerPlayer.playerID >= runtime.ActorCount)
        {
            return;
        }

        // Self-kills are ignored, so any earlier stored killer for the slot is left in place.
        if (killerPlayer.playerID == victimPlayer.playerID)
        {
            return;
        }

        runtime.lastKillerSlots[victimPlayer.playerID] = killerPlayer.playerID;
    }

    /// <summary>
    /// Diagnostic dump of a player's moving-floor context at a named stage. Once the guard passes,
    /// it logs unconditionally rather than only under verbose logging.
    /// </summary>
    public static void LogAuthoritativeFallFrame(Actor actor, string stage)
    {
        PlayableOnlineRuntime runtime = Instance;
        var player = actor as Player;
        if (runtime == null || !runtime.isServer || !runtime.initialized || runtime.failed ||
            player == null || player.playerID < 0 || player.playerID >= runtime.ActorCount)
        {
            return;
        }

        Transform parent = actor.transform.parent;
        // A parent counts as a floor only when it has the MovingFloor tag. Floor velocity is zero
        // when the parent is not a floor or has no MovingFloor component.
        bool parentIsFloor = parent != null && parent.CompareTag("MovingFloor");
        string parentName = parentIsFloor ? parent.name : "none";
        MovingFloor floor = parentIsFloor ? parent.GetComponent<MovingFloor>() : null;
        Vector2 floorVelocity = floor == null ? Vector2.zero : floor.velocity;
        string supportAtFallStart = string.IsNullOrEmpty(actor.movingFloorSupportAtFallStart)
            ? "none"
            : actor.movingFloorSupportAtFallStart;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_FALL_FRAME stage=" + stage + " slot=" + player.playerID +
            " serverTick=" + runtime.serverTick + " actorState=" + actor.actorState +
            " parent=" + (parent == null ? "none" : parent.name) +
            " movingFloor=" + parentName + " supportAtFallStart=" + supportAtFallStart +
            " movingFloorField=" + (actor.movingFloor == null ? "none" : actor.movingFloor.name) +
            " floorVelocity=" + floorVelocity.ToString("F3") +
            " visible=" + (actor.character != null && actor.character.IsVisible) +
            " position=" + ((Vector2)actor.transform.position).ToString("F3"));
    }

    /// <summary>
    /// Read-and-clear for a slot's pending death type code. It returns 0 for an out-of-range slot
    /// or when nothing was stashed.
    /// </summary>
    private byte ConsumeDeathTypeCode(int slot)
    {
        if (slot < 0 || slot >= lastDeathTypeCodes.Length)
        {
            return 0;
        }

        byte code = lastDeathTypeCodes[slot];
        // The reset makes each stored code usable by only one death event.
        lastDeathTypeCodes[slot] = 0;
        return code;
    }

    /// <summary>
    /// Read-and-clear for a victim's killer. It returns -1 when the array is missing, the slot is
    /// out of range, or no killer was recorded since the last reset.
    /// </summary>
    private int ConsumeKillerSlot(int slot)
    {
        if (lastKillerSlots == null || slot < 0 || slot >= lastKillerSlots.Length)
        {
            return -1;
        }

        int killer = lastKillerSlots[slot];
        lastKillerSlots[slot] = -1;
        return killer;
    }

    /// <summary>
    /// Resets every slot to -1 rather than 0, because 0 is a valid killer slot.
    /// </summary>
    private void ClearKillerSlots()
    {
        if (lastKillerSlots == null)
        {
            return;
        }

        for (int i = 0; i < lastKillerSlots.Length; i++)
        {
            lastKillerSlots[i] = -1;
        }
    }

    /// <summary>
    /// Copies each slot's raw points from the match frame. The destination needs at least
    /// ActorCount entries.
    /// </summary>
    private void CopyRawPointsTo(PlayableOnlineMatchFrame match, int[] destination)
    {
        for (int slot = 0; slot < ActorCount; slot++)
        {
            destination[slot] = match.GetRawPoints(slot);
        }
    }

    /// <summary>
    /// Remembers a moving-floor crush as the pending death cause for every slot whose bit is set in
    /// causalActorMask. A wrong event type or a zero entity or event id throws instead of being
    /// ignored.
    /// </summary>
    private void ObserveFloorDeathCause(in PlayableOnlineEventFrame evt, byte causalActorMask)
    {
        if (evt.Type != PlayableOnlineEventType.MovingFloorCrush ||
            evt.EntityId == 0u || evt.EventId == 0u)
        {
            throw new InvalidOperationException("floor-death-cause-event");
        }

        // Only crush events with StateCode 2 set a cause; other states leave the existing causes
        // untouched.
        if (evt.StateCode != 2)
        {
            return;
        }

        // Bit n of the byte mask selects slot n, so the mask can address slots 0..7 only. Mask
        // 0b101 marks slots 0 and 2, and a later crush overwrites an earlier cause for the same
        // slot.
        for (int slot = 0; slot < ActorCount; slot++)
        {
            if ((causalActorMask & (1 << slot)) != 0)
            {
                floorCauseEntityIds[slot] = evt.EntityId;
                floorCauseEventIds[slot] = evt.EventId;
                floorCauseServerTicks[slot] = evt.ServerTick;
            }
        }
    }

    /// <summary>
    /// Yields the pending crush cause for a dying slot: the crushing entity id plus the event id
    /// carried as int data. It succeeds only when the stashed death type code is 5.
    /// </summary>
    private bool TryConsumeFloorDeathCause(int slot, byte deathTypeCode,
        out uint entityId, out int causalEventData)
    {
        entityId = 0;
        causalEventData = 0;
        if (slot < 0 || slot >= ActorCount)
        {
            return false;
        }

        // Copy before clearing.
        uint candidateEntity = floorCauseEntityIds[slot];
        uint candidateEvent = floorCauseEventIds[slot];
        uint candidateTick = floorCauseServerTicks[slot];
        // The slot is cleared whether or not the checks below pass, so a stale or mismatched cause
        // cannot survive to match a later death.
        ClearFloorDeathCause(slot);
        // The serverTick < candidateTick test runs before the unsigned subtraction, so it cannot
        // wrap. With the cause seen at tick 100 and lifetime L, a death at tick 100+L still
        // qualifies, while one at 101+L does not.
        if (deathTypeCode != 5 ||
            candidateEntity == 0u || candidateEvent == 0u ||
            serverTick < candidateTick ||
            serverTick - candidateTick > FloorDeathCauseLifetimeTicks)
        {
            return false;
        }

        entityId = candidateEntity;
        // Event ids above int.MaxValue come out negative after the unchecked cast; the bits are
        // kept as they are.
        causalEventData = unchecked((int)candidateEvent);
        return true;
    }

    /// <summary>
    /// Drops a slot's pending crush cause once it can no longer explain a death.
    /// </summary>
    private void PruneFloorDeathCause(int slot, Actor.ActorState actorState)
    {
        if (slot < 0 || slot >= ActorCount ||
            floorCauseEventIds[slot] == 0u)
        {
            return;
        }

        uint seenTick = floorCauseServerTicks[slot];
        // A cause is dropped when its tick is zero, lies ahead of serverTick, or is older than the
        // lifetime. It is also dropped when the actor is Alive on a later tick than the crush,
        // meaning the player survived it. On the crush's own tick, a live actor keeps its cause.
        if (seenTick == 0u || serverTick < seenTick ||
            serverTick - seenTick > FloorDeathCauseLifetimeTicks ||
            (actorState == Actor.ActorState.Alive && serverTick > seenTick))
        {
            ClearFloorDeathCause(slot);
        }
    }

    private void ClearFloorDeathCause(int slot)
    {
        if (slot < 0 || slot >= ActorCount)
        {
            return;
        }

        floorCauseEntityIds[slot] = 0u;
        floorCauseEventIds[slot] = 0u;
        floorCauseServerTicks[slot] = 0u;
    }

    /// <summary>
    /// Clears every slot's crush cause at once.
    /// </summary>
    private void ClearFloorDeathCauses()
    {
        Array.Clear(floorCauseEntityIds, 0, floorCauseEntityIds.Length);
        Array.Clear(floorCauseEventIds, 0, floorCauseEventIds.Length);
        Array.Clear(floorCauseServerTicks, 0, floorCauseServerTicks.Length);
    }

    /// <summary>
    /// Appends a plain MeleeClash event at a finite impact point. The other slot is -1 when the
    /// other player is null or out of range, and the event's state byte is 0.
    /// </summary>
    public static void NotifyAuthoritativeMeleeClash(Player player, Player other, Vector2 impactPosition)
    {
        PlayableOnlineRuntime runtime = Instance;
        if (runtime == null || !runtime.isServer || !runtime.initialized || runtime.failed ||
            player == null || player.playerID < 0 || player.playerID >= runtime.ActorCount ||
            !IsFinite(impactPosition.x) || !IsFinite(impactPosition.y) ||
            !GameManager.InstanceExists)
        {
            return;
        }
        int otherSlot = other != null && other.playerID >= 0 && other.playerID < runtime.ActorCount ? other.playerID : -1;
        PlayableOnlineMatchFrame match = runtime.CaptureMatchFrame(GameManager.Instance);
        PlayableOnlineEventFrame evt = runtime.AppendServerEvent(
            PlayableOnlineEventType.MeleeClash, 0u, player.playerID, otherSlot, 0u,
            match, 0, 0f, 0f, 0f, impactPosition.x, impactPosition.y);
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_MELEE_CLASH_SERVER subject=" + player.playerID +
                " other=" + otherSlot + " eventId=" + evt.EventId +
                " impact=" + Format(impactPosition));
        }
    }

    /// <summary>
    /// Uses the same MeleeClash event type as a plain clash, but with a nonzero feedback state byte
    /// and a state value. Rejecting None keeps state 0 for plain clashes only. The pair must pass
    /// the V11 protocol validity check.
    /// </summary>
    public static void NotifyAuthoritativeMeleeFeedback(Actor subject, Actor other, Vector2 impactPosition,
        PlayableOnlineMeleeFeedbackState state, float stateValue = 0f)
    {
        PlayableOnlineRuntime runtime = Instance;
        var subjectPlayer = subject as Player;
        var otherPlayer = other as Player;
        if (runtime == null || !runtime.isServer || !runtime.initialized || runtime.failed ||
            subjectPlayer == null || subjectPlayer.playerID < 0 || subjectPlayer.playerID >= runtime.ActorCount ||
            state == PlayableOnlineMeleeFeedbackState.None ||
            !PlayableOnlineEventProtocolV11.IsValidMeleeFeedbackState((byte)state, stateValue) ||
            !IsFinite(impactPosition.x) || !IsFinite(impactPosition.y) ||
            !GameManager.InstanceExists)
        {
            return;
        }

        int otherSlot = otherPlayer != null && otherPlayer.playerID >= 0 &&
            otherPlayer.playerID < runtime.ActorCount ? otherPlayer.playerID : -1;
        PlayableOnlineMatchFrame match = runtime.CaptureMatchFrame(GameManager.Instance);
        PlayableOnlineEventFrame evt = runtime.AppendServerEvent(
            PlayableOnlineEventType.MeleeClash, 0u, subjectPlayer.playerID, otherSlot, 0u, match,
            (byte)state, 0f, 0f, stateValue, impactPosition.x, impactPosition.y);
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_MELEE_FEEDBACK_SERVER subject=" + subjectPlayer.playerID +
                " other=" + otherSlot + " state=" + (byte)state + " eventId=" + evt.EventId +
                " impact=" + Format(impactPosition));
        }
    }

    /// <summary>
    /// Records one BotAction event per attack input for attack variants 1..3. The event carries the
    /// variant as its entity id and a powerup mask derived from the active powerup and the variant.
    /// </summary>
    public static void NotifyAuthoritativePlayerAttack(Player player, int variant)
    {
        PlayableOnlineRuntime runtime = Instance;
        if (runtime == null || !runtime.isServer || !runtime.initialized || runtime.failed ||
            player == null || player.playerID < 0 || player.playerID >= runtime.ActorCount ||
            variant < 1 || variant > 3 || !GameManager.InstanceExists)
        {
            return;
        }

        // The bot anchor is advanced for every seat before resolving. When the seat yields no bot
        // anchor, the causal tick comes from the human input path below.
        runtime.AdvanceBotActionAnchor(player.playerID);
        if (!runtime.TryResolveBotEventAnchor(player.playerID, out uint causalTick))
        {
            NetInputSink inputSink = NetInputSink.ForSeat(player.playerID);
            // The player's active attack causal tick is preferred; the seat sink's last attack
            // input tick is used only when that tick is 0.
            causalTick = player.playerInput != null ? player.playerInput.ActiveAttackCausalTick : 0u;
            if (causalTick == 0u && inputSink != null)
            {
                causalTick = inputSink.LastAttackInputTick;
            }
            // Without a seat input sink, the attack is dropped even if the player supplied a
            // nonzero causal tick.
            if (inputSink == null || causalTick == 0u)
            {
                return;
            }
        }
        // Causal ticks must strictly increase per slot. A repeat notification for the same input
        // tick, or an older tick, appends nothing.
        if (causalTick <= runtime.lastRecordedAttackInputTicks[player.playerID])
        {
            return;
        }

        // The watermark advances before the event is appended. Counting the action happens only
        // for attacks that pass the dedup check.
        runtime.lastRecordedAttackInputTicks[player.playerID] = causalTick;
        runtime.CountBotSeatAction(player.playerID, false);
        PlayableOnlineMatchFrame match = runtime.CaptureMatchFrame(GameManager.Instance);
        PlayableOnlineEventFrame evt = runtime.AppendServerEvent(
            PlayableOnlineEventType.BotAction, causalTick, player.playerID, -1,
            unchecked((uint)variant), match, 0, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f,
            OnlinePowerupReplicationPolicy.MeleeAttackPowerMask(
                (int)player.activePowerup, variant));
        runtime.LogBenchBotSeatAction(player.playerID, false, causalTick, evt.EventId, variant);
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_ATTACK_SERVER slot=" + player.playerID +
                " variant=" + variant + " inputTick=" + causalTick + " eventId=" + evt.EventId +
                " serverTick=" + runtime.serverTick);
        }
    }

    /// <summary>
    /// Builds the V28 wire frame for one peer from a captured snapshot. It fills shared scratch
    /// buffers for actors and discs. Packed scores come from serverWirePackedScoreScratch, which
    /// this method reads but does not fill, so PackServerWireMatchScores must run first. A refused
    /// frame returns false after the refusal has been reported.
    /// </summary>
    private bool TryBuildSnapshotWireV28(PlayableOnlineRuntime.ServerPeer peer,
        in PlayableOnlineSnapshotFrame snapshot, out PlayableOnlineSnapshotWireFrameV28 wire)
    {
        // Exact self state exists only when both captured arrays are present and the peer's slot
        // indexes both. Otherwise defaults fill in, so the frame can still be built for the
        // refusal report below.
        bool haveExactState = snapshot.CapturedMotorStates != null &&
            snapshot.CapturedActionStates != null &&
            peer.Slot >= 0 && peer.Slot < snapshot.CapturedMotorStates.Length &&
            peer.Slot < snapshot.CapturedActionStates.Length;
        PlayerMotorState motor = haveExactState
            ? snapshot.CapturedMotorStates[peer.Slot]
            : default(PlayerMotorState);
        PlayableOnlineActionState action = haveExactState
            ? snapshot.CapturedActionStates[peer.Slot]
            : default(PlayableOnlineActionState);

        for (int slot = 0; slot < ActorCount; slot++)
        {
            PlayableOnlineActorFrame actor = snapshot.Actors[slot];
            // Bit 0x10 is the flag CaptureStatusFlags sets from IsDisguised; it is passed to the
            // packer as hiddenForSelf.
            bool hiddenForSelf = (actor.StatusFlags & 16) != 0;
            byte captureStatus = actor.StatusFlags;
            int powerupForWire = (int)actor.ActivePowerup;
            uint actorMetadata;
            // When the actor's powerup fields cannot be packed, the sanitizer supplies the powerup
            // value to send and a metadata word with the invalid sub-fields discarded.
            if (!OnlinePowerupReplicationPolicy.TryPackActorMetadata((int)actor.ActivePowerup,
                (int)actor.ReversePowerupTimer, actor.DisguiseIndex, (int)actor.DisguiseSeed,
                hiddenForSelf, actor.CounterchargeRemaining, actor.RescueSpentThisRound,
                actor.DecoySpentThisRound,
                actor.ReviveProgressNormalized,
                actor.ActorState == Actor.ActorState.Dead, out actorMetadata))
            {
                OnlinePowerupWireDiscardV28 actorDiscard;
                powerupForWire = OnlinePowerupReplicationPolicy.SanitizeActorMetadataForWire(
                    (int)actor.ActivePowerup, (int)actor.ReversePowerupTimer, actor.DisguiseIndex,
                    (int)actor.DisguiseSeed, hiddenForSelf, actor.CounterchargeRemaining,
                    actor.RescueSpentThisRound,
                    actor.DecoySpentThisRound,
                    actor.ReviveProgressNormalized,
                    actor.ActorState == Actor.ActorState.Dead, out actorMetadata,
                    out bool hiddenValid, out actorDiscard);
                // If the sanitizer rejects the hidden flag, bit 0x10 is cleared from the status
                // sent, so the status agrees with the metadata.
                if (!hiddenValid)
                {
                    captureStatus = (byte)(captureStatus & ~16);
                }
                // Counts the degraded word and logs only the first degraded actor word of the
                // runtime.
                ReportSnapshotPowerupDegraded(peer, true, "acteur=" + slot,
                    actorDiscard,
                    OnlinePowerupReplicationPolicy.DescribeInvalidActorMetadata((int)actor.ActivePowerup,
                    (int)actor.ReversePowerupTimer, actor.DisguiseIndex, (int)actor.DisguiseSeed,
                    hiddenForSelf, actor.CounterchargeRemaining, actor.ReviveProgressNormalized,
                    actor.ActorState == Actor.ActorState.Dead));
            }
            serverWireActorScratch[slot] = new PlayableOnlineSnapshotActorWireV28
            {
                Position = actor.Position,
                Velocity = actor.Velocity,
                RotationDegrees = actor.RotationDegrees,
                ActorState = (byte)actor.ActorState,
                HeldDiscCount = actor.HeldDiscCount,
                IsDashing = actor.IsDashing,
                IsStunned = actor.IsStunned,
                IsAiming = actor.IsAiming,
                CharacterVisible = actor.CharacterVisible,
                IsInvulnerable = actor.IsInvulnerable,
                IsSlimeTiming = actor.IsSlimeTiming,
                AimPower = actor.AimPower,
                RetrieveCharge = actor.RetrieveCharge,
                StatusFlags = captureStatus,
                ActivePowerup = powerupForWire,
                PowerupMetadata = actorMetadata
            };
        }

        OnlinePowerupWireDiscardV28 discPowerupDiscard;
        for (int discSlot = 0; discSlot < snapshot.Discs.Length; discSlot++)
        {
            PlayableOnlineDiscFrame disc = snapshot.Discs[discSlot];
            int discPowerup = (int)disc.DiscPowerup;
            // The wire flags are the trail flags plus bit 0x04 when a bank shot has been spent. An
            // invalid combination is replaced by the sanitizer's powerup and flags.
            byte discFlags = (byte)(disc.PowerupTrailFlags |
                (disc.BankShotSpent ? 0x04 : 0));
            if (!OnlinePowerupReplicationPolicy.IsValidDiscPowerupState(
                discPowerup, discFlags))
            {
                discPowerup = OnlinePowerupReplicationPolicy.SanitizeDiscPowerupStateForWire(
                    (int)disc.DiscPowerup, discFlags, out discFlags, out discPowerupDiscard);
                // discFlags was overwritten by the sanitizer, so the original flags are rebuilt
                // here for the detail text.
                ReportSnapshotPowerupDegraded(peer, false, "disque=" + disc.EntityId,
                    discPowerupDiscard,
                    OnlinePowerupReplicationPolicy.DescribeInvalidDiscPowerupState(
                    (int)disc.DiscPowerup, (byte)(disc.PowerupTrailFlags |
                    (disc.BankShotSpent ? 0x04 : 0))));
            }
            serverWireDiscScratch[discSlot] = new PlayableOnlineSnapshotDiscWireV14
            {
                EntityId = disc.EntityId,
                OwnerSlot = disc.OwnerSlot,
                Movement = (byte)disc.Movement,
                Position = disc.Position,
                Velocity = disc.Velocity,
                RotationDegrees = disc.RotationDegrees,
                CanBePickedUp = disc.CanBePickedUp,
                IsGolden = disc.IsGolden,
                DiscPowerup = discPowerup,
                PowerupStateFlags = discFlags,
                IsMiniDisc = disc.IsMiniDisc
            };
        }

        // The frame is assembled before any refusal check, so each refusal report can log its
        // counts. The event window comes from the peer's snapshot plan and may be trimmed further
        // below.
        wire = new PlayableOnlineSnapshotWireFrameV28
        {
            SnapshotTick = snapshot.SnapshotTick,
            SnapshotSequence = snapshot.SnapshotSequence,
            ServerTick = snapshot.ServerTick,
            GameState = (byte)snapshot.Match.GameState,
            CriticalWatermark = snapshot.Match.LatestCriticalEventId,
            HasMatchBlock = peer.SnapshotPlan.IncludeMatchBlock,
            RoundNumber = snapshot.Match.RoundNumber,
            WinnerSlot = snapshot.Match.WinnerSlot,
            PackedScores = serverWirePackedScoreScratch,
            Actors = serverWireActorScratch,
            Discs = serverWireDiscScratch,
            DiscTotalCount = snapshot.DiscTotalCount,
            DiscPageStart = snapshot.DiscPageStart,
            DiscCount = snapshot.Discs.Length,
            Powerups = snapshot.Powerups,
            PowerupCount = snapshot.Powerups.Length,
            Decoys = snapshot.Decoys,
            DecoyCount = snapshot.Decoys.Length,
            Events = snapshot.Events,
            EventStart = peer.SnapshotPlan.EventStart,
            EventCount = peer.SnapshotPlan.EventCount,
            DynamicTotalCount = snapshot.DynamicTotalCount,
            DynamicStates = snapshot.DynamicStates,
            DynamicStateCount = snapshot.DynamicStateCount,
            SelfExact = peer.SnapshotExactSelf,
            SelfAckedInputTick = snapshot.Actors[peer.Slot].AckedInputTick,
            SelfTeleportTargetDiscId = snapshot.Actors[peer.Slot].TeleportTargetDiscId,
            SelfMotorState = motor,
            SelfActionState = action
        };
        // Checks run in a fixed order: watermark, exact state present, finite action, motor
        // acknowledged, event trim, full validation, byte length. The first failure is the one
        // reported. The latest event must itself be critical, otherwise the frame is refused.
        if (snapshot.Match.LatestEventId != snapshot.Match.LatestCriticalEventId)
        {
            ReportSnapshotWireRefusal(peer,
                PlayableOnlineSnapshotRejectV28.NonCriticalWatermarkRequired, wire);
            return false;
        }
        if (!haveExactState)
        {
            ReportSnapshotWireRefusal(peer,
                PlayableOnlineSnapshotRejectV28.ExactSelfMissing, wire);
            return false;
        }
        // Action and motor validity are enforced only when this peer receives exact self state.
        if (wire.SelfExact && !action.HasFiniteValues())
        {
            ReportSnapshotWireRefusal(peer,
                PlayableOnlineSnapshotRejectV28.ExactSelfActionNotFinite, wire);
            return false;
        }
        // The motor state's fixed tick must not be after the acknowledged input tick; a motor
        // state ahead of the acknowledged input is refused.
        if (wire.SelfExact && (!IsValidMotorState(motor) ||
            IsTickAfter(motor.fixedTick, wire.SelfAckedInputTick)))
        {
            ReportSnapshotWireRefusal(peer,
                PlayableOnlineSnapshotRejectV28.ExactSelfMotorNotAcked, wire);
            return false;
        }
        // Trimming keeps the most recent events. With 10 events and capacity 6, EventStart moves
        // forward by 4 and the last 6 are kept. The trimmed count accumulates, and the warning is
        // logged only once per runtime.
        int eventCapacity = PlayableOnlineSnapshotWireV28.EventCapacity(ref wire, ActorCount);
        if (wire.EventCount > eventCapacity)
        {
            int trimmed = wire.EventCount - eventCapacity;
            wire.EventStart += trimmed;
            wire.EventCount = eventCapacity;
            SnapshotEventsTrimmed += trimmed;
            if (!serverSnapshotEventsTrimmedWarned)
            {
                serverSnapshotEventsTrimmedWarned = true;
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_EVENTS_TRIMMED slot=" + peer.Slot +
                    " snapshotTick=" + wire.SnapshotTick + " trimmed=" + trimmed +
                    " kept=" + wire.EventCount + " exactSelf=" + (wire.SelfExact ? 1 : 0) +
                    " action=suffixe-le-plus-recent session=continuing");
            }
        }
        // Validation runs after trimming so that it checks the counts actually sent.
        if (!PlayableOnlineSnapshotWireV28.Validate(ref wire, ActorCount, out var wireReject))
        {
            ReportSnapshotWireRefusal(peer, wireReject, wire);
            return false;
        }
        int byteCount = PlayableOnlineSnapshotWireV28.ByteCount(ref wire, ActorCount);
        // A negative byte count or one above 1200 bytes is refused as unsafe.
        if (byteCount < 0 || byteCount > 1200)
        {
            ReportSnapshotWireRefusal(peer,
                PlayableOnlineSnapshotRejectV28.WireLengthUnsafe, wire);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Packs each slot's score, suicides and team kills into the scratch array that
    /// TryBuildSnapshotWireV28 sends. The wire helper's clamped packing handles out-of-range
    /// values.
    /// </summary>
    private void PackServerWireMatchScores(in PlayableOnlineMatchFrame match)
    {
        for (int slot = 0; slot < ActorCount; slot++)
        {
            serverWirePackedScoreScratch[slot] = PlayableOnlineSnapshotWireV28.PackScoreClamped(
                match.GetScore(slot), match.GetSuicides(slot), match.GetTeamKills(slot));
        }
    }

    /// <summary>
    /// Only bit 0x1 of the client capabilities decides exact self state here.
    /// </summary>
    private bool ResolveExactSelf(PlayableOnlineRuntime.ServerPeer peer)
    {
        // Server-wide override wins; otherwise the client's greeting decides. An un-greeted peer
        // is treated as non-capable.
        return matchTuning.ExactSelfForAll ||
            (peer.ClientCapabilitiesReceived &&
             (peer.ClientCapabilities & 1u) != 0u);
    }

    /// <summary>
    /// Every degraded powerup word is counted. An error is logged only for the first actor word and
    /// the first disc word over the runtime's lifetime. The packet is still sent with the discarded
    /// sub-field.
    /// </summary>
    private void ReportSnapshotPowerupDegraded(PlayableOnlineRuntime.ServerPeer peer, bool actorWord,
        string entity, OnlinePowerupWireDiscardV28 discarded, string detail)
    {
        SnapshotPowerupWordsDegraded++;
        bool already = actorWord ? serverActorPowerupDegradedWarned : serverDiscPowerupDegradedWarned;
        if (already)
        {
            return;
        }
        if (actorWord)
        {
            serverActorPowerupDegradedWarned = true;
        }
        else
        {
            serverDiscPowerupDegradedWarned = true;
        }
        Debug.LogError(
            "[SOLVEDEXNet] PLAYABLE_SNAPSHOT_POWERUP_DEGRADED slot=" + peer.Slot +
            " cause=" + (actorWord ? "acteur-bonus" : "disque-bonus") + " " + entity +
            " ecarte=" + OnlinePowerupReplicationPolicy.DescribeWireDiscard(discarded) +
            " detail=[" + detail + "] action=sous-champ-ecarte-copie-filaire session=continuing");
    }

    /// <summary>
    /// Counts the refusal and lets the peer's emission tracker decide whether the refusal streak
    /// escalates. Only this packet is dropped unless escalation says otherwise.
    /// </summary>
    private void ReportSnapshotWireRefusal(PlayableOnlineRuntime.ServerPeer peer,
        PlayableOnlineSnapshotRejectV28 refusal, in PlayableOnlineSnapshotWireFrameV28 wire)
    {
        SnapshotWireRefusals++;
        bool seatScoped = PlayableOnlineSnapshotWireV28.IsSeatScopedWireRefusal(refusal);
        PlayableOnlineSnapshotWireEscalationV28 escalation =
            peer.SnapshotEmission.RegisterWireRefusal(refusal);
        // Logs once per refusal kind; the flag array is indexed by the enum value. The logged
        // streak already includes this refusal, because RegisterWireRefusal ran first.
        if (!serverSnapshotWireRefusalReported[(int)refusal])
        {
            serverSnapshotWireRefusalReported[(int)refusal] = true;
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_WIRE_REFUSED slot=" + peer.Slot +
                " cause=" + PlayableOnlineSnapshotWireV28.Describe(refusal) +
                " snapshotTick=" + wire.SnapshotTick + " serverTick=" + wire.ServerTick +
                " watermark=" + wire.CriticalWatermark + " events=" + wire.EventCount +
                " discs=" + wire.DiscCount + "/" + wire.DiscTotalCount +
                " decoys=" + wire.DecoyCount + " dynamic=" + wire.DynamicStateCount + "/" +
                wire.DynamicTotalCount + " exactSelf=" + (wire.SelfExact ? 1 : 0) +
                " scope=" + (seatScoped ? "seat" : "match") +
                " consecutive=" + peer.SnapshotEmission.WireRefusalStreak +
                " action=paquet-jete-pas-la-pompe session=continuing");
        }

        if (escalation == PlayableOnlineSnapshotWireEscalationV28.None)
        {
            return;
        }

        string cause = PlayableOnlineSnapshotWireV28.Describe(
            peer.SnapshotEmission.WireRefusalEscalationCause);
        int streak = peer.SnapshotEmission.WireRefusalStreak;
        // A match-global escalation throws InvalidOperationException out through
        // TryBuildSnapshotWireV28 to its caller.
        if (escalation == PlayableOnlineSnapshotWireEscalationV28.MatchGlobal)
        {
            throw new InvalidOperationException("snapshot-wire-refused-persistent scope=match cause=" +
                cause + " consecutive=" + streak + " slot=" + peer.Slot);
        }

        // Any other escalation is seat-scoped: the peer is marked for deferred fail-close.
        string pendingReason =
            "snapshot-wire-refused-persistent scope=seat cause=" + cause + " consecutive=" + streak;
        // Logs only when the peer was newly marked; the survivor count excludes this peer.
        if (TryMarkPeerFailClosePending(peer, pendingReason))
        {
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_SNAPSHOT_WIRE_REFUSED_PERSISTENT slot=" + peer.Slot +
                " reason=" + pendingReason + " action=fail-close-peer-deferred survivors=" +
                (ConnectedCount() - 1));
        }
    }

    /// <summary>
    /// Bit layout: 0x01 hidden, 0x02 squished, 0x04 burnt, 0x08 slimed, 0x10 disguised, 0x20
    /// frozen, 0x40 chip parity, 0x80 on fire. A hidden player who is on fire yields 0x81. The
    /// character bits stay 0 when there is no character.
    /// </summary>
    private static byte CaptureStatusFlags(Player player)
    {
        byte status = 0;
        if (player.IsHidden) status |= 1;
        if (player.IsDisguised) status |= 0x10;
        if (player.IsFrozen) status |= 0x20;
        if (player.OnlineChipParity) status |= 0x40;
        if (player.character != null)
        {
            if (player.character.IsSquished) status |= 2;
            if (player.character.IsBurnt) status |= 4;
            if (player.character.IsSlimed) status |= 8;
        }
        if (player.isOnFire)
        {
            status |= 0x80;
        }
        return status;
    }

    private static byte QuantizeRetrieveCharge(float charge)
    {
        // NaN fails the <= test, so the explicit IsNaN and IsInfinity checks are what map those
        // inputs to 0.
        if (charge <= 0f || float.IsNaN(charge) || float.IsInfinity(charge)) return 0;
        // Scales 0..1.4 onto 1..255 and rounds up, so any positive charge stays nonzero. A charge
        // of 0.7 gives ceil(127.5) = 128, 0.0001 gives 1, and anything at or above 1.4 gives 255.
        return (byte)Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(charge / 1.4f) * 255f), 1, 255);
    }

    /// <summary>Decodes the one-byte retrieve charge into the canonical 0..1.4 scale.</summary>
    public static float DequantizeRetrieveCharge(byte quantized)
    {
        // Because quantizing rounds up, the decoded value is at least the original charge and
        // exceeds it by at most one step, about 0.0055. For example, 128 decodes to about 0.7027.
        return quantized / 255f * 1.4f;
    }
}
