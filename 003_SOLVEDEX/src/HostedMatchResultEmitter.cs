/*
 * Queues attested match results on the dedicated server and posts them over HTTP until they are
 * acknowledged or expire. A single component instance builds a coordinator from a delivery state,
 * a UnityWebRequest transport and a Unity clock. TryEnqueue hands envelopes to that coordinator
 * and starts a per-frame pump coroutine that calls Tick and turns each returned event into logs
 * and notifications to the trace and replay delivery code. The static drain entry points put the
 * coordinator in drain mode and keep pumping. They then wait for the coordinator to release the
 * quit, for pending traces and for the server replay, in that order, before calling the dedicated
 * server exit. The nested transport keeps a trimmed copy of the last response body, written when
 * an attempt is disposed and read when a terminal failure is logged.
 */
using System;
using System.Collections;
using System.Globalization;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
///     Emetteur serveur du resultat final d'une partie Online hebergee.
///
///     Les attestations sont mises en file puis envoyees au point de
///     terminaison en ligne, avec reprises jusqu'a l'accuse de reception
///     ou l'expiration.
///
///     Le chemin Drain reste expose pour les sorties terminales du serveur
///     dedie : il attend que la file soit vide ou que le plafond soit
///     atteint, laisse partir les traces et le replay en attente, puis
///     relaye l'arret.
/// </summary>
public sealed class HostedMatchResultEmitter : MonoBehaviour
{
    // Plafond brut de la requete HTTP — borne absolue meme si le
    // coordinateur ne recevait jamais de signal d'expiration.
    private const int RequestTimeoutSeconds = 3;

    /// <summary>
    /// Snapshot of the attestation environment taken in Awake; it stays null when a duplicate
    /// removes itself early, and TryEnqueue then refuses every envelope.
    /// </summary>
    private HostedAttestationEnvironment environment;
    private string endpoint;
    /// <summary>
    /// Owns the queue, retries and drain timing; it is null whenever Awake bailed out, and every
    /// method here checks it before use.
    /// </summary>
    private MatchResultDeliveryCoordinator coordinator;
    private UnityWebRequestMatchResultTransport transport;
    /// <summary>
    /// Handle of the running Pump coroutine, or null; it is checked before each StartCoroutine so
    /// at most one pump runs per emitter.
    /// </summary>
    private Coroutine pump;

    /// <summary>
    /// Set only at the end of a successful Awake and cleared in OnDestroy by that same instance, so
    /// it never points at a duplicate or at an emitter without a coordinator.
    /// </summary>
    public static HostedMatchResultEmitter Instance { get; private set; }

    /// <summary>
    ///     Nombre d'attestations restant a emettre. Exposition de diagnostic
    ///     pour QA.
    /// </summary>
    public int PendingCount
    {
        get { return coordinator != null ? coordinator.PendingCount : 0; }
    }

    /// <summary>
    ///     Etablit l'emetteur sur le serveur dedie hebergeant la partie. Sans
    ///     effet hors hebergement (objet absent, mode hors serveur,
    ///     attestation non armee). Idempotent.
    /// </summary>
    public static HostedMatchResultEmitter EnsureOn(GameObject owner)
    {
        // These are the same conditions Awake checks; failing any of them returns null without
        // adding a component.
        if (owner == null || !NetMode.IsServer ||
            !HostedAttestationEnvironment.Current.IsArmed)
            return null;
        // Reusing the existing instance keeps repeated calls from adding duplicate components,
        // which Awake would remove anyway.
        if (Instance != null)
            return Instance;
        return owner.AddComponent<HostedMatchResultEmitter>();
    }

    /// <summary>
    ///     Signale la reduction au coordinateur, attend la purge effective de
    ///     la file ou le plafond, puis quitte via la porte autorisee. Sans
    ///     emetteur actif ou attestation non armee : retourne false et le
    ///     quit n'est pas initie ici.
    /// </summary>
    public static bool TryDrainThenQuit(int exitCode, string marker)
    {
        // Derives the close reason from the exit code alone, then takes the same path as the
        // three-argument overload.
        return TryDrainThenQuit(
            exitCode,
            marker,
            ServerCloseReasonCodes.ForUnnamedExit(exitCode));
    }

