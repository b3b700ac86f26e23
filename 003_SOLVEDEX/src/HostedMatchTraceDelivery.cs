/*
 * Delivers one recorded match trace per arming to the online server, using static state shared by
 * every method. Arm stores a recorder and clears the flags. The result callbacks can then drop the
 * delivery, or start the upload coroutine on a host behaviour once the matching match id is
 * acknowledged. Upload waits for the compressor's final bytes, signs them, and POSTs them in up to
 * two attempts. WaitBeforeQuit gives that work a bounded time to finish. Every path ends in
 * Finish, which logs a summary once, releases the recorder and disarms.
 */
using System;
using System.Collections;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using UnityEngine.Networking;

public static class HostedMatchTraceDelivery
{
    /// <summary>
    /// Recorder being delivered; set by Arm and cleared by Finish.
    /// </summary>
    private static MatchTraceRecorder armed;
    private static string baseMatchId;
    /// <summary>
    /// finished latches Finish so it runs once; started blocks a second upload and later result
    /// callbacks; abortRequested tells the coroutine's wait loops to stop; captureDecided lets only
    /// the first capture decision count.
    /// </summary>
    private static bool started, finished, abortRequested, captureDecided;
    private static UnityWebRequest inFlight;
    public static bool IsPending { get { return armed != null && !finished; } }
    /// <summary>
    /// Overwrites any earlier recorder reference and resets every flag, so the result callbacks and
    /// Drop must come after this call.
    /// </summary>
    public static void Arm(MatchTraceRecorder recorder, string hostedBaseMatchId)
    {
        armed = recorder;
        baseMatchId = hostedBaseMatchId;
        started = finished = abortRequested = captureDecided = false;
        inFlight = null;
    }
    /// <summary>
    /// A positive decision only marks the capture as decided and leaves delivery waiting for the
    /// acknowledgement; a negative one ends it, e.g. a null reason yields "dropped:no-result".
    /// </summary>
    public static void OnResultCaptureDecided(bool depositEnqueued, string reason)
    {
        if (armed == null || finished || captureDecided) return;
        captureDecided = true;
        if (!depositEnqueued) Finish("dropped:" + (String.IsNullOrEmpty(reason) ? "no-result" : reason));
    }
    /// <summary>
    /// Ignored after the upload has started or for another match id (ordinal compare); any
    /// exception here is swallowed.
    /// </summary>
    public static void OnResultFailed(string failedMatchId, string reason)
    {
        try { if (armed == null || finished || started || baseMatchId == null
                || !String.Equals(failedMatchId, baseMatchId, StringComparison.Ordinal)) return;
            Finish("dropped:result-" + (String.IsNullOrEmpty(reason) ? "failed" : reason)); }
        catch (Exception) { }
    }
    public static void Drop(MatchTraceRecorder recorder, string reason)
    {
        // Matching by reference means a recorder that is no longer armed cannot end the current
        // delivery.
        if (recorder == null || !ReferenceEquals(armed, recorder) || finished) return;
        Finish("dropped:" + (reason ?? "inconnu"));
    }
    public static void OnResultAcknowledged(string acknowledgedMatchId, MonoBehaviour host)
    {
        try {
            if (armed == null || finished || started || host == null || baseMatchId == null
                || !String.Equals(acknowledgedMatchId, baseMatchId, StringComparison.Ordinal)) return;
            // started is set before StartCoroutine so a repeated acknowledgement is ignored; if
            // starting throws, delivery ends with the exception type name.
            started = true; host.StartCoroutine(Upload(armed)); }
        catch (Exception exception) { Finish("dropped:upload-start-" + exception.GetType().Name); }
    }

