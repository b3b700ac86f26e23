/*
 * Declares the shared data shapes of the online client and has no logic of its own. These are two
 * snapshot wire-frame layouts, many byte-backed enums whose later names alias earlier members,
 * bit-flag constant sets and [Flags] enums, field-only structs, and interfaces that hand out side
 * effects such as rejoin steps, admission sends and HTTP-style calls. The types up to
 * PlayableSyntheticCombatInputSample are in the global namespace and the rest are in
 * SOLVEDEX.Net.Skeleton. Enum values are set by member order unless written out, so inserting or
 * reordering a member renumbers every member after it, and any stored or compared value then
 * changes meaning.
 */
using System;
using System.Threading.Tasks;
using SOLVEDEX.Net.Attestation;
using UnityEngine;

/// <summary>
/// The per-frame collections are arrays with their own count fields, and nothing in this struct
/// ties an array's length to its count. In a default instance every array is null rather than
/// empty, and every count and tick is zero.
/// </summary>
public struct PlayableOnlineSnapshotWireFrameV14
{
    public uint SnapshotTick;
    public uint SnapshotSequence;
    public uint ServerTick;
    public PlayableOnlineSnapshotMatchWireV14 Match;
    public PlayableOnlineSnapshotActorWireV14[] Actors;
    public PlayableOnlineSnapshotDiscWireV14[] Discs;
    /// <summary>
    /// DiscTotalCount, DiscPageStart and DiscCount are three separate integers. A frame holding
    /// discs 8 through 11 of 20 would carry 20, 8 and 4, but this struct does not enforce that
    /// relation.
    /// </summary>
    public int DiscTotalCount;
    public int DiscPageStart;
    public int DiscCount;
    public PlayableOnlineSnapshotPowerupWireV14[] Powerups;
    public int PowerupCount;
    public PlayableOnlineSnapshotDecoyWireV14[] Decoys;
    public int DecoyCount;
    public PlayableOnlineEventFrame[] Events;
    public int EventCount;
    /// <summary>
    /// This field is a byte here, so it cannot exceed 255; the V28 layout widens the same field to
    /// int.
    /// </summary>
    public byte DynamicTotalCount;
    public PlayableOnlineDynamicStateWireV14[] DynamicStates;
    public int DynamicStateCount;
    public SOLVEDEX.Simulation.Motor.PlayerMotorState SelfMotorState;
    public SOLVEDEX.Simulation.Motor.PlayableOnlineActionState SelfActionState;
    public uint SelfTeleportTargetDiscId;
}

/// <summary>
/// This has the same role as the V14 frame, with the match block flattened into fields such as
/// GameState, RoundNumber, WinnerSlot and PackedScores. Actors use the V28 actor type, while discs,
/// powerups, decoys and dynamic states keep their V14 element types.
/// </summary>
public struct PlayableOnlineSnapshotWireFrameV28
{
    public uint SnapshotTick, SnapshotSequence, ServerTick;
    public byte GameState;
    public uint CriticalWatermark;
    /// <summary>
    /// HasMatchBlock is an ordinary bool next to the match fields. Nothing in the struct clears
    /// RoundNumber, WinnerSlot or PackedScores when it is false.
    /// </summary>
    public bool HasMatchBlock;
    public int RoundNumber, WinnerSlot;
    public int[] PackedScores;
    public PlayableOnlineSnapshotActorWireV28[] Actors;
    public PlayableOnlineSnapshotDiscWireV14[] Discs;
    public int DiscTotalCount, DiscPageStart, DiscCount;
    public PlayableOnlineSnapshotPowerupWireV14[] Powerups;
    public int PowerupCount;
    public PlayableOnlineSnapshotDecoyWireV14[] Decoys;
    public int DecoyCount;
    public PlayableOnlineEventFrame[] Events;
    /// <summary>
    /// Unlike V14, the event list here has a start index as well as a count, which are two
    /// independent ints next to the Events array.
    /// </summary>
    public int EventStart, EventCount;
    public int DynamicTotalCount;
    public PlayableOnlineDynamicStateWireV14[] DynamicStates;
    public int DynamicStateCount;
    public bool SelfExact;
    public uint SelfAckedInputTick, SelfTeleportTargetDiscId;
    public SOLVEDEX.Simulation.Motor.PlayerMotorState SelfMotorState;
    public SOLVEDEX.Simulation.Motor.PlayableOnlineActionState SelfActionState;
}

