/*
 * Reports seat changes, such as a seat being left or the roster being frozen, from the dedicated
 * server to the online endpoint through a retrying coordinator. One component instance builds that
 * coordinator with the hosted match id, the attestation secret source, an HTTP transport and two
 * clocks. It does so only when attestation is armed on the server and the match id passes the
 * canonicalizer check. The static TryReport forwards to Enqueue, which starts a per-frame pump
 * coroutine that calls Tick and logs each event. Refusals and exceptions are logged and returned
 * as false rather than thrown. Attempts expose the response body capped at 400 characters.
 */
using System;
using System.Collections;
using System.Globalization;
using SOLVEDEX.Net.Attestation;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
///     Composition serveur de la livraison des changements de places.
/// </summary>
public sealed class HostedMatchSeatEventEmitter : MonoBehaviour
{
    private const int RequestTimeoutSeconds = 3;

    private MatchSeatEventDeliveryCoordinator coordinator;
    private UnityWebRequestSeatEventTransport transport;
    private Coroutine pump;
    /// <summary>
    /// Static, so the inert message is logged at most once for the whole process, across emitter
    /// instances.
    /// </summary>
    private static bool inertLogged;

    /// <summary>
    /// Published only at the end of a successful Awake and cleared by that same instance in
    /// OnDestroy.
    /// </summary>
    public static HostedMatchSeatEventEmitter Instance { get; private set; }

    /// <summary>Diagnostic de file bornee, sans identifiant sensible.</summary>
    public int PendingCount
    {
        get { return coordinator != null ? coordinator.PendingCount : 0; }
    }

    /// <summary>Etablit l'emetteur sur le serveur dedie hebergeant la partie.</summary>
    public static HostedMatchSeatEventEmitter EnsureOn(GameObject owner)
    {
        // Awake adds a hosted match id check on top of these, so a component added here can still
        // remove itself without becoming Instance.
        if (owner == null || !NetMode.IsServer ||
            !HostedAttestationEnvironment.Current.IsArmed)
        {
            return null;
        }

        if (Instance != null)
            return Instance;
        return owner.AddComponent<HostedMatchSeatEventEmitter>();
    }

    /// <summary>Signale un changement de places; les echecs sont confines.</summary>
    public static bool TryReport(
        MatchSeatEventKind kind,
        MatchSeatEventSeat[] seats,
        string trigger)
    {
        // Enqueue runs inside the try as well, so a seat report never throws into the caller.
        try
        {
            var current = Instance;
            if (current == null || current.coordinator == null)
            {
                if (!inertLogged)
                {
                    inertLogged = true;
                    Debug.Log($"[SOLVEDEXMatch] MATCH_SEAT_EVENT_INERT kind={SafeKind(kind)} trigger={trigger} reason=attestation-inerte-ou-emetteur-absent");
                }
                return false;
            }

            return current.Enqueue(kind, seats, trigger);
        }
        catch (Exception exception)
        {
            Debug.LogError($"[SOLVEDEXMatch] MATCH_SEAT_EVENT_ENQUEUE_FAILED kind={SafeKind(kind)} trigger={trigger} type={exception.GetType().Name} session=continuing");
            return false;
        }
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        var environment = HostedAttestationEnvironment.Current;
        // Besides the armed and server checks, the hosted match id must pass IsHostedMatchId;
        // otherwise no coordinator exists and TryReport stays inert.
        if (!environment.IsArmed || !NetMode.IsServer ||
            !MatchSeatEventCanonicalizer.IsHostedMatchId(environment.HostedMatchId))
        {
            Destroy(this);
            return;
        }

        // Trailing slashes are trimmed so the path joins the base URI with a single slash.
        var requestEndpoint = environment.OnlineEndpoint.AbsoluteUri.TrimEnd('/') +
            "/server/match-seat-events";
        transport = new UnityWebRequestSeatEventTransport(
            requestEndpoint,
            RequestTimeoutSeconds);
        // Both clocks are passed as delegates read on demand; realtimeSinceStartupAsDouble is the
        // double-precision form of Unity's unscaled real time.
        coordinator = new MatchSeatEventDeliveryCoordinator(
            environment.HostedMatchId,
            environment.CopyAttestationSecretUtf8,
            transport,
            () => Time.realtimeSinceStartupAsDouble,
            () => DateTimeOffset.UtcNow);
        Instance = this;
    }