    /// <summary>
    /// Coroutine for the quit path: without an acknowledgement it drops at once, otherwise it polls
    /// for up to 20 real-time seconds before aborting the in-flight request and finishing with
    /// "drain-timeout".
    /// </summary>
    public static IEnumerator WaitBeforeQuit()
    {
        if (armed == null || finished) yield break;
        if (!started) { Finish("dropped:no-result-ack"); yield break; }
        double drainDeadline = Time.realtimeSinceStartupAsDouble + 20.0;
        while (!finished && Time.realtimeSinceStartupAsDouble < drainDeadline) yield return null;
        if (finished) yield break;
        abortRequested = true; try { inFlight?.Abort(); } catch (Exception) { } Finish("drain-timeout");
    }
    private static IEnumerator Upload(MatchTraceRecorder recorder)
    {
        MatchTraceCompressor compressor = recorder.Compressor;
        double assemblyDeadline = Time.realtimeSinceStartupAsDouble + 30.0;
        // Polls each frame until the compressor leaves Pending, 30 real-time seconds pass, or an
        // abort is requested.
        while (compressor.Outcome == MatchTraceFinalOutcome.Pending
               && Time.realtimeSinceStartupAsDouble < assemblyDeadline && !abortRequested) yield return null;
        // A Drop or drain timeout may have finished delivery during the wait.
        if (finished || abortRequested) yield break;
        MatchTraceFinalOutcome outcome = compressor.Outcome; byte[] body = compressor.FinalBytes; string sha = compressor.FinalSha256;
        // Failed maps to "assembly-failed", Empty to "empty", and anything else, including a
        // still-Pending outcome, to "assembly-timeout".
        if (outcome != MatchTraceFinalOutcome.Ready || body == null || sha == null)
        {
            Finish("dropped:" + (outcome == MatchTraceFinalOutcome.Failed ? "assembly-failed"
                : outcome == MatchTraceFinalOutcome.Empty ? "empty" : "assembly-timeout")); yield break;
        }
        string url, attestation;
        try {
            HostedAttestationEnvironment environment = HostedAttestationEnvironment.Current;
            if (!environment.IsArmed || !MatchTraceUpload.IsBaseMatchId(baseMatchId)) { Finish("dropped:attestation-unavailable"); yield break; }
            url = environment.OnlineEndpoint.AbsoluteUri.TrimEnd('/') + "/server/match-traces";
            // The copied secret is zeroed in finally whether signing succeeds or throws.
            byte[] secret = environment.CopyAttestationSecretUtf8();
            try { attestation = MatchTraceUpload.AttestationHeader(MatchTraceUpload.Sign(secret, baseMatchId, recorder.TraceId, sha, body.LongLength)); }
            finally { Array.Clear(secret, 0, secret.Length); }
        } catch (Exception exception) { Finish("dropped:sign-" + exception.GetType().Name); yield break; }
        // At most two POST attempts; only the first can be retried.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            UnityWebRequest request = null; AsyncOperation operation;
            try {
                request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
                request.uploadHandler = new UploadHandlerRaw(body) { contentType = "application/octet-stream" };
                // Each attempt times out after 30 seconds and does not follow redirects.
                request.downloadHandler = new DownloadHandlerBuffer(); request.timeout = 30; request.redirectLimit = 0;
                request.SetRequestHeader("Content-Type", "application/octet-stream"); request.SetRequestHeader("X-SOLVEDEX-Match-Id", baseMatchId);
                request.SetRequestHeader("X-SOLVEDEX-Trace-Id", recorder.TraceId); request.SetRequestHeader("X-SOLVEDEX-Trace-Sha256", sha);
                request.SetRequestHeader("X-SOLVEDEX-Trace-Attestation", attestation);
                // Published so WaitBeforeQuit can abort this request.
                inFlight = request; operation = request.SendWebRequest();
            } catch (Exception exception) { request?.Dispose(); inFlight = null; Finish("dropped:request-" + exception.GetType().Name); yield break; }
            while (!operation.isDone && !abortRequested) yield return null;
            // On abort, WaitBeforeQuit calls Finish itself, so the coroutine only disposes the
            // request.
            if (abortRequested || finished) { inFlight = null; request.Dispose(); yield break; }
            // Only connection and data-processing failures count as transport errors; HTTP errors
            // reach MatchTraceUpload through the status code.
            bool transport = request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.DataProcessingError;
            long status = request.responseCode; string response = null;
            // Reading the body text can throw; a failure is treated as no response.
            try { response = request.downloadHandler != null ? request.downloadHandler.text : null; } catch (Exception) { response = null; }
            inFlight = null; request.Dispose();
            if (attempt < 2 && MatchTraceUpload.IsRetryable(transport, status))
            {
                // Waits 2 real-time seconds before the second attempt, stopping early on abort.
                double retryAt = Time.realtimeSinceStartupAsDouble + 2.0;
                while (Time.realtimeSinceStartupAsDouble < retryAt && !abortRequested) yield return null;
                if (abortRequested || finished) yield break;
            }
            else { Finish(MatchTraceUpload.Classify(transport, status, response)); yield break; }
        }
    }
    private static void Finish(string upload)
    {
        // Cleanup exceptions are swallowed, and armed is cleared afterwards, so IsPending is false
        // on every exit.
        if (finished) return; finished = true; MatchTraceRecorder recorder = armed;
        try { if (recorder != null) { Debug.Log(recorder.Compressor.Summary(upload)); recorder.Compressor.ReleaseFinal(); recorder.Dispose(); } }
        catch (Exception) { }
        armed = null;
    }
}