/// <summary>
/// Silent, Smooth and Hard alias Retained, Adopted and Teleport (0, 1, 2). A switch can list only
/// one name per value, because two case labels with the same constant do not compile.
/// </summary>
public enum PlayableOnlineTelemetryCorrectionBand : byte
{
    Retained,
    Adopted,
    Teleport,
    Silent = Retained,
    Smooth = Adopted,
    Hard = Teleport
}

/// <summary>
/// All five names collapse onto two values. RuntimeFrame, Runtime and RuntimeUpdate are 0, and
/// PresentationFrame and Presentation are 1.
/// </summary>
public enum PlayableOnlineTelemetryHotPath : byte
{
    RuntimeFrame,
    PresentationFrame,
    Runtime = RuntimeFrame,
    RuntimeUpdate = RuntimeFrame,
    Presentation = PresentationFrame
}

/// <summary>
/// This is a plain result record. A default instance reports zero ticks, zero dropped ticks, zero
/// pending seconds and no mode change.
/// </summary>
public struct PlayableOnlineWallClockSchedule
{
    public int TickCount;
    public int DroppedTicks;
    public double DroppedPendingSeconds;
    public bool ModeChanged;
}

/// <summary>
/// Members run from None = 0 to PlantSway = 13. The three Obstacle names are aliases for 1 to 3,
/// not new states, so adding a member before PlantSway would renumber it.
/// </summary>
public enum PlayableOnlineWorldState : byte
{
    None,
    Interacted,
    Destroyed,
    Sunk,
    PlantDisturbed,
    PlantCut,
    SwitchActivated,
    PlantBurned,
    DoorOpening,
    DoorClosing,
    DoorFailClose,
    CullingOpening,
    CullingClosed,
    PlantSway,
    ObstacleInteraction = Interacted,
    ObstacleDestroyed = Destroyed,
    ObstacleSunk = Sunk
}

public struct PlayableSyntheticCombatInputSample
{
    public bool AttackPressed;
    public bool ThrowHeld;
    public bool ThrowReleased;
    public uint Cycle;
}

namespace SOLVEDEX.Net.Skeleton
{
    public enum OnlineLobbyLaunchDecision
    {
        Commit,
        DeferAdmissionInFlight,
        CancelRosterChanged,
        AbortCorruptRoster
    }

    public enum MatchmakingLobbyArmamentState
    {
        Inert,
        Armed,
        Invalid
    }

    /// <summary>
    /// Message identifiers are byte constants. Among the messages they occupy 25, 26 and 94 to 99,
    /// with no value repeated; the two rejoin-reason bounds, 21 and 25, are separate values.
    /// </summary>
    public static class OnlineProtocolV28
    {
        public const byte MatchTuningMessage = 25, RejoinAcceptedMessage = 26;
        public const byte ClientCapabilitiesMessage = 96, ClientIntentMessage = 97;
        public const byte ServerNoticeMessage = 98, RejoinInviteMessage = 99;
        public const byte SnapshotMessage = 95, SeatHandbackMessage = 94;
        /// <summary>
        /// The two reason bounds are 21 and 25, so an inclusive range between them covers five
        /// values (21, 22, 23, 24, 25).
        /// </summary>
        public const byte FirstRejoinReason = 21, LastRejoinReason = 25;
    }

    /// <summary>
    /// Each named bit is a distinct power of two, so values combine with bitwise OR. For example,
    /// Disguise | DisguiseSeed is 12, and masking 12 with Trail (16) gives None.
    /// </summary>
    [Flags]
    public enum OnlinePowerupWireDiscardV28
    {
        None = 0,
        OutsideProduct = 1,
        ReverseTimer = 2,
        Disguise = 4,
        DisguiseSeed = 8,
        Trail = 16,
        Countercharge = 32,
        ReviveProgress = 64
    }

