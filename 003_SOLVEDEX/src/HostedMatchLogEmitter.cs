/*
 * Keeps a bounded, server-only record of chosen Unity log lines and, at round, result and exit
 * checkpoints, snapshots it into an attested envelope that a delivery coordinator sends over HTTP.
 * The component is only created on an armed server. Awake builds the ring and coordinator, then
 * publishes Instance, subscribes ObserveLog to Unity's log stream and registers the
 * dedicated-server exit hook. Every checkpoint draws from one shared sequence counter, and a fatal
 * checkpoint is attempted at most once. The first delivery step runs inline, and later steps run
 * in a per-frame Pump coroutine. Failures are logged as warnings with the exception type name
 * rather than thrown.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Text;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Source unique, process-wide de décisions et diagnostics hébergés. Elle capture
/// une fenêtre circulaire bornée, transmet des points de contrôle attestés,
/// et ne bloque jamais la quittance de résultat ou la sortie dédiée.
/// </summary>
public sealed class HostedMatchLogEmitter : MonoBehaviour
{
    /// <summary>
    /// Lines starting with one of these tags are captured at any log level, compared ordinally and
    /// case-sensitively. Errors, exceptions and asserts are captured whatever their text.
    /// </summary>
    static readonly string[] UsefulPrefixes =
    {
        "[SOLVEDEXNet]",
        "[SOLVEDEXMatch]",
        "[SOLVEDEXOnline]"
    };

    const int RequestTimeoutSeconds = 2;
    /// <summary>
    /// 393216 is 384 × 1024, so the ring holds 384 KiB of formatted lines.
    /// </summary>
    const int RingCapacityBytes = 393216;

    /// <summary>
    /// Set only at the end of a successful Awake. Cleared by OnDestroy of the active instance or by
    /// a failed arming.
    /// </summary>
    public static HostedMatchLogEmitter Instance { get; private set; }

    HostedAttestationEnvironment environment;
    ServerMatchLogRing ring;
    MatchLogDeliveryCoordinator coordinator;
    Coroutine pump;
    /// <summary>
    /// Last attestation sequence used, pre-incremented per checkpoint, so the first checkpoint
    /// carries 1.
    /// </summary>
    int sequence;
    /// <summary>
    /// Latched before the fatal checkpoint is attempted, so an exit hook followed by
    /// OnApplicationQuit sends at most one fatal snapshot even if the first attempt failed.
    /// </summary>
    bool fatalCheckpointIssued;
    /// <summary>
    /// Set by OnApplicationQuit. It stops new pump coroutines and keeps OnDestroy from disposing
    /// the coordinator while exit deliveries may still be pending.
    /// </summary>
    bool quitting;

    public int PendingCount => coordinator?.PendingCount ?? 0;

    /// <summary>
    /// AddComponent runs Awake synchronously, which sets Instance only if arming succeeds. When
    /// Awake declines, null comes back and only the component is removed from the caller's owner.
    /// </summary>
    public static HostedMatchLogEmitter EnsureOn(GameObject owner)
    {
        if (owner == null || !NetMode.IsServer || !HostedAttestationEnvironment.Current.IsArmed)
            return null;
        if (Instance != null)
            return Instance;

        try
        {
            owner.AddComponent<HostedMatchLogEmitter>();
            return Instance;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_ARM_SKIPPED reason=" + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Instance is checked before the server and arming conditions, so an existing instance is
    /// returned as is. Otherwise a dedicated object that survives scene loads is created and
    /// destroyed again if Awake did not arm.
    /// </summary>
    public static HostedMatchLogEmitter EnsureForCurrentProcess()
    {
        if (Instance != null)
            return Instance;
        if (!NetMode.IsServer || !HostedAttestationEnvironment.Current.IsArmed)
            return null;

        GameObject owner = null;
        try
        {
            owner = new GameObject("HostedMatchLogEmitter");
            DontDestroyOnLoad(owner);
            owner.AddComponent<HostedMatchLogEmitter>();
            if (Instance == null)
                Destroy(owner);
            return Instance;
        }
        catch (Exception exception)
        {
            if (owner != null)
                Destroy(owner);
            Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_ARM_SKIPPED reason=" + exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Round 3 yields a Periodic checkpoint with context "round-3".
    /// </summary>
    public static bool TryCheckpointRound(int roundNumber)
    {
        return Instance != null &&
            Instance.TryCheckpoint(
                MatchLogCheckpointKind.Periodic,
                "round-" + roundNumber);
    }

    public static bool TryCheckpointResult()
    {
        return Instance != null &&
            Instance.TryCheckpoint(
                MatchLogCheckpointKind.Result,
                "result-acknowledged");
    }

    public static bool TryCheckpointFatal(string marker)
    {
        HostedMatchLogEmitter emitter = Instance;
        if (emitter == null || emitter.fatalCheckpointIssued)
            return false;

        emitter.fatalCheckpointIssued = true;
        return emitter.TryCheckpoint(
            MatchLogCheckpointKind.Fatal,
            "exit-" + SanitizeMarker(marker));
    }

    /// <summary>
    /// A duplicate removes only itself. Ring and coordinator are built before Instance is set and
    /// the log handler is attached, so ObserveLog and TryCheckpoint never see them missing once
    /// Instance is visible.
    /// </summary>
    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        try
        {
            environment = HostedAttestationEnvironment.Current;
            if (!environment.IsArmed || !NetMode.IsServer)
            {
                Destroy(this);
                return;
            }

            ring = new ServerMatchLogRing(RingCapacityBytes);
            // The trailing slash is trimmed so that an endpoint ending in "/api/" becomes
            // ".../api/server/match-logs" without a double slash.
            string endpoint =
                environment.OnlineEndpoint.AbsoluteUri.TrimEnd('/') +
                "/server/match-logs";
            coordinator = new MatchLogDeliveryCoordinator(
                new UnityWebRequestMatchLogTransport(
                    endpoint,
                    RequestTimeoutSeconds
                ),
                new UnityMatchLogDeliveryClock()
            );

            Instance = this;
            // From here on, every Unity log line on any thread reaches ObserveLog, including lines
            // this class writes itself with the [SOLVEDEXMatch] tag.
            Application.logMessageReceived += ObserveLog;
            // The exit hook routes dedicated-server exits to a fatal checkpoint before the process
            // quits.
            PlayableOnlineDedicatedServerExit.ConfigureBestEffortBeforeQuit(
                ObserveDedicatedServerExit
            );
            Debug.Log("[SOLVEDEXMatch] MATCH_LOG_CAPTURE_ARMED capacityBytes=" +
                ring.CapacityBytes);
        }
        catch (Exception exception)
        {
            // Removing a handler that was never added is harmless for C# events. The exit hook and
            // Instance are only reset if this object had already published itself.
            Application.logMessageReceived -= ObserveLog;
            if (Instance == this)
            {
                PlayableOnlineDedicatedServerExit.ConfigureBestEffortBeforeQuit(null);
                Instance = null;
            }

            coordinator?.Dispose();
            Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_ARM_SKIPPED reason=" +
                exception.GetType().Name);
            Destroy(this);
        }
    }

    /// <summary>
    /// Returns false without logging when not armed. Otherwise it logs the marker, snapshots the
    /// ring, signs and enqueues the envelope, runs one Tick and starts the pump if work remains.
    /// </summary>
    bool TryCheckpoint(MatchLogCheckpointKind checkpoint, string context)
    {
        if (coordinator == null ||
            ring == null ||
            environment == null ||
            !environment.IsArmed)
            return false;

        try
        {
            // Without this guard ++sequence would overflow. Once the maximum is reached, every
            // later checkpoint is skipped.
            if (sequence == int.MaxValue)
            {
                Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_CHECKPOINT_SKIPPED reason=sequence-exhausted");
                return false;
            }

            int attestationSequence = ++sequence;
            // This line carries the [SOLVEDEXMatch] tag and is raised on the calling thread before
            // the snapshot. When that is the main thread, Unity delivers it to ObserveLog
            // synchronously, so the snapshot contains its own checkpoint marker.
            Debug.Log(
                "[SOLVEDEXMatch] MATCH_LOG_CHECKPOINT checkpoint=" +
                MatchLogCanonicalizer.CheckpointName(checkpoint) +
                " sequence=" + attestationSequence +
                " context=" + context
            );

            ServerMatchLogSnapshot snapshot = ring.CaptureSnapshot();
            AttestedMatchLogData data = new AttestedMatchLogData(
                environment.HostedMatchId,
                checkpoint,
                attestationSequence,
                DateTimeOffset.UtcNow,
                snapshot.DroppedLines,
                snapshot.Logs
            );

            // The secret copy is zeroed in finally even if envelope creation or Enqueue throws.
            byte[] secret = environment.CopyAttestationSecretUtf8();
            try
            {
                // The flag is true only for Fatal checkpoints.
                coordinator.Enqueue(
                    MatchLogCanonicalizer.CreateEnvelope(data, secret),
                    checkpoint == MatchLogCheckpointKind.Fatal
                );
            }
            finally
            {
                Array.Clear(secret, 0, secret.Length);
            }

            // One Tick runs immediately, so a delivery attempt starts even during quit, when no
            // pump coroutine is started.
            LogDeliveryEvent(coordinator.Tick());
            if (coordinator.HasWork && pump == null && !quitting)
                pump = StartCoroutine(Pump());
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_CHECKPOINT_SKIPPED reason=" +
                exception.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Ticks the coordinator once per frame while it has work. A throwing Tick is logged and leaves
    /// the event null, so the loop continues on the next frame. Clearing pump afterwards lets a
    /// later checkpoint start a new coroutine.
    /// </summary>
    IEnumerator Pump()
    {
        while (coordinator != null && coordinator.HasWork)
        {
            MatchLogDeliveryEvent deliveryEvent = null;
            try
            {
                deliveryEvent = coordinator.Tick();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_PUMP_RECOVERED reason=" +
                    exception.GetType().Name);
            }

            try
            {
                LogDeliveryEvent(deliveryEvent);
            }
            catch (Exception)
            {
                // Le diagnostic ne reçoit jamais le secret ni le corps attesté.
            }

            yield return null;
        }

        pump = null;
        if (!quitting && coordinator != null && coordinator.HasWork)
            pump = StartCoroutine(Pump());
    }

    /// <summary>
    /// Status is "transport" for transport failures and otherwise the HTTP status code.
    /// Acknowledgements omit it, and any kind other than Acknowledged, Retry or Superseded is
    /// reported as TERMINAL.
    /// </summary>
    static void LogDeliveryEvent(MatchLogDeliveryEvent deliveryEvent)
    {
        if (deliveryEvent == null ||
            deliveryEvent.Kind == MatchLogDeliveryEventKind.None)
            return;

        MatchLogDeliveryItem item = deliveryEvent.Item;
        string checkpoint = MatchLogCanonicalizer.CheckpointName(item.Checkpoint);
        string status = deliveryEvent.TransportFailure
            ? "transport"
            : deliveryEvent.StatusCode.ToString();

        switch (deliveryEvent.Kind)
        {
            case MatchLogDeliveryEventKind.Acknowledged:
                Debug.Log("[SOLVEDEXMatch] MATCH_LOG_ACK match=" + item.MatchIdHash +
                    " checkpoint=" + checkpoint +
                    " sequence=" + item.Sequence +
                    " attempt=" + item.Attempts);
                break;
            case MatchLogDeliveryEventKind.Retry:
                Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_RETRY match=" + item.MatchIdHash +
                    " checkpoint=" + checkpoint +
                    " sequence=" + item.Sequence +
                    " attempt=" + item.Attempts +
                    " status=" + status);
                break;
            case MatchLogDeliveryEventKind.Superseded:
                Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_SUPERSEDED match=" + item.MatchIdHash +
                    " checkpoint=" + checkpoint +
                    " sequence=" + item.Sequence +
                    " attempt=" + item.Attempts +
                    " status=" + status);
                break;
            default:
                Debug.LogWarning("[SOLVEDEXMatch] MATCH_LOG_TERMINAL match=" + item.MatchIdHash +
                    " checkpoint=" + checkpoint +
                    " sequence=" + item.Sequence +
                    " attempt=" + item.Attempts +
                    " status=" + status);
                break;
        }
    }

    /// <summary>
    /// Can be called from any thread. Lines arriving before the ring exists are ignored, and
    /// exceptions from formatting or appending are swallowed.
    /// </summary>
    void ObserveLog(string condition, string stackTrace, LogType type)
    {
        if (ring == null || !ShouldCapture(condition, type))
            return;

        try
        {
            ring.Append(FormatLogLine(condition, stackTrace, type));
        }
        catch (Exception)
        {
            // Une journalisation utilisateur hostile ne doit jamais entrer dans
            // le cycle de décision du serveur.
        }
    }

    static bool ShouldCapture(string condition, LogType type)
    {
        if (type == LogType.Error ||
            type == LogType.Exception ||
            type == LogType.Assert)
            return true;

        if (string.IsNullOrEmpty(condition))
            return false;

        for (int index = 0; index < UsefulPrefixes.Length; index++)
        {
            if (condition.StartsWith(
                    UsefulPrefixes[index],
                    StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Produces "&lt;time&gt; [Warning] &lt;message&gt;\n". Error, Exception and Assert lines also
    /// get their stack trace after a newline. A null message is written as "(message-null)".
    /// </summary>
    static string FormatLogLine(string condition, string stackTrace, LogType type)
    {
        StringBuilder builder = new StringBuilder(
            (condition == null ? 0 : condition.Length) + 96
        );
        builder.Append(MatchResultCanonicalizer.FormatOccurredAt(DateTimeOffset.UtcNow));
        builder.Append(" [")
            .Append(type)
            .Append("] ")
            .Append(condition ?? "(message-null)");

        if ((type == LogType.Error ||
             type == LogType.Exception ||
             type == LogType.Assert) &&
            !string.IsNullOrEmpty(stackTrace))
        {
            builder.Append('\n').Append(stackTrace);
        }

        builder.Append('\n');
        return builder.ToString();
    }

    /// <summary>
    /// "disk full\n" becomes "disk_full_", and null or empty becomes "none".
    /// </summary>
    static string SanitizeMarker(string marker)
    {
        if (string.IsNullOrEmpty(marker))
            return "none";

        return marker
            .Replace('\r', '_')
            .Replace('\n', '_')
            .Replace('\t', '_')
            .Replace(' ', '_');
    }

    /// <summary>
    /// Marker "crash" with code 3 gives context "exit-crash-code-3". A null marker concatenates as
    /// empty, giving "exit--code-3" rather than "exit-none".
    /// </summary>
    static void ObserveDedicatedServerExit(int exitCode, string marker)
    {
        TryCheckpointFatal(marker + "-code-" + exitCode);
    }

    /// <summary>
    /// quitting is set first, so the fatal checkpoint runs its inline Tick without starting a
    /// coroutine.
    /// </summary>
    void OnApplicationQuit()
    {
        quitting = true;
        TryCheckpointFatal("application-quit");
    }

    /// <summary>
    /// Only the published instance detaches the handler and exit hook. The coordinator is left
    /// undisposed during quit so queued exit snapshots are not torn down.
    /// </summary>
    void OnDestroy()
    {
        if (Instance != this)
            return;

        Application.logMessageReceived -= ObserveLog;
        PlayableOnlineDedicatedServerExit.ConfigureBestEffortBeforeQuit(null);
        if (!quitting)
            coordinator?.Dispose();
        Instance = null;
    }

    /// <summary>
    /// Realtime since startup is unaffected by Time.timeScale and pauses.
    /// </summary>
    sealed class UnityMatchLogDeliveryClock : IMatchLogDeliveryClock
    {
        public double RealtimeSeconds => Time.realtimeSinceStartupAsDouble;
    }

    sealed class UnityWebRequestMatchLogTransport : IMatchLogAttemptTransport
    {
        readonly string endpoint;
        readonly int timeoutSeconds;

        public UnityWebRequestMatchLogTransport(
            string endpoint,
            int timeoutSeconds)
        {
            this.endpoint = endpoint;
            this.timeoutSeconds = timeoutSeconds;
        }

        public IMatchLogTransportAttempt Begin(byte[] bodyUtf8)
        {
            return new UnityWebRequestMatchLogAttempt(
                endpoint,
                timeoutSeconds,
                bodyUtf8
            );
        }
    }

    /// <summary>
    /// Sends the request from the constructor. If setup throws, the partly built request is
    /// disposed and the exception rethrown to the coordinator.
    /// </summary>
    sealed class UnityWebRequestMatchLogAttempt :
        IMatchLogTransportAttempt, IDisposable
    {
        UnityWebRequest request;
        readonly UnityWebRequestAsyncOperation operation;

        public UnityWebRequestMatchLogAttempt(
            string endpoint,
            int timeoutSeconds,
            byte[] bodyUtf8)
        {
            try
            {
                request = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST)
                {
                    uploadHandler = new UploadHandlerRaw(bodyUtf8),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = timeoutSeconds
                };
                // Redirects are not followed. A redirect response surfaces through StatusCode
                // instead.
                request.redirectLimit = 0;
                request.SetRequestHeader("Content-Type", "application/json");
                operation = request.SendWebRequest();
            }
            catch
            {
                request?.Dispose();
                request = null;
                throw;
            }
        }

        public bool IsCompleted => operation != null && operation.isDone;
        /// <summary>
        /// Also true after Dispose. HTTP error statuses are not transport failures and reach the
        /// coordinator through StatusCode.
        /// </summary>
        public bool TransportFailure
        {
            get
            {
                return request == null ||
                    request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.DataProcessingError;
            }
        }

        /// <summary>
        /// Reads 0 once disposed or before any response.
        /// </summary>
        public long StatusCode => request?.responseCode ?? 0L;

        public void Dispose()
        {
            request?.Dispose();
            request = null;
        }
    }
}
