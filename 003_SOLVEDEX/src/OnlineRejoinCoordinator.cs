/*
 * Routes lost online connections into a rejoin session and gives that session every side effect it
 * needs. Once attached to the menu controller, it installs itself as the global failure
 * interceptor, so a dropped session goes to OnlineRejoinSession.TakeLoss and is either
 * reconnected, ended, or left to the runtime. Each frame, Update records the live slot and actor
 * count, finishes any voluntary departure whose grace period is over, ticks the session, and then
 * delivers queued events. Session context (match id, host, port) is captured when a game starts
 * and is forgotten on cleanup or when the session ends. Events are only flagged when raised and
 * fire later from Update.
 */
using System;
using System.Collections;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using UnityEngine;

/// <summary>
/// Coordinateur unique du retour en meme partie.
/// </summary>
public sealed class OnlineRejoinCoordinator : MonoBehaviour, IOnlineRejoinEffects
{
    /// <summary>
    /// Used only in log lines; whether a match can be rejoined is decided by
    /// OnlineRejoinClientPolicy.IsRejoinableProtocol, not by comparison with this value.
    /// </summary>
    private const byte ClientProtocolVersion = 35;

    private NetworkMenuRuntimeController controller;
    private OnlineRejoinSession session;
    /// <summary>
    /// Kept so OnDestroy can check by reference that the static interceptor is still this one
    /// before clearing it.
    /// </summary>
    private Func<string, NetworkMenuSessionRuntime.SessionPhase, NetworkMenuSessionRuntime.FailureInterception> interceptor;
    /// <summary>
    /// When false, BuildTarget returns null, so a loss carries no target into TakeLoss.
    /// </summary>
    private bool sessionContextKnown;
    private string sessionMatchId;
    private string sessionHost;
    private ushort sessionPort;
    /// <summary>
    /// The last ticket refusal code and expected protocol are held until EndSession passes them to
    /// the controller, then ForgetSessionContext clears them.
    /// </summary>
    private string lastRefusalCode;
    private bool departureInProgress;
    private OnlineRejoinTarget departureTarget;
    private SolvedexOnlineServiceClient.ActiveMatch activeMatch;
    private bool activeMatchRefreshing;
    /// <summary>
    /// True only while EndSession calls into the controller, so a cleanup callback arriving during
    /// that call does not reset the session a second time.
    /// </summary>
    private bool endingSession;
    private bool changedPending;
    private bool activeMatchChangedPending;
    /// <summary>
    /// A value of -1 means unknown; ObserveRuntime overwrites these only with valid live values, so
    /// the last good slot and count survive after the runtime loses them.
    /// </summary>
    private int lastKnownSlot = -1;
    private int lastKnownActorCount = -1;
    private int lastRefusalExpectedProtocol = -1;
    /// <summary>
    /// NaN means no departure deadline is armed; ServiceDeparture does nothing until a real time is
    /// stored.
    /// </summary>
    private double departureDeadlineSeconds = double.NaN;

    public static OnlineRejoinCoordinator Instance { get; private set; }

    /// <summary>Changement interne du parcours.</summary>
    public event Action<OnlineRejoinCoordinator> Changed;
    /// <summary>Changement de la decision client visible.</summary>
    public event Action<OnlineRejoinCoordinator> ActiveMatchChanged;

    /// <summary>
    /// These properties return neutral values when no session exists yet, before Initialize has
    /// run.
    /// </summary>
    public OnlineRejoinStage Stage { get { return session == null ? OnlineRejoinStage.Idle : session.Stage; } }
    public OnlineRejoinOutcome LastOutcome { get { return session == null ? OnlineRejoinOutcome.None : session.LastOutcome; } }
    public string Cause { get { return session == null ? string.Empty : session.Cause; } }
    public bool Active { get { return session != null && session.Active; } }
    public bool Reconnecting { get { return session != null && session.Reconnecting; } }
    public string MatchId { get { return session != null && session.Target != null ? session.Target.MatchId : null; } }
    public int AttemptsStarted { get { return session == null ? 0 : session.AttemptsStarted; } }
    public int FailedAttempts { get { return session == null ? 0 : session.FailedAttempts; } }
    public double SecondsUntilNextAttempt { get { return session == null ? 0d : session.SecondsUntilNextAttempt; } }

