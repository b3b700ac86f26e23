/*
 * Presents server-authored round-end, death, powerup, disc-explosion and teleport events on the
 * client, as part of the match bootstrap component. A round-end event waits in the pending fields
 * until no other round-end presentation is running. It is then copied into the latest match frame
 * and starts either the match-end ceremony coroutine, which chains into the round-score coroutine,
 * or the round-score coroutine directly. A real-time watchdog lets
 * RecoverStalledRoundTransitionCover close the round if that presentation stalls. Floor deaths
 * wait in two dictionaries keyed by event id, with a standing count frozen at queue time, until a
 * PlayerDied floor action releases them into ApplyPlayerDeathPresentation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Consumes the buffered round-end event at most once per call. It exits while another
    /// round-end presentation is active, so callers can simply retry later.
    /// </summary>
    private void TryPresentPendingRoundEnd()
    {
        if (!pendingRoundEndAvailable)
        {
            return;
        }
        // pendingRoundEndAvailable is left true here, so the same buffered event is picked up by a
        // later call once clientRoundEndPresented is cleared.
        if (clientRoundEndPresented)
        {
            // Une présentation de fin de manche est déjà en cours: l’événement demeure bufferisé
            // et sera présenté plus tard.
            pendingRoundEndWasDeferred = true;
            return;
        }

        // The flag is cleared before the try block, so an exception below fails closed once
        // instead of re-presenting the same event on every retry.
        pendingRoundEndAvailable = false;
        PlayableOnlineEventFrame roundEndEvent = pendingRoundEndEvent;
        uint snapshotTick = pendingRoundEndSnapshotTick;
        // The deferred flag only drives this recovery log; it does not change which path is taken
        // below.
        if (pendingRoundEndWasDeferred)
        {
            pendingRoundEndWasDeferred = false;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_ROUND_END_PRESENTATION_RECOVERED slot=" + runtime.LocalSlot
                + " round=" + roundEndEvent.RoundNumber + " snapshotTick=" + snapshotTick);
        }
        try
        {
            // The round number, scores and suicide and team-kill penalties from the event are
            // written over the latest match frame for every session slot. The event's Scores must
            // therefore cover SessionActorCount entries, or the exception path below is taken.
            PlayableOnlineMatchFrame scoreFrame = latestMatch;
            scoreFrame.RoundNumber = roundEndEvent.RoundNumber;
            for (int slot = 0; slot < runtime.SessionActorCount; slot++)
            {
                scoreFrame.SetScore(slot, roundEndEvent.Scores[slot]);
                scoreFrame.SetPenalties(slot,
                    PlayableOnlineEventProtocolV11.ScorePenaltyAt(roundEndEvent.Suicides, slot),
                    PlayableOnlineEventProtocolV11.ScorePenaltyAt(roundEndEvent.TeamKills, slot));
            }
            if (Singleton<AudioManager>.InstanceExists)
            {
                Singleton<AudioManager>.Instance.SetGameplayMusicState(AudioManager.GameplayMusicState.RoundEnd);
            }
            // A buffered match end wins over the frame's winner: with pendingMatchEndWinnerSlot 2
            // and scoreFrame.WinnerSlot 1, slot 2 is used. A negative frame winner and no buffered
            // match end means a plain round.
            if (hasPendingMatchEnd || scoreFrame.WinnerSlot >= 0)
            {
                int winnerSlot = hasPendingMatchEnd ? pendingMatchEndWinnerSlot : scoreFrame.WinnerSlot;
                // Clearing the buffered match end here makes it apply to this round end only.
                hasPendingMatchEnd = false;
                // The ceremony coroutine is not stored; it stores the round-score routine it
                // starts itself, which is the one the watchdog can stop.
                StartCoroutine(PresentAuthoritativeMatchEnd(snapshotTick, roundEndEvent, scoreFrame, winnerSlot));
            }
            else
            {
                // The false argument marks a plain round end, where the match-end ceremony passes
                // true.
                clientRoundPresentationRoutine = StartCoroutine(PresentAuthoritativeRoundScore(
                    snapshotTick, roundEndEvent, scoreFrame, false));
            }
        }
        catch (Exception projectionException)
        {
            // Any exception while projecting scores or starting the presentation is logged with
            // its site and ends the session through FailClosed, rather than leaving the round
            // half-presented.
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_ROUND_END_PRESENTATION_EXCEPTION type="
                + projectionException.GetType().Name + " message=" + projectionException.Message
                + " round=" + roundEndEvent.RoundNumber + " snapshotTick=" + snapshotTick
                + " site=" + FormatExceptionSite(projectionException, 3));
            FailClosed("round-end-presentation-exception");
        }
    }

    /// <summary>
    /// The deadline is measured in real seconds from now: at realtimeSinceStartup 100 with a 5 s
    /// budget, the cover is overdue from 105 on.
    /// </summary>
    private void ArmRoundTransitionCoverWatchdog()
    {
        clientRoundTransitionCoverArmed = true;
        // Watchdog EN TEMPS RÉEL: Time.realtimeSinceStartup ignore le timescale de jeu.
        clientRoundTransitionCoverDeadline
            = Time.realtimeSinceStartup + RoundTransitionCoverWatchdogSeconds;
    }

    /// <summary>
    /// A zero deadline together with the armed flag off keeps RoundTransitionCoverIsOverdue false
    /// until the watchdog is re-armed.
    /// </summary>
    private void DisarmRoundTransitionCoverWatchdog()
    {
        clientRoundTransitionCoverArmed = false;
        clientRoundTransitionCoverDeadline = 0f;
    }

    /// <summary>
    /// The cover counts as overdue only if every condition holds: the watchdog is armed, a
    /// round-end presentation has started, the transition has not yet been covered, and real time
    /// has reached the deadline.
    /// </summary>
    private bool RoundTransitionCoverIsOverdue()
    {
        return clientRoundTransitionCoverArmed && clientRoundEndPresented
            && !clientRoundTransitionCovered
            && Time.realtimeSinceStartup >= clientRoundTransitionCoverDeadline;
    }

    /// <summary>
    /// Forces the round transition to finish when the presentation coroutine has died or stalled.
    /// The coroutine is stopped first so it cannot resume and act on a round that has already been
    /// cleaned up.
    /// </summary>
    private void RecoverStalledRoundTransitionCover()
    {
        // Computed before DisarmRoundTransitionCoverWatchdog zeroes the deadline, otherwise the
        // logged delay would be the full real time since startup.
        float lateByRealSeconds
            = Time.realtimeSinceStartup - clientRoundTransitionCoverDeadline;
        if (clientRoundPresentationRoutine != null)
        {
            StopCoroutine(clientRoundPresentationRoutine);
            clientRoundPresentationRoutine = null;
        }
        // The game is set to Menu and the time scale is restored to 1 before CleanUpRound, so no
        // gameplay continues at a slowed or frozen scale during cleanup.
        gameManager.gameState = GameManager.GameState.Menu;
        if (Singleton<TimeKeeper>.InstanceExists)
        {
            Singleton<TimeKeeper>.Instance.SetTimeScale(1f);
        }
        if (uiManager != null)
        {
            uiManager.DisableGameplayCanvas();
        }
        gameManager.CleanUpRound();
        // Marking the transition covered makes RoundTransitionCoverIsOverdue return false from now
        // on, so recovery runs once per armed watchdog.
        clientRoundTransitionCovered = true;
        DisarmRoundTransitionCoverWatchdog();
        // Flags the score presentation as degraded while the session continues.
        clientRoundScorePresentationDegraded = true;
        Debug.LogError("[SOLVEDEXNet] PLAYABLE_ROUND_TRANSITION_COVER_WATCHDOG slot=" + runtime.LocalSlot
            + " round=" + gameManager.roundNumber
            + " budget=" + F(RoundTransitionCoverWatchdogSeconds)
            + " retard=" + F(lateByRealSeconds)
            + " cause=coroutine-de-presentation-morte-ou-bloquee"
            + " consequence=couverture-terminee-par-le-filet session=continuing");
    }

    /// <summary>
    /// Returns true when the death is queued or was already queued, and false when world
    /// replication rejects it during a level window. A missing seat throws before the duplicate
    /// check runs.
    /// </summary>
    private bool QueueFloorDeathPresentation(in PlayableOnlineEventFrame evt)
    {
        if (!puppets.TryGetValue(evt.SubjectSlot, out PlayableOnlinePuppet owner) || owner == null)
        {
            throw new InvalidOperationException("floor-death-presentation-seat");
        }
        // A repeated event id is treated as already handled, so delivering the same event twice
        // never holds the puppet twice.
        if (pendingFloorDeathEvents.ContainsKey(evt.EventId))
        {
            return true;
        }
        // When replication does not accept the floor death, nothing is buffered and the event is
        // only logged as skipped.
        if (!PlayableOnlineWorldReplication.ObserveClientFloorDeath(in evt))
        {
            LogWorldEventSkippedDuringLevelWindow(in evt, "floor-death");
            return false;
        }
        pendingFloorDeathEvents.Add(evt.EventId, evt);
        // Standing figé: exclut les morts causales et les morts de sol en attente.
        pendingFloorDeathStanding[evt.EventId] = StandingPuppetCount();
        // The owner keeps its death visual on hold until ApplyFloorPresentationActions releases it
        // for the same event id.
        owner.HoldAuthoritativeFloorDeath(evt.EventId);
        return true;
    }

    private void LogWorldEventSkippedDuringLevelWindow(
        in PlayableOnlineEventFrame evt, string site)
    {
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_WORLD_EVENT_SKIPPED_LEVEL_MISSING slot=" + runtime.LocalSlot
            + " site=" + site + " eventId=" + evt.EventId + " type=" + evt.Type
            + " entity=" + evt.EntityId + " subject=" + evt.SubjectSlot
            + " serverTick=" + evt.ServerTick + " scene="
            + (levelManager == null ? "n/a" : levelManager.currentScene ?? "null"));
    }

    /// <summary>
    /// Walks the floor actions prepared in floorActionScratch and turns them into puppet
    /// presentation. Any action that names a missing seat, an unknown kind or an unmatched pending
    /// death throws.
    /// </summary>
    private void ApplyFloorPresentationActions()
    {
        for (int i = 0; i < floorActionScratch.Count; i++)
        {
            PlayableOnlineFloorPresentationActionV15 action = floorActionScratch[i];
            // The floor-state action has no actor and needs no seat lookup, so it is skipped
            // before the puppet check.
            if (action.Kind == PlayableOnlineFloorPresentationActionKindV15.FloorState)
            {
                continue;
            }
            if (!puppets.TryGetValue(action.ActorSlot, out PlayableOnlinePuppet puppet) || puppet == null)
            {
                throw new InvalidOperationException("floor-action-presentation-seat");
            }
            // A falling action only animates the fall; the death itself arrives later as a
            // separate PlayerDied action.
            if (action.Kind == PlayableOnlineFloorPresentationActionKindV15.ActorFalling)
            {
                puppet.ApplyAuthoritativeFloorFalling(action.EventId, action.ServerTick);
                continue;
            }
            if (action.Kind != PlayableOnlineFloorPresentationActionKindV15.PlayerDied)
            {
                throw new InvalidOperationException("floor-action-presentation-kind");
            }

            // The buffered event must match the action's actor and entity as well as its id; a
            // mismatch throws rather than presenting the wrong death.
            if (!pendingFloorDeathEvents.TryGetValue(action.EventId, out PlayableOnlineEventFrame evt)
                || evt.SubjectSlot != action.ActorSlot || evt.EntityId != action.EntityId)
            {
                throw new InvalidOperationException("floor-death-presentation-event");
            }
            // The hold is released before the death presentation plays, so the puppet is free to
            // show it.
            puppet.ReleaseAuthoritativeFloorDeath(evt.EventId);
            if (!pendingFloorDeathStanding.TryGetValue(action.EventId, out int frozenStanding))
            {
                throw new InvalidOperationException("floor-death-presentation-standing");
            }
            // The standing count frozen at queue time is used instead of a fresh count. Deaths
            // that became pending or causal after this one therefore do not lower the number shown
            // for it.
            pendingFloorDeathStanding.Remove(action.EventId);
            ApplyPlayerDeathPresentation(action.ServerTick, in evt, frozenStanding);
            // The event is removed only after presentation. By then the slot is in
            // causallyDeadOwnerSlots, so StandingPuppetCount keeps excluding it.
            pendingFloorDeathEvents.Remove(action.EventId);
        }
    }

    /// <summary>
    /// Plays a player's death, either from a released floor death or directly. A negative frozen
    /// count means the standing count is taken live after the subject is marked dead.
    /// </summary>
    private void ApplyPlayerDeathPresentation(uint presentationTick, in PlayableOnlineEventFrame evt, int frozenStandingAfterDeath)
    {
        if (!puppets.TryGetValue(evt.SubjectSlot, out PlayableOnlinePuppet puppet) || puppet == null)
        {
            throw new InvalidOperationException("death-presentation-seat");
        }
        // The slice source is resolved before the death is recorded, while the disc and attacker
        // puppets are still in their current state.
        bool hasSliceSource = TryResolveDeathSliceSource(in evt, out Vector2 sliceSource);
        // Recording the death before counting excludes the subject from StandingPuppetCount, and
        // the subject's pending owner-death transition is dropped because the death is now
        // applied.
        causallyDeadOwnerSlots.Add(evt.SubjectSlot);
        pendingOwnerDeathTransitions.Remove(evt.SubjectSlot);
        // Every disc puppet is told about the owner's death and decides for itself whether the
        // slot concerns it.
        foreach (KeyValuePair<uint, PlayableOnlineDiscPuppet> discPuppet in discPuppets)
        {
            if (discPuppet.Value != null)
            {
                discPuppet.Value.ApplyOwnerDeath(evt.SubjectSlot);
            }
        }
        // Example: frozen value 2 is used as is, while -1 falls back to a live count that already
        // excludes this subject.
        int standingAfterDeath = frozenStandingAfterDeath >= 0 ? frozenStandingAfterDeath : StandingPuppetCount();
        Vector2 directedVelocity = OnlineDeathSlicePolicy.Resolve(
            puppet.PresentationPosition, hasSliceSource, sliceSource,
            puppet.PresentationPlayer != null ? puppet.PresentationPlayer.velocity : Vector2.zero);
        bool splashRequested = SOLVEDEX.Recompenses.VfxCosmetiques.LEclaboussureDuKoSeTait(
            puppet.PresentationPlayer, ResolveCosmeticDiscKiller(in evt));
        puppet.PlayDeathPresentation(presentationTick, evt.StateCode, standingAfterDeath,
            directedVelocity,
            evt.ServerTick, splashRequested);
        // Cosmetic effects get a zero direction when no slice source exists, even if the slice
        // policy produced a velocity from the player's own motion.
        Vector2 cosmeticDirection = hasSliceSource ? directedVelocity : Vector2.zero;
        SOLVEDEX.Recompenses.VfxCosmetiques.KoParUnFrisbee(puppet.PresentationPlayer,
            ResolveCosmeticDiscKiller(in evt), cosmeticDirection);
        SOLVEDEX.Recompenses.VfxCosmetiques.Mort(puppet.PresentationPlayer, cosmeticDirection,
            ResolveCosmeticDiscKiller(in evt));
    }

    /// <summary>
    /// Returns the player who owns the killing disc, or null when there is no entity, when the
    /// event carries a floor-death cause, or when the disc or its owner's seat cannot be found.
    /// </summary>
    private Player ResolveCosmeticDiscKiller(in PlayableOnlineEventFrame evt)
    {
        if (evt.EntityId == 0u
            || PlayableOnlineEventProtocolV11.TryGetFloorDeathCause(
                in evt, out _, out _))
        {
            return null;
        }
        if (!discPuppets.TryGetValue(evt.EntityId, out PlayableOnlineDiscPuppet disc)
            || disc == null
            || !puppets.TryGetValue(disc.OwnerSlot, out PlayableOnlinePuppet owner)
            || owner == null)
        {
            return null;
        }
        return owner.PresentationPlayer;
    }

    /// <summary>
    /// Prefers the killing disc's position when the death is not a floor death and the disc puppet
    /// exists. Otherwise it uses the other slot's puppet, unless that slot is negative or is the
    /// victim itself.
    /// </summary>
    private bool TryResolveDeathSliceSource(in PlayableOnlineEventFrame evt, out Vector2 sourcePosition)
    {
        sourcePosition = Vector2.zero;
        if (!PlayableOnlineEventProtocolV11.TryGetFloorDeathCause(in evt, out _, out _)
            && evt.EntityId != 0u
            && discPuppets.TryGetValue(evt.EntityId, out PlayableOnlineDiscPuppet disc)
            && disc != null)
        {
            sourcePosition = disc.PresentationPosition;
            return true;
        }
        if (evt.OtherSlot < 0 || evt.OtherSlot == evt.SubjectSlot)
        {
            return false;
        }
        if (!puppets.TryGetValue(evt.OtherSlot, out PlayableOnlinePuppet attacker) || attacker == null)
        {
            return false;
        }
        sourcePosition = attacker.PresentationPosition;
        return true;
    }

    /// <summary>
    /// Counts puppets that are present, not causally dead and without a pending floor death. In
    /// team mode the result is the number of teams with someone standing rather than the number of
    /// players.
    /// </summary>
    private int StandingPuppetCount()
    {
        int authoritativeCount = 0;
        // Team id 0 is used while frozen teams are unpublished, which the roster policy is
        // expected to treat as free-for-all, giving teamSizes null.
        int teamModeId = OnlineFrozenTeams.IsPublished ? OnlineFrozenTeams.TeamCount : 0;
        int[] teamSizes = TeamRosterPolicy.IsTeamMode(teamModeId)
            ? new int[TeamRosterPolicy.TeamIndexedLength(teamModeId)] : null;
        foreach (KeyValuePair<int, PlayableOnlinePuppet> entry in puppets)
        {
            if (entry.Value == null || causallyDeadOwnerSlots.Contains(entry.Key)
                || HasPendingFloorDeath(entry.Key))
            {
                continue;
            }
            authoritativeCount++;
            if (teamSizes != null)
            {
                int team = OnlineFrozenTeams.GetTeamAssignment(entry.Key);
                // Team assignments are clamped into the array, so an out-of-range team adds to a
                // boundary index instead of throwing.
                teamSizes[TeamRosterPolicy.ClampTeamIndex(team, teamSizes.Length)]++;
            }
        }
        return teamSizes == null
            ? authoritativeCount
            : TeamRosterPolicy.CountStandingTeams(teamModeId, teamSizes);
    }

    /// <summary>
    /// Linear scan over the buffered floor deaths, called once per puppet from StandingPuppetCount.
    /// </summary>
    private bool HasPendingFloorDeath(int actorSlot)
    {
        foreach (KeyValuePair<uint, PlayableOnlineEventFrame> pending in pendingFloorDeathEvents)
        {
            if (pending.Value.SubjectSlot == actorSlot)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes at most one buffered floor death for the slot from both dictionaries, because the
    /// scan stops at the first match. It then cancels the replication-side floor deaths for the
    /// slot.
    /// </summary>
    private void ClearPendingFloorDeathPresentation(int actorSlot)
    {
        uint found = 0;
        foreach (KeyValuePair<uint, PlayableOnlineEventFrame> pending in pendingFloorDeathEvents)
        {
            if (pending.Value.SubjectSlot == actorSlot) { found = pending.Key; break; }
        }
        if (found != 0)
        {
            pendingFloorDeathEvents.Remove(found);
            pendingFloorDeathStanding.Remove(found);
        }
        PlayableOnlineWorldReplication.CancelClientFloorDeaths(actorSlot);
    }

    /// <summary>
    /// Drops all buffered floor deaths, frozen counts and scratch actions, and clears floor
    /// causality on every live puppet.
    /// </summary>
    private void ResetFloorDeathPresentation()
    {
        pendingFloorDeathEvents.Clear();
        pendingFloorDeathStanding.Clear();
        floorActionScratch.Clear();
        foreach (KeyValuePair<int, PlayableOnlinePuppet> owner in puppets)
        {
            if (owner.Value != null)
            {
                owner.Value.ResetAuthoritativeFloorCausality();
            }
        }
    }

    /// <summary>
    /// Rebuilds a snapshot-shaped wire record from the event with state 0 and reuses or creates the
    /// powerup puppet through the same path snapshots use.
    /// </summary>
    private void ApplyPowerupSpawned(in PlayableOnlineEventFrame evt)
    {
        PlayableOnlineSnapshotPowerupWireV14 wire = new PlayableOnlineSnapshotPowerupWireV14
        {
            EntityId = evt.EntityId,
            Power = evt.StateData,
            Position = new Vector2(evt.StatePositionX, evt.StatePositionY),
            State = 0, Flags = 0
        };
        PlayableOnlinePowerupPuppet puppet = GetOrCreatePowerupPuppet(in wire);
        puppet.ApplySnapshot(in wire);
    }

    /// <summary>
    /// The powerup's collected animation starts before the collector seat is checked, so a missing
    /// collector throws after the pickup has already been shown.
    /// </summary>
    private void ApplyPowerupCollected(in PlayableOnlineEventFrame evt)
    {
        PowerupType power = (PowerupType)evt.StateData;
        Vector2 position = new Vector2(evt.StatePositionX, evt.StatePositionY);
        // State 2 is written into the wire record for the collected presentation.
        PlayableOnlineSnapshotPowerupWireV14 wire = new PlayableOnlineSnapshotPowerupWireV14
        {
            EntityId = evt.EntityId,
            Power = evt.StateData,
            Position = position,
            State = 2, Flags = 0
        };
        PlayableOnlinePowerupPuppet powerup = GetOrCreatePowerupPuppet(in wire);
        powerup.PlayCollected(evt.EventId, in wire);

        if (!puppets.TryGetValue(evt.SubjectSlot, out PlayableOnlinePuppet owner)
            || owner == null || owner.PresentationPlayer == null)
        {
            throw new InvalidOperationException("powerup-collector-presentation-seat");
        }
        Player collector = owner.PresentationPlayer;
        // White is the flash colour when the collector has no alert bar; otherwise the powerup's
        // own colour is used.
        Color flashColor = Color.white;
        if (collector.alertBar != null)
        {
            // Any current alert is hidden immediately so the powerup alert can take its place for
            // 2 seconds.
            if (collector.alertBar.currentAlert != AlertBar.AlertType.None) collector.alertBar.HideAlert(0f);
            flashColor = collector.alertBar.GetPowerupColor(power);
            collector.alertBar.ShowPowerup(power, 2f);
        }
        if (Singleton<ParticleManager>.InstanceExists)
        {
            Singleton<ParticleManager>.Instance.PlayPFX(
                PFXType.SparkleBurst, position, flashColor);
        }
        Singleton<AudioManager>.Instance.PlayOneShotAttached("event:/powerups/collect_power", collector.gameObject);
        // Only the local player's controller vibrates; remote collectors get visual and audio
        // feedback only.
        if (evt.SubjectSlot == runtime.LocalSlot && collector.playerInput != null)
        {
            collector.playerInput.StartVibration(0.5f, 0.25f);
        }
    }

    /// <summary>
    /// Effects play only for Hazard and MovingObstacle reasons, and only while a ParticleManager
    /// exists, which also gates the sound. The puppet is removed for every reason.
    /// </summary>
    private void ApplyPowerupDestroyed(in PlayableOnlineEventFrame evt)
    {
        PlayableOnlinePowerupDestroyReason reason
            = (PlayableOnlinePowerupDestroyReason)evt.StateCode;
        Vector2 position = new Vector2(evt.StatePositionX, evt.StatePositionY);
        if (reason == PlayableOnlinePowerupDestroyReason.Hazard
            || reason == PlayableOnlinePowerupDestroyReason.MovingObstacle)
        {
            if (Singleton<ParticleManager>.InstanceExists)
            {
                // The splash is an extra gate, so a hazard destroy can show sparkles and play
                // audio without a splash.
                if (OnlineWorldPresentationPolicy.ShouldPlayPowerupHazardSplash(reason))
                {
                    Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Splash, position);
                }
                Singleton<ParticleManager>.Instance.PlayPFX(
                    PFXType.SparkleBurst, position,
                    Singleton<ColorManager>.Instance.powerupColor);
                Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/destroy_power", position);
            }
        }
        RemovePowerupPuppet(evt.EntityId);
    }

    /// <summary>
    /// Replays a disc explosion visually once per event id, since the HashSet Add fails on a
    /// repeat. The entity is marked terminal and its pending grenade arm tick is dropped, so its
    /// countdown stops.
    /// </summary>
    private void ApplyDiscExploded(in PlayableOnlineEventFrame evt)
    {
        if (!playedDiscExplosionEventIds.Add(evt.EventId))
        {
            return;
        }
        pendingDiscGrenadeArmTicks.Remove(evt.EntityId);
        terminalDiscEntities.Add(evt.EntityId);
        if (discPuppets.TryGetValue(evt.EntityId, out PlayableOnlineDiscPuppet puppet) && puppet != null)
        {
            puppet.StopGrenadeCountdownPresentation();
        }
        // Reproduction locale de l'explosion du disque, sans dégât.
        GameManager manager = Singleton<GameManager>.Instance;
        Vector2 explosionPosition = new Vector2(evt.StatePositionX, evt.StatePositionY);
        PowerupType powerupType = (PowerupType)evt.StateData;
        // StateCode 1 selects the implosion variant, which uses smaller particles and is passed on
        // to Explosion.Init.
        bool implosion = evt.StateCode == 1;
        Explosion explosion;
        // Slime is tested before fire, so a disc carrying both flags uses the freeze prefab.
        if (EnumExt.HasPowerup(powerupType, PowerupType.SlimeDisc))
        {
            explosion = manager.explosionFreezePrefab.Spawn(
                new Vector3(explosionPosition.x, explosionPosition.y, -1f), Quaternion.identity);
            if (Singleton<ParticleManager>.InstanceExists)
            {
                Singleton<ParticleManager>.Instance.PlayPFX(
                    implosion ? PFXType.PlopIce : PFXType.ExplosionIce, explosionPosition);
            }
        }
        else if (EnumExt.HasPowerup(powerupType, PowerupType.FireDisc))
        {
            explosion = manager.explosionFirePrefab.Spawn(
                new Vector3(explosionPosition.x, explosionPosition.y, -1f), Quaternion.identity);
            if (Singleton<ParticleManager>.InstanceExists)
            {
                if (implosion)
                {
                    Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionMini, explosionPosition);
                }
                else
                {
                    Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Explosion, explosionPosition);
                    Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionFire, explosionPosition);
                }
            }
        }
        else
        {
            explosion = manager.explosionPrefab.Spawn(
                new Vector3(explosionPosition.x, explosionPosition.y, -1f), Quaternion.identity);
            if (Singleton<ParticleManager>.InstanceExists)
            {
                if (implosion)
                {
                    Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionMini, explosionPosition);
                }
                else
                {
                    Singleton<ParticleManager>.Instance.PlayPFX(PFXType.Explosion, explosionPosition);
                    Singleton<ParticleManager>.Instance.PlayPFX(PFXType.ExplosionDebris, explosionPosition);
                }
            }
        }
        // A null prefab spawn throws before the explosion is registered in the manager.
        if (explosion == null)
        {
            throw new InvalidOperationException("disc-explosion-presentation-prefab");
        }
        // Attribution visuelle seulement.
        explosion.owner = evt.SubjectSlot >= 0
            && puppets.TryGetValue(evt.SubjectSlot, out PlayableOnlinePuppet owner) && owner != null
            ? owner.PresentationPlayer : null;
        // The explosion is registered with the manager's active explosives before Init, matching
        // the local explosion path.
        manager.activeExplosives.Add(explosion.gameObject);
        explosion.Init(implosion, true);
    }

    /// <summary>
    /// Plays the multi-disc burst sound once per event id, and only if an AudioManager exists.
    /// </summary>
    private void ApplyDiscMultiBurst(in PlayableOnlineEventFrame evt)
    {
        if (!playedDiscMultiBurstEventIds.Add(evt.EventId))
        {
            return;
        }
        if (Singleton<AudioManager>.InstanceExists)
        {
            Singleton<AudioManager>.Instance.PlayOneShotAt("event:/powerups/multidisc_burst",
                new Vector2(evt.StatePositionX, evt.StatePositionY));
        }
    }

    /// <summary>
    /// Only a teleportal move (StateCode 1) is a discontinuity. When the puppet accepts it as new,
    /// the remote playhead is told to jump to the exit at the event's server tick.
    /// </summary>
    private void DeclarePlayerTeleportDiscontinuity(in PlayableOnlineEventFrame evt)
    {
        if (evt.StateCode != 1)
        {
            return;
        }
        if (!puppets.TryGetValue(evt.SubjectSlot, out PlayableOnlinePuppet puppet) || puppet == null)
        {
            throw new InvalidOperationException("player-teleportal-discontinuity-seat");
        }
        Vector2 exit = new Vector2(evt.StateX, evt.StateY);
        if (puppet.DeclareAuthoritativeTeleportDiscontinuity(evt.EventId, evt.ServerTick, exit))
        {
            RequestRemoteActorPlayheadDiscontinuity(evt.SubjectSlot, evt.ServerTick,
                evt.EventId, exit);
        }
    }

    /// <summary>
    /// Presents a player teleport once per event id. StateCode 0 is a plain teleport, StateCode 1 a
    /// teleportal trip, and any other code throws.
    /// </summary>
    private void ApplyPlayerTeleported(in PlayableOnlineEventFrame evt)
    {
        if (!playedPlayerTeleportEventIds.Add(evt.EventId))
        {
            return;
        }
        if (!puppets.TryGetValue(evt.SubjectSlot, out PlayableOnlinePuppet puppet)
            || puppet == null || puppet.PresentationPlayer == null)
        {
            throw new InvalidOperationException("player-teleport-presentation-seat");
        }
        Vector2 entry = new Vector2(evt.StatePositionX, evt.StatePositionY);
        Vector2 exit = new Vector2(evt.StateX, evt.StateY);
        if (evt.StateCode == 0)
        {
            // For a plain teleport, the local continuity reset happens only when local path echo
            // is on. For a teleportal trip below, the local player always resets.
            if (runtime.LocalPathEchoEnabled && evt.SubjectSlot == runtime.LocalSlot)
            {
                puppet.RequestLocalPresentationContinuityReset();
            }
            puppet.PresentationPlayer.PlayOnlineTeleportPresentation(entry, exit);
            return;
        }
        if (evt.StateCode != 1)
        {
            throw new InvalidOperationException("player-teleport-presentation-state");
        }
        // Declaring the discontinuity first lets the remote playhead jump before the exit
        // presentation plays.
        DeclarePlayerTeleportDiscontinuity(in evt);
        if (evt.SubjectSlot == runtime.LocalSlot)
        {
            puppet.RequestLocalPresentationContinuityReset();
        }
        if (puppet.PresentationPlayer.character == null)
        {
            throw new InvalidOperationException("player-teleportal-presentation-character");
        }
        Color teleportColor = puppet.PresentationPlayer.character.Color;
        // Le portail le plus proche de l'entrée et sa sortie clignotent à la couleur du joueur.
        Teleportal entryPortal = FindNearestTeleportal(entry);
        // The exit portal is the entry portal's linked exit when it has one, otherwise the portal
        // nearest the exit point. Both must exist and differ, or the presentation throws.
        Teleportal exitPortal = entryPortal != null && entryPortal.exit != null
            ? entryPortal.exit : FindNearestTeleportal(exit);
        if (entryPortal == null || exitPortal == null || exitPortal == entryPortal)
        {
            throw new InvalidOperationException("player-teleportal-presentation-portals");
        }
        entryPortal.Flash(teleportColor);
        exitPortal.Flash(teleportColor);
        puppet.PresentationPlayer.PlayOnlineTeleportalPresentation(exit);
    }

    /// <summary>
    /// Flashes both portals and plays the arrival sound once per disc teleport event id.
    /// </summary>
    private void PlayDiscTeleportFxOnce(in PlayableOnlineEventFrame evt,
        PlayableOnlineDiscPuppet puppet, Vector2 positionBefore, Vector2 positionAfter)
    {
        if (!playedDiscTeleportEventIds.Add(evt.EventId))
        {
            return;
        }
        // Flash des deux portails, audio à la destination; exactement une fois par événement.
        Color teleportColor = puppet != null ? puppet.PresentationColor : Color.white;
        if (puppet == null && evt.SubjectSlot >= 0
            && puppets.TryGetValue(evt.SubjectSlot, out PlayableOnlinePuppet owner)
            && owner != null && owner.PresentationPlayer != null
            && owner.PresentationPlayer.character != null)
        {
            teleportColor = owner.PresentationPlayer.character.Color;
        }
        Teleportal entry = FindNearestTeleportal(positionBefore);
        // The same portal rule as for player teleports: the linked exit of the nearest entry
        // portal first, then the portal nearest the destination.
        Teleportal exit = entry != null && entry.exit != null
            ? entry.exit
            : FindNearestTeleportal(positionAfter);
        if (entry == null || exit == null || exit == entry)
        {
            throw new InvalidOperationException("teleport-presentation-portals-missing");
        }
        entry.Flash(teleportColor);
        exit.Flash(teleportColor);
        Singleton<AudioManager>.Instance.PlayOneShotAt("event:/environment/teleportal_disc",
            positionAfter);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_TELEPORT_PRESENTED slot=" + runtime.LocalSlot
            + " eventId=" + evt.EventId + " entity=" + evt.EntityId + " entry="
            + FormatVector(positionBefore) + " exit=" + FormatVector(positionAfter)
            + " entryFlash=1 exitFlash=1 audio=1 exactOnce=1");
    }

    /// <summary>
    /// Returns null when no level or portal list is loaded or the list is empty. Comparing squared
    /// distances avoids square roots, and on a tie the first candidate is kept.
    /// </summary>
    private Teleportal FindNearestTeleportal(Vector2 position)
    {
        if (levelManager == null || levelManager.level == null
            || levelManager.level.allTeleportals == null)
        {
            return null;
        }
        Teleportal nearest = null;
        float bestSqr = float.PositiveInfinity;
        foreach (Teleportal candidate in levelManager.level.allTeleportals)
        {
            if (candidate == null)
            {
                continue;
            }
            float sqr = ((Vector2)candidate.transform.position - position).sqrMagnitude;
            if (sqr < bestSqr)
            {
                nearest = candidate;
                bestSqr = sqr;
            }
        }
        return nearest;
    }

    /// <summary>
    /// Runs the match-end ceremony and then hands off to the round-score presentation flagged as a
    /// match end. It marks the round end as presented straight away, so further round-end events
    /// wait.
    /// </summary>
    private IEnumerator PresentAuthoritativeMatchEnd(uint snapshotTick,
        PlayableOnlineEventFrame roundEndEvent, PlayableOnlineMatchFrame scoreFrame, int winnerSlot)
    {
        clientRoundEndPresented = true;
        // TransitionOut + Player.WinMatch sur le gagnant encore vivant, AudioManager.WinMatch +
        // victoryCircleWipe autour de sa position (sans gagnant vivant: pas de wipe), puis le score final.
        gameManager.gameState = GameManager.GameState.TransitionOut;
        Player winner = null;
        // Only a winner whose actor is still alive celebrates and centres the wipe; a dead or
        // missing winner gives a ceremony without a wipe.
        if (winnerSlot >= 0 && puppets.TryGetValue(winnerSlot, out PlayableOnlinePuppet winnerPuppet)
            && winnerPuppet != null && winnerPuppet.PresentationPlayer != null
            && winnerPuppet.PresentationPlayer.actorState == Actor.ActorState.Alive)
        {
            winner = winnerPuppet.PresentationPlayer;
            winner.WinMatch();
        }
        if (Singleton<TimeKeeper>.InstanceExists)
        {
            Singleton<TimeKeeper>.Instance.EndMatch();
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_CEREMONY_BEGIN slot=" + runtime.LocalSlot
            + " winner=" + winnerSlot + " winnerAlive=" + (winner != null ? 1 : 0)
            + " mirror=GameManager.EndMatch");
        // Both branches wait 2.5 real seconds in total: 2 + 0.5 without a winner, and 0.5 + 1.5 +
        // 0.5 with one.
        if (winner == null)
        {
            // Sans gagnant: 2 s puis 0,5 s en temps réel, indépendantes du timescale,
            // puis directement le score final.
            yield return new WaitForSecondsRealtime(2f);
            yield return new WaitForSecondsRealtime(0.5f);
        }
        else
        {
            yield return new WaitForSecondsRealtime(0.5f);
            // The wipe is skipped if the bootstrap is stopping or the winner's character or the
            // wipe is missing, but the waits still run.
            if (!stopping && winner.character != null
                && gameManager.victoryCircleWipe != null)
            {
                gameManager.victoryCircleWipe.startColor
                    = winner.character.Color.SetAlpha(0.25f);
                Singleton<AudioManager>.Instance.WinMatch();
                // The wipe coroutine runs on gameManager, so stopping this component's coroutines
                // does not stop it.
                gameManager.StartCoroutine(gameManager.victoryCircleWipe
                    .TransitionIn(winner.transform, 1f));
            }
            yield return new WaitForSecondsRealtime(1.5f);
            yield return new WaitForSecondsRealtime(0.5f);
        }
        // While stopping, the score presentation is never started.
        if (stopping)
        {
            yield break;
        }
        // The score routine is stored so RecoverStalledRoundTransitionCover can stop it; true
        // marks it as the final, match-end score.
        clientRoundPresentationRoutine = StartCoroutine(PresentAuthoritativeRoundScore(
            snapshotTick, roundEndEvent, scoreFrame, true));
    }
}