    /// <summary>
    ///     Variante avec code de cloture serveur. Le code n'est diffuse
    ///     qu'apres ACK ou plafond du mecanisme de continuite du resultat.
    /// </summary>
    public static bool TryDrainThenQuit(
        int exitCode,
        string marker,
        ServerCloseReason reason)
    {
        // On false nothing was scheduled, so the caller still has to quit by itself.
        if (Instance == null || !HostedAttestationEnvironment.Current.IsArmed)
            return false;
        // BeginDrainThenQuit ignores every call after the first, so a true result does not mean
        // that this call started the drain.
        Instance.BeginDrainThenQuit(exitCode, marker, reason);
        return true;
    }

    private void Awake()
    {
        // A second component removes itself before touching any state, leaving Instance pointing
        // at the first.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        environment = HostedAttestationEnvironment.Current;
        // When attestation is not armed or this is not the server, the component removes itself
        // and coordinator stays null, so TryEnqueue reports emitter-not-available.
        if (!environment.IsArmed || !NetMode.IsServer)
        {
            Destroy(this);
            return;
        }

        // Trailing slashes are trimmed from the base URI so the path is joined with exactly one
        // slash, whether or not the configured endpoint ends in one.
        endpoint =
            environment.OnlineEndpoint.AbsoluteUri.TrimEnd('/') +
            "/server/match-results";
        transport = new UnityWebRequestMatchResultTransport(
            endpoint,
            RequestTimeoutSeconds);
        // The coordinator sees only the transport and clock interfaces; the Unity-bound
        // implementations are nested below.
        coordinator = new MatchResultDeliveryCoordinator(
            new MatchResultDeliveryState(),
            transport,
            new UnityMatchResultDeliveryClock());
        // Published last, after the coordinator exists, so static callers never reach an emitter
        // without one.
        Instance = this;
    }

    /// <summary>
    ///     Met l'attestation en file d'emission. L'envoi demarre des que
    ///     possible et survit a une indisponibilite reseau ephemere.
    /// </summary>
    public bool TryEnqueue(AttestedMatchEnvelope envelope, out string failure)
    {
        failure = null;
        if (envelope == null || environment == null || !environment.IsArmed ||
            coordinator == null)
        {
            failure = "emitter-not-available";
            return false;
        }

        MatchResultDeliveryItem item;
        // Any false return from the coordinator is logged as a full queue at critical level, and
        // the envelope is not kept by the emitter.
        if (!coordinator.TryEnqueue(envelope, out item))
        {
            failure = "queue-full";
            Debug.LogError($"[SOLVEDEXMatch] MATCH_RESULT_QUEUE_CRITICAL match={item.MatchIdHash} reason=queue-full capacity={4}");
            return false;
        }

        Debug.Log($"[SOLVEDEXMatch] MATCH_RESULT_ENQUEUED match={item.MatchIdHash} pending={coordinator.PendingCount}");
        // Starts a pump only if none is running; a running pump picks up the new item on a later
        // Tick.
        if (pump == null)
            pump = StartCoroutine(Pump());
        return true;
    }

    private IEnumerator Pump()
    {
        // One Tick per frame while items remain, so at most one delivery step happens each frame.
        while (coordinator != null && coordinator.HasPending)
        {
            MatchResultDeliveryEvent deliveryEvent = null;
            try
            {
                // An exception from Tick is logged and swallowed; deliveryEvent stays null,
                // nothing more is logged for it, and the loop tries again next frame.
                deliveryEvent = coordinator.Tick();
            }
            catch (Exception)
            {
                Debug.LogError("[SOLVEDEXMatch] MATCH_RESULT_PUMP_RECOVERED reason=unexpected-state");
            }

            LogDeliveryEvent(deliveryEvent);
            yield return null;
        }

        // Clearing the handle lets TryEnqueue or a drain start a fresh pump; the recheck starts
        // one at once if items are still pending.
        pump = null;
        if (coordinator != null && coordinator.HasPending)
            pump = StartCoroutine(Pump());
    }

