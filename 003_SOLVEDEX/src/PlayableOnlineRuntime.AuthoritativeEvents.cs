/*
 * Turns authoritative server-side gameplay notifications into journaled match events; these cover
 * power-ups, disc explosions and bursts, teleports, ricochets, world mutations, floor phases and
 * the boundary. Each public static entry point reads the singleton Instance and returns unless it
 * is an initialized, non-failed server. It then validates its inputs, captures a match frame from
 * GameManager and funnels everything through AppendServerEvent. AppendServerEvent fills score
 * scratch buffers, appends to eventJournal, traces and replays the frame, and enqueues critical
 * events into every eligible peer's outbox. Lifecycle registries and recorded-id sets keyed by
 * disc or instance ids keep repeated notifications from emitting a second event for the same
 * entity.
 */
using System;
using System.Globalization;
using UnityEngine;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Central append path shared by every notifier. Optional state fields map one-to-one onto the
    /// frame payload, so callers pass positional zeros for slots a type does not use. On a journal
    /// refusal, state-carrying types throw. Other types return a default frame after counting the
    /// refusal, so callers reading EventId from the result must tolerate that case.
    /// </summary>
    PlayableOnlineEventFrame AppendServerEvent(
        PlayableOnlineEventType type, uint causalInputTick, int subjectSlot, int otherSlot,
        uint entityId, PlayableOnlineMatchFrame match, byte stateCode = 0,
        float stateX = 0f, float stateY = 0f, float stateValue = 0f,
        float statePositionX = 0f, float statePositionY = 0f,
        float stateVector0X = 0f, float stateVector0Y = 0f,
        float stateVector1X = 0f, float stateVector1Y = 0f, int stateData = 0)
    {
        // Scores and penalties are copied into scratch arrays first because TryAppendScores reads
        // them. A second MatchEnded is still recorded before the throw, so it leaves a trace. The
        // refusal warning is latched by serverEventRefusalActive and logs only the first time,
        // while ServerEventRefusals counts every refusal. Critical events skip peers that are
        // disconnected, pending fail-close or have a broken pause stream. A full outbox fails that
        // peer closed instead of dropping the event. MatchStarted clears the telemetry-summary
        // flag before starting network match tracking.
        match.CopyScoresTo(serverEventScoreScratch, ActorCount);match.CopyScorePenaltiesTo(serverEventSuicideScratch,serverEventTeamKillScratch,ActorCount);if(type==PlayableOnlineEventType.MatchEnded&&serverMatchEndedEventId!=0u){RecordServerEvent(type,subjectSlot,otherSlot);throw new InvalidOperationException("server-match-ended-duplicate : cause=match-ended-deja-emis serverMatchEndedEventId="+serverMatchEndedEventId+" serverTick="+serverTick+" round="+match.RoundNumber);}RecordServerEvent(type,subjectSlot,otherSlot);PlayableOnlineEventFrame e;if(!eventJournal.TryAppendScores(type,serverTick,causalInputTick,subjectSlot,otherSlot,entityId,serverEventScoreScratch,match.RoundNumber,out e,stateCode,stateX,stateY,stateValue,statePositionX,statePositionY,stateVector0X,stateVector0Y,stateVector1X,stateVector1Y,stateData,serverEventSuicideScratch,serverEventTeamKillScratch)){string cause="server-critical-event-invalid-"+type+" : cause=charge-hors-contrat subject="+subjectSlot+" other="+otherSlot+" entity="+entityId+" round="+match.RoundNumber+" actorCount="+ActorCount+" serverTick="+serverTick+" stateCode="+stateCode+" stateVector="+Format(new Vector2(stateX,stateY))+" stateValue="+stateValue.ToString("F3",CultureInfo.InvariantCulture)+" statePosition="+Format(new Vector2(statePositionX,statePositionY))+" stateData="+stateData;if(IsStateCarryingEventType(type))throw new InvalidOperationException(cause);ServerEventRefusals++;if(!serverEventRefusalActive){serverEventRefusalActive=true;Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_EVENT_REFUSED "+cause+" action=degrade-presentation-journal-intact");}return default(PlayableOnlineEventFrame);}MatchTraceEvent(in e,in match);ReplayEvent(in e,in match);if(PlayableOnlineEventDelivery.IsCritical(type)){latestCriticalEventId=e.EventId;for(int i=0;i<serverPeers.Length;++i)if(serverPeers[i].Connected&&!IsPeerFailClosePending(serverPeers[i].Slot)&&!serverPeers[i].PauseStreamBroken){if(!serverPeers[i].CriticalEvents.TryEnqueue(e))RequestFailClosedPeer(serverPeers[i],"critical-outbox-capacity "+serverPeers[i].CriticalEvents.DescribeCapacitySaturation()+" refusedEventId="+e.EventId+" refusedType="+e.Type);else serverNetworkRecorder?.Peer(serverPeers[i].Slot)?.ObserveCriticalOutbox(serverPeers[i].CriticalEvents.Count);}}serverRoundTransitionOpen=PlayableOnlineTransitionLivenessPolicy.ObserveCriticalEvent(serverRoundTransitionOpen,type);if(NetMode.VerboseNetworkLogging)Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_EVENT eventId="+e.EventId+" type="+e.Type+" serverTick="+e.ServerTick+" inputTick="+e.CausalInputTick+" subject="+e.SubjectSlot+" other="+e.OtherSlot+" entity="+e.EntityId+" score="+e.Scores[0]+"-"+e.Scores[1]+" round="+e.RoundNumber+" state="+e.StateCode+" stateVector="+Format(new Vector2(e.StateX,e.StateY))+" stateValue="+e.StateValue.ToString("0.000",CultureInfo.InvariantCulture)+" statePosition="+Format(new Vector2(e.StatePositionX,e.StatePositionY))+" vector0="+Format(new Vector2(e.StateVector0X,e.StateVector0Y))+" vector1="+Format(new Vector2(e.StateVector1X,e.StateVector1Y))+" stateData="+e.StateData);if(type==PlayableOnlineEventType.MatchStarted&&telemetryMatchSummaryLogged)telemetryMatchSummaryLogged=false;if(type==PlayableOnlineEventType.MatchStarted)BeginServerNetworkMatch();
        // The stored MatchEnded id is what arms the duplicate check above. When no peer is
        // connected at match end, the match is flagged as decided without a connected human before
        // telemetry is completed.
        if(type==PlayableOnlineEventType.MatchEnded){serverMatchEndedEventId=e.EventId;if(ConnectedCount()==0){serverMatchDecidedWithoutConnectedHuman=true;Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_DECIDED_WITHOUT_CONNECTED_HUMAN eventId="+e.EventId+" round="+e.RoundNumber+" action=aucun-resultat-depose");}CompleteTelemetryMatch("match-ended");}return e;
    }

    /// <summary>
    /// Point unique d'extension des payloads critiques : un type exigeant l'état n'a plus le
    /// droit de dépendre du triplet historique x/y/value. Les pipelines critiques historiques
    /// gardent leur fail-fast de contrat ; les autres types conservent le dégradé observable.
    /// </summary>
    static bool IsStateCarryingEventType(PlayableOnlineEventType type)
    {
        // A true result turns a journal refusal in AppendServerEvent into an
        // InvalidOperationException. Types in the default branch only degrade presentation and
        // keep running.
        switch (type)
        {
            case PlayableOnlineEventType.MatchStarted:
            case PlayableOnlineEventType.WorldState:
            case PlayableOnlineEventType.MatchEnded:
            case PlayableOnlineEventType.ScoreChanged:
            case PlayableOnlineEventType.FloorState:
            case PlayableOnlineEventType.PauseState:
            case PlayableOnlineEventType.BoundaryShrink:
            case PlayableOnlineEventType.RoundStarted:
            case PlayableOnlineEventType.RoundEnded:
            case PlayableOnlineEventType.ControlIntent:
            case PlayableOnlineEventType.BoundaryShrinkStop:
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// Pont unique V15 : un power-up exceptionnel existe une seule fois sur le serveur.
    /// Le spawn et la consommation sont exposés avec une entité monotone.
    /// </summary>
    public static void NotifyAuthoritativePowerupSpawned(Powerup powerup)
    {
        // Lifecycle identity is keyed by the Unity instance id, so the same Powerup object
        // re-notified produces no second spawn event.
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed
            || !powerup) return;
        uint entityId = r.powerupEntityLifecycle.RegisterSpawn(powerup.GetInstanceID(), out bool created);
        // When created is false, the instance was already registered and its spawn was already
        // journaled, so nothing is appended.
        if (!created) return;
        PlayableOnlineMatchFrame frame = r.CaptureMatchFrame(GameManager.Instance);
        Vector2 p = (Vector2)powerup.transform.position;
        // No subject slot: the spawn position travels in statePosition and the power type in
        // stateData.
        r.AppendServerEvent(PlayableOnlineEventType.PowerupSpawned,0u,
            -1,-1,entityId,frame,0,0f,0f,0f,p.x,p.y,0f,0f,0f,0f,(int)powerup.power);
    }

    public static void NotifyAuthoritativePowerupCollected(
        Powerup powerup, Player collector, PowerupType collectedPower)
    {
        // Collector slot must lie in [0, ActorCount). For example, with 2 actors, playerID 2
        // returns silently rather than throwing.
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed
            || !powerup || !collector
            || collector.playerID < 0 || collector.playerID >= r.ActorCount) return;
        // Collecting an instance that never went through the spawn notifier is a contract break
        // and throws instead of being ignored.
        if (!r.powerupEntityLifecycle.TryResolve(powerup.GetInstanceID(), out uint spawnEntityId))
            throw new InvalidOperationException("powerup-collected-before-spawn-transition");
        // When the lifecycle refuses to begin a collection for this instance, the call returns
        // quietly without an event.
        if (!r.powerupEntityLifecycle.TryBeginCollection(
                powerup.GetInstanceID(), out uint entityId))
            return;
        // The collection id must equal the id resolved at spawn, and the collected power must pass
        // the single-product check; either mismatch throws.
        if (entityId != spawnEntityId
            || !SOLVEDEX.Net.Skeleton.OnlinePowerupReplicationPolicy
                .IsSingleProductPowerup((int)collectedPower))
            throw new InvalidOperationException("powerup-collected-invalid");
        PlayableOnlineMatchFrame frame = r.CaptureMatchFrame(GameManager.Instance);
        Vector2 p = (Vector2)powerup.transform.position;
        // stateCode 2 marks a collection. The collector goes in subjectSlot and the collected
        // power, not powerup.power, goes in stateData.
        r.AppendServerEvent(PlayableOnlineEventType.PowerupCollected,0u,
            collector.playerID,-1,entityId,frame,2,0f,0f,0f,p.x,p.y,0f,0f,0f,0f,
            (int)collectedPower);
    }

    /// <summary>
    /// Pont terminal d'un power-up. Appelé là où les pertes autoritatives connues
    /// sont observées.
    /// </summary>
    public static void NotifyAuthoritativePowerupDestroyed(
        Powerup powerup, PlayableOnlinePowerupDestroyReason reason)
    {
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed || !powerup) return;
        // The enum is narrowed to a byte and only 1 through 5 are accepted. A reason whose byte is
        // 0 or 6 throws before any lifecycle change.
        byte wireReason=(byte)reason;
        if (wireReason<1||
            wireReason>5)
            throw new ArgumentOutOfRangeException(nameof(reason));
        // Same ordering as collection: resolve the spawn id first and throw if absent, then let
        // TryBeginTerminal decide whether this is the first terminal notification.
        if (!r.powerupEntityLifecycle.TryResolve(powerup.GetInstanceID(), out uint spawnEntityId))
            throw new InvalidOperationException("powerup-destroyed-before-spawn-transition");
        if (!r.powerupEntityLifecycle.TryBeginTerminal(powerup.GetInstanceID(), out uint entityId))
            return;
        if (entityId != spawnEntityId)
            throw new InvalidOperationException("powerup-terminal-id-mismatch");
        PlayableOnlineMatchFrame frame = r.CaptureMatchFrame(GameManager.Instance);
        Vector2 p = (Vector2)powerup.transform.position;
        // The validated reason byte is carried as stateCode, so clients receive the destroy reason
        // without a separate field.
        r.AppendServerEvent(PlayableOnlineEventType.PowerupDestroyed,0u,
            -1,-1,entityId,frame,wireReason,0f,0f,0f,p.x,p.y,0f,0f,0f,0f,(int)powerup.power);
    }

    public static void NotifyAuthoritativeDecoySpawned(Decoy decoy)
    {
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed || !decoy) return;
        // Decoys only get lifecycle registration; no event is appended, and whether the spawn was
        // new is discarded.
        r.decoyEntityLifecycle.RegisterSpawn(decoy.GetInstanceID(),out _);
    }

    public static void NotifyAuthoritativeDecoyRemoved(Decoy decoy)
    {
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed || !decoy) return;
        // Removal only forgets the instance in the decoy registry; nothing is journaled.
        r.decoyEntityLifecycle.ForgetInstance(decoy.GetInstanceID());
    }

    public static void NotifyAuthoritativePowerupRoundCleanupComplete()
    {
        PlayableOnlineRuntime r = Instance;
        if (!r || !r.isServer || !r.initialized || r.failed) return;
        // Both registries are reset together at round cleanup, so entity tracking for power-ups
        // and decoys restarts from the same point.
        r.powerupEntityLifecycle.ResetRound();
        r.decoyEntityLifecycle.ResetRound();
    }

    public static void NotifyAuthoritativeDiscExploded(Disc disc)
    {
        PlayableOnlineRuntime r = Instance;
        if(!r||!r.isServer||!r.initialized||r.failed||!disc||!GameManager.InstanceExists) return;
        // The disc's power-up flags are read as an int mask. An explosion requires a valid product
        // mask with bit 32 set and bit 64 clear, and any other combination throws.
        int discMask=(int)disc.discPowerup;
        if(!OnlinePowerupReplicationPolicy.IsValidProductMask(discMask)||
            (discMask&32)==0||
            (discMask&64)!=0)
            throw new InvalidOperationException("disc-explosion-transition-invalid");
        uint id = r.GetOrAssignDiscEntityId(disc);
        // The entity id is assigned or reused first. A second explosion notification for the same
        // disc id is then dropped by the HashSet.
        if(!r.recordedDiscExplosions.Add(id)) return;
        // A disc without an owner reports subject slot -1.
        int owner=disc.DiscOwner?disc.DiscOwner.playerID:-1;
        Vector2 p=(Vector2)disc.transform.position;
        PlayableOnlineMatchFrame frame=r.CaptureMatchFrame(GameManager.Instance);
        // stateCode is 1 for a mini disc and 0 otherwise, and the full mask rides in stateData.
        r.AppendServerEvent(PlayableOnlineEventType.DiscExploded,0u,owner,-1,id,frame,
            disc.isMiniDisc?(byte)1:(byte)0,0f,0f,0f,p.x,p.y,0f,0f,0f,0f,discMask);
    }

    public static void NotifyAuthoritativeDiscMultiBurst(Disc disc,int spawnedDiscCount)
    {
        PlayableOnlineRuntime r=Instance;
        if(!r||!r.isServer||!r.initialized||r.failed||!disc||!GameManager.InstanceExists) return;
        // Expected count is 4 when bit 32 or bit 256 is set, otherwise 5. Examples: mask 64 gives
        // 5, and mask 64|256 gives 4.
        int discMask=(int)disc.discPowerup,expectedCount=((discMask&288)!=0?4:5),owner=disc.DiscOwner?disc.DiscOwner.playerID:-1;
        // Unlike explosions, a bad burst is not fatal. It is counted and refused, because the
        // owner must also be a valid actor slot and the spawned count must match.
        if(!OnlinePowerupReplicationPolicy.IsValidProductMask(discMask)||
            (discMask&64)==0||
            spawnedDiscCount!=expectedCount||owner<0||owner>=r.ActorCount)
        {
            r.DiscMultiBurstRefusals++;
            // The warning is latched, so only the first refusal logs. Its cause names the first
            // failing check in the same order as the condition above.
            if(!r.discMultiBurstRefusalActive)
            {
                r.discMultiBurstRefusalActive=true;
                string cause=!OnlinePowerupReplicationPolicy.IsValidProductMask(discMask)?"masque-hors-produit":((discMask&64)==0?"sans-pouvoir-multidisc":(spawnedDiscCount!=expectedCount?"compte-mini-discs":"proprietaire-absent-ou-hors-bornes"));
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_DISC_MULTIBURST_REFUSED cause="+cause+" ownerSlot="+owner+" actorCount="+r.ActorCount+" spawnedDiscCount="+spawnedDiscCount+" expectedCount="+expectedCount+" discPowerup=0x"+discMask.ToString("x4",CultureInfo.InvariantCulture)+" action=refus-silencieux-presentation-muette-chez-les-clients");
            }
            return;
        }
        // Deduplicated per disc id like explosions. The actual spawned count is sent as stateCode,
        // with the mask in stateData.
        uint id=r.GetOrAssignDiscEntityId(disc);if(!r.recordedDiscMultiBursts.Add(id)) return;Vector2 p=(Vector2)disc.transform.position;PlayableOnlineMatchFrame frame=r.CaptureMatchFrame(GameManager.Instance);r.AppendServerEvent(PlayableOnlineEventType.DiscMultiBurst,0u,owner,-1,id,frame,(byte)spawnedDiscCount,0f,0f,0f,p.x,p.y,0f,0f,0f,0f,discMask);
    }

    public static void NotifyAuthoritativePlayerTeleported(
        Player player, Disc destinationDisc,
        Vector2 positionBefore, Vector2 positionAfter)
    {
        PlayableOnlineRuntime r = Instance;
        // The player must still hold TeleportDisc when notified; otherwise nothing is recorded.
        if(!r||!r.isServer||!r.initialized||r.failed||!player||!destinationDisc||
            player.playerID<0||player.playerID>=r.ActorCount||
            !player.activePowerup.HasPowerup(PowerupType.TeleportDisc)||
            !GameManager.InstanceExists) return;
        uint id=r.GetOrAssignDiscEntityId(destinationDisc);
        // Deduplication is per destination disc, so a second teleport onto the same disc id emits
        // nothing.
        if(!r.recordedPlayerTeleports.Add(id)) return;
        PlayableOnlineMatchFrame frame=r.CaptureMatchFrame(GameManager.Instance);
        // The arrival goes in stateX/stateY and the departure in statePosition, with stateCode 0
        // and stateData fixed at 128.
        r.AppendServerEvent(PlayableOnlineEventType.PlayerTeleported,0u,
            player.playerID,-1,id,frame,0,positionAfter.x,positionAfter.y,0f,
            positionBefore.x,positionBefore.y,0f,0f,0f,0f,128);
    }

    public static void NotifyAuthoritativePlayerTeleportal(Player player,Vector2 positionBefore,Vector2 positionAfter)
    {
        PlayableOnlineRuntime r=Instance;
        // All four coordinates must be finite. This variant has no destination disc and no
        // deduplication, so every valid call appends.
        if(!r||!r.isServer||!r.initialized||r.failed||!player||
            player.playerID<0||player.playerID>=r.ActorCount||!IsFinite(positionBefore.x)||
            !IsFinite(positionBefore.y)||!IsFinite(positionAfter.x)||!IsFinite(positionAfter.y)||
            !GameManager.InstanceExists) return;
        PlayableOnlineMatchFrame frame=r.CaptureMatchFrame(GameManager.Instance);
        // Shares the PlayerTeleported type but uses stateCode 1, entity 0 and stateData 0, which
        // keeps it apart from disc teleports.
        r.AppendServerEvent(PlayableOnlineEventType.PlayerTeleported,0u,player.playerID,-1,0u,frame,1,
            positionAfter.x,positionAfter.y,0f,positionBefore.x,positionBefore.y,0f,0f,0f,0f,0);
    }

    static bool TryResolveRicochetWireNormal(Vector2 collisionNormal,Vector2 incomingVelocity,out Vector2 wireNormal)
    {
        // Le snap est une autorité finie unitaire. Un Collider2D fournit cette normale; quand
        // elle est nulle, l'opposé normalisé du vecteur autoritaire d'entrée est l'unique repli.
        if(collisionNormal.sqrMagnitude>=1e-8f){wireNormal=collisionNormal.normalized;if(wireNormal.sqrMagnitude>0f)return true;}
        // Fallback example: a zero collision normal with incoming velocity (3,4) gives
        // (-0.6,-0.8). If both vectors are zero, the result is Vector2.zero and false.
        wireNormal=(-incomingVelocity).normalized;if(wireNormal.sqrMagnitude>0f)return true;wireNormal=Vector2.zero;return false;
    }

    public static uint GetPowerupReworkDiscId(Disc disc)
    {
        // Lookup only, with no id assignment: returns 0 for a null disc, off the server, or for a
        // disc that never received an entity id.
        return disc && Instance && Instance.isServer && Instance.discEntityIds.TryGetValue(disc.GetInstanceID(),out uint id)?id:0u;
    }

    static uint CaptureTeleportTargetDiscId(Player player)
    {
        // Returns the selected disc's existing id only when actorState is 0, TeleportDisc is held
        // and a disc is selected; otherwise 0.
        return player.actorState==0 && player.activePowerup.HasPowerup(PowerupType.TeleportDisc) &&
            player.TrySelectTeleportDisc(out Disc selected)?GetPowerupReworkDiscId(selected):0u;
    }
    /// <summary>Ricochet autoritaire unique : même normale pour disque + VFX replayable.</summary>
    public static void NotifyAuthoritativeDiscRicochet(
        Disc disc, Collider2D collider, Vector2 incomingVelocity,
        Vector2 outgoingVelocity, Vector2 collisionNormal, bool bankShot = false)
    {
        PlayableOnlineRuntime r = Instance;
        if(!r||!r.isServer||!r.initialized||r.failed||!disc) return;
        // A missing collider or an unresolvable normal drops the ricochet entirely. When a normal
        // is found, it replaces collisionNormal for both branches.
        if(!collider) return;
        if(!TryResolveRicochetWireNormal(collisionNormal,incomingVelocity,out Vector2 wireNormal)) return;
        collisionNormal=wireNormal;
        // Hits on the Projectile layer take a separate branch. They require a Projectile
        // component, send stateCode 6 and carry no bank-shot flag.
        if(collider.gameObject.layer==LayerMask.NameToLayer("Projectile"))
        {
            if(collider.GetComponent<Projectile>()==null || !GameManager.InstanceExists) return;
            uint discId=r.GetOrAssignDiscEntityId(disc);
            int owner=disc.DiscOwner?disc.DiscOwner.playerID:-1;
            // The throw is recorded for this disc id before the bounce is appended, in both
            // branches.
            r.RecordDiscThrowIfNeeded(discId,owner,disc.movement,0,disc.aimPower);
            PlayableOnlineMatchFrame frame=r.CaptureMatchFrame(GameManager.Instance);
            // Payload layout: normal in stateX/stateY, incoming speed in stateValue, disc position
            // in statePosition, incoming velocity in vector0 and outgoing velocity in vector1.
            r.AppendServerEvent(PlayableOnlineEventType.Bounce,0u,owner,-1,discId,frame,6,
                collisionNormal.x,collisionNormal.y,incomingVelocity.magnitude,
                disc.transform.position.x,disc.transform.position.y,
                incomingVelocity.x,incomingVelocity.y,outgoingVelocity.x,outgoingVelocity.y);
            return;
        }
        // Outside the projectile branch, the collider's layer must be in the disc's obstacleLayer
        // mask, tested as bit 1<<layer.
        if((disc.obstacleLayer.value&(1<<collider.gameObject.layer))==0) return;
        uint id=r.GetOrAssignDiscEntityId(disc);
        int ownerSlot=disc.DiscOwner?disc.DiscOwner.playerID:-1;
        r.RecordDiscThrowIfNeeded(id,ownerSlot,disc.movement,0,disc.aimPower);
        // This branch tolerates a missing GameManager by journaling an empty match frame, whereas
        // the projectile branch returns.
        PlayableOnlineMatchFrame match=GameManager.InstanceExists?r.CaptureMatchFrame(GameManager.Instance):new PlayableOnlineMatchFrame();
        var obstacle=collider.GetComponentInParent<InteractiveObstacle>();
        // The material is shifted by one, so a collider without InteractiveObstacle sends 1 and a
        // material enum value of 2 sends 3.
        byte material=(byte)((obstacle?(int)obstacle.obstacleMaterial:0)+1);
        // bankShot travels as stateData 1 or 0 alongside the same payload layout as the projectile
        // branch.
        PlayableOnlineEventFrame e=r.AppendServerEvent(PlayableOnlineEventType.Bounce,
            0u,ownerSlot,-1,id,match,material,
            collisionNormal.x,collisionNormal.y,incomingVelocity.magnitude,
            disc.transform.position.x,disc.transform.position.y,
            incomingVelocity.x,incomingVelocity.y,outgoingVelocity.x,outgoingVelocity.y,bankShot?1:0);
        if(NetMode.VerboseNetworkLogging)
            Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_RICOCHET_SERVER entity="+id+
                " eventId="+e.EventId+" collider="+(collider?collider.name:"null")+
                " layer="+(collider?collider.gameObject.layer:-1)+" serverTick="+r.serverTick+
                " incoming="+Format(incomingVelocity)+" outgoing="+Format(outgoingVelocity)+
                " normal="+Format(collisionNormal)+" impact="+Format(new Vector2(e.StatePositionX,e.StatePositionY)));
    }

    public static void NotifyAuthoritativeDiscTeleported(
        Disc disc, Vector2 positionBefore, Vector2 velocityBefore,
        Vector2 positionAfter, Vector2 velocityAfter)
    {
        PlayableOnlineRuntime r = Instance;
        if(!r||!r.isServer||!r.initialized||r.failed||!disc||!GameManager.InstanceExists) return;
        // Disc teleports are not deduplicated; each call records the throw if needed and appends a
        // new event.
        uint id=r.GetOrAssignDiscEntityId(disc);
        int owner=disc.DiscOwner?disc.DiscOwner.playerID:-1;
        r.RecordDiscThrowIfNeeded(id,owner,disc.movement,0,disc.aimPower);
        PlayableOnlineMatchFrame match=r.CaptureMatchFrame(GameManager.Instance);
        // The post-teleport position goes in stateX/stateY and the pre-teleport one in
        // statePosition. Velocities before and after go in vector0 and vector1.
        PlayableOnlineEventFrame e = r.AppendServerEvent(PlayableOnlineEventType.DiscTeleport,
            0u,owner,-1,id,match,0,positionAfter.x,positionAfter.y,0f,
            positionBefore.x,positionBefore.y,velocityBefore.x,velocityBefore.y,
            velocityAfter.x,velocityAfter.y);
        if (NetMode.VerboseNetworkLogging)
            Debug.Log("[SOLVEDEXNet] PLAYABLE_DISC_TELEPORTED_SERVER entity="+id+" eventId="+e.EventId+
                " serverTick="+r.serverTick+" positionBefore="+Format(positionBefore)+
                " positionAfter="+Format(positionAfter)+" velocityBefore="+Format(velocityBefore)+
                " velocityAfter="+Format(velocityAfter));
    }

    /// <summary>Mutation monde autoritaire et unique ; une disparition porte l'activateur rebond.</summary>
    public static bool NotifyAuthoritativeWorldState(
        uint entityId, PlayableOnlineWorldState state, Vector2 stateVector,
        float stateValue, int cause, int activatorSlot)
    {
        PlayableOnlineRuntime r=Instance;
        // Every guard returns false instead of throwing. state must be 1 to 7 and cause -1 to 1,
        // activatorSlot must be -1 or a valid slot, and all values must be finite.
        if(!r||!r.isServer||!r.initialized||r.failed||entityId==0u||
            (int)state<1||
            (int)state>7||
            cause<-1||cause>1||activatorSlot<-1||activatorSlot>=r.ActorCount||!IsFinite(stateVector.x)||
            !IsFinite(stateVector.y)||!IsFinite(stateValue)||!GameManager.InstanceExists) return false;
        // PlantBurned additionally has its vector and value checked by the protocol's payload
        // validator.
        if(state==PlayableOnlineWorldState.PlantBurned&&
            !PlayableOnlineEventProtocolV11.IsValidPlantBurnedPayload(
                stateVector.x,stateVector.y,stateValue)) return false;
        PlayableOnlineMatchFrame match=r.CaptureMatchFrame(GameManager.Instance);
        // cause is stored in subjectSlot and the activator in otherSlot. WorldState is
        // state-carrying, so a journal refusal throws and a true result means the event was
        // appended.
        PlayableOnlineEventFrame e=r.AppendServerEvent(PlayableOnlineEventType.WorldState,
            0u,cause,activatorSlot,entityId,match,(byte)state,stateVector.x,stateVector.y,stateValue);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_WORLD_STATE_SERVER eventId="+e.EventId+" entity="+entityId+
            " state="+state+" cause="+cause+" activator="+activatorSlot+" round="+match.RoundNumber+
            " exactOnce=1");
        return true;
    }

    /// <summary>Transition de sol V15: l'identité porte famille et index.</summary>
    public static uint NotifyAuthoritativeFloorStateChanged(
        uint entityId, PlayableOnlineFloorFamilyV15 family,
        PlayableOnlineFloorPhaseV15 phase, byte causalActorMask)
    {
        PlayableOnlineRuntime r=Instance;
        // Returns 0 on any guard failure. The id must decode to the stated family with a
        // non-negative index, serverTick must be non-zero, and a non-zero actor mask is allowed
        // only with the NoFloor phase.
        if(!r||!r.isServer||!r.initialized||r.failed||r.serverTick==0u||
            !PlayableOnlineFloorRegistryV15.TryDecode(entityId,out PlayableOnlineFloorFamilyV15 decodedFamily,out int floorIndex)||
            decodedFamily!=family||floorIndex<0||!PlayableOnlineFloorRegistryV15.IsValidPhase(family,phase)||
            !OnlineSessionPolicy.IsCausalActorMaskWithinRoster(r.ActorCount,causalActorMask)||
            (phase!=PlayableOnlineFloorPhaseV15.NoFloor&&causalActorMask!=0u)||
            !GameManager.InstanceExists) return 0u;
        PlayableOnlineMatchFrame match=r.CaptureMatchFrame(GameManager.Instance);
        // The phase rides in stateCode and the causal actor mask in stateData.
        PlayableOnlineEventFrame e=r.AppendServerEvent(PlayableOnlineEventType.FloorState,
            0u,-1,-1,entityId,match,(byte)phase,0f,0f,0f,0f,0f,0f,0f,0f,0f,(int)causalActorMask);
        // The appended frame and mask are passed on for floor death-cause attribution, after the
        // event exists.
        r.ObserveFloorDeathCause(in e,causalActorMask);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_FLOOR_STATE_SERVER eventId="+e.EventId+" entity="+entityId+
            " family="+family+" phase="+phase+" actorMask="+causalActorMask+" serverTick="+e.ServerTick+" round="+match.RoundNumber+
            " exactOnce=1 pipeline=ControlReliable");
        return e.EventId;
    }

    public static void NotifyAuthoritativeBoundaryShrink(Vector2 targetPosition)
    {
        PlayableOnlineRuntime r=Instance;
        if(!r||!r.isServer||!r.initialized||r.failed||!IsFinite(targetPosition.x)||
            !IsFinite(targetPosition.y)||!GameManager.InstanceExists) return;
        PlayableOnlineMatchFrame match=r.CaptureMatchFrame(GameManager.Instance);
        // Target position goes in stateX/stateY; there is no entity and no subject.
        PlayableOnlineEventFrame e=r.AppendServerEvent(PlayableOnlineEventType.BoundaryShrink,
            0u,-1,-1,0u,match,0,targetPosition.x,targetPosition.y,0f);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_BOUNDARY_SHRINK_SERVER eventId="+e.EventId+
            " serverTick="+e.ServerTick+" round="+match.RoundNumber+
            " target="+Format(targetPosition)+" exactOnce=1");
    }

    public static void NotifyAuthoritativeBoundaryShrinkStop(float elapsedSeconds)
    {
        PlayableOnlineRuntime r=Instance;
        // Elapsed time must be finite and non-negative; for example, -0.1 returns without an
        // event.
        if(!r||!r.isServer||!r.initialized||r.failed||!IsFinite(elapsedSeconds)||
            elapsedSeconds<0f||!GameManager.InstanceExists) return;
        PlayableOnlineMatchFrame match=r.CaptureMatchFrame(GameManager.Instance);
        // Elapsed seconds is sent as stateValue, with zeros in the vector slots.
        PlayableOnlineEventFrame e=r.AppendServerEvent(
            PlayableOnlineEventType.BoundaryShrinkStop,0u,-1,-1,0u,match,0,0f,0f,elapsedSeconds);
        Debug.Log("[SOLVEDEXNet] PLAYABLE_BOUNDARY_SHRINK_STOP_SERVER eventId="+e.EventId+
            " serverTick="+e.ServerTick+" round="+match.RoundNumber+
            " elapsed="+elapsedSeconds.ToString("0.000",CultureInfo.InvariantCulture)+
            " exactOnce=1");
    }
}