    /// <summary>
    /// This is a plain carrier of one attempt's parameters. In a default instance the string and
    /// key fields are null, and the Port, ExpectedSlot and ExpectedActorCount fields are zero.
    /// </summary>
    public struct OnlineRejoinAttempt
    {
        public string Address;
        public ushort Port;
        public string Ticket;
        public IdentiteDuServeurDePartie ServerIdentity;
        public JoinEphemeralKey KeyLease;
        public int ExpectedSlot;
        public int ExpectedActorCount;
    }

    /// <summary>
    /// Values follow declaration order: Historique 0, AmorcageUn 1, Fraicheur 2, RejectAll 3 and
    /// Base 4. A default value is therefore Historique, not Base.
    /// </summary>
    public enum PlayableOnlineInputServing : byte
    {
        Historique,
        AmorcageUn,
        Fraicheur,
        /// <summary>A server whose inputs are not configured yet serves none.</summary>
        RejectAll,
        /// <summary>The serving a server uses when its match tuning asks for no other.</summary>
        Base
    }

    /// <summary>
    /// WaitingOrdinarySeat is an alias for Waiting (5), and Idle (0) is the default.
    /// </summary>
    public enum OnlineRejoinStage : byte
    {
        Idle,
        Scheduled,
        RequestingTicket,
        ResolvingEndpoint,
        Connecting,
        Waiting,
        WaitingOrdinarySeat = Waiting
    }

    public enum OnlineRejoinVerdict : byte
    {
        Retry,
        RetryWithNewTicket,
        Terminal,
        TerminalUpdate
    }

    public struct OnlineRejoinHandshakeView
    {
        public OnlineRejoinAddressKey Key;
        public bool Engaged;
        public double AcceptedAtSeconds;
    }

    /// <summary>
    /// Normal aliases None (0), so a default phase reads as either name. Each other alias maps onto
    /// one of Waiting through Loaded, leaving Seated (5) and RematchLobby (6) with no alias.
    /// </summary>
    public enum OnlineRejoinClientPhase : byte
    {
        None,
        Waiting,
        Invited,
        Loading,
        Loaded,
        Seated,
        RematchLobby,
        WaitingForInvitation = Waiting,
        InvitationStored = Invited,
        ConsumingInvitation = Loading,
        AwaitingRoundStart = Loaded,
        Normal = None
    }

    public enum OnlineRejoinOutcome : byte
    {
        None,
        Resumed,
        Terminal,
        TerminalUpdate,
        Abandoned,
        Departed,
        VersionMismatch,
        NoLongerParticipating
    }

    /// <summary>
    /// Accepted is the same value as Admit (0), so it is also the default. The verdicts beginning
    /// Admit are 0 to 2 and those beginning Refuse are 3 and 4.
    /// </summary>
    public enum OnlineRejoinAcceptVerdict : byte
    {
        Admit,
        AdmitReplacingSameAddress,
        AdmitEvictingOldest,
        RefuseSameAddressEngaged,
        RefuseTableFull,
        Accepted = Admit
    }

    public struct RejoinInviteV28
    {
        public int RoundNumber;
        public uint Epoch, RematchEpoch;
        /// <summary>
        /// BotMask is a byte, so at most eight bits can be set in it; SeatHandbackV28 uses the same
        /// byte width.
        /// </summary>
        public byte BotMask;
        public int WinnerSlot;
        public int[] PackedScores;
    }

    public struct RejoinAcceptedV28
    {
        public int Seat, ActorCount;
        public bool Matchmade;
    }

    public struct SeatHandbackV28
    {
        public int Seat;
        public uint AckTick;
        public uint Anchor;
        public byte BotMask;
    }

