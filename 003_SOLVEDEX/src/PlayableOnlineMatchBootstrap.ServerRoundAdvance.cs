/*
 * Moves a playable online match from one finished round to the next on the server, and wraps the
 * client coroutine that follows the server's level order. When the game reports a round cleanup,
 * the server defers it while a round entry is still awaited; otherwise it queues one advance. A
 * decided match returns to the lobby, an announced peer departure shuts the server down, and any
 * other result runs a guarded coroutine. That coroutine picks a map, orders the level load, waits
 * for client acks, the returnee barrier and the round-start broadcast, then starts the round and
 * watches for entry. The shared flags serverRoundAdvanceQueued and serverRoundEntryAwaited and the
 * deferred cleanup reference keep a single advance in flight. The file also builds the match award
 * frame and schedules screenshots of replicated world state.
 */
using System;
using System.Collections;
using System.IO;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    /// <summary>
    /// Does nothing without a capture directory. The file name carries the local slot and the event
    /// id, so captures from different clients and events get distinct names. The 0.75 second delay
    /// gives the boundary time to be presented before the capture.
    /// </summary>
    void RequestBoundaryCapture(PlayableOnlineEventFrame evt) {
        if(captureDirectory==null)return;
        StartCoroutine(CaptureB6StateAfterPresentation(
            "boundary-client-slot"+runtime.LocalSlot+"-event"+evt.EventId+".png",
            "boundary",evt.EventId,0,0,0.75f,0));
    }
    /// <summary>
    /// Waits in real time, so the game time scale does not affect the delay, and then until the end
    /// of the frame so the frame has rendered. The stopping flag and the capture directory are
    /// checked only after both waits, because either may change while the coroutine is suspended.
    /// </summary>
    IEnumerator CaptureB6StateAfterPresentation(string fileName,string kind,uint eventId,uint entityId,PlayableOnlineWorldState state,float delaySeconds,uint initialPresentationSignature){
        yield return new WaitForSecondsRealtime(delaySeconds);
        yield return new WaitForEndOfFrame();
        if(stopping||captureDirectory==null)yield break;
        string path=Path.Combine(captureDirectory,fileName);
        ScreenCapture.CaptureScreenshot(path);
        capturesRequested++;
        // Only CullingClosed and PlantSway need visible motion. The signature taken at capture time
        // must be nonzero at start and different from it, or the capture throws.
        bool mustObserveMotion=state==PlayableOnlineWorldState.CullingClosed||state==PlayableOnlineWorldState.PlantSway;
        // Reads the signature that matches the state: the moving-door position for CullingClosed,
        // the plant sway presentation for PlantSway, and 0 for any other state, whose value is not
        // used.
        uint doorSignatureNow = state==PlayableOnlineWorldState.CullingClosed
            ? PlayableOnlineWorldReplication.GetMovingDoorPositionSignature(entityId)
            : state==PlayableOnlineWorldState.PlantSway
                ? PlayableOnlineWorldReplication.GetPlantSwayPresentationSignature(entityId)
                : 0;
        // For example, with motion required, an initial signature of 17 and a current one of 17
        // fails, 17 then 42 passes, and an initial 0 fails whatever the current value is.
        bool presentationChanged=!mustObserveMotion||
            (initialPresentationSignature!=0 && doorSignatureNow!=initialPresentationSignature);
        if(!presentationChanged)throw new InvalidOperationException(state==PlayableOnlineWorldState.PlantSway?"b6-plant-trunk-did-not-sway":"b6-moving-door-did-not-move");
        Debug.Log("[SOLVEDEXNet] PLAYABLE_B6_CAPTURE_REQUESTED slot="+runtime.LocalSlot+
            " kind="+kind+" eventId="+eventId+" entity="+entityId+" state="+state+
            " delay="+F(delaySeconds)+" presentationChanged="+(presentationChanged?1:0)+" path="+path);
    }
    /// <summary>
    /// Static entry point for the game side. It is ignored unless a bootstrap instance exists and
    /// this process is the server of a playable online match.
    /// </summary>
    public static void NotifyAuthoritativeRoundCleanupComplete(GameManager source){
        var instance=Instance;if(instance==null||source==null||!NetMode.IsServer||!NetMode.PlayableOnline)return;
        instance.ObserveAuthoritativeRoundCleanup(source);
    }

    /// <summary>
    /// While a round entry is still awaited, only the latest cleanup is kept, and each new one
    /// overwrites it. CompleteServerRoundEndedBeforeEntry replays it if that entry is abandoned.
    /// Outside that window a cleanup is acted on only while the match is playing.
    /// </summary>
    void ObserveAuthoritativeRoundCleanup(GameManager source){
        if(source==null||stopping)return;
        if(serverRoundEntryAwaited){
            serverRoundEntryDeferredCleanup=source;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_CLEANUP_DEFERRED round="+
                source.roundNumber+" gameState="+source.gameState+
                " reason=attente-de-l-entree-en-manche");
            return;
        }
        if(!playing)return;
        QueueServerRoundAdvance(source);
    }
    /// <summary>
    /// introObserved is passed by reference so that seeing TransitionIn on any poll stays latched,
    /// even after the state has moved on to Playing. A null source always yields Wait.
    /// TransitionOut and Menu are reported to the policy as the round having left.
    /// </summary>
    static OnlineRoundEntryVerdict ObserveRoundEntry(GameManager source,bool isServer,ref bool introObserved){
        if(source==null)return OnlineRoundEntryVerdict.Wait;
        var s=source.gameState;
        if(s==GameManager.GameState.TransitionIn)introObserved=true;
        return OnlineSessionPolicy.ResolveRoundEntry(isServer,
            s==GameManager.GameState.Playing,introObserved,
            s==GameManager.GameState.TransitionOut||s==GameManager.GameState.Menu);
    }

    /// <summary>
    /// A match counts as decided only with exactly one winner. More than one winner is the tie case
    /// that QueueServerRoundAdvance handles.
    /// </summary>
    static bool MatchDecidedOn(GameManager source)=>
        source!=null&&source.matchWinners!=null&&source.matchWinners.Count==1;

    /// <summary>
    /// Clears the awaited flag first, so later cleanups are no longer deferred. A deferred cleanup
    /// survives only an Abandoned verdict, where the caller replays it. For any other verdict it is
    /// dropped with a warning.
    /// </summary>
    void EndServerRoundEntryWait(OnlineRoundEntryVerdict verdict,string site){
        serverRoundEntryAwaited=false;
        if(verdict!=OnlineRoundEntryVerdict.Abandoned&&serverRoundEntryDeferredCleanup!=null)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_CLEANUP_DEFERRED_DROPPED site="+
                site+" verdict="+verdict+" round="+serverRoundEntryDeferredCleanup.roundNumber);
            serverRoundEntryDeferredCleanup=null;
        }
    }

    /// <summary>
    /// For the first round, this records whether the match was already decided before any entry,
    /// which selects the credit text in the log. The deferred cleanup is taken and the field
    /// cleared before the replay, so if the replay is deferred again it stores a fresh reference.
    /// </summary>
    void CompleteServerRoundEndedBeforeEntry(GameManager source,string site,bool firstRound){
        if(firstRound)serverMatchDecidedBeforeFirstRoundEntry=MatchDecidedOn(source);
        var deferred=serverRoundEntryDeferredCleanup;
        serverRoundEntryDeferredCleanup=null;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_ENDED_BEFORE_ENTRY site="+site+
            " round="+(source!=null?source.roundNumber:-1)+
            " gameState="+(source!=null?source.gameState.ToString():"n/a")+
            " matchWinners="+(source!=null&&source.matchWinners!=null?source.matchWinners.Count:-1)+
            " peerDepartureAnnounced="+(runtime!=null&&runtime.PeerDepartureAnnounced?1:0)+
            " credit="+(serverMatchDecidedBeforeFirstRoundEntry?"aucun-manche-1-non-jouee":"ordinaire")+
            " cleanup="+(deferred!=null?"rejouee":"a-venir"));
        // Replays through the normal path, which queues an advance only if the match is still
        // playing.
        if(deferred!=null)ObserveAuthoritativeRoundCleanup(deferred);
    }

    /// <summary>
    /// Keeps a single advance in flight. While one is queued, further calls only measure its age.
    /// After ServerRoundAdvanceStuckSeconds one error is logged, and the reported flag keeps it
    /// from repeating.
    /// </summary>
    void QueueServerRoundAdvance(GameManager source)
    {
        if(serverRoundAdvanceQueued)
        {
            if(!serverRoundAdvanceStuckReported &&
                Time.realtimeSinceStartup-serverRoundAdvanceQueuedAt>=ServerRoundAdvanceStuckSeconds)
            {
                serverRoundAdvanceStuckReported=true;
                Debug.LogError("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_ADVANCE_STUCK round="+
                    (source!=null?source.roundNumber:-1)+" phase="+serverRoundAdvancePhase+
                    " epoch="+serverRoundAdvanceEpoch+" ageSeconds="+
                    F(Time.realtimeSinceStartup-serverRoundAdvanceQueuedAt));
            }
            return;
        }
        // Stamps the queue time for the stuck check. The epoch stays 0 until the runtime grants a
        // level order.
        serverRoundAdvanceQueued=true;
        serverRoundAdvanceQueuedAt=Time.realtimeSinceStartup;
        serverRoundAdvanceStuckReported=false;
        serverRoundAdvancePhase="queued";
        serverRoundAdvanceEpoch=0;
        // A decided match goes to the lobby. The second argument is true only when no peer
        // departure has been announced.
        if(source.matchWinners!=null&&source.matchWinners.Count==1)
        {
            StartCoroutine(ReturnToLobbyAfterScore(source,
                runtime==null||!runtime.PeerDepartureAnnounced));
        }
        else if(runtime!=null&&runtime.PeerDepartureAnnounced)
        {
            // No coroutine runs on this path, so the queued flag is released right away.
            serverRoundAdvanceQueued=false;
            ShutdownServerAfterPeerDeparture(source.roundNumber);
        }
        else
        {
            if(source.matchWinners!=null&&source.matchWinners.Count>1)
            {
                // Several winners mean a tie, so the tie-breaker setting is raised before the next
                // round is loaded.
                Singleton<SettingsManager>.Instance.tieBreaker=true;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_TIE_BREAK_QUEUED winners="+
                    source.matchWinners.Count+" round="+source.roundNumber+
                    " score="+FormatScores(source,runtime.SessionActorCount));
            }
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_ADVANCE_QUEUED round="+source.roundNumber+
                " score="+FormatScores(source,runtime.SessionActorCount));
            StartCoroutine(AdvanceServerRound(source));
        }
    }

    /// <summary>
    /// Returns false only when the context is wrong, when the runtime has no match-ended event id,
    /// or when even an empty frame is rejected. A roster or award problem, or an exception,
    /// degrades to an all-empty frame that still returns true.
    /// </summary>
    bool TryBuildAuthoritativeMatchAwards(GameManager source,out PlayableOnlineMatchAwardFrameV19 frame)
    {
        frame=default(PlayableOnlineMatchAwardFrameV19);
        if(source==null||source!=gameManager||runtime==null||!NetMode.IsServer||!NetMode.PlayableOnline)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_UNAVAILABLE reason=context session=continuing");
            return false;
        }
        uint matchEventId;
        if(!runtime.TryGetServerMatchEndedEventId(out matchEventId))
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_UNAVAILABLE reason=match-event session=continuing");
            return false;
        }
        int actors=runtime.SessionActorCount;
        if(source.players==null||source.players.Count!=actors)
            return TryBuildEmptyAuthoritativeMatchAwards(matchEventId,actors,"roster",out frame);
        // A flat table with MaxAwardsPerActor cells per actor, grouped by player id. If
        // MaxAwardsPerActor were 3, player 2's second award would sit at index 2*3+1=7. Cells that
        // are not filled keep the default byte.
        byte[] ids=new byte[actors*PlayableOnlineMatchAwardWireV19.MaxAwardsPerActor];
        var seen=new bool[actors];
        try
        {
            // The using block disposes the captured random-state scope on every way out, including
            // the early returns inside the loop. The final log reports that state as restored.
            using(var sharedStreams=PlayableOnlineSharedRandomStateScopeV19.Capture())
            {
                // Fills each player's awards list. The loop below reads those lists, and the
                // finally block empties them.
                source.GiveAwardsToPlayers();
                for(int slot=0;slot<source.players.Count;slot++)
                {
                    var player=source.players[slot];
                    // Rejects a null player, an id outside 0..actors-1, an id already seen, or a
                    // missing awards list. Any of these makes the whole frame empty instead of
                    // partly filled.
                    if(player==null||player.playerID<0||player.playerID>=actors||
                       seen[player.playerID]||player.awards==null)
                        return TryBuildEmptyAuthoritativeMatchAwards(matchEventId,actors,"player-slot",out frame);
                    seen[player.playerID]=true;
                    // Awards beyond MaxAwardsPerActor are cut off instead of failing the frame.
                    int count=Mathf.Min(PlayableOnlineMatchAwardWireV19.MaxAwardsPerActor,player.awards.Count);
                    for(int i=0;i<count;i++)
                    {
                        byte id;
                        // Any award the catalog cannot map to a wire id makes the whole frame
                        // empty.
                        if(!PlayableOnlineMatchAwardCatalogV19.TryGetId(player.awards[i],out id))
                            return TryBuildEmptyAuthoritativeMatchAwards(matchEventId,actors,"award-id",out frame);
                        ids[player.playerID*PlayableOnlineMatchAwardWireV19.MaxAwardsPerActor+i]=id;
                    }
                }
                for(int i=0;i<seen.Length;i++)
                    if(!seen[i])return TryBuildEmptyAuthoritativeMatchAwards(matchEventId,actors,"missing-slot",out frame);
                if(!PlayableOnlineMatchAwardWireV19.TryCreate(matchEventId,actors,ids,out frame))
                    return TryBuildEmptyAuthoritativeMatchAwards(matchEventId,actors,"payload",out frame);
            }
        }
        catch(Exception exception)
        {
            // The exception's type name becomes part of the degraded reason.
            return TryBuildEmptyAuthoritativeMatchAwards(matchEventId,actors,"exception-"+exception.GetType().Name,out frame);
        }
        finally
        {
            // Clears every player's awards whatever the outcome, so none are left in the lists
            // after this build. A failure here is only logged and does not change the returned
            // result.
            try
            {
                for(int i=0;i<source.players.Count;i++)
                    if(source.players[i]!=null&&source.players[i].awards!=null)source.players[i].awards.Clear();
            }
            catch(Exception exception){Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_CLEANUP_FAILED type="+exception.GetType().Name+" session=continuing");}
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_BUILT matchEventId="+matchEventId+
            " actors="+actors+" bytes="+
            PlayableOnlineMatchAwardWireV19.PacketBytes(actors)+" randomState=restored persistence=none");
        return true;
    }

    /// <summary>
    /// Builds a frame of the same size as a real one with every cell left at the default byte. If
    /// the wire layer refuses even that, no frame exists and the caller gets false.
    /// </summary>
    bool TryBuildEmptyAuthoritativeMatchAwards(uint matchEventId,int actorCount,string reason,out PlayableOnlineMatchAwardFrameV19 frame)
    {
        var empty=new byte[actorCount*PlayableOnlineMatchAwardWireV19.MaxAwardsPerActor];
        if(!PlayableOnlineMatchAwardWireV19.TryCreate(matchEventId,actorCount,empty,out frame)){
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_UNAVAILABLE reason="+reason+
                " emptyVerdict=rejected session=continuing");
            return false;
        }
        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_MATCH_AWARDS_DEGRADED reason="+reason+
            " matchEventId="+matchEventId+" actors="+actorCount+
            " verdict=empty session=continuing");
        return true;
    }

    /// <summary>
    /// Steps the body by hand because C# does not allow yield return inside a try block that has a
    /// catch clause. This way an exception thrown during any step is caught. It releases the queued
    /// flag and fails the session closed, and the fatal flag ends the loop.
    /// </summary>
    IEnumerator AdvanceServerRound(GameManager source)
    {
        IEnumerator body=AdvanceServerRoundBody(source);
        while(true)
        {
            object yielded=null;
            bool moved=false;
            bool fatal=false;
            try{moved=body.MoveNext();if(moved)yielded=body.Current;}
            catch(Exception exception)
            {
                fatal=true;
                string levelState="n/a";
                int levelLive=-1;
                if(levelManager!=null)
                {
                    levelLive=levelManager.level!=null?1:0;
                    levelState=levelManager.currentScene??"null";
                }
                Debug.LogError("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_ADVANCE_EXCEPTION type="+
                    exception.GetType().Name+" message="+exception.Message+
                    " phase="+serverRoundAdvancePhase+
                    " round="+(source!=null?source.roundNumber:-1)+
                    " epoch="+serverRoundAdvanceEpoch+" levelLive="+levelLive+
                    " scene="+levelState+" gameState="+
                    (gameManager!=null?gameManager.gameState.ToString():"n/a")+
                    " serverRoundAdvanceQueued="+(serverRoundAdvanceQueued?1:0)+
                    " site="+FormatExceptionSite(exception,3));
                serverRoundAdvanceQueued=false;
                FailClosed("server-round-advance-exception");
            }
            if(fatal || !moved)yield break;
            yield return yielded;
        }
    }

    IEnumerator AdvanceServerRoundBody(GameManager source)
    {
        serverRoundAdvancePhase="pre-load";
        // A fixed 4-second real-time pause before the next load starts. Everything is checked
        // again afterwards, because the session may have stopped or changed during the wait.
        yield return new WaitForSecondsRealtime(4f);
        if(stopping)
        {
            serverRoundAdvanceQueued=false;
            yield break;
        }
        if(source==null||source.gameState!=GameManager.GameState.Playing)
        {
            serverRoundAdvanceQueued=false;
            FailClosed("server-score-state-invalid");
            yield break;
        }
        // A winner may have been decided during the pause. In that case the match goes to the
        // lobby instead of loading another round.
        if(source.matchWinners!=null&&source.matchWinners.Count==1)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_MATCH_COMPLETE_AFTER_DEPARTURE round="+
                source.roundNumber+" winner="+source.matchWinners[0]);
            StartCoroutine(ReturnToLobbyAfterScore(source,false));
            yield break;
        }
        if(runtime.PeerDepartureAnnounced)
        {
            serverRoundAdvanceQueued=false;
            ShutdownServerAfterPeerDeparture(source.roundNumber);
            yield break;
        }
        // While the server is parked, the advance waits with no time limit. It then checks again
        // that the round is still Playing before it goes on.
        if(runtime.ServerParked)
        {
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_ADVANCE_PARKED phase=pre-load round="+source.roundNumber);
            while(runtime.ServerParked&&!stopping)yield return null;
            if(stopping)
            {
                serverRoundAdvanceQueued=false;
                yield break;
            }
            Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_ADVANCE_UNPARKED phase=pre-load round="+source.roundNumber);
            if(source==null||source.gameState!=GameManager.GameState.Playing)
            {
                serverRoundAdvanceQueued=false;
                FailClosed("server-score-state-invalid-after-parking");
                yield break;
            }
        }
        int nextRound=source.roundNumber+1;
        uint mapSeed;
        OnlineRandomMapCatalog.Entry next;
        string rejection;
        // Passes the current map id, or 255 when no map is selected. A missing rejection reason is
        // reported as unknown.
        if(!OnlineRandomMapCatalog.TryChooseEligible(levelManager,gameManager,
            runtime.SessionActorCount,selectedMap==null?(byte)255:selectedMap.Id,
            out next,out rejection))
        {
            serverRoundAdvanceQueued=false;
            FailClosed("server-random-map-selection-"+(rejection??"unknown"));
            yield break;
        }
        uint epoch;
        // The runtime issues the epoch and the map seed. The seed and the forced level path must
        // be installed before the level manager installs the level and before LoadNextRound runs.
        if(!runtime.ServerBeginLevelLoad(nextRound,next.Id,next.Path,out epoch,out mapSeed))
        {
            serverRoundAdvanceQueued=false;
            FailClosed("server-level-order-rejected");
            yield break;
        }
        serverRoundAdvanceEpoch=epoch;
        selectedMap=next;
        NetRoster.InstallRoundSeed(mapSeed);
        NetRoster.ForcedLevelPath=next.Path;
        if(!levelManager.InstallAuthoritativeLevelForNextRound())
        {
            serverRoundAdvanceQueued=false;
            FailClosed("server-level-install-rejected");
            yield break;
        }
        // Runs the game's load as a nested coroutine. Afterwards the load must not be aborted, the
        // state must be Loading, and the round number must be exactly one higher.
        yield return StartCoroutine(source.LoadNextRound());
        serverRoundAdvancePhase="post-load";
        if(source==null||source.abortLoading||source.gameState!=GameManager.GameState.Loading||
           source.roundNumber!=nextRound)
        {
            serverRoundAdvanceQueued=false;
            FailClosed("server-next-round-load-failed"+CauseDuChargement());
            yield break;
        }
        runtime.ServerMatchTraceMapLoaded();
        runtime.ServerReplayMapLoaded();
        // The wait ends when every client has acked this epoch, when only returnees are still
        // awaited, or when the deadline passes while the server is not parked. Parking pushes the
        // deadline a full ReadyTimeoutSeconds past the current moment.
        float loadedDeadline=Time.realtimeSinceStartup+ReadyTimeoutSeconds;
        while(!runtime.ServerAllClientsLoaded(epoch)&&
            (!runtime.ServerAwaitsOnlyReturnees&&
             (Time.realtimeSinceStartup<loadedDeadline||runtime.ServerParked)))
        {
            if(runtime.ServerParked)loadedDeadline=Time.realtimeSinceStartup+ReadyTimeoutSeconds;
            yield return null;
        }
        if(!runtime.ServerAllClientsLoaded(epoch))
        {
            // An absent/unable/stalled client cannot hold the entire session waiting forever:
            // remove only that observed peer and release the next epoch for the rest.
            int droppedLoadPeers=runtime.ServerDropPeersMissingLevelAck(epoch);
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_LEVEL_ACK_TIMEOUT phase=round-advance epoch="+
                epoch+" round="+nextRound+" droppedPeers="+droppedLoadPeers+
                " returneesOnly="+(runtime.ServerAwaitsOnlyReturnees?1:0));
        }
        // Every terminating branch clears the queued flag, credits the surviving side, waits for
        // the departure broadcast, and then shuts down, in that order.
        if(runtime.ServerSessionTerminating)
        {
            serverRoundAdvanceQueued=false;
            CreditTerminalSurvivorDuringLoad(source);
            yield return WaitForPeerDepartureBroadcast(source.roundNumber);
            ShutdownServerAfterPeerDeparture(source.roundNumber);
            yield break;
        }
        // Retries each frame until the barrier lets the round begin, the runtime stops allowing
        // the start to be held, or the process stops.
        bool roundBegun=false;
        while(!stopping)
        {
            var held=runtime.ServerResolveReturneeBarrier(epoch);
            if(held==OnlineReturneeBarrierVerdict.Proceed&&runtime.ServerBeginRound(epoch))
            {
                roundBegun=true;
                break;
            }
            // A returnee may arrive between ACK collection and authoritative start. Hold
            // the same-epoch barrier instead of failing once the set is complete.
            if(held==OnlineReturneeBarrierVerdict.Proceed&&runtime.ServerConnectedBarrierMoved(epoch))
            {
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_BARRIER_MOVED_BEFORE_ROUND_START epoch="+
                    epoch+" round="+nextRound+" action=retour-dans-la-barriere-sans-fail-closed");
                // The inner wait gets its own timeout, also extended while parked. Peers that
                // still have not acked when it ends are dropped, and the outer loop then tries the
                // barrier again.
                float barrierAgainDeadline=Time.realtimeSinceStartup+ReadyTimeoutSeconds;
                while(!stopping&&runtime.ServerConnectedBarrierMoved(epoch)&&
                    (Time.realtimeSinceStartup<barrierAgainDeadline||runtime.ServerParked))
                {
                    if(runtime.ServerParked)barrierAgainDeadline=Time.realtimeSinceStartup+ReadyTimeoutSeconds;
                    yield return null;
                }
                if(runtime.ServerConnectedBarrierMoved(epoch))runtime.ServerDropPeersMissingLevelAck(epoch);
                if(runtime.ServerSessionTerminating)
                {
                    serverRoundAdvanceQueued=false;
                    CreditTerminalSurvivorDuringLoad(source);
                    yield return WaitForPeerDepartureBroadcast(source.roundNumber);
                    ShutdownServerAfterPeerDeparture(source.roundNumber);
                    yield break;
                }
                continue;
            }
            // Once the runtime no longer allows the start to be held, roundBegun stays false and
            // the advance fails closed below, unless it is stopping.
            if(!runtime.ServerMayHoldRoundStart(held))break;
            yield return null;
        }
        if(!roundBegun)
        {
            serverRoundAdvanceQueued=false;
            if(!stopping)FailClosed("server-client-level-ack-timeout");
            yield break;
        }
        // Waits for the runtime to confirm the round-start broadcast for this epoch. It stops
        // early if the session starts terminating, and parking extends the deadline.
        float broadcastDeadline=Time.realtimeSinceStartup+ReadyTimeoutSeconds;
        while(!runtime.ServerHasBroadcastRoundStart(epoch)&&
            !runtime.ServerSessionTerminating&&
            (Time.realtimeSinceStartup<broadcastDeadline||runtime.ServerParked))
        {
            if(runtime.ServerParked)broadcastDeadline=Time.realtimeSinceStartup+ReadyTimeoutSeconds;
            yield return null;
        }
        if(!runtime.ServerHasBroadcastRoundStart(epoch)&&runtime.ServerSessionTerminating)
        {
            serverRoundAdvanceQueued=false;
            CreditTerminalSurvivorDuringLoad(source);
            yield return WaitForPeerDepartureBroadcast(source.roundNumber);
            ShutdownServerAfterPeerDeparture(source.roundNumber);
            yield break;
        }
        if(!runtime.ServerHasBroadcastRoundStart(epoch))
        {
            serverRoundAdvanceQueued=false;
            FailClosed("server-round-start-broadcast-timeout");
            yield break;
        }
        serverRoundAdvancePhase="round-start";
        // Set before StartRound, so a cleanup reported while the new round is entering is deferred
        // instead of queuing a second advance.
        serverRoundEntryAwaited=NetMode.IsServer;
        source.StartRound(false);
        try
        {
            if(Singleton<UIManager>.InstanceExists)
            {
                var ui=Singleton<UIManager>.Instance;
                var menu=ui.GetCurrentMenu();
                if(menu!=null&&menu.MenuID==UIMenuBase.MenuType.RoundEnd)ui.PopMenu(true);
            }
        }
        catch(Exception exception)
        {
            // Cosmetic server-local cleanup must never abandon an already started round.
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_SCORE_MENU_POP_FAILED round="+
                (source!=null?source.roundNumber:-1)+" type="+exception.GetType().Name+
                " message="+exception.Message+" session=continuing");
        }
        // Polls the entry verdict each frame until it is no longer Wait. The deadline is extended
        // while the server is parked.
        float deadline=Time.realtimeSinceStartup+ReadyTimeoutSeconds;
        bool roundEntryIntroObserved=false;
        OnlineRoundEntryVerdict roundEntry=OnlineRoundEntryVerdict.Wait;
        while(source!=null&&
            (roundEntry=ObserveRoundEntry(source,NetMode.IsServer,ref roundEntryIntroObserved))
                ==OnlineRoundEntryVerdict.Wait&&
            (Time.realtimeSinceStartup<deadline||runtime.ServerParked))
        {
            if(runtime.ServerParked)deadline=Time.realtimeSinceStartup+ReadyTimeoutSeconds;
            yield return null;
        }
        // EndServerRoundEntryWait handles the deferred cleanup; only after that does the queued
        // flag clear, so a replayed cleanup can queue a new advance.
        EndServerRoundEntryWait(roundEntry,"avance-de-manche");
        serverRoundAdvanceQueued=false;
        serverRoundAdvancePhase="tail";
        // An Abandoned verdict means the round ended before it was entered. The deferred cleanup,
        // if there is one, is replayed instead of failing.
        if(source!=null&&roundEntry==OnlineRoundEntryVerdict.Abandoned)
        {
            CompleteServerRoundEndedBeforeEntry(source,"avance-de-manche",false);
            yield break;
        }
        // Any verdict other than Abandoned must leave the round Playing; otherwise the session
        // fails closed.
        if(source==null||source.gameState!=GameManager.GameState.Playing)
            FailClosed("server-next-round-start-timeout");
        else
        {
            try
            {
                Debug.Log("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_ADVANCED round="+source.roundNumber+
                    " score="+FormatScores(source,runtime.SessionActorCount)+
                    " epoch="+epoch+" mapId="+selectedMap.Id+
                    " clientsLoadedMask="+OnlineSessionPolicy.OccupiedMaskForCount(
                        runtime.SessionActorCount));
            }
            catch(Exception exception)
            {
                // Observational only: never turn a just-started round into a fatal failure.
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_ROUND_ADVANCED_LOG_FAILED round="+
                    source.roundNumber+" type="+exception.GetType().Name+
                    " message="+exception.Message+" session=continuing");
            }
        }
    }

    /// <summary>
    /// The client counterpart of AdvanceServerRound uses the same manual stepping. An exception
    /// clears clientLevelFollowQueued and fails the session closed.
    /// </summary>
    IEnumerator FollowAuthoritativeLevel(PlayableOnlineLevelTransition transition)
    {
        IEnumerator body=FollowAuthoritativeLevelBody(transition);
        while(true)
        {
            object yielded=null;
            bool moved=false;
            bool fatal=false;
            try{moved=body.MoveNext();if(moved)yielded=body.Current;}
            catch(Exception exception)
            {
                fatal=true;
                string levelState="n/a"; int levelLive=-1;
                if(levelManager!=null)
                {
                    levelLive=levelManager.level!=null?1:0; levelState=levelManager.currentScene??"null";
                }
                Debug.LogError("[SOLVEDEXNet] PLAYABLE_CLIENT_LEVEL_FOLLOW_EXCEPTION type="+exception.GetType().Name+
                    " message="+exception.Message+" slot="+(runtime!=null?runtime.LocalSlot:-1)+
                    " epoch="+transition.Epoch+" round="+transition.RoundNumber+
                    " mapId="+transition.MapId+" locallyLoadedRound="+locallyLoadedRound+
                    " levelLive="+levelLive+" scene="+levelState+" gameState="+
                    (gameManager!=null?gameManager.gameState.ToString():"n/a")+
                    " clientLevelFollowQueued="+(clientLevelFollowQueued?1:0)+
                    " site="+FormatExceptionSite(exception,3));
                clientLevelFollowQueued=false;
                FailClosed("client-level-follow-exception");
            }
            if(fatal || !moved)yield break;
            yield return yielded;
        }
    }

    // A deadline never ends before the ready timeout has elapsed since the last
    // application resume, so time spent paused in the background does not count.
    float EcheanceSansLaPauseDeLAppli(float deadline)
    {
        // NaN means no application resume has been recorded, so the deadline is kept. Otherwise,
        // with deadline 100, a resume at 95 and a ReadyTimeoutSeconds of 10, the result is 105.
        double resumedAt=runtime!=null?runtime.ClientLastApplicationResumeAtSeconds:double.NaN;
        if(double.IsNaN(resumedAt))return deadline;
        return Math.Max(deadline,(float)(resumedAt+ReadyTimeoutSeconds));
    }
}