    private static void LogDeliveryEvent(MatchResultDeliveryEvent deliveryEvent)
    {
        if (deliveryEvent == null ||
            deliveryEvent.Kind == MatchResultDeliveryEventKind.None)
            return;

        var item = deliveryEvent.Item;
        // Transport failures carry no meaningful HTTP code, so they are logged as the word
        // transport instead of a status number.
        var status = deliveryEvent.TransportFailure
            ? "transport"
            : deliveryEvent.StatusCode.ToString();
        switch (deliveryEvent.Kind)
        {
            // On acknowledgement, the log checkpoint, the trace delivery and the server replay are
            // told, in that order, that the result reached the endpoint.
            case MatchResultDeliveryEventKind.Acknowledged:
                Debug.Log($"[SOLVEDEXMatch] MATCH_RESULT_ACK match={item.MatchIdHash} attempt={item.Attempts} status={status}");
                HostedMatchLogEmitter.TryCheckpointResult();
                HostedMatchTraceDelivery.OnResultAcknowledged(item.MatchId, Instance);
                PlayableOnlineRuntime.ServerReplayResultAcknowledged(item.MatchId);
                break;

            case MatchResultDeliveryEventKind.RetryScheduled:
                Debug.LogWarning($"[SOLVEDEXMatch] MATCH_RESULT_RETRY match={item.MatchIdHash} attempt={item.Attempts} status={status}");
                break;

            case MatchResultDeliveryEventKind.Expired:
                // Any expiration reason other than FreshnessWindow is logged as item-lifetime.
                var reason = deliveryEvent.ExpirationReason == MatchResultExpirationReason.FreshnessWindow
                    ? "freshness-window"
                    : "item-lifetime";
                Debug.LogError($"[SOLVEDEXMatch] MATCH_RESULT_EXPIRED match={item.MatchIdHash} attempt={item.Attempts} reason={reason}");
                HostedMatchTraceDelivery.OnResultFailed(item.MatchId, "expired");
                PlayableOnlineRuntime.ServerReplayResultFailed(item.MatchId);
                break;

            case MatchResultDeliveryEventKind.StateFailed:
                Debug.LogError($"[SOLVEDEXMatch] MATCH_RESULT_TERMINAL match={item.MatchIdHash} attempt={item.Attempts} reason=delivery-state");
                HostedMatchTraceDelivery.OnResultFailed(item.MatchId, "delivery-state");
                PlayableOnlineRuntime.ServerReplayResultFailed(item.MatchId);
                break;

            // Every other event kind is treated as terminal and logs the last response snippet,
            // reached through Instance because this method is static.
            default:
                Debug.LogError($"[SOLVEDEXMatch] MATCH_RESULT_TERMINAL match={item.MatchIdHash} attempt={item.Attempts} status={status} reponse={(Instance == null || Instance.transport == null ? "(transport-inconnu)" : Instance.transport.LastResponseSnippet)}");
                HostedMatchTraceDelivery.OnResultFailed(item.MatchId, "terminal");
                PlayableOnlineRuntime.ServerReplayResultFailed(item.MatchId);
                break;
        }
    }

    private void BeginDrainThenQuit(
        int exitCode,
        string marker,
        ServerCloseReason reason)
    {
        // Only the first drain request goes past this check, so at most one DrainThenQuit
        // coroutine and one quit are started per emitter.
        if (coordinator == null || coordinator.DrainRequested)
            return;

        coordinator.BeginDrain();
        Debug.Log($"[SOLVEDEXMatch] MATCH_RESULT_DRAIN_BEGIN pending={coordinator.PendingCount} emptyGraceSeconds=8 pendingMaximumSeconds={180d.ToString("F0", CultureInfo.InvariantCulture)}");
        // A pump may have stopped when the queue emptied, so one is started again if items are
        // still pending.
        if (coordinator.HasPending && pump == null)
            pump = StartCoroutine(Pump());
        StartCoroutine(DrainThenQuit(exitCode, marker, reason));
    }