    /// <summary>
    /// The aliases WaitForRejoin, EndMatch and KeepAndNotify equal 0, 1 and 2. BotTakeoverFinish
    /// (3) has no second name.
    /// </summary>
    public enum OnlineDepartureDisposition : byte
    {
        Empty,
        TerminalTwoPlayerSession,
        BotTakeoverContinue,
        BotTakeoverFinish,
        WaitForRejoin = Empty,
        EndMatch = TerminalTwoPlayerSession,
        KeepAndNotify = BotTakeoverContinue
    }

    public enum PartieDesRecompensesV29 : byte
    {
        Visibles, Roue
    }

    public enum EtatDuJoueurPourEmoteV29 : byte
    {
        Montrable,
        Absent,
        Mort,
        Cache,
        DansLOmbre,
        Deguise,
        Leurre,
        Normal = Montrable,
        Inconnu = Absent,
        Transparent = Cache,
        DansLeNoir = DansLOmbre,
        ContreUnLeurre = Leurre
    }

    /// <summary>
    /// Hold aliases HoldForReturnees (1), and Proceed (0) is the default.
    /// </summary>
    public enum OnlineReturneeBarrierVerdict : byte
    {
        Proceed,
        HoldForReturnees,
        StationWithoutHuman,
        Hold = HoldForReturnees
    }

    /// <summary>
    /// Wait aliases NoRecipient (0) and Full aliases Send (1). The four Hold values take 2 to 5.
    /// </summary>
    public enum OnlineRematchBarrierDecision : byte
    {
        NoRecipient,
        Send,
        HoldEpochChanged,
        HoldConnectedGrewSinceArming,
        HoldNotAllReady,
        HoldInvalidMask,
        Wait = NoRecipient,
        Full = Send
    }

    /// <summary>
    /// This holds thirteen independent bools that all default to false. The struct itself draws no
    /// conclusion from them.
    /// </summary>
    public struct OnlinePromotionFacts
    {
        public bool RejoinPossible, ConnectionReady, LoadedThisEpoch;
        public bool HeardWithinLiveness, SeatAbsent, SeatBotControlled;
        public bool SeatBotAnnounced, SeatTakeoverSettled, NoFailClosePending;
        public bool AckPublished, WorldReady, SeatRestoredValid, NoHandbackPending;
    }

    public enum OnlineRejoinLossVerdict : byte
    {
        NotHandled,
        Reconnect,
        Ended,
        StartedAttempt = Reconnect,
        SessionEnded = Ended
    }

    public enum OnlineRoundEntryVerdict : byte
    {
        Wait,
        Entered,
        Abandoned
    }

    /// <summary>
    /// The enum has only five distinct values, Present 0 to Ai 4, and every other name aliases one
    /// of them. Present, for example, has three names, so converting the value to a string may
    /// print any of its names.
    /// </summary>
    public enum OnlineSeatPresence : byte
    {
        Present,
        Paused,
        Absent,
        Left,
        Ai,
        Connected = Present,
        HumanConnected = Present,
        InkhavenPaused = Paused,
        HeldApart = Paused,
        Suspended = Paused,
        NotPresent = Absent,
        AwaitingRejoin = Absent,
        Quit = Left,
        Released = Left,
        MatchmadeAi = Ai
    }

    /// <summary>
    /// SelfDepart and Quit both alias Departure (1), and AbsenceGrace aliases Absence (0).
    /// </summary>
    public enum OnlineSeatLossKind : byte
    {
        Absence,
        Departure,
        AbsenceGrace = Absence,
        SelfDepart = Departure,
        Quit = Departure
    }

    /// <summary>
    /// Codes are numbered explicitly from 0 to 5, so reordering does not renumber them. The many
    /// aliases all map onto those six values; VictoryOffered alone has three names.
    /// </summary>
    public enum ServerNoticeCode : byte
    {
        Unknown = 0, VictoryOffered = 1, VictoryOfferWithdrawn = 2, ReturnDeferred = 3,
        WaitingClosed = 4, AbsencePronounced = 5,
        VictoryOfferOpened = VictoryOffered, VictoryClaimOpen = VictoryOffered,
        VictoryWithdrawn = VictoryOfferWithdrawn, VictoryOfferClosed = VictoryOfferWithdrawn,
        VictoryClaimCloseNotice = VictoryOfferWithdrawn,
        RejoinDeferred = ReturnDeferred, RejoinResumable = ReturnDeferred,
        WaitingRoomClosed = WaitingClosed, Closing = WaitingClosed,
        AbsenceEffective = AbsencePronounced, ClosingCaptureSignal = AbsencePronounced
    }

