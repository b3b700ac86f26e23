/*
 * Runs two server-side jobs on the runtime: scripted emotes for persona seats, and recording of
 * the match through a trace recorder and a replay capture. Each emote brain is armed per seat.
 * Each step it observes the game and queues at most one decided emote for its seat, and a later
 * pass broadcasts and clears what was queued. The trace and the replay each open at most once per
 * process. Hooks feed them for tick reservation, end-of-step state, events, registry snapshots and
 * level loads, and they close at the final result. Exceptions in these hooks are caught and sent
 * to a fault path instead of reaching the game loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Replays;
using UnityEngine;
using Debug = UnityEngine.Debug;

public sealed partial class PlayableOnlineRuntime : MonoBehaviour
{
    /// <summary>
    /// Arms the emote brain for one persona seat, on the server only, and only when that seat has a
    /// defined profile. Calling it again for an armed slot changes nothing, because the existing
    /// script is kept.
    /// </summary>
    private void ArmerLEmoteDuFauxProfil(int slot)
    {
        if (!isServer || personaSeatProfiles == null
            || slot < 0 || slot >= personaSeatProfiles.Length
            || !personaSeatProfiles[slot].IsDefined) return;
        // The three per-seat arrays are allocated together on the first arm, with length
        // ActorCount. They stay until OublierLesEmotesDesFauxProfils clears them, so later calls
        // share them.
        if (scriptsDEmoteDesFauxProfils == null)
        {
            scriptsDEmoteDesFauxProfils = new global::SOLVEDEX.Net.Skeleton.BotEmoteScript[ActorCount];
            miroirsDeCadenceDesFauxProfils = new global::SOLVEDEX.Net.Skeleton.EmoteCadenceV29[ActorCount];
            emotesDecideesDesFauxProfils = new int[ActorCount];
            // -1 = ne rien diffuser ; la première réservation n’y trouve donc rien
            for (int d = 0; d < emotesDecideesDesFauxProfils.Length; d++) emotesDecideesDesFauxProfils[d] = -1;
        }
        // un slot déjà armé garde son script
        if (slot >= scriptsDEmoteDesFauxProfils.Length || scriptsDEmoteDesFauxProfils[slot] != null) return;
        global::SOLVEDEX.Net.Skeleton.BotSeatProfile profil = personaSeatProfiles[slot];
        // The brain is built from the profile's emote dials and seeded with the profile's Seed, so
        // two seats with the same profile and seed get the same script.
        scriptsDEmoteDesFauxProfils[slot] = new global::SOLVEDEX.Net.Skeleton.BotEmoteScript(
            global::SOLVEDEX.Net.Skeleton.BotPersonaDials.Emote(in profil), profil.Seed);
        miroirsDeCadenceDesFauxProfils[slot] = new global::SOLVEDEX.Net.Skeleton.EmoteCadenceV29();
        emotesDecideesDesFauxProfils[slot] = -1;
    }

    /// <summary>
    /// Runs once per observation pass. It feeds each armed brain a snapshot of its seat and, when
    /// the brain's pending moment is due, stores the chosen emote index. Broadcasting happens later
    /// in ServerJouerLesEmotesDesFauxProfils. A seat with no player still gets observed, as not
    /// alive, with zero kills and no opponents.
    /// </summary>
    private void ObserverLesEmotesDesFauxProfils()
    {
        if (scriptsDEmoteDesFauxProfils == null || !Singleton<GameManager>.InstanceExists) return;
        var partie = Singleton<GameManager>.Instance;
        bool phaseJouables = partie.gameState == GameManager.GameState.Playing;
        for (int slot = 0; slot < scriptsDEmoteDesFauxProfils.Length; slot++)
        {
            var cerveau = scriptsDEmoteDesFauxProfils[slot];
            // Shift binds tighter than &, so this tests bit `slot` of appliedPersonaSeatMask. A
            // brain that is armed but not yet applied to its seat is skipped.
            if (cerveau == null || (appliedPersonaSeatMask & 1 << slot) == 0) continue;
            uint tickCourant = serverTick;
            Player joueurDuSiege = JoueurDuSiegePourLesEmotes(partie, slot);
            bool vivant = joueurDuSiege != null && joueurDuSiege.actorState == Actor.ActorState.Alive;
            bool adversaireDebout = false, adversaireProche = false;
            if (joueurDuSiege != null)
                ObserverLesAdversaires(partie, joueurDuSiege, out adversaireDebout, out adversaireProche);
            var observation = new global::SOLVEDEX.Net.Skeleton.BotEmoteObservation
            {
                Playing = phaseJouables,
                Alive = vivant,
                KillsThisRound = joueurDuSiege != null ? joueurDuSiege.killsThisRound : 0,
                OpponentStanding = adversaireDebout,
                OpponentNear = adversaireProche,
            };
            cerveau.Observe(tickCourant, in observation);
            // A new emote is taken only when no earlier decision is still waiting for broadcast
            // (index below 0), the brain has an armed pending moment, and its due tick has been
            // reached.
            if (emotesDecideesDesFauxProfils[slot] < 0 && cerveau.Pending != global::SOLVEDEX.Net.Skeleton.BotEmoteMoment.None
                && cerveau.PendingArmed && global::SOLVEDEX.Net.Skeleton.BotTickSchedule.IsDue(tickCourant, cerveau.DueTick))
            {
                // The venue allows an emote only when the player is in the Normal emote state and
                // the cadence mirror's Juger returns null. Any non-null verdict makes this false,
                // and that false is still passed to TryTakeDue.
                bool normalePourLeLieu = joueurDuSiege != null
                    && EtatDuJoueurPourEmote(joueurDuSiege) == global::SOLVEDEX.Net.Skeleton.EtatDuJoueurPourEmoteV29.Normal
                    && miroirsDeCadenceDesFauxProfils[slot].Juger(UnityEngine.Time.realtimeSinceStartupAsDouble) == null;
                int emoteElu = -1;
                if (cerveau.TryTakeDue(tickCourant, normalePourLeLieu,
                                       EmplacementsNonVidesDeLaRoue(slot),
                                       out emoteElu))
                    emotesDecideesDesFauxProfils[slot] = emoteElu;
            }
        }
    }

    private void ServerJouerLesEmotesDesFauxProfils(ref bool sendPending)
    {
        if (emotesDecideesDesFauxProfils == null) return;
        for (int slot = 0; slot < emotesDecideesDesFauxProfils.Length; slot++)
        {
            int emote = emotesDecideesDesFauxProfils[slot];
            if (emote < 0) continue;
            // The decision is cleared before broadcasting, so an emote that is refused is dropped
            // and not retried on the next pass.
            emotesDecideesDesFauxProfils[slot] = -1;
            if (ServerJugerEtDiffuserLEmote(slot, emote, ref sendPending))
            {
                // Only emotes that were actually broadcast are recorded in the cadence mirror.
                // Later Juger calls in the observation pass therefore pace themselves against real
                // broadcasts only.
                miroirsDeCadenceDesFauxProfils[slot].Enregistrer(UnityEngine.Time.realtimeSinceStartupAsDouble);
                ++emotesDiffuseesDesFauxProfils; // uniquement les effectives
            }
        }
    }

    /// <summary>
    /// Drops all persona emote state. The next ArmerLEmoteDuFauxProfil call reallocates the arrays
    /// from scratch.
    /// </summary>
    private void OublierLesEmotesDesFauxProfils()
    {
        scriptsDEmoteDesFauxProfils = null;
        miroirsDeCadenceDesFauxProfils = null;
        emotesDecideesDesFauxProfils = null;
        emotesDiffuseesDesFauxProfils = 0;
    }

    /// <summary>Le joueur qui porte ce siège — null s’il n’y en a pas.</summary>
    private static Player JoueurDuSiegePourLesEmotes(GameManager partie, int slot)
    {
        var liste = partie.players;
        if (liste == null) return null;
        // Linear search that returns the first non-null player whose playerID equals the slot
        // index.
        for (int i = 0; i < liste.Count; i++)
        {
            var candidat = liste[i];
            if (candidat != null && candidat.playerID == slot) return candidat;
        }
        return null;
    }

    private static void ObserverLesAdversaires(
        GameManager partie, Player joueur, out bool debout, out bool proche)
    {
        debout = false;
        proche = false;
        List<Player> liste = partie.players;
        Vector3 origine = joueur.transform.position;
        // Scans until it finds a living opponent within range. debout becomes true at the first
        // living opponent, and the method returns as soon as one is near, so proche implies
        // debout.
        for (int i = 0; i < liste.Count; i++)
        {
            Player candidat = liste[i];
            if (candidat == null || candidat == joueur) continue;
            if (candidat.actorState == Actor.ActorState.Dead) continue;
            // Teammates and dead players never count. Opposition is decided by
            // GameManager.AreOpponents, not by seat index.
            if (!partie.AreOpponents(candidat, joueur)) continue;
            debout = true;
            Vector3 cible = candidat.transform.position;
            float dx = cible.x - origine.x;
            float dy = cible.y - origine.y;
            // Squared distance in the x/y plane, compared with 12² = 144, so z is ignored.
            // Example: dx = 6 and dy = 9 gives 36 + 81 = 117, which is near; dx = 9 and dy = 9
            // gives 162, which is not.
            if (dx * dx + dy * dy < 144f) // 12u
            {
                proche = true;
                return;
            }
        }
    }

    /// <summary>
    /// Builds a bit mask of emote wheel positions 0–7 that hold a non-empty entry for the seat.
    /// Example: entries only at positions 0 and 2 give 0b101 = 5. An unknown seat gives 0.
    /// </summary>
    private static byte EmplacementsNonVidesDeLaRoue(int slot)
    {
        SeatRewardsV29 seat = OnlineSeatRecompenses.Get(slot);
        if (seat == null) return 0; // slot inconnu du lieu
        byte utilisable = 0;
        for (int emplacement = 0;
                 emplacement < 8 && emplacement < 8;
                 emplacement++)
            if (seat.Emote(emplacement).Length > 0) utilisable |= (byte)(1 << emplacement);
        return utilisable;
    }

    /// <summary>
    /// Any exception while opening leaves matchTrace null, so every trace hook returns early. Only
    /// the exception's type name is logged.
    /// </summary>
    private void TryOpenMatchTrace()
    {
        try { OpenMatchTraceCore(); }
        catch (Exception error)
        {
            matchTrace = null;
            Debug.LogWarning("[SOLVEDEXNet] MATCH_TRACE_OFF reason=recorder-open-failed type="
                             + error.GetType().Name);
        }
    }

    private void OpenMatchTraceCore()
    {
        if (!isServer || participantRoster == null) return;
        string requested = Environment.GetEnvironmentVariable("SOLVEDEX_MATCH_TRACE");
        bool server = customGame != null && customGame.Matchmade;
        // Bit i is set when seat i holds a human participant, for example humans in seats 0 and 2
        // give 5. The environment verdict uses this mask.
        int persons = 0;
        for (int index = 0; index < ActorCount && index < participantRoster.Count; index++)
        {
            PlayableOnlineParticipant participant = participantRoster.Get(index);
            if (participant != null && participant.ParticipantType == PlayableOnlineParticipantType.Human)
                persons |= 1 << index;
        }
        // The checks run in order: environment verdict, once-per-process guard, header validity,
        // then destination. Whichever fails first is the reason logged, and nothing is allocated
        // before all of them pass.
        MatchTraceEnvironmentVerdict verdict = MatchTraceEnvironment.Read(requested, server, persons);
        if (!verdict.On)
        {
            Debug.Log("[SOLVEDEXNet] MATCH_TRACE_OFF reason=" + verdict.Reason);
            return;
        }
        if (matchTraceOpenedInProcess)
        {
            Debug.Log("[SOLVEDEXNet] MATCH_TRACE_OFF reason=recorder-already-used");
            return;
        }
        MatchTraceHeaderStatic header = BuildMatchTraceHeader(verdict, out string refusal);
        if (header == null)
        {
            Debug.Log("[SOLVEDEXNet] MATCH_TRACE_OFF reason=" + refusal);
            return;
        }
        HostedAttestationEnvironment hosted = HostedAttestationEnvironment.Current;
        string sinkDirectory = Environment.GetEnvironmentVariable("SOLVEDEX_MATCH_TRACE_SINK_DIR");
        string local = null;
        // In a hosted match the trace goes to hosted delivery and any local sink directory is
        // ignored. Otherwise an absolute sink directory is required, and a relative or empty path
        // turns tracing off.
        if (hosted.IsArmed)
        {
            if (!string.IsNullOrEmpty(sinkDirectory))
                Debug.LogWarning("[SOLVEDEXNet] MATCH_TRACE_SINK_IGNORED reason=partie-hebergee");
        }
        else
        {
            if (string.IsNullOrEmpty(sinkDirectory) || !System.IO.Path.IsPathRooted(sinkDirectory))
            {
                Debug.Log("[SOLVEDEXNet] MATCH_TRACE_OFF reason=recorder-no-destination");
                return;
            }
            local = sinkDirectory;
        }
        MatchTraceCompressor compressor = new MatchTraceCompressor(
            MatchTraceHeaderJson.StaticLength(header), LogMatchTraceFromAnyThread,
            262144, false, 33554432, 0L);
        // local stays null in the hosted case, so the recorder gets no local destination there.
        matchTrace = new MatchTraceRecorder(header, verdict.DemoMask, compressor,
            LogMatchTraceFromAnyThread, local, 32768, 162000);
        matchTraceOpenedInProcess = true;
        matchTracePlayers = new Player[ActorCount];
        matchTraceWorld = new RuntimeMatchTraceWorld(this);
        matchTraceSinkObserver = new MatchTraceSinkObserver(this);
        // The input sink's observer is static and process-wide. The close and dispose paths clear
        // it only while it still points at this runtime's observer.
        NetInputSink.TraceObserver = matchTraceSinkObserver;
        if (hosted.IsArmed) HostedMatchTraceDelivery.Arm(matchTrace, hosted.HostedMatchId);
        Debug.Log("[SOLVEDEXNet] MATCH_TRACE_ON nature=" + verdict.Nature + " scope=" + verdict.Scope
                  + " demoMask=" + verdict.DemoMask + " seats=" + ActorCount + " mode=" + header.Mode
                  + " destination=" + (hosted.IsArmed ? "depot-apres-accuse" : "puits-local")
                  + " rawBufferBytes=" + compressor.RawBufferMemoryBytes);
    }

    private static void LogMatchTraceFromAnyThread(string line) { Debug.Log(line); }

    /// <summary>
    /// Derives the team mode and per-seat descriptions for the trace header. It returns null with a
    /// refusal reason when the seating cannot be described.
    /// </summary>
    private MatchTraceHeaderStatic BuildMatchTraceHeader(MatchTraceEnvironmentVerdict verdict, out string refusal)
    {
        refusal = null;
        int teamCount = OnlineFrozenTeams.TeamCount;
        string mode;
        // Zero teams means free-for-all. Otherwise seats per team must divide evenly into 2 or 3.
        // Example: 6 seats in 3 teams gives duos, 6 seats in 2 teams gives trios, and 5 seats in 2
        // teams is refused.
        if (teamCount == 0) mode = "ffa";
        else if (teamCount > 0 && ActorCount % teamCount == 0
                 && ActorCount / teamCount == 2) mode = "duos";
        else if (teamCount > 0 && ActorCount % teamCount == 0
                 && ActorCount / teamCount == 3) mode = "trios";
        else { refusal = "recorder-mode-unsupported"; return null; }

        MatchTraceSeat[] seats = new MatchTraceSeat[ActorCount];
        for (int index = 0; index < ActorCount; index++)
        {
            PlayableOnlineParticipant participant = participantRoster.Get(index);
            // In free-for-all each seat is its own team, numbered index + 1. The 1–6 check below
            // therefore refuses free-for-all with more than six seats.
            int team = teamCount == 0 ? (index + 1) : OnlineFrozenTeams.GetTeamAssignment(index);
            if (team < 1 || team > 6) { refusal = "recorder-team-invalid"; return null; }
            if (participant != null && participant.ParticipantType == PlayableOnlineParticipantType.Human)
            {
                seats[index] = new MatchTraceSeat {
                    Human = true, Team = team, Demo = (verdict.DemoMask & (1 << index)) != 0,
                };
                continue;
            }
            // A non-human seat is accepted only as a persona with a defined profile. Any other bot
            // or empty seat refuses the whole header.
            bool persona = (personaSeatMask & 1 << index) != 0
                           && personaSeatProfiles != null && index < personaSeatProfiles.Length
                           && personaSeatProfiles[index].IsDefined;
            if (!persona) { refusal = "recorder-seat-unsupported"; return null; }
            BotSeatProfile profile = personaSeatProfiles[index];
            seats[index] = new MatchTraceSeat {
                Human = false, Team = team, Demo = false,
                Brain = BotSeatProfile.BrainToken(profile.Brain),
                Level = BotSeatProfile.LevelToken(profile.Level),
                Style = BotSeatProfile.StyleToken(profile.Style),
                Seed = profile.Seed,
            };
        }
        string release = global::SOLVEDEX.ContentStore.ActiveRelease;
        MatchTraceHeaderStatic value = new MatchTraceHeaderStatic
        {
            TraceId = verdict.TraceId,
            Recorder = MatchTraceStateReader.RecorderId(),
            Protocol = 35,
            ContentRelease = release != null && MatchTraceHeaderJson.IsRelease(release) ? release : null,
            NetTuningVariant = PlayableOnlineNetworkSummaryContext.VariantIdOf(matchTuning),
            Nature = verdict.Nature,
            Scope = verdict.Scope,
            Mode = mode,
            SuddenDeathMs = MatchTraceStateReader.SuddenDeathMilliseconds(),
            Seats = seats,
        };
        // A sudden-death value outside 500–600000 ms is replaced by 180000 ms, so the header
        // always carries an in-range value.
        if (value.SuddenDeathMs < 500
            || value.SuddenDeathMs > 600000)
            value.SuddenDeathMs = 180000;
        string invalid = value.FirstInvalidField();
        if (invalid != null) { refusal = "recorder-header-invalid-" + invalid; return null; }
        return value;
    }

    /// <summary>
    /// Runs when a server tick is reserved. It first opens the awaited round if the game has
    /// reached it, so that round's map is opened before its first tick is recorded.
    /// </summary>
    private void MatchTraceTickReserved(uint newTick, bool wallClock)
    {
        MatchTraceRecorder recorder = matchTrace;
        if (recorder == null || !recorder.IsRecording) return;
        // Cost is measured as elapsed Stopwatch timestamps plus bytes allocated on this thread.
        // AddCost is outside the try, so a faulting call is still charged.
        long before = Stopwatch.GetTimestamp();
        long allocationBefore = GC.GetAllocatedBytesForCurrentThread();
        try
        {
            if (matchTraceAwaitedRound != 0) MatchTraceOpenAwaitedRound(recorder);
            recorder.OnTickReserved(newTick, wallClock);
        }
        catch (Exception error) { MatchTraceFault(recorder, "reservation", error); }
        recorder.AddCost(Stopwatch.GetTimestamp() - before,
            GC.GetAllocatedBytesForCurrentThread() - allocationBefore);
        // Called after AddCost so that cost-line and codec logging are not counted in the measured
        // cost.
        MatchTraceOutsideMeasure(recorder);
    }

    private void MatchTraceFixedTickEnd() { MatchTraceStateAtTick(false); }
    private void MatchTraceWallClockTick() { MatchTraceStateAtTick(true); }

    private void MatchTraceStateAtTick(bool wallClock)
    {
        MatchTraceRecorder recorder = matchTrace;
        if (recorder == null || !recorder.IsRecording) return;
        long before = Stopwatch.GetTimestamp();
        long allocationBefore = GC.GetAllocatedBytesForCurrentThread();
        try
        {
            // State is captured only when the open tick is the current server tick. A fixed-step
            // end or wall-clock tick with no matching reservation records nothing.
            if (recorder.TickOpen && recorder.CurrentTick == serverTick)
            {
                MatchTraceStateReader.FillMissingInputs(recorder, ActorCount);
                MatchTraceStateReader.CaptureState(recorder, matchTraceWorld, wallClock, matchTracePlayers);
            }
        }
        catch (Exception error)
        {
            MatchTraceFault(recorder, wallClock ? "horloge-murale" : "fin-du-pas", error);
        }
        recorder.AddCost(Stopwatch.GetTimestamp() - before,
            GC.GetAllocatedBytesForCurrentThread() - allocationBefore);
        MatchTraceOutsideMeasure(recorder);
    }

    private void MatchTraceRegistryCaptured(int count)
    {
        MatchTraceRecorder recorder = matchTrace;
        if (recorder == null || !recorder.IsRecording) return;
        long before = Stopwatch.GetTimestamp();
        long allocationBefore = GC.GetAllocatedBytesForCurrentThread();
        try { recorder.OnDynamicRegistryCaptured(serverDynamicRegistryStateScratch, count); }
        catch (Exception error) { MatchTraceFault(recorder, "registre", error); }
        recorder.AddCost(Stopwatch.GetTimestamp() - before,
            GC.GetAllocatedBytesForCurrentThread() - allocationBefore);
    }

    private void MatchTraceEvent(in PlayableOnlineEventFrame evt, in PlayableOnlineMatchFrame match)
    {
        MatchTraceRecorder recorder = matchTrace;
        if (recorder == null || !recorder.IsRecording) return;
        long before = Stopwatch.GetTimestamp();
        long allocationBefore = GC.GetAllocatedBytesForCurrentThread();
        try
        {
            MatchTraceEventRecord record = new MatchTraceEventRecord
            {
                Tick = evt.ServerTick,
                EventId = evt.EventId,
                Type = (byte)evt.Type,
                StateCode = evt.StateCode,
                SubjectSeat = MatchTraceStateReader.ClampSeat(evt.SubjectSlot),
                OtherSeat = MatchTraceStateReader.ClampSeat(evt.OtherSlot),
                CausalInputTick = evt.CausalInputTick,
                Entity = evt.EntityId,
                StateData = evt.StateData,
                StateX = evt.StateX, StateY = evt.StateY, StateValue = evt.StateValue,
                PositionX = evt.StatePositionX, PositionY = evt.StatePositionY,
                Vector0X = evt.StateVector0X, Vector0Y = evt.StateVector0Y,
                Vector1X = evt.StateVector1X, Vector1Y = evt.StateVector1Y,
            };
            MatchTraceSixInts score = default;
            MatchTraceSixInts penalties = default;
            // Scores and penalties fit in six slots, so seats beyond the sixth are not written
            // into the event.
            for (int seat = 0; seat < ActorCount && seat < 6; seat++)
            {
                score.Set(seat, match.GetScore(seat));
                penalties.Set(seat, match.GetPenalties(seat));
            }
            recorder.AppendEvent(in record, in score, in penalties);
        }
        catch (Exception error) { MatchTraceFault(recorder, "evenement", error); }
        recorder.AddCost(Stopwatch.GetTimestamp() - before,
            GC.GetAllocatedBytesForCurrentThread() - allocationBefore);
        MatchTraceOutsideMeasure(recorder);
    }

    /// <summary>
    /// Records the map key and round seed, then waits for round roundNumber. Either
    /// ServerMatchTraceMapLoaded or the next tick reservation that sees that round number calls
    /// OnMapLoaded, and both clear the wait.
    /// </summary>
    private void MatchTraceLevelLoadBegun(byte mapId, string levelPath, uint roundSeed, int roundNumber)
    {
        MatchTraceRecorder recorder = matchTrace;
        if (recorder == null || !recorder.IsRecording) return;
        try
        {
            recorder.OnLevelLoadBegun(mapId, MatchTraceStateReader.MapKey(levelPath), roundSeed);
            matchTraceAwaitedRound = roundNumber;
        }
        catch (Exception error) { MatchTraceFault(recorder, "chargement", error); }
        MatchTraceOutsideMeasure(recorder);
    }

    /// <summary>Server-only callback after the host has loaded the combat scene.</summary>
    public void ServerMatchTraceMapLoaded()
    {
        MatchTraceRecorder recorder = matchTrace;
        if (!isServer || recorder == null || !recorder.IsRecording) return;
        try
        {
            int suddenDeath = MatchTraceStateReader.SuddenDeathMilliseconds();
            // The host's current sudden-death value overrides the header's only when it is within
            // 500–600000 ms. Otherwise the earlier value stays.
            if (suddenDeath >= 500
                && suddenDeath <= 600000)
                recorder.SetSuddenDeathMilliseconds(suddenDeath);
            recorder.OnMapLoaded();
            matchTraceAwaitedRound = 0;
        }
        catch (Exception error) { MatchTraceFault(recorder, "carte-chargee", error); }
    }

    /// <summary>
    /// Called from MatchTraceTickReserved while a round is awaited. It does nothing until
    /// GameManager reports exactly that round number.
    /// </summary>
    private void MatchTraceOpenAwaitedRound(MatchTraceRecorder recorder)
    {
        // Binding by the broadcast round number avoids opening against the next round or
        // an unrelated replacement map.
        if (!Singleton<GameManager>.InstanceExists
            || Singleton<GameManager>.Instance.roundNumber != matchTraceAwaitedRound) return;
        matchTraceAwaitedRound = 0;
        int suddenDeath = MatchTraceStateReader.SuddenDeathMilliseconds();
        if (suddenDeath >= 500
            && suddenDeath <= 600000)
            recorder.SetSuddenDeathMilliseconds(suddenDeath);
        recorder.OnMapLoaded();
    }

    /// <summary>Closes at the final result, before cleanup or menu return can blur ownership.</summary>
    public void ServerMatchTraceCloseAtResult(bool noHumanClosure)
    {
        MatchTraceRecorder recorder = matchTrace;
        // Once finalize has been submitted, further close calls do nothing, so the closing summary
        // is logged at most once per recorder.
        if (!isServer || recorder == null || recorder.FinalizeSubmitted) return;
        try { recorder.CloseAtResult(noHumanClosure ? "party-no-human" : "party"); }
        catch (Exception error) { MatchTraceFault(recorder, "fermeture", error); }
        MatchTraceOutsideMeasure(recorder);
        if (recorder.TryTakeCostLine(true, out string line)) Debug.Log(line);
        Debug.Log("[SOLVEDEXNet] MATCH_TRACE_CLOSED segments=" + recorder.SegmentCount
                  + " ticks=" + recorder.RecordedTicks + " truncated=" + (recorder.Truncated ?? "none")
                  + " dropped_events=" + recorder.DroppedEvents
                  + " dropped_by_type=" + recorder.DescribeDroppedByType()
                  + " allocMaxPerTickEver=" + recorder.MaximumAllocatedPerTick
                  + " ticksMeasured=" + recorder.TicksMeasured);
        if (NetInputSink.TraceObserver == matchTraceSinkObserver) NetInputSink.TraceObserver = null;
    }

    /// <summary>
    /// A recorder whose finalize was submitted is left alone for delivery. Only an unfinished one
    /// is disposed and dropped from hosted delivery.
    /// </summary>
    private void DisposeMatchTrace()
    {
        if (matchTraceSinkObserver != null && NetInputSink.TraceObserver == matchTraceSinkObserver)
            NetInputSink.TraceObserver = null;
        MatchTraceRecorder recorder = matchTrace;
        matchTrace = null;
        if (recorder != null)
        {
            if (!recorder.FinalizeSubmitted)
            {
                recorder.Dispose();
                HostedMatchTraceDelivery.Drop(recorder, "runtime-detruit");
            }
        }
    }

    /// <summary>
    /// Reports the stage and exception type to the recorder. If Fail itself throws, matchTrace is
    /// nulled, and every later hook then returns early.
    /// </summary>
    private void MatchTraceFault(MatchTraceRecorder recorder, string stage, Exception exception)
    {
        try { recorder.Fail("exception-" + stage + "-" + (exception == null ? "inconnue" : exception.GetType().Name)); }
        catch (Exception) { matchTrace = null; }
    }

    /// <summary>
    /// Logs a pending cost line and, once per runtime, the chosen codec when its value becomes
    /// non-negative. Any exception here is swallowed.
    /// </summary>
    private void MatchTraceOutsideMeasure(MatchTraceRecorder recorder)
    {
        try
        {
            if (recorder.TryTakeCostLine(false, out string line)) Debug.Log(line);
            if (!matchTraceCodecLogged && recorder.Compressor.Codec >= 0)
            {
                matchTraceCodecLogged = true;
                Debug.Log("[SOLVEDEXNet] MATCH_TRACE_CODEC codec=" + recorder.Compressor.Codec
                          + " reason=" + recorder.Compressor.CodecReason + " source=enregistreur");
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Opens replay capture when the contract allows it, given the capture variable, server role,
    /// matchmaking, hosted state and once-per-process flag. Any exception goes to ReplayFault.
    /// </summary>
    private void TryOpenReplay()
    {
        try
        {
            HostedAttestationEnvironment hosted = HostedAttestationEnvironment.Current;
            if (!ReplayServerContract.CaptureEnabled(
                    Environment.GetEnvironmentVariable("SOLVEDEX_MATCH_REPLAY_CAPTURE"), false,
                    isServer, customGame != null && customGame.Matchmade, hosted.IsArmed,
                    replayOpenedInProcess))
                return;
            replayOpenedInProcess = true;
            replayWorld = new RuntimeMatchTraceWorld(this);
            if (serverWinnerSeatTeamScratch == null) serverWinnerSeatTeamScratch = new List<int>(6);
            byte[] secret = hosted.CopyAttestationSecretUtf8();
            // The delivery is held both per instance and in the static replayDelivery. The static
            // methods below can then acknowledge or wait on it without this runtime.
            ownReplayDelivery = replayDelivery = new ReplayDelivery(
                hosted.OnlineEndpoint, hosted.HostedMatchId, secret,
                35, global::SOLVEDEX.ContentStore.ActiveRelease, ActorCount, null);
        }
        catch (Exception) { ReplayFault(); }
    }

    private void ReplayTickReserved(uint tick)
    {
        if (ownReplayDelivery == null || replayClosed) return;
        try
        {
            if (replayAwaitedRound != 0)
            {
                // A round opens either after the host reported the map loaded or when GameManager
                // reaches the awaited round number. Failing to get the capture abandons the
                // replay.
                if (replayMapReady || (Singleton<GameManager>.InstanceExists
                                       && Singleton<GameManager>.Instance.roundNumber == replayAwaitedRound))
                {
                    if (!ownReplayDelivery.TryGetCapture(out replayCapture)) { ReplayFault(); return; }
                    // BeginRound runs only if no round is open yet. After that, every reserved
                    // tick starts a capture tick while the round stays open.
                    if (!replayRoundOpen) replayCapture.BeginRound(replayMapId, replayMapKey, replaySeed);
                    replayRoundOpen = true;
                    replayAwaitedRound = 0;
                }
            }
            if (replayRoundOpen) replayCapture.BeginTick(tick);
        }
        catch (Exception) { ReplayFault(); }
    }

    /// <summary>
    /// Without a GameManager, the state is captured with an empty match frame whose WinnerSlot is
    /// -1.
    /// </summary>
    private void ReplayStateAtTick(bool wallClock)
    {
        if (replayCapture == null || !replayRoundOpen || !replayCapture.Recording) return;
        try
        {
            GameManager manager = Singleton<GameManager>.InstanceExists ? Singleton<GameManager>.Instance : null;
            PlayableOnlineMatchFrame match = manager != null ? CaptureMatchFrame(manager)
                                                             : new PlayableOnlineMatchFrame { WinnerSlot = -1 };
            CaptureReplayState(replayCapture, replayWorld, wallClock, in match);
        }
        catch (Exception) { ReplayFault(); }
    }

    private void ReplayEvent(in PlayableOnlineEventFrame evt, in PlayableOnlineMatchFrame match)
    {
        if (replayCapture == null || !replayRoundOpen) return;
        try { replayCapture.AppendEvent(in evt, in match); }
        catch (Exception) { ReplayFault(); }
    }

    private void ReplayEmote(int seat, string admittedKey)
    {
        if (replayCapture == null || !replayRoundOpen) return;
        try { replayCapture.AppendEmote(serverTick, seat, admittedKey); }
        catch (Exception) { ReplayFault(); }
    }

    private void ReplayRegistryCaptured(int count)
    {
        if (replayCapture == null || !replayRoundOpen) return;
        try { replayCapture.CopyDynamics(serverDynamicRegistryStateScratch, count); }
        catch (Exception) { ReplayFault(); }
    }

    private void ReplayLevelLoadBegun(byte mapId, string path, uint seed, int round)
    {
        if (ownReplayDelivery == null || replayClosed) return;
        try
        {
            // A new level load ends the round in progress. The next round opens on a later tick
            // reservation.
            if (replayRoundOpen) replayCapture.EndRound();
            // replayMapKey is still null only if no level load was seen before. A capture that
            // first sees round 2 or later is therefore abandoned.
            if (replayMapKey == null && round != 1) { ReplayFault(); return; }
            replayRoundOpen = false;
            replayMapReady = false;
            replayAwaitedRound = round;
            replayMapId = mapId;
            replayMapKey = MatchTraceStateReader.MapKey(path);
            replaySeed = seed;
        }
        catch (Exception) { ReplayFault(); }
    }

    public void ServerReplayMapLoaded()
    {
        if (ownReplayDelivery != null) replayMapReady = true;
    }

    /// <summary>
    /// Finishing requires an open round; otherwise the replay is abandoned. After Finish,
    /// replayClosed makes later ticks, loads and closes return at once.
    /// </summary>
    public void ServerReplayCloseAtResult()
    {
        if (ownReplayDelivery == null || replayClosed) return;
        try
        {
            if (replayCapture == null || !replayRoundOpen) { ReplayFault(); return; }
            replayCapture.Finish();
            replayRoundOpen = false;
            replayClosed = true;
        }
        catch (Exception) { ReplayFault(); }
    }

    private void DisposeReplay()
    {
        if (ownReplayDelivery == null) return;
        try
        {
            // The delivery is disposed only when no capture finished. A finished capture's
            // delivery stays in the static replayDelivery for acknowledgement.
            if (replayCapture == null || !replayCapture.Finished) ownReplayDelivery.Dispose();
        }
        catch (Exception) { }
        ownReplayDelivery = null;
        replayCapture = null;
        replayWorld = null;
    }

    /// <summary>
    /// Aborts the capture, disposes the delivery and clears the per-instance references, swallowing
    /// errors from each step. Hooks that check ownReplayDelivery or replayCapture then return
    /// early.
    /// </summary>
    private void ReplayFault()
    {
        try { replayCapture?.Abort(); } catch (Exception) { }
        try { ownReplayDelivery?.Dispose(); } catch (Exception) { }
        ownReplayDelivery = null;
        replayCapture = null;
        replayWorld = null;
        replayRoundOpen = false;
    }

    /// <summary>
    /// If Acknowledge throws, the delivery is disposed.
    /// </summary>
    public static void ServerReplayResultAcknowledged(string matchId)
    {
        try { replayDelivery?.Acknowledge(matchId); }
        catch (Exception) { replayDelivery?.Dispose(); }
    }

    public static void ServerReplayResultFailed(string matchId)
    {
        try { replayDelivery?.ResultFailed(matchId); } catch (Exception) { }
    }

    public static void ServerReplayResultCaptureDecided(bool enqueued)
    {
        try { replayDelivery?.CaptureDecided(enqueued); } catch (Exception) { }
    }

    public static bool ServerReplayIsPending => replayDelivery != null && replayDelivery.Pending;

    public static IEnumerator ServerReplayWaitBeforeQuit()
    {
        // Coroutine that waits, one frame per yield, for up to 20 seconds of real time while a
        // delivery is pending, then disposes it.
        double end = UnityEngine.Time.realtimeSinceStartupAsDouble + 20.0;
        if (replayDelivery != null && !replayDelivery.Acknowledged) replayDelivery.Dispose();
        while (ServerReplayIsPending && UnityEngine.Time.realtimeSinceStartupAsDouble < end) yield return null;
        replayDelivery?.Dispose();
    }
}