    /// <summary>Distingue la sortie volontaire d'un changement recu pendant un echec.</summary>
    public OnlineRejoinClientPhase RuntimePhase
    {
        get
        {
            PlayableOnlineRuntime runtime = PlayableOnlineRuntime.Instance;
            return runtime == null ? OnlineRejoinClientPhase.Normal : runtime.ClientRejoinPhase;
        }
    }

    /// <summary>Indique si la fermeture partie appartient au depart choisi.</summary>
    public bool DepartureInProgress { get { return departureInProgress; } }

    /// <summary>Partie immediatement reprenable seulement si elle est indemne.</summary>
    public SolvedexOnlineServiceClient.ActiveMatch ActiveMatch
    {
        // A match whose id is masked reads as null here, but the field keeps it, so a later
        // refresh still compares against the real previous value.
        get { return activeMatch != null && OnlineRejoinMatchMask.IsMasked(activeMatch.MatchId) ? null : activeMatch; }
    }

    internal OnlineRejoinSession Session { get { return session; } }

    /// <summary>
    /// Idempotent: an existing component on the owner is returned as is, so Initialize runs once
    /// per GameObject; a null owner yields null.
    /// </summary>
    internal static OnlineRejoinCoordinator Attach(NetworkMenuRuntimeController owner)
    {
        if (owner == null) return null;
        OnlineRejoinCoordinator existing = owner.GetComponent<OnlineRejoinCoordinator>();
        if (existing != null) return existing;
        OnlineRejoinCoordinator created = owner.gameObject.AddComponent<OnlineRejoinCoordinator>();
        created.Initialize(owner);
        return created;
    }

    /// <summary>
    /// The session is created before the interceptor is installed, so any intercepted failure finds
    /// a session; Instance points to the most recently initialised coordinator.
    /// </summary>
    private void Initialize(NetworkMenuRuntimeController owner)
    {
        controller = owner;
        session = new OnlineRejoinSession(this);
        session.Changed += OnSessionChanged;
        interceptor = InterceptFailure;
        NetworkMenuSessionRuntime.FailureInterceptor = interceptor;
        Instance = this;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_COORDINATOR_INSTALLED interceptor=1 service=" + (owner.OnlineService != null ? 1 : 0));
    }

    /// <summary>
    /// The global interceptor is cleared only if it still belongs to this component, and the
    /// handler is unsubscribed before Reset so the reset does not queue events on a destroyed
    /// object.
    /// </summary>
    private void OnDestroy()
    {
        if (interceptor != null && NetworkMenuSessionRuntime.FailureInterceptor == interceptor)
            NetworkMenuSessionRuntime.FailureInterceptor = null;
        if (session != null)
        {
            session.Changed -= OnSessionChanged;
            session.Reset("coordinateur-detruit");
        }
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Order matters: observing first refreshes slot and actor count before Tick, and events go out
    /// last so observers see this frame's final state.
    /// </summary>
    private void Update()
    {
        if (session == null) return;
        ObserveRuntime();
        ServiceDeparture();
        session.Tick();
        DeliverPendingEvents();
    }

    /// <summary>Conserve le contexte structure apres menage interne ou page.</summary>
    internal void CaptureSessionContext(string address, ushort port, string joinTicket)
    {
        // Example: an empty ticket with host "h" and port 7777 gives a known context with no match
        // id ("inerte"); an unreadable ticket makes the context unknown whatever the address.
        // Slot, actor count and departure state are reset because a new session starts.
        string ticketMatch = null;
        bool ticketIdentified = string.IsNullOrEmpty(joinTicket)
            || JoinTicketMatchIdReader.TryRead(joinTicket, out ticketMatch);
        sessionContextKnown = ticketIdentified
            && !string.IsNullOrEmpty(address)
            && port != 0;
        sessionMatchId = ticketIdentified ? ticketMatch : null;
        sessionHost = address;
        sessionPort = port;
        lastKnownSlot = -1;
        lastKnownActorCount = -1;
        departureInProgress = false;
        departureTarget = null;
        departureDeadlineSeconds = double.NaN;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_CONTEXT known="
            + (sessionContextKnown ? 1 : 0)
            + (sessionMatchId != null ? " mode=billet match=" + sessionMatchId : " mode=inerte"));
    }