    public struct EmoteJoueeV29
    {
        public int Siege;
        public string Cle;
        public uint InstantServeur;
        public double RecueA;
        public bool EstLocale;
    }

    public enum OnlineCastDefaultSource : byte
    {
        Preferred, Build, FirstEligible, FirstInCatalog, NoCatalog
    }

    public enum BotEmoteMoment : byte
    {
        None, Kill, RoundWon, Defeat, Lull
    }

    public struct BotEmoteObservation
    {
        public bool Playing, Alive;
        public int KillsThisRound;
        public bool OpponentStanding, OpponentNear;
    }

    /// <summary>
    /// The backing type is int, and InLobby is the same value as Joined (11). Failed, Cancelled and
    /// Closed sit in the middle and at the end of the order rather than together.
    /// </summary>
    public enum InteractiveLobbyClientState
    {
        Idle, Connecting, Handshaking, Selecting,
        WaitingForMatch, MatchReady, Failed, Cancelled,
        Resolving, Identifying, Joining, Joined, ConfigurationFrozen, ReadyForRuntime, Closed,
        InLobby = Joined
    }

    /// <summary>
    /// Numbering starts at 1, so a default or zeroed value (0) matches no named member. Each alias
    /// maps onto one of the four base codes; Quit alone has five further names.
    /// </summary>
    public enum ClientIntentCode : byte
    {
        Background = 1,
        Foreground = 2,
        Quit = 3,
        ClaimVictory = 4,
        WindowHidden = Background,
        WindowVisible = Foreground,
        LeaveMatch = Quit,
        Depart = Quit,
        DepartureRequest = Quit,
        RequestMatchQuit = Quit,
        VictorySelfReport = ClaimVictory,
        DepartPartie = Quit
    }

    /// <summary>
    /// Results of the ticket request and endpoint resolution arrive through the supplied callbacks
    /// rather than as return values. A caller therefore cannot assume the work has finished when
    /// the method returns, because an implementation may call the callback later or at once.
    /// </summary>
    public interface IOnlineRejoinEffects
    {
        double NowSeconds { get; }
        JoinEphemeralKey CreateJoinKey();
        /// <summary>
        /// The bool passed by reference lets an implementation report a second result besides the
        /// returned one, so the caller's variable may change after the call.
        /// </summary>
        bool JoinKeyPending(ref bool backgroundRequested);
        void RequestTicket(string matchId, string joinPublicKey,
            System.Action<OnlineRejoinTicketReply> completed);
        void ResolveEndpoint(string host, System.Action<string> completed);
        bool BeginAttempt(OnlineRejoinAttempt attempt);
        void CancelAttempt();
        void TearDownLostSession(string reason);
        void EndSession(OnlineRejoinOutcome outcome, OnlineRejoinDecision decision);
    }

    /// <summary>
    /// BackPressure and SendFailure alias Backpressure (1) and PeerUnreachable (2). Sent is 0 and
    /// is also the default.
    /// </summary>
    public enum JoinAdmissionSendResult : byte
    {
        Sent,
        Backpressure,
        PeerUnreachable,
        TransportFault,
        /// <summary>The message was refused before any send was attempted.</summary>
        RefusedBeforeSend,
        BackPressure = Backpressure,
        SendFailure = PeerUnreachable
    }

    /// <summary>
    /// Numbering starts at 1, so a Verdict left at its default of 0 names no verdict.
    /// </summary>
    public enum JoinAdmissionHelloVerdict : byte
    {
        VersionRejected = 1,
        CatalogRejected = 2,
        Refused = 3,
        AdmitWithoutTicket = 4,
        TicketPresented = 5
    }