    private IEnumerator DrainThenQuit(
        int exitCode,
        string marker,
        ServerCloseReason reason)
    {
        // Laisse passer une image avant de commencer l'attente de la file.
        yield return null;
        // Starting at zero makes the first progress line appear on the first loop pass that finds
        // pending items.
        double nextProgressAt = 0d;
        // ShouldDelayQuit alone decides when the wait ends; the loop only polls it once per frame.
        while (coordinator != null && coordinator.ShouldDelayQuit())
        {
            // Progress is logged at most every five drain seconds: a log at 0.0 s sets the next
            // threshold to 5.0 s, and a frame at 5.02 s logs and moves it to 10.02 s.
            if (coordinator.HasPending && coordinator.DrainElapsedSeconds >= nextProgressAt)
            {
                LogDrainProgress(coordinator);
                nextProgressAt =
                    coordinator.DrainElapsedSeconds +
                    5d;
            }

            yield return null;
        }

        // The result outcome is logged before the trace and replay waits, so it appears even if
        // those waits take long.
        LogDrainTerminal(coordinator);
        // Les traces de la partie puis le replay serveur en attente partent
        // avant l'arret.
        if (HostedMatchTraceDelivery.IsPending)
            yield return HostedMatchTraceDelivery.WaitBeforeQuit();
        if (PlayableOnlineRuntime.ServerReplayIsPending)
            yield return PlayableOnlineRuntime.ServerReplayWaitBeforeQuit();
        // Reached only after the result wait has ended and any pending trace and replay waits have
        // finished, so the close reason is passed on last.
        PlayableOnlineDedicatedServerExit.Quit(exitCode, marker, reason);
    }

    private static void LogDrainProgress(
        MatchResultDeliveryCoordinator current)
    {
        if (current == null || !current.HasPending)
            return;
        Debug.Log($"[SOLVEDEXMatch] MATCH_RESULT_DRAIN_PROGRESS pending={current.PendingCount} elapsedSeconds={current.DrainElapsedSeconds.ToString("F1", CultureInfo.InvariantCulture)} maximumSeconds={180d.ToString("F0", CultureInfo.InvariantCulture)}");
    }

    private static void LogDrainTerminal(
        MatchResultDeliveryCoordinator current)
    {
        if (current == null)
            return;
        // A timeout with items still queued is logged as an error and the quit goes ahead anyway;
        // otherwise the completion line is logged with pending written as 0.
        if (current.DrainTimedOut && current.HasPending)
        {
            Debug.LogError($"[SOLVEDEXMatch] MATCH_RESULT_DRAIN_TIMEOUT pending={current.PendingCount} elapsedSeconds={current.DrainElapsedSeconds.ToString("F1", CultureInfo.InvariantCulture)} reason=pending-timeout action=quit");
            return;
        }
        Debug.Log($"[SOLVEDEXMatch] MATCH_RESULT_DRAIN_COMPLETE pending=0 elapsedSeconds={current.DrainElapsedSeconds.ToString("F1", CultureInfo.InvariantCulture)}");
    }

    private void OnDestroy()
    {
        // Only the published instance clears the static, so destroying a rejected duplicate keeps
        // the live emitter reachable.
        if (Instance == this)
            Instance = null;
    }

    // L'horloge monotone et l'horloge UTC restent cote Unity. Le coordinateur
    // demeure testable sans moteur et sans serveur.
    private sealed class UnityMatchResultDeliveryClock : IMatchResultDeliveryClock
    {
        /// <summary>
        /// Time.realtimeSinceStartup advances regardless of Time.timeScale, so retry and drain
        /// timing is not stretched by game time scaling.
        /// </summary>
        public double RealtimeSeconds
        {
            get { return Time.realtimeSinceStartup; }
        }