    internal void OnAttemptFailed(string failureReason, JoinAdmissionReason refusal, bool ticketConsumed)
    {
        session.OnAttemptFailed(failureReason, refusal, ticketConsumed);
    }

    internal void OnAttemptAdmitted()
    {
        session.OnAttemptAdmitted();
    }

    internal void OnSessionCleanup(string reason)
    {
        // Ignored while EndSession is running, because EndSession forgets the context itself in
        // its finally block.
        if (endingSession) return;
        session.Reset(reason);
        ForgetSessionContext();
    }

    public bool Abandon(string cause = "abandon")
    {
        // During a voluntary departure, abandoning is refused so the departure completes through
        // ServiceDeparture.
        if (departureInProgress) return false;
        return session.Abandon(cause);
    }

    public bool RequestVoluntaryDeparture()
    {
        PlayableOnlineRuntime runtime = PlayableOnlineRuntime.Instance;
        // A departure needs a live runtime, a started match and an active client; otherwise
        // nothing is sent and no state changes.
        if (departureInProgress || runtime == null || !runtime.MatchStarted || !NetworkMenuSessionRuntime.ClientActive) return false;

        // The target comes from the session, or is rebuilt from the captured context; it may be
        // null, in which case nothing is masked.
        departureTarget = session.Target ?? BuildTarget();
        departureInProgress = true;
        bool sent = runtime.ClientSendIntentNow(ClientIntentCode.DepartPartie);
        // If the intent cannot be sent, all departure state is rolled back and no mask is applied,
        // so the match stays rejoinable.
        if (!sent)
        {
            departureInProgress = false;
            departureTarget = null;
            departureDeadlineSeconds = double.NaN;
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_REJOIN_DEPARTURE_NOT_SENT consequence=absence-rejoignable masque=0 voie=historique");
            return false;
        }

        // The mask hides the match from ActiveMatch and JoinActiveMatch; the one-second deadline
        // lets the server act on the intent before ServiceDeparture completes the departure.
        if (departureTarget != null) OnlineRejoinMatchMask.Mask(departureTarget.Key, "voluntary-departure");
        departureDeadlineSeconds = NowSeconds + 1d;
        Debug.Log("[SOLVEDEXNet] PLAYABLE_REJOIN_DEPARTURE_REQUESTED sent=1 graceSeconds="
            + 1d
            + (departureTarget != null && !departureTarget.Inert ? " match=" + departureTarget.MatchId : string.Empty));
        RaiseChanged();
        return true;
    }

    public bool RefreshActiveMatch()
    {
        SolvedexOnlineServiceClient service = controller == null ? null : controller.OnlineService;
        // Only one refresh runs at a time; the routine clears the flag as soon as the service
        // replies, success or not.
        if (service == null || activeMatchRefreshing) return false;
        activeMatchRefreshing = true;
        StartCoroutine(RefreshActiveMatchRoutine(service));
        return true;
    }

    public bool JoinActiveMatch()
    {
        SolvedexOnlineServiceClient.ActiveMatch candidate = ActiveMatch;
        // The protocol check runs before the other guards, so an incompatible match is dropped and
        // ActiveMatchChanged queued even when a rejoin could not begin anyway.
        if (candidate != null && !OnlineRejoinClientPolicy.IsRejoinableProtocol(candidate.ProtocolVersion))
        {
            Debug.Log("[SOLVEDEXNet] REJOIN_ACTIVE_MATCH_OTHER_PROTOCOL match=" + candidate.MatchId
                + " proto=" + candidate.ProtocolVersion + " client=" + ClientProtocolVersion
                + " action=reprendre-refuse");
            activeMatch = null;
            activeMatchChangedPending = true;
            return false;
        }
        if (candidate == null || controller == null || !controller.CanBeginRejoinFromHome || session.Active) return false;

        // Slot and actor count are -1 because a rejoin from home has no live runtime to read them
        // from.
        OnlineRejoinTarget target = new OnlineRejoinTarget(candidate.MatchId, candidate.Host, candidate.Port, -1, -1);
        // BeginRejoin is called only after the mask check, so a masked match never opens a runtime
        // session.
        if (OnlineRejoinMatchMask.IsMasked(target.Key) || !NetworkMenuSessionRuntime.BeginRejoin()) return false;
        OnlineMatchIdentity.Clear("retour-depuis-l-accueil");
        sessionContextKnown = true;
        sessionMatchId = candidate.MatchId;
        sessionHost = candidate.Host;
        sessionPort = candidate.Port;
        lastKnownSlot = -1;
        lastKnownActorCount = -1;
        // If the session refuses, the context set above is forgotten and the runtime session
        // opened by BeginRejoin is completed, so nothing is left half-open.
        if (!session.BeginFromHome(target))
        {
            ForgetSessionContext();
            NetworkMenuSessionRuntime.Complete("rejoin-home-refused");
            return false;
        }
        return true;
    }