    /// <summary>
    /// Ticket and ClientSpki are reference fields that default to null. ReceivedVersion is a byte
    /// and so ranges from 0 to 255.
    /// </summary>
    public struct JoinAdmissionHello
    {
        public JoinAdmissionHelloVerdict Verdict;
        public JoinAdmissionReason Refusal;
        public byte ReceivedVersion;
        public string Ticket;
        public byte[] ClientSpki;
    }

    public interface IJoinAdmissionConnection
    {
        string LogTag { get; }
        JoinAdmissionAttempt Attempt { get; set; }
        JoinAdmissionSendResult SendVersionRejected(byte expectedVersion,
            byte receivedVersion);
        JoinAdmissionSendResult SendCatalogRejected();
        JoinAdmissionSendResult SendServerChallenge(byte[] nonce);
        JoinAdmissionSendResult SendAdmissionRejected(
            JoinAdmissionReason reason);
        void FlushSend();
        void BeginRejectionLinger();
        void ReleaseUnreachable(byte message);
        void RequestRelease(string reason);
        void Admit();
    }

    /// <summary>
    /// Each status is its own bit, so statuses combine. For example, Hidden | Burnt is 5, and
    /// testing (5 &amp; Burnt) != 0 finds Burnt.
    /// </summary>
    public static class PlayableOnlineActorStatus
    {
        public const byte None = 0;
        public const byte Hidden = 1;
        public const byte Squished = 2;
        public const byte Burnt = 4;
        public const byte Slimed = 8;
        public const byte Disguised = 16;
        public const byte Frozen = 32;
        public const byte ChipParity = 64;
        public const byte OnFire = 128;
        /// <summary>
        /// KnownMask is 255, which covers every bit of a byte, so masking a status byte with it
        /// never removes a bit.
        /// </summary>
        public const byte KnownMask = 255;
    }

    public enum PlayableOnlineAdaptiveInputQueueChange : byte
    {
        None,
        CleanLink,
        Jitter,
        Starvation
    }

    public enum PlayableOnlineAttackAnimatorProbeOutcome : byte
    {
        Pending,
        CommittedNextFrame,
        CommittedDelayed,
        Missed,
        OverflowNoTransition
    }

    public enum PlayableOnlineAttackAnimatorProbeSource : byte
    {
        Predicted = 1,
        EarlyReliable = 2,
        AuthoritativeDeferred = 3,
        LocalExactBodyBoundaryDispatch = 4
    }

    public enum PlayableOnlineBenchBotSeatResolution : byte
    {
        Disabled,
        Armed,
        RefusedHostedProduction,
        RefusedInvalidMask,
        Configured = Armed,
        RefusedProduction = RefusedHostedProduction
    }

    /// <summary>
    /// The three flags are 1, 2 and 4, and KnownMask is their OR (7). A byte of 9 masked with 7
    /// leaves 1 (FireTrail), while 9 with ~7 leaves 8, a bit outside the known set.
    /// </summary>
    public static class PlayableOnlineDiscPowerupStateFlagsV14
    {
        public const byte FireTrail = 1;
        public const byte SlimeTrail = 2;
        public const byte BankShotSpent = 4;
        public const byte KnownMask = 7;
    }

    public enum PlayableOnlineLocalPathEchoRejection : byte
    {
        None,
        UnsupportedValue,
        Server,
        PredictionEnabled
    }

    public enum PlayableOnlineLocalPathEchoSource : byte
    {
        None,
        Environment,
        MatchTuning
    }

    public struct PlayableOnlineLevelTransitionFrameV15
    {
        public uint Epoch;
        public int RoundNumber;
        /// <summary>
        /// MapId is a byte, which limits map identifiers in this frame to the range 0 to 255.
        /// </summary>
        public byte MapId;
        public uint RoundSeed;
    }

    public struct PlayableOnlineMatchAwardFrameV19
    {
        public uint MatchEventId;
        /// <summary>
        /// ActorCount is a byte kept apart from the AwardIds array, and no code here makes them
        /// agree.
        /// </summary>
        public byte ActorCount;
        public byte[] AwardIds;
    }