    internal bool Enqueue(
        MatchSeatEventKind kind,
        MatchSeatEventSeat[] seats,
        string trigger)
    {
        MatchSeatEventItem pending;
        string failure;
        // On failure pending may be null, hence the null-safe sequence in the log below.
        if (!coordinator.TryEnqueue(kind, seats, out pending, out failure))
        {
            // A roster already queued is not an error: the queued item stands in for this report
            // and the call counts as success, so only other refusals return false.
            bool duplicate = string.Equals(
                failure,
                "roster-deja-en-file",
                StringComparison.Ordinal);
            if (duplicate)
            {
                Debug.Log($"[SOLVEDEXMatch] MATCH_SEAT_EVENT_COALESCED kind={SafeKind(kind)} trigger={trigger} pendingSequence={pending?.Sequence ?? 0}");
            }
            else
            {
                Debug.LogError($"[SOLVEDEXMatch] MATCH_SEAT_EVENT_REFUSED kind={SafeKind(kind)} trigger={trigger} reason={failure}");
            }
            return duplicate;
        }

        Debug.Log($"[SOLVEDEXMatch] MATCH_SEAT_EVENT_ENQUEUED sequence={pending.Sequence} kind={SafeKind(kind)} seatMask={pending.SeatMask} trigger={trigger} pending={coordinator.PendingCount}");
        // At most one pump runs; a running pump takes the new item on a later Tick.
        if (pump == null)
            pump = StartCoroutine(Pump());
        return true;
    }

    private IEnumerator Pump()
    {
        // One Tick per frame; an exception from Tick is logged, leaves deliveryEvent null, and the
        // loop tries again next frame.
        while (coordinator != null && coordinator.HasPending)
        {
            MatchSeatEventDeliveryEvent deliveryEvent = null;
            try
            {
                deliveryEvent = coordinator.Tick();
            }
            catch (Exception)
            {
                Debug.LogError("[SOLVEDEXMatch] MATCH_SEAT_EVENT_PUMP_RECOVERED reason=unexpected-state");
            }

            LogDeliveryEvent(deliveryEvent);
            yield return null;
        }

        // After this pump ends, the next successful Enqueue starts a new one.
        pump = null;
    }

    private static void LogDeliveryEvent(MatchSeatEventDeliveryEvent deliveryEvent)
    {
        if (deliveryEvent == null ||
            deliveryEvent.Kind == MatchSeatEventDeliveryEventKind.None)
        {
            return;
        }

        var item = deliveryEvent.Item;
        var status = deliveryEvent.TransportFailure
            ? "transport"
            : deliveryEvent.StatusCode.ToString(CultureInfo.InvariantCulture);
        // Built null-safely because an event may carry no item; missing values log as 0 or ?.
        var suffix =
            " sequence=" + (item?.Sequence ?? 0) +
            " kind=" + (item != null ? SafeKind(item.Kind) : "?") +
            " attempt=" + (item?.Attempts ?? 0) +
            " status=" + status;

        switch (deliveryEvent.Kind)
        {
            case MatchSeatEventDeliveryEventKind.Acknowledged:
                Debug.Log($"[SOLVEDEXMatch] MATCH_SEAT_EVENT_ACK{suffix}");
                break;
            case MatchSeatEventDeliveryEventKind.RetryScheduled:
                // The delay shown is recomputed from the attempt count through
                // MatchSeatEventResponsePolicy.Backoff, not read from the coordinator.
                Debug.LogWarning($"[SOLVEDEXMatch] MATCH_SEAT_EVENT_RETRY{suffix} reason={deliveryEvent.ReasonCode ?? "none"} nextInSeconds={(item != null ? MatchSeatEventResponsePolicy.Backoff(item.Attempts).ToString("F1", CultureInfo.InvariantCulture) : "?")}");
                break;
            // Any kind other than acknowledgement or retry is logged as terminal.
            default:
                Debug.LogError($"[SOLVEDEXMatch] MATCH_SEAT_EVENT_TERMINAL{suffix} reason={deliveryEvent.ReasonCode ?? "none"}");
                break;
        }
    }