    private NetworkMenuSessionRuntime.FailureInterception InterceptFailure(string reason, NetworkMenuSessionRuntime.SessionPhase phase)
    {
        // A loss during a voluntary departure counts as its end: the deadline moves to now so the
        // next Update completes the departure, and the runtime is told the interceptor handled it.
        if (departureInProgress)
        {
            departureDeadlineSeconds = NowSeconds;
            return NetworkMenuSessionRuntime.FailureInterception.EndedByInterceptor;
        }

        OnlineRejoinDecision decision;
        // The session decides using the current target; any verdict other than the two mapped
        // below returns NotHandled, and the runtime falls back to its own failure path.
        switch (session.TakeLoss(BuildTarget(), reason, out decision))
        {
            case OnlineRejoinLossVerdict.StartedAttempt:
                return NetworkMenuSessionRuntime.FailureInterception.Reconnect;
            case OnlineRejoinLossVerdict.SessionEnded:
                return NetworkMenuSessionRuntime.FailureInterception.EndedByInterceptor;
            default:
                return NetworkMenuSessionRuntime.FailureInterception.NotHandled;
        }
    }

    private OnlineRejoinTarget BuildTarget()
    {
        if (!sessionContextKnown) return null;
        // A ticketed match (known match id) needs the online service to request a new ticket, so
        // without it there is no target.
        if (sessionMatchId != null && (controller == null || controller.OnlineService == null)) return null;
        PlayableOnlineRuntime runtime = PlayableOnlineRuntime.Instance;
        // Live values win when valid; for example, after the runtime drops the slot to -1, a
        // lastKnownSlot of 2 still gives a target with slot 2.
        int slot = runtime != null && runtime.LocalSlot >= 0 ? runtime.LocalSlot : lastKnownSlot;
        int actorCount = runtime != null && runtime.SessionActorCount > 0 ? runtime.SessionActorCount : lastKnownActorCount;
        return new OnlineRejoinTarget(sessionMatchId, sessionHost, sessionPort, slot, actorCount);
    }

    private void ObserveRuntime()
    {
        PlayableOnlineRuntime runtime = PlayableOnlineRuntime.Instance;
        if (runtime == null || !runtime.MatchStarted) return;
        if (runtime.LocalSlot >= 0) lastKnownSlot = runtime.LocalSlot;
        if (runtime.SessionActorCount > 0) lastKnownActorCount = runtime.SessionActorCount;
        // The session's wait for a seat ends once the runtime reports the rejoining client seated.
        if (session.Stage == OnlineRejoinStage.WaitingOrdinarySeat && runtime.RejoinSeated) session.OnSeated();
    }

    private void ServiceDeparture()
    {
        if (!departureInProgress || double.IsNaN(departureDeadlineSeconds) || NowSeconds < departureDeadlineSeconds)
            return;
        // State is cleared before CompleteDeparture, so anything that runs during the call sees no
        // departure in progress.
        departureInProgress = false;
        departureDeadlineSeconds = double.NaN;
        OnlineRejoinTarget target = departureTarget;
        departureTarget = null;
        session.CompleteDeparture(target);
    }

    private void OnSessionChanged(OnlineRejoinSession changed)
    {
        RaiseChanged();
    }

    private void RaiseChanged()
    {
        // Only a flag is set, so several changes in one frame produce a single notification from
        // Update.
        changedPending = true;
    }

    private void DeliverPendingEvents()
    {
        if (changedPending)
        {
            changedPending = false;
            Notify(Changed, "coordinateur");
        }
        if (activeMatchChangedPending)
        {
            activeMatchChangedPending = false;
            Notify(ActiveMatchChanged, "accueil");
        }
    }