    public enum PlayableOnlineParticipantType
    {
        Human,
        Bot
    }

    public enum PlayableOnlinePredictionMode : byte
    {
        Off,
        Movement,
        Full,
        Disabled = Off
    }

    public enum SolvedexJsonKind : byte
    {
        Null,
        Boolean,
        Integer,
        String,
        Array,
        Object
    }

    /// <summary>
    /// The action bits are powers of two from 1 to 64, so one int can hold several at once. For
    /// example, Throw | Dash is 36.
    /// </summary>
    [Flags]
    public enum BotSeatActions
    {
        None = 0,
        Melee = 1,
        FreePress = 2,
        Throw = 4,
        ChargeStart = 8,
        ChargeRelease = 16,
        Dash = 32,
        Teleport = 64
    }

    public enum BotSeatBrain : byte
    {
        Scripted,
        Ml
    }

    public struct BotSeatGateMemory
    {
        public bool HoldInProgress;
        public bool ReleaseDeferred;
    }

    public enum BotSeatLevel : byte
    {
        Easy,
        Medium,
        Hard,
        Impossible
    }

    public enum BotSeatStyle : byte
    {
        Balanced,
        Aggressive,
        Cautious,
        Collector,
        Support
    }

    public struct BotThrowAimQuery
    {
        public Vector2 ShooterPosition;
        public Vector2 ShooterVelocity;
        public Vector2 TargetPosition;
        public Vector2 TargetVelocity;
        public float AimPower;
        public Vector2 SpinReference;
        public float HitRadius;
        public float StepSeconds;
    }

    public struct BotThrowAimSolution
    {
        public Vector2 Direction;
        public float MissDistance;
        public float InterceptSeconds;
        public bool Reachable;
    }

    public enum CustomLobbyCloseDecision : byte
    {
        None,
        NeverJoined,
        Empty,
        Inactive
    }

    public enum CustomLobbyDeparture : byte
    {
        Explicit,
        Lost
    }

    public enum DedicatedServerEmptyShutdownReason
    {
        None,
        NeverJoined,
        AllLeft
    }

    public enum EtatDeRecuperationV27 : byte
    {
        Inerte,
        EnVol,
        Servie,
        Repli
    }

    public interface IBotBrain
    {
        void Init(in BotSeatProfile profil, int siege);
        void Tick(uint serverTick);
    }

    public interface IEdgegapSelfStopTransport
    {
        Task<int> SupprimerAsync(Uri cible, string jeton, TimeSpan delai);
    }

    public interface ISeatAppearanceTransportV27
    {
        Task<SeatAppearanceHttpReponseV27> PosterAsync(Uri cible, byte[] corps,
            TimeSpan delai, int plafondOctets);
    }

    public interface ITransportDeSondeHttpsV27
    {
        Task<IssueDeSondeHttpsV27> SonderAsync(Uri cible, TimeSpan delai);
    }

    public struct IssueDeSondeHttpsV27
    {
        public bool Repondu;
        public int Statut;
        public string Raison;
        public string Detail;
    }

    public enum LobbyProducerDisposition : byte
    {
        Serve,
        Ignore,
        Refuse
    }

    /// <summary>
    /// The per-actor counters are ushort and cap at 65535. Seat is a byte here, while the event
    /// record uses sbyte seats.
    /// </summary>
    public struct MatchTraceActorRecord
    {
        public uint Tick;
        public byte Seat;
        public byte ActorState;
        public byte HeldDiscs;
        public byte ThrownDiscs;
        public float PositionX;
        public float PositionY;
        public float VelocityX;
        public float VelocityY;
        public float OrientationX;
        public float OrientationY;
        public float AimPower;
        public uint Flags;
        public uint ActivePowerup;
        public float RetrieveCharge;
        public float OutOfBoundsTimerSeconds;
        public float DashCooldownSeconds;
        public float CounterChargeSeconds;
        public float ReviveProgress;
        public uint AckedInputTick;
        public uint TeleportTargetDisc;
        public ushort TotalKills;
        public ushort ThrowKills;
        public ushort MeleeKills;
        public ushort Throws;
        public ushort Dashes;
        public ushort Teleports;
        public ushort Blocks;
        public ushort Deaths;
    }