    /// <summary>
    /// Maps kinds to fixed labels; unrecognised values log as inconnu instead of their numeric
    /// value.
    /// </summary>
    private static string SafeKind(MatchSeatEventKind kind)
    {
        switch (kind)
        {
            case MatchSeatEventKind.SeatLeft:
                return "seat_left";
            case MatchSeatEventKind.RosterFrozen:
                return "roster_frozen";
            default:
                return "inconnu";
        }
    }

    private void OnDestroy()
    {
        // Only the published instance clears the static, so a destroyed duplicate leaves the live
        // emitter in place.
        if (Instance == this)
            Instance = null;
    }

    private sealed class UnityWebRequestSeatEventTransport :
        IMatchSeatEventTransport
    {
        private readonly string requestEndpoint;
        private readonly int timeoutSeconds;

        public UnityWebRequestSeatEventTransport(
            string requestEndpoint,
            int timeoutSeconds)
        {
            this.requestEndpoint = requestEndpoint;
            this.timeoutSeconds = timeoutSeconds;
        }

        /// <summary>
        /// Each call sends a new POST at once; the attempt holds the request until it is disposed.
        /// </summary>
        public IMatchSeatEventAttempt Begin(byte[] bodyUtf8)
        {
            return new UnityWebRequestSeatEventAttempt(
                requestEndpoint,
                timeoutSeconds,
                bodyUtf8);
        }
    }

    private sealed class UnityWebRequestSeatEventAttempt :
        IMatchSeatEventAttempt
    {
        private const int MaximumResponseCharacters = 400;

        private UnityWebRequest request;
        private readonly UnityWebRequestAsyncOperation operation;

        public UnityWebRequestSeatEventAttempt(
            string requestEndpoint,
            int timeoutSeconds,
            byte[] bodyUtf8)
        {
            try
            {
                request = new UnityWebRequest(requestEndpoint, UnityWebRequest.kHttpVerbPOST)
                {
                    uploadHandler = new UploadHandlerRaw(bodyUtf8),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = timeoutSeconds
                };
                // Redirects are not followed, so a 3xx reply surfaces as its status code.
                request.redirectLimit = 0;
                request.SetRequestHeader("Content-Type", "application/json");
                operation = request.SendWebRequest();
            }
            catch
            {
                // Releases the request if building or sending fails, then rethrows to Begin's
                // caller.
                request?.Dispose();
                request = null;
                throw;
            }
        }

        public bool IsCompleted
        {
            get { return operation != null && operation.isDone; }
        }

        public bool TransportFailure
        {
            get
            {
                // HTTP error replies are not counted as transport failures; they are reported
                // through StatusCode.
                return request == null ||
                    request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.DataProcessingError;
            }
        }

        public long StatusCode
        {
            get { return request != null ? request.responseCode : 0L; }
        }

        /// <summary>
        /// Returns at most 400 characters, cut without a marker, and null for an empty body, a
        /// disposed attempt or a read error.
        /// </summary>
        public string ResponseBody
        {
            get
            {
                try
                {
                    var raw = request != null && request.downloadHandler != null
                        ? request.downloadHandler.text
                        : null;
                    if (string.IsNullOrEmpty(raw))
                        return null;
                    return raw.Length <= MaximumResponseCharacters
                        ? raw
                        : raw.Substring(0, MaximumResponseCharacters);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public void Dispose()
        {
            // No response snippet is recorded here; the body is only available through
            // ResponseBody before this call.
            request?.Dispose();
            request = null;
        }
    }
}