    /// <summary>
    /// An observer's exception is logged and swallowed, so it cannot break Update or stop the other
    /// event from being delivered.
    /// </summary>
    private void Notify(Action<OnlineRejoinCoordinator> handler, string site)
    {
        if (handler == null) return;
        try { handler(this); }
        catch (Exception exception)
        {
            Debug.LogError("[SOLVEDEXNet] PLAYABLE_REJOIN_OBSERVER_THREW site=" + site
                + " type=" + exception.GetType().Name + " message=" + exception.Message);
        }
    }

    /// <summary>
    /// The refusal data is cleared too, so a later session's end does not report an earlier
    /// refusal.
    /// </summary>
    private void ForgetSessionContext()
    {
        sessionContextKnown = false;
        sessionMatchId = null;
        sessionHost = null;
        sessionPort = 0;
        lastKnownSlot = -1;
        lastKnownActorCount = -1;
        departureInProgress = false;
        departureTarget = null;
        departureDeadlineSeconds = double.NaN;
        lastRefusalCode = null;
        lastRefusalExpectedProtocol = -1;
    }

    private IEnumerator RefreshActiveMatchRoutine(SolvedexOnlineServiceClient service)
    {
        SolvedexOnlineServiceClient.Result<SolvedexOnlineServiceClient.ActiveMatch> result = null;
        yield return service.GetActiveMatch(value => { result = value; });
        activeMatchRefreshing = false;

        SolvedexOnlineServiceClient.ActiveMatch previousActive = activeMatch;
        string reading;
        if (result != null && result.Success)
        {
            SolvedexOnlineServiceClient.ActiveMatch freshMatch = result.Value;
            activeMatch = freshMatch;
            // The reading is only a log verdict: "aucun" for no match, "masque" for a masked
            // match, "propose" otherwise.
            reading = activeMatch == null ? "aucun" : OnlineRejoinMatchMask.IsMasked(activeMatch.MatchId) ? "masque" : "propose";
            // A match on a protocol that cannot be rejoined is never offered; the cache is cleared
            // instead.
            if (activeMatch != null && !OnlineRejoinClientPolicy.IsRejoinableProtocol(activeMatch.ProtocolVersion))
            {
                Debug.Log("[SOLVEDEXNet] REJOIN_ACTIVE_MATCH_OTHER_PROTOCOL match=" + activeMatch.MatchId
                    + " proto=" + activeMatch.ProtocolVersion + " client=" + ClientProtocolVersion + " action=reprendre-non-propose");
                activeMatch = null;
                reading = "autre-protocole";
            }
        }
        else
        {
            // A missing result is classified as status 0 with no failure code; only terminal
            // failures clear the cached match, so transient errors keep the previous offer.
            OnlineRejoinDecision decision = OnlineRejoinClientPolicy.ClassifyActiveMatchFailure(
                result == null ? 0 : (int)result.StatusCode,
                result == null ? null : result.Failure);
            if (decision.IsTerminal) activeMatch = null;
            reading = "echec:" + decision.Cause;
        }

        // ActiveMatchChanged is queued only when the match identity (id, host, port) differs from
        // before the refresh.
        bool changed = !SameActiveMatch(previousActive, activeMatch);
        Debug.Log("[SOLVEDEXOnline] ONLINE_ACTIVE_MATCH verdict=" + reading
            + (activeMatch != null ? " match=" + activeMatch.MatchId + " mode=" + activeMatch.Mode : string.Empty));
        if (changed) activeMatchChangedPending = true;
    }

    private static bool SameActiveMatch(SolvedexOnlineServiceClient.ActiveMatch left, SolvedexOnlineServiceClient.ActiveMatch right)
    {
        // Two nulls are equal and a single null is not; Mode and ProtocolVersion are ignored, so a
        // change in only those does not raise the event.
        if (left == null || right == null) return left == null && right == null;
        return string.Equals(left.MatchId, right.MatchId, StringComparison.Ordinal)
            && string.Equals(left.Host, right.Host, StringComparison.Ordinal)
            && left.Port == right.Port;
    }

    // IOnlineRejoinEffects
    public double NowSeconds { get { return Time.realtimeSinceStartupAsDouble; } }