    public struct MatchTraceEnvironmentVerdict
    {
        public bool On;
        public string Reason;
        public string TraceId;
        public string Nature;
        public string Scope;
        public int DemoMask;
    }

    public struct MatchTraceEventRecord
    {
        public uint Tick;
        public uint EventId;
        public byte Type;
        public byte StateCode;
        /// <summary>
        /// SubjectSeat and OtherSeat are sbyte, so unlike the actor record's byte seat they can
        /// hold negative values, down to -128.
        /// </summary>
        public sbyte SubjectSeat;
        public sbyte OtherSeat;
        public uint CausalInputTick;
        public uint Entity;
        public int StateData;
        public float StateX;
        public float StateY;
        public float StateValue;
        public float PositionX;
        public float PositionY;
        public float Vector0X;
        public float Vector0Y;
        public float Vector1X;
        public float Vector1Y;
    }

    public enum MatchTraceFinalOutcome
    {
        Pending,
        Ready,
        Empty,
        Failed
    }

    public struct MatchTraceRound
    {
        public int MapId;
        public string MapKey;
        public uint RoundSeed;
        public uint FirstTick;
        public uint LastTick;
        public string End;
    }

    public struct MatchTraceSegment
    {
        public int Round;
        public uint FirstTick;
        public uint LastTick;
    }

    public enum MatchmadeCastResolution : byte
    {
        Resolved,
        DefaultedNoChoice,
        DefaultedUnknownSlug,
        DefaultedRetiredSlug
    }

    public enum MatchmadeLobbyCommandDisposition : byte
    {
        Handled,
        Ignored,
        Unknown
    }

    public struct MatchmadePresentationSeatV25
    {
        public int CastIndex;
        public string DisplayName;
    }

    public enum MatchmadeWireLoadoutDisposition : byte
    {
        Publish,
        Retain,
        Drop
    }

    /// <summary>
    /// Buffered aliases Incomplete (1), and Discarded (0) is the default.
    /// </summary>
    public enum OnlineDiscPageAssemblyDisposition : byte
    {
        Discarded,
        Incomplete,
        Complete,
        Buffered = Incomplete
    }

    /// <summary>
    /// Publish, CompleteFirstPageWithCarryOver and DropCannotBound alias values 1, 2 and 3.
    /// WaitForMorePages (0) is the default and has no alias.
    /// </summary>
    public enum OnlineDiscPagePublication : byte
    {
        WaitForMorePages,
        PublishAssembled,
        CarryOverLastComplete,
        DropTick,
        Publish = PublishAssembled,
        CompleteFirstPageWithCarryOver = CarryOverLastComplete,
        DropCannotBound = DropTick
    }

    public struct SeatAppearanceHttpReponseV27
    {
        /// <summary>
        /// Transport is true when the request failed at the transport level; Statut and Corps
        /// only hold response data when it is false.
        /// </summary>
        public bool Transport;
        public int Statut;
        public byte[] Corps;
        public string Raison;
    }

    public enum SeatAppearanceSlotKind : byte
    {
        None,
        Catalog,
        Generated
    }

    /// <summary>
    /// AllHumansLeft aliases MatchAllLeft (6) and PostMatchAbandon aliases PostMatchEmpty (5). The
    /// distinct reasons run from Unspecified 0 to SessionEnded 9.
    /// </summary>
    public enum ServerCloseReason : byte
    {
        Unspecified,
        LobbyInactive,
        LobbyEmpty,
        LobbyNeverJoined,
        PostMatchIdle,
        PostMatchEmpty,
        MatchAllLeft,
        MatchFinished,
        ServerError,
        SessionEnded,
        AllHumansLeft = MatchAllLeft,
        PostMatchAbandon = PostMatchEmpty
    }
}