        public DateTimeOffset UtcNow
        {
            get { return DateTimeOffset.UtcNow; }
        }
    }

    // Transport HTTP POST vers l'endpoint dedie ; garde un extrait de la
    // derniere reponse pour le diagnostic.
    private sealed class UnityWebRequestMatchResultTransport : IMatchResultAttemptTransport
    {
        private readonly string requestEndpoint;
        private readonly int timeoutSeconds;
        private string lastResponseSnippet = "(aucune-reponse)";

        public UnityWebRequestMatchResultTransport(
            string requestEndpoint,
            int timeoutSeconds)
        {
            this.requestEndpoint = requestEndpoint;
            this.timeoutSeconds = timeoutSeconds;
        }

        public string LastResponseSnippet
        {
            get { return lastResponseSnippet; }
        }

        /// <summary>
        /// Called from an attempt's Dispose, so the snippet reflects the most recently disposed
        /// attempt.
        /// </summary>
        internal void RecordResponseSnippet(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                lastResponseSnippet = "(corps-vide)";
                return;
            }
            // Line breaks become spaces to keep the snippet on one log line; a 450-character body
            // keeps its first 400 characters plus an ellipsis, 403 in total.
            string folded = raw.Replace('\r', ' ').Replace('\n', ' ');
            lastResponseSnippet = folded.Length <= 400
                ? folded
                : folded.Substring(0, 400) + "...";
        }

        /// <summary>
        /// Each call sends a new request at once; the returned attempt must be disposed to release
        /// it and record the response snippet.
        /// </summary>
        public IMatchResultTransportAttempt Begin(byte[] bodyUtf8)
        {
            return new UnityWebRequestMatchResultAttempt(
                this,
                requestEndpoint,
                timeoutSeconds,
                bodyUtf8);
        }
    }

    private sealed class UnityWebRequestMatchResultAttempt :
        IMatchResultTransportAttempt
    {
        private readonly UnityWebRequestMatchResultTransport owner;
        private UnityWebRequest request;
        private readonly UnityWebRequestAsyncOperation operation;

        public UnityWebRequestMatchResultAttempt(
            UnityWebRequestMatchResultTransport owner,
            string requestEndpoint,
            int timeoutSeconds,
            byte[] bodyUtf8)
        {
            this.owner = owner;
            try
            {
                request = new UnityWebRequest(requestEndpoint, UnityWebRequest.kHttpVerbPOST)
                {
                    uploadHandler = new UploadHandlerRaw(bodyUtf8),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = timeoutSeconds
                };
                // Redirects are not followed, so a 3xx reply comes back as the status code.
                request.redirectLimit = 0;
                request.SetRequestHeader("Content-Type", "application/json");
                operation = request.SendWebRequest();
            }
            catch
            {
                // If building or sending fails, the native request is released before the
                // exception goes back to Begin's caller.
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
                // HTTP error replies arrive as protocol errors carrying a status code and are not
                // counted here; only connection and data processing failures, or a disposed
                // request, count as transport failures.
                return request == null ||
                    request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.DataProcessingError;
            }
        }

        public long StatusCode
        {
            // Reads 0 once the attempt has been disposed.
            get { return request != null ? request.responseCode : 0L; }
        }

        public void Dispose()
        {
            // The body is read before disposal because the download handler goes away with the
            // request; a decoding error records a placeholder instead.
            if (owner != null && request != null && request.downloadHandler != null)
            {
                try
                {
                    owner.RecordResponseSnippet(request.downloadHandler.text);
                }
                catch (Exception)
                {
                    owner.RecordResponseSnippet("(corps-illisible)");
                }
            }
            request?.Dispose();
            request = null;
        }
    }
}
