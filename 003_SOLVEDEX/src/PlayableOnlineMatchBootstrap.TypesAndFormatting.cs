/*
 * Holds the client-side presentation state for an online match and the helpers that format log
 * text, reset that state and turn server event frames into seat alerts. Per-seat arrays of six
 * entries and dictionaries keyed by seat slot or entity id hold puppets, disc sample rings,
 * pending teleports, predicted-action data and sets of event ids already played.
 * ResetClientPresentationTimeline and ResetPredictedActionRoundState put this state back to a
 * fresh timeline, working alongside runtime calls that drop queued snapshots and rebuild local
 * prediction. The bot-control observers track each seat's alert as presented, pending or aged
 * through byte bitmasks with one bit per seat, and RetryPendingBotControlAlerts retries pending
 * alerts until they show, expire or no longer apply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

public sealed partial class PlayableOnlineMatchBootstrap : MonoBehaviour
{
    public PlayableOnlineMatchBootstrap()
    {
    }

    /// <summary>
    /// Per-seat arrays indexed by slot 0..5, where each has-flag says whether the matching position
    /// entry holds a sample; ResetClientPresentationTimeline clears only the flags and leaves the
    /// old vectors in place.
    /// </summary>
    private readonly Vector2[] lastRawActorPositions = new Vector2[6];
    private readonly bool[] hasRawActorPosition = new bool[6];
    private readonly Vector2[] lastRenderedActorPositions = new Vector2[6];
    private readonly bool[] hasRenderedActorPosition = new bool[6];

    /// <summary>
    /// Static, so all instances share these three ascending tick values.
    /// </summary>
    private static readonly uint[] CaptureSnapshotTicks = { 200, 600, 1000 };

    /// <summary>
    /// Keyed by seat slot with room for six seats; TryShowSeatAlert and LogLocalRoundStartForDevice
    /// both accept a missing or null entry here and fall back.
    /// </summary>
    private readonly Dictionary<int, PlayableOnlinePuppet> puppets
        = new Dictionary<int, PlayableOnlinePuppet>(6);

    /// <summary>
    /// Keyed by entity id; on a timeline reset each non-null puppet has its pickup presentation
    /// cancelled and is removed from presentation before the map is cleared.
    /// </summary>
    private readonly Dictionary<uint, PlayableOnlineDiscPuppet> discPuppets
        = new Dictionary<uint, PlayableOnlineDiscPuppet>();

    private readonly Dictionary<uint, PlayableOnlinePowerupPuppet> powerupPuppets
        = new Dictionary<uint, PlayableOnlinePowerupPuppet>(1);

    private readonly HashSet<uint> powerupSnapshotIds
        = new HashSet<uint>();

    private readonly List<uint> powerupRemovalScratch
        = new List<uint>(1);

    private readonly Dictionary<uint, PlayableOnlineDecoyPuppet> decoyPuppets
        = new Dictionary<uint, PlayableOnlineDecoyPuppet>(6);

    private readonly Dictionary<uint, PlayableOnlineSnapshotDecoyWireV14> renderNextDecoys
        = new Dictionary<uint, PlayableOnlineSnapshotDecoyWireV14>(6);

    private readonly HashSet<uint> renderActiveDecoyIds = new HashSet<uint>();

    private readonly List<uint> decoyRemovalScratch
        = new List<uint>(6);

    private readonly Dictionary<uint, PlayableOnlineDiscSampleRing> discSampleRings
        = new Dictionary<uint, PlayableOnlineDiscSampleRing>(81);

    private readonly PlayableOnlineDiscSampleRingPool discSampleRingPool
        = new PlayableOnlineDiscSampleRingPool(24, 81);

    private readonly Dictionary<uint, uint> terminalDiscRetirementEvents
        = new Dictionary<uint, uint>(81);

    private readonly List<uint> discRingRetirementScratch
        = new List<uint>(81);

    private readonly HashSet<uint> terminalDiscEntities = new HashSet<uint>();

    private readonly Dictionary<uint, double> discSampleRingLastSeenTicks
        = new Dictionary<uint, double>(81);

    /// <summary>
    /// Cleared together with pendingOwnerDeathTransitions on every timeline reset.
    /// </summary>
    private readonly HashSet<int> causallyDeadOwnerSlots = new HashSet<int>();

    private readonly Dictionary<int, PendingOwnerDeathTransition> pendingOwnerDeathTransitions
        = new Dictionary<int, PendingOwnerDeathTransition>();
    /// <summary>
    /// Built once by CreateRemoteActorPlayheads; a timeline reset resets them only when the session
    /// policy rejects the singular remote-actor model for the current actor count.
    /// </summary>
    private readonly SOLVEDEX.Simulation.Motor.PlayableOnlineRemoteActorPlayheadModel[] remoteActorPlayheads
        = CreateRemoteActorPlayheads();
    /// <summary>
    /// Sets of event ids that have already been played; a timeline reset empties all four, so ids
    /// seen before the reset no longer count as played.
    /// </summary>
    private readonly HashSet<uint> playedDiscTeleportEventIds = new HashSet<uint>();
    private readonly HashSet<uint> playedDiscExplosionEventIds = new HashSet<uint>();
    private readonly HashSet<uint> playedDiscMultiBurstEventIds = new HashSet<uint>();
    private readonly HashSet<uint> playedPlayerTeleportEventIds = new HashSet<uint>();
    private readonly PlayableOnlineCriticalWatermarkStallTracker criticalWatermarkStallTracker
        = new PlayableOnlineCriticalWatermarkStallTracker();

    /// <summary>
    /// Unlike most fields this ring is not readonly; presentationBufferCapacity starts at the same
    /// 192.
    /// </summary>
    private PlayableOnlineFixedRing<BufferedSnapshot> presentationBuffer
        = new PlayableOnlineFixedRing<BufferedSnapshot>(192);
    /// <summary>
    /// Three parallel per-seat arrays, indexed by slot, that together describe one pending remote
    /// teleport.
    /// </summary>
    private readonly uint[] pendingRemoteActorTeleportServerTicks = new uint[6];
    private readonly uint[] pendingRemoteActorTeleportEventIds = new uint[6];
    private readonly Vector2[] pendingRemoteActorTeleportPositionsAfter = new Vector2[6];
    private int presentationBufferCapacity = 192;
    private int clientSnapshotDrainGuard = 64;
    /// <summary>
    /// Expressed in ticks; PresentationDelayMillisecondsText converts it at 1000/60 ms per tick.
    /// </summary>
    private double currentPresentationDelayTicks
        = PlayableOnlineSnapshotRate.DelayTicks(60, 2d);
    private double currentPresentationPlaybackRate = 1.0;
    private string serverRoundAdvancePhase = "idle";
    /// <summary>
    /// -1 means no winner is pending; a timeline reset sets it back to -1.
    /// </summary>
    private int pendingMatchEndWinnerSlot = -1;

    /// <summary>
    /// Filled while input routing is captured; RestoreClientInputRouting writes each saved enabled
    /// flag back and then empties the list.
    /// </summary>
    private readonly List<RewiredMapSnapshot> rewiredMapSnapshots = new List<RewiredMapSnapshot>();

    private readonly Dictionary<uint, PlayableOnlineDiscFrame> renderPreviousDiscs
        = new Dictionary<uint, PlayableOnlineDiscFrame>(4);

    private readonly Dictionary<uint, PlayableOnlineDiscFrame> renderNextDiscs
        = new Dictionary<uint, PlayableOnlineDiscFrame>(4);

    private readonly HashSet<uint> renderActiveDiscIds = new HashSet<uint>();

    private readonly HashSet<uint> renderRemovedDiscIds = new HashSet<uint>();

    private readonly List<PlayableOnlineEventFrame> snapshotBestEffortEventScratch
        = new List<PlayableOnlineEventFrame>(12);

    private readonly List<PlayableOnlineEventFrame> criticalEventScratch
        = new List<PlayableOnlineEventFrame>(12);

    private readonly List<PlayableOnlineFloorPresentationActionV15> floorActionScratch
        = new List<PlayableOnlineFloorPresentationActionV15>(8);

    private readonly Dictionary<uint, PlayableOnlineEventFrame> pendingFloorDeathEvents
        = new Dictionary<uint, PlayableOnlineEventFrame>(2);
    private readonly Dictionary<uint, int> pendingFloorDeathStanding
        = new Dictionary<uint, int>(2);


    /// <summary>
    /// After each timeline reset with interpolation on, this clock's FixedDelayTicks becomes
    /// currentPresentationDelayTicks.
    /// </summary>
    private readonly PlayableOnlineAdaptivePresentationClock
        adaptivePresentationClock = new PlayableOnlineAdaptivePresentationClock(
            0d,
            60,
            false);

    private readonly Dictionary<uint, Vector3> pendingThrowOrigins = new Dictionary<uint, Vector3>();

    private readonly HashSet<uint> earlyGestureEventIds = new HashSet<uint>();

    private readonly Dictionary<uint, float> pendingDiscAimPowers = new Dictionary<uint, float>();

    private readonly Dictionary<uint, float> pendingDiscSpinAngles = new Dictionary<uint, float>();

    private readonly Dictionary<uint, uint> pendingDiscGrenadeArmTicks
        = new Dictionary<uint, uint>();

    private readonly Dictionary<uint, Vector3> predictedThrowHandOrigins
        = new Dictionary<uint, Vector3>();

    private readonly PlayableOnlinePredictedActionLedger predictedActionLedger
        = new PlayableOnlinePredictedActionLedger();

    private readonly PlayableOnlinePredictedAttackSequence predictedAttackSequence
        = new PlayableOnlinePredictedAttackSequence();

    private readonly PlayableOnlineDiscCueRegistry discCueRegistry
        = new PlayableOnlineDiscCueRegistry();

    private readonly List<PlayableOnlinePredictedActionEntry> rejectedPredictedActions
        = new List<PlayableOnlinePredictedActionEntry>(8);

    /// <summary>
    /// Parallel to predictedAimPowers, with 64 entries each; ResetPredictedActionRoundState zeroes
    /// both together.
    /// </summary>
    private readonly uint[] predictedAimPowerTicks = new uint[64];

    private readonly float[] predictedAimPowers = new float[64];

    /// <summary>
    /// -1 means no held-disc count has been presented yet, so the first real count always differs
    /// from it.
    /// </summary>
    private int lastPresentedLocalHeldDiscCount = -1;

    private readonly Dictionary<uint, float> diagnosticActionRenderedAt
        = new Dictionary<uint, float>();

    private readonly Dictionary<uint, int> diagnosticActionRenderedFrame
        = new Dictionary<uint, int>();

    private bool interpolationEnabled = true;
    private int configuredSnapshotRateHz = 60;
    /// <summary>
    /// -1 means no server tick has been rendered yet; a timeline reset restores this value.
    /// </summary>
    private double lastRenderServerTick = -1.0;

    /// <summary>
    /// -1 means no departure is pending.
    /// </summary>
    private int pendingDepartureSlot = -1;

    /// <summary>
    /// Tracks six seats; ObserveMultiKillPresentation feeds it kill times in seconds, computed as
    /// ServerTick / 60.
    /// </summary>
    private readonly OnlineMultiKillLedger multiKillLedger
        = new OnlineMultiKillLedger(6, Player.RecentKillMaxTime);

    /// <summary>
    /// A received snapshot frame, the time it arrived and whether the ready state was seen for it.
    /// </summary>
    private struct BufferedSnapshot
    {
        public PlayableOnlineSnapshotFrame Frame;
        public float ReceivedAt;
        public bool ReadyObserved;
    }

    // Snapshotting and restoring every Rewired map keeps custom mappings,
    // settings, UI maps and future maps intact without baking in the default
    // action names.
    private struct RewiredMapSnapshot
    {
        /// <summary>
        /// Can be null; RestoreClientInputRouting skips null maps.
        /// </summary>
        public Rewired.ControllerMap Map;
        public bool Enabled;
    }

    /// <summary>
    /// Names one obstacle and one moving floor both by object reference and by registry index,
    /// along with the level path and round number.
    /// </summary>
    private struct ForcedMovingFloorDebrisTarget
    {
        public Level Level;
        public int RoundNumber;
        public DestructableObstacle Obstacle;
        public int ObstacleRegistryIndex;
        public string ObstacleName;
        public MovingFloor Floor;
        public string FloorFamily;
        public int FloorRegistryIndex;
        public string LevelPath;
    }

    private struct PendingMovingFloorDebrisBirthMeasurement
    {
        public PlayableOnlineWorldReplication.MovingFloorDebrisBirthMeasurement
            Measurement;
        public bool CaptureValid;
        public int BirthFrame;
        public int LocalSlot;
        public uint EventId;
        public uint EventServerTick;
        public uint SampleAgeReferenceTick;
        public double RenderServerTick;
        public int ConfiguredSnapshotRateHz;
        public double ObservedSnapshotRateHz;
    }

    /// <summary>
    /// Holds the event id and server tick of an owner death whose presentation is still pending.
    /// </summary>
    private struct PendingOwnerDeathTransition
    {
        public uint EventId;
        public uint ServerTick;
    }

    private readonly List<PredictedDestructibleBreak> predictedBreaks
        = new List<PredictedDestructibleBreak>();

    private readonly List<UnityEngine.Object> rejectedPredictedDestroyed = new List<UnityEngine.Object>(8);

    private struct PredictedDestructibleBreak
    {
        public DestructableObstacle target;
    }

    /// <summary>
    /// Plain value copies of match settings fields; MatchSettingsInstance is the only
    /// reference-typed member.
    /// </summary>
    private struct SettingsSnapshot
    {
        public bool ShowcaseMode;
        public bool TrailerMode;
        public int TeamCount;
        public SettingsManager.MatchType MatchType;
        public int MatchScoreGoal;
        public int NumBots;
        public int NumPlayers;
        public bool TieBreaker;
        public bool IncludeTutorial;
        public bool AutoBalance;
        public bool CanRetrieveDiscs;
        public bool CanThrowDiscs;
        public PowerupType AvailablePowerups;
        public VictoryCondition DeathMatchVictory;
        public VictoryCondition TeamVictory;
        public VictoryCondition GoldenVictory;
        public float SuddenDeathTime;
        public MatchSettings MatchSettingsInstance;
    }

    /// <summary>
    /// Writes three components with three decimals in the invariant culture, so the decimal point
    /// is always '.' and the commas only separate values; (1, -2.5, 0) gives "1.000,-2.500,0.000".
    /// </summary>
    private static string FormatVector3(Vector3 value)
    {
        return value.x.ToString("F3", CultureInfo.InvariantCulture)
            + "," + value.y.ToString("F3", CultureInfo.InvariantCulture)
            + "," + value.z.ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null or empty input gives "none"; carriage returns, newlines, tabs and spaces all become
    /// '_', so the value stays one token, and "round end\n" gives "round_end_".
    /// </summary>
    private static string SanitizeMetricToken(string value)
    {
        if (string.IsNullOrEmpty(value)) return "none";
        return value.Replace('\r', '_').Replace('\n', '_').Replace('\t', '_').Replace(' ', '_');
    }

    /// <summary>
    /// Joins up to maximumFrames trimmed, non-blank stack-trace lines with " &lt;- ", starting from
    /// the innermost frame. A null exception, an empty trace or zero kept frames (which also covers
    /// maximumFrames of 0 or less) gives "n/a". For a trace of "  at A", a blank line, "  at B" and
    /// "  at C" with maximumFrames 2, the result is "at A &lt;- at B".
    /// </summary>
    private static string FormatExceptionSite(Exception exception, int maximumFrames)
    {
        if (exception == null || string.IsNullOrEmpty(exception.StackTrace))
        {
            return "n/a";
        }
        // Splitting only on '\n' leaves a trailing '\r' on CRLF traces, and the Trim below removes
        // it.
        string[] frames = exception.StackTrace.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        string value = string.Empty;
        int count = 0;
        for (int index = 0; index < frames.Length && count < maximumFrames; index++)
        {
            string frame = frames[index].Trim();
            // Lines that hold only whitespace become empty after the trim and do not count toward
            // maximumFrames.
            if (frame.Length == 0) continue;
            value = count == 0 ? frame : value + " <- " + frame;
            count++;
        }
        return count == 0 ? "n/a" : value;
    }

    /// <summary>
    /// Multiplies delay ticks by 1000/60 ms, so 2 ticks gives "33.333".
    /// </summary>
    private string PresentationDelayMillisecondsText()
    {
        return (currentPresentationDelayTicks * (1000d / 60d))
            .ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The 2D form of FormatVector3, with the same invariant three-decimal layout, so (0.5, 2)
    /// gives "0.500,2.000".
    /// </summary>
    private static string FormatVector(Vector2 value)
    {
        return value.x.ToString("F3", CultureInfo.InvariantCulture) + ","
            + value.y.ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Does nothing unless routing was captured. Otherwise it restores each saved map's enabled
    /// flag, restores the keyboard flag on the input owner if one is still set, and then clears the
    /// snapshots, the owner and the capture flag, so a second call returns at once.
    /// </summary>
    private void RestoreClientInputRouting()
    {
        if (!rewiredInputRoutingCaptured)
        {
            return;
        }
        for (int index = 0; index < rewiredMapSnapshots.Count; index++)
        {
            RewiredMapSnapshot snapshot = rewiredMapSnapshots[index];
            if (snapshot.Map != null)
            {
                snapshot.Map.enabled = snapshot.Enabled;
            }
        }
        if (rewiredInputOwner != null)
        {
            rewiredInputOwner.controllers.hasKeyboard = rewiredHadKeyboard;
        }
        rewiredMapSnapshots.Clear();
        rewiredInputOwner = null;
        rewiredInputRoutingCaptured = false;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_LOCAL_INPUT_ROUTING_RESTORED");
    }

    /// <summary>
    /// Starts presentation over from the last applied state. It first rearms combat observation at
    /// lastAppliedEventId, drops queued client snapshots, resets prediction and then reconfigures
    /// it with the local Player (null when there is no input source), and releases buffered
    /// snapshots. After that it clears the round-end, match-end and interpolation metrics, the disc
    /// puppets and rings, the death state, the played-event sets and the stall tracker.
    /// </summary>
    private void ResetClientPresentationTimeline()
    {
        OnlineCombatObservation.Rearm(this, lastAppliedEventId);
        runtime.DiscardPendingClientSnapshots();
        runtime.ResetLocalPrediction("presentation-timeline");
        Player predictionPlayer = localInputSource != null
            ? localInputSource.GetComponent<Player>()
            : null;
        runtime.ConfigureLocalPrediction(predictionPlayer);
        ReleasePresentationSnapshots();
        // The received critical watermark restarts at the last applied id, so no event counts as
        // received but not yet applied.
        latestReceivedCriticalEventWatermark = lastAppliedCriticalEventId;
        ResetPredictedActionRoundState("presentation-timeline");
        hasPredictedPoseHistory = false;
        hasPendingMatchEnd = false;
        pendingMatchEndWinnerSlot = -1;
        pendingRoundEndAvailable = false;
        pendingRoundEndWasDeferred = false;
        clientRoundTransitionCovered = false;
        DisarmRoundTransitionCoverWatchdog();
        clientRoundPresentationRoutine = null;
        lastRenderServerTick = -1d;
        // The clock is reset only when interpolation is on; with it off the delay is forced to 0
        // ticks.
        if (interpolationEnabled)
        {
            adaptivePresentationClock.Reset(
                Time.realtimeSinceStartupAsDouble,
                false);
        }
        currentPresentationDelayTicks = interpolationEnabled
            ? adaptivePresentationClock.FixedDelayTicks
            : 0d;
        currentPresentationPlaybackRate = 1d;
        runtime.ObservePresentationUnderrun(false, 0d);
        interpolationRawStepTotal = 0f;
        interpolationRawStepSamples = 0;
        interpolationRawMaxStep = 0f;
        interpolationRenderedStepTotal = 0f;
        interpolationRenderedStepSamples = 0;
        interpolationRenderedMaxStep = 0f;
        interpolationMetricFrameCount = 0;
        Array.Clear(hasRawActorPosition, 0, hasRawActorPosition.Length);
        Array.Clear(hasRenderedActorPosition, 0, hasRenderedActorPosition.Length);
        // Remote playheads are reset only when the session's actor count is not supported by the
        // singular remote-actor model.
        if (!SOLVEDEX.Net.Skeleton.OnlineSessionPolicy.SupportsSingularRemoteActorModel(
            runtime.SessionActorCount))
        {
            ResetRemoteActorPlayheads();
        }
        ResetPowerupPresentation();
        // Null entries are skipped, and the map is cleared after the loop because changing a
        // Dictionary while iterating over it throws.
        foreach (KeyValuePair<uint, PlayableOnlineDiscPuppet> entry in discPuppets)
        {
            if (entry.Value == null)
            {
                continue;
            }
            CancelDiscPickupPresentation(entry.Value);
            entry.Value.RemoveFromPresentation();
        }
        discPuppets.Clear();
        ReleaseAllDiscSampleRings();
        causallyDeadOwnerSlots.Clear();
        pendingOwnerDeathTransitions.Clear();
        ResetFloorDeathPresentation();
        discHermiteFallbacks = 0;
        playedDiscTeleportEventIds.Clear();
        playedDiscExplosionEventIds.Clear();
        playedDiscMultiBurstEventIds.Clear();
        playedPlayerTeleportEventIds.Clear();
        criticalWatermarkStallTracker.Reset();
        criticalWatermarkStallCount = 0;
        criticalWatermarkStallMaxMilliseconds = 0d;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_PRESENTATION_TIMELINE_RESET slot="
            + runtime.LocalSlot + " epoch=" + consumedRematchEpoch);
    }

    /// <summary>
    /// Clears all per-round prediction state. The spin, grenade-arm and hand-origin maps are
    /// cleared before ResetPredictedActionPresentation is called with the reason, and the
    /// throw-origin and aim-power maps after it. It also drops the latest received local and remote
    /// actors, the diagnostics, the charge-throw state and both 64-entry aim arrays.
    /// </summary>
    private void ResetPredictedActionRoundState(string reason)
    {
        pendingDiscSpinAngles.Clear();
        pendingDiscGrenadeArmTicks.Clear();
        predictedThrowHandOrigins.Clear();
        ResetPredictedActionPresentation(reason, false, false);
        pendingThrowOrigins.Clear();
        pendingDiscAimPowers.Clear();
        hasLatestReceivedLocalActor = false;
        latestReceivedLocalActor = default;
        latestReceivedRemoteActor = default;
        hasLatestReceivedRemoteActor = false;
        lastPredictedPresentationInputTick = 0;
        diagnosticActionRenderedAt.Clear();
        diagnosticActionRenderedFrame.Clear();
        diagnosticActionPoseTick = 0;
        diagnosticActionPoseType = null;
        chargeThrowState = default;
        predictedThrowHeldLevel = false;
        lastPresentedLocalHeldDiscCount = -1;
        lastPresentedLocalRetrieveWasActive = false;
        Array.Clear(predictedAimPowerTicks, 0, predictedAimPowerTicks.Length);
        Array.Clear(predictedAimPowers, 0, predictedAimPowers.Length);
    }

    /// <summary>
    /// Logs the round number, the local slot, the local puppet's x,y position to one decimal (or
    /// "inconnue" when no presentation player exists) and whether that seat is currently
    /// bot-controlled.
    /// </summary>
    private void LogLocalRoundStartForDevice(int roundNumber)
    {
        int localSlot = runtime.LocalSlot;
        Vector3 localPosition = Vector3.zero;
        bool localPositionValid = puppets.TryGetValue(localSlot, out PlayableOnlinePuppet localPuppet)
            && localPuppet != null
            && localPuppet.PresentationPlayer != null;
        if (localPositionValid)
        {
            localPosition = localPuppet.PresentationPlayer.transform.position;
        }
        // The 0..5 range check keeps the shift inside the six seat bits; for slot 2 with mask
        // 0b000100 this logs "bot".
        bool localPlayerEntryWasBot = localSlot >= 0
            && localSlot < 6
            && (runtime.BotControlledMask & (1 << localSlot)) != 0;
        Debug.Log("[SOLVEDEXPartie] MANCHE_DEPART manche="
            + roundNumber + " siege=" + localSlot + " position="
            + (localPositionValid
                ? localPosition.x.ToString("0.0", CultureInfo.InvariantCulture)
                    + "," + localPosition.y.ToString("0.0", CultureInfo.InvariantCulture)
                : "inconnue")
            + " entree=" + (localPlayerEntryWasBot ? "bot" : "joueur"));
    }

    /// <summary>
    /// Handles SeatRestored and BotControlled events. Either type is logged when it concerns the
    /// local seat. SeatRestored clears the seat's presented, pending and aged bits and, if a
    /// takeover notice had been recorded for that seat, announces the restore for remote seats.
    /// BotControlled records the takeover notice once, then tries an alert bar for a remote seat
    /// not yet alerted, leaving it pending when that fails.
    /// </summary>
    private void ObserveBotControlPresentation(in PlayableOnlineEventFrame evt)
    {
        if (evt.Type == PlayableOnlineEventType.SeatRestored ||
            evt.Type == PlayableOnlineEventType.BotControlled)
        {
            if (evt.SubjectSlot == runtime.LocalSlot)
            {
                Debug.Log("[SOLVEDEXPartie] ENTREE_LOCALE proprietaire="
                    + (evt.Type == PlayableOnlineEventType.BotControlled ? "bot" : "joueur")
                    + " siege=" + evt.SubjectSlot + " manche=" + evt.RoundNumber
                    + " eventId=" + evt.EventId);
            }
        }
        if (evt.Type == PlayableOnlineEventType.SeatRestored)
        {
            int releasedSlot = evt.SubjectSlot;
            // Rejecting slots outside 0..5 keeps 1 << slot within the six seat bits of the byte
            // masks.
            if (releasedSlot < 0 || releasedSlot >= 6)
            {
                return;
            }
            // For slot 3 the bit is 8, and (byte)~8 is 0xF7, which clears that one bit and keeps
            // the others.
            byte releasedBit = (byte)(1 << releasedSlot);
            presentedBotControlledMask &= (byte)~releasedBit;
            pendingBotAlertMask &= (byte)~releasedBit;
            agedBotAlertMask &= (byte)~releasedBit;
            if ((seatNoticeBotMask & releasedBit) != 0)
            {
                seatNoticeBotMask &= (byte)~releasedBit;
                if (releasedSlot != runtime.LocalSlot)
                {
                    bool shown = OnlineSessionPresentation.TryPresentSeatNotice(
                        OnlineSeatNoticeKind.SeatRestored,
                        releasedSlot);
                    Debug.Log("[SOLVEDEXNet] PLAYABLE_SEAT_RESTORED_ANNOUNCED slot=" + runtime.LocalSlot
                        + " seatSlot=" + releasedSlot + " eventId=" + evt.EventId
                        + " shown=" + (shown ? 1 : 0));
                }
            }
            return;
        }
        if (evt.Type != PlayableOnlineEventType.BotControlled) return;
        int botSlot = evt.SubjectSlot;
        if (botSlot < 0 || botSlot >= 6) return;
        byte botBit = (byte)(1 << botSlot);
        if ((seatNoticeBotMask & botBit) == 0)
        {
            seatNoticeBotMask |= botBit;
            if (botSlot != runtime.LocalSlot)
            {
                OnlineSessionPresentation.TryPresentSeatNotice(
                    OnlineSeatNoticeKind.BotTookOver, botSlot);
            }
        }
        // The local seat gets the notice handling above but never an alert bar.
        if (botSlot == runtime.LocalSlot) return;
        if ((presentedBotControlledMask & botBit) != 0) return;
        bool controlShown = TryShowSeatAlert(
            botSlot,
            AlertBar.AlertType.Disconnected,
            2f,
            0f);
        // A shown alert clears the pending and aged bits; a failed one stays pending for
        // RetryPendingBotControlAlerts.
        if (controlShown)
        {
            presentedBotControlledMask |= botBit;
            pendingBotAlertMask &= (byte)~botBit;
            agedBotAlertMask &= (byte)~botBit;
        }
        else
        {
            pendingBotAlertMask |= botBit;
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_BOT_CONTROLLED_ALERTED slot=" + runtime.LocalSlot
            + " botSlot=" + botSlot + " eventId=" + evt.EventId
            + " shown=" + (controlShown ? 1 : 0) + " pendingMask="
            + pendingBotAlertMask);
    }

    /// <summary>
    /// On each RoundStarted, bits that were pending at the last boundary and are still pending now
    /// are expired: they leave the pending mask and are marked presented, so they are never
    /// retried. For example, an alert left pending during round 2 is copied into the aged mask at
    /// round 3's start and expires at round 4's start if it has still not shown.
    /// </summary>
    private void ObserveBotAlertRoundBoundary(in PlayableOnlineEventFrame evt)
    {
        if (evt.Type != PlayableOnlineEventType.RoundStarted) return;
        byte expired = (byte)(pendingBotAlertMask & agedBotAlertMask);
        if (expired != 0)
        {
            pendingBotAlertMask &= (byte)~expired;
            presentedBotControlledMask |= expired;
            Debug.Log("[SOLVEDEXNet] PLAYABLE_BOT_CONTROLLED_ALERT_EXPIRED slot=" + runtime.LocalSlot
                + " expiredMask=" + expired + " eventId=" + evt.EventId);
        }
        agedBotAlertMask = pendingBotAlertMask;
    }

    /// <summary>
    /// For each pending seat, drops the alert when the runtime no longer reports that seat as a
    /// bot; otherwise it tries the alert again and, on success, marks it presented. Failed attempts
    /// stay pending for the next call.
    /// </summary>
    private void RetryPendingBotControlAlerts()
    {
        if (pendingBotAlertMask == 0) return;
        byte currentBots = runtime.BotControlledMask;
        for (int botSlot = 0; botSlot < 6; botSlot++)
        {
            byte botBit = (byte)(1 << botSlot);
            if ((pendingBotAlertMask & botBit) == 0) continue;
            if ((currentBots & botBit) == 0)
            {
                pendingBotAlertMask &= (byte)~botBit;
                agedBotAlertMask &= (byte)~botBit;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_BOT_CONTROLLED_ALERT_DROPPED slot=" + runtime.LocalSlot
                    + " botSlot=" + botSlot + " reason=seat-no-longer-bot");
            }
            else if (TryShowSeatAlert(botSlot, AlertBar.AlertType.Disconnected, 2f, 0f))
            {
                presentedBotControlledMask |= botBit;
                pendingBotAlertMask &= (byte)~botBit;
                agedBotAlertMask &= (byte)~botBit;
                Debug.Log("[SOLVEDEXNet] PLAYABLE_BOT_CONTROLLED_ALERT_RETRIED slot=" + runtime.LocalSlot
                    + " botSlot=" + botSlot);
            }
        }
    }

    /// <summary>
    /// Resets the ledger at round start, round end and match end. For PlayerDied, a self-kill is
    /// skipped only when StateCode lies in 1..9; any other kill goes to the ledger as killer
    /// OtherSlot and victim SubjectSlot.
    /// </summary>
    private void ObserveMultiKillPresentation(in PlayableOnlineEventFrame evt)
    {
        if (evt.Type == PlayableOnlineEventType.RoundStarted ||
            evt.Type == PlayableOnlineEventType.RoundEnded ||
            evt.Type == PlayableOnlineEventType.MatchEnded)
        {
            multiKillLedger.ResetRound();
            return;
        }
        if (evt.Type != PlayableOnlineEventType.PlayerDied) return;
        if (evt.StateCode >= 1 && evt.StateCode <= 9)
        {
            Actor.DeathType acceptedCause = (Actor.DeathType)(evt.StateCode - 1);
            if (evt.OtherSlot == evt.SubjectSlot) return;
        }
        // Ticks are turned into seconds at 60 per second, so tick 600 is passed as 10.
        OnlineMultiKillLedger.Alert localAlert = multiKillLedger.ObserveKill(
            evt.EventId,
            evt.OtherSlot,
            evt.SubjectSlot,
            evt.ServerTick * (1f / 60f));
        if (localAlert == OnlineMultiKillLedger.Alert.None) return;
        // Triple maps to TripleKill, Double to DoubleKill, and any other non-None result to
        // MultiKill.
        AlertBar.AlertType type = localAlert == OnlineMultiKillLedger.Alert.Triple
            ? AlertBar.AlertType.TripleKill
            : (localAlert == OnlineMultiKillLedger.Alert.Double
                ? AlertBar.AlertType.DoubleKill
                : AlertBar.AlertType.MultiKill);
        bool alertShown = TryShowSeatAlert(evt.OtherSlot, type, 1.5f, 0.1f);
        // Every alert except Double triggers a 0.2 freeze frame when a TimeKeeper exists and
        // mirroring is allowed, even if the alert bar could not be shown.
        if (localAlert != OnlineMultiKillLedger.Alert.Double &&
            Singleton<TimeKeeper>.InstanceExists &&
            OnlineTimeEffects.ShouldMirrorEventTimeEffect)
        {
            Singleton<TimeKeeper>.Instance.FreezeFrame(0.2f);
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_MULTIKILL_PRESENTED slot=" + runtime.LocalSlot
            + " killer=" + evt.OtherSlot + " victim=" + evt.SubjectSlot
            + " eventId=" + evt.EventId + " alert=" + localAlert + " recent="
            + multiKillLedger.RecentKills(evt.OtherSlot) + " shown=" + (alertShown ? 1 : 0));
    }

    /// <summary>
    /// Returns false for a negative slot, a missing or null puppet, or a presentation player that
    /// lacks an alert bar, input or character or is not Alive. Otherwise it shows the alert and
    /// returns true, so callers can keep a failed alert pending and retry it.
    /// </summary>
    private bool TryShowSeatAlert(
        int slot,
        AlertBar.AlertType alertType,
        float duration,
        float delay)
    {
        if (slot < 0 || !puppets.TryGetValue(slot, out PlayableOnlinePuppet puppet) ||
            puppet == null)
        {
            return false;
        }
        Player presentationPlayer = puppet.PresentationPlayer;
        if (presentationPlayer == null || presentationPlayer.alertBar == null ||
            presentationPlayer.playerInput == null || presentationPlayer.character == null ||
            presentationPlayer.actorState != Player.ActorState.Alive)
        {
            return false;
        }
        presentationPlayer.alertBar.ShowAlert(alertType, duration, delay);
        return true;
    }
}