    public JoinEphemeralKey CreateJoinKey()
    {
        return JoinEphemeralKeyReserve.Prendre();
    }

    public bool JoinKeyPending(ref bool backgroundRequested)
    {
        return JoinEphemeralKeyReserve.ClefDeRetourEnAttente(ref backgroundRequested);
    }

    public void RequestTicket(string matchId, string joinPublicKey, Action<OnlineRejoinTicketReply> completed)
    {
        SolvedexOnlineServiceClient service = controller == null ? null : controller.OnlineService;
        // Without a service, the refusal is reported synchronously, so the session never waits on
        // a reply that cannot come.
        if (service == null) { completed(OnlineRejoinTicketReply.Refused(0, "service-absent", 0)); return; }
        StartCoroutine(RequestTicketRoutine(service, matchId, joinPublicKey, completed));
    }

    private IEnumerator RequestTicketRoutine(SolvedexOnlineServiceClient service, string matchId, string joinPublicKey, Action<OnlineRejoinTicketReply> completed)
    {
        SolvedexOnlineServiceClient.Result<SolvedexOnlineServiceClient.RejoinTicket> result = null;
        yield return service.RequestRejoinTicket(matchId, joinPublicKey, value => { result = value; });
        // A null result is reported as a refusal with status 0 and no code.
        if (result == null) { completed(OnlineRejoinTicketReply.Refused(0, null, 0)); yield break; }
        if (!result.Success)
        {
            // These are kept for EndSession, which forwards them to the controller when the
            // session ends on a refusal.
            lastRefusalCode = result.Failure;
            lastRefusalExpectedProtocol = result.ProtocoleAttendu;
            completed(OnlineRejoinTicketReply.Refused((int)result.StatusCode, result.Failure, result.RetryAfterSeconds));
            yield break;
        }
        SolvedexOnlineServiceClient.RejoinTicket value = result.Value;
        completed(OnlineRejoinTicketReply.Granted(value.MatchId, value.Host, value.Port, value.JoinTicket, value.TicketTtlSeconds, value.ProtocolVersion, value.ServerIdentity));
    }

    public void ResolveEndpoint(string host, Action<string> completed)
    {
        // Without a controller the caller is completed with null instead of being left waiting.
        if (controller == null) { completed(null); return; }
        StartCoroutine(controller.ResolveRejoinEndpoint(host, completed));
    }

    public bool BeginAttempt(OnlineRejoinAttempt attempt)
    {
        // Ownership of the key lease passes to BeginRejoinLobbyClient; when there is no controller
        // it is disposed here instead.
        if (controller == null) { if (attempt.KeyLease != null) attempt.KeyLease.Dispose(); return false; }
        return controller.BeginRejoinLobbyClient(
            attempt.Address, attempt.Port, attempt.Ticket, attempt.KeyLease,
            attempt.ServerIdentity, attempt.ExpectedSlot, attempt.ExpectedActorCount);
    }

    public void CancelAttempt()
    {
        if (controller != null) controller.CancelRejoinLobbyClient();
    }

    public void TearDownLostSession(string reason)
    {
        if (controller != null) controller.TearDownLostSessionForRejoin(reason);
    }

    public void EndSession(OnlineRejoinOutcome outcome, OnlineRejoinDecision decision)
    {
        string refusal = lastRefusalCode;
        int expectedProtocol = lastRefusalExpectedProtocol;
        // A decision cause prefixed "mise-a-jour:" overrides the stored refusal code with the text
        // after the prefix.
        if (decision.Cause != null && decision.Cause.StartsWith("mise-a-jour:", StringComparison.Ordinal))
            refusal = decision.Cause.Substring("mise-a-jour:".Length);
        // The flag makes OnSessionCleanup ignore re-entrant calls from the controller, and the
        // finally block forgets the context even if the controller throws.
        endingSession = true;
        try
        {
            if (controller != null) controller.EndSessionAfterRejoin(outcome, decision, refusal, expectedProtocol);
            else NetworkMenuSessionRuntime.Complete("rejoin-" + OnlineRejoinSession.Label(outcome));
        }
        finally
        {
            endingSession = false;
            ForgetSessionContext();
        }
        // Observers are notified on the next Update, after the context has been cleared.
        RaiseChanged();
    }
}
