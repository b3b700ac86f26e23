/*
 * Submits attested network summaries for hosted matches to the server's match-network endpoint.
 * The component is only created on an armed server. Submit stamps each summary with a match id
 * from a static resolver, signs it with a short-lived copy of the attestation secret and starts a
 * Deliver coroutine that posts the body up to two times. A shared in-flight counter caps
 * concurrent deliveries at four, and extra submissions are refused rather than queued. Outcomes
 * are logged as SUBMITTED, ACK, RETRY or TERMINAL lines.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using SOLVEDEX.Net.Attestation;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Unique chemin hébergé de soumission des résumés réseau. Il ne conserve pas le
/// secret partagé, accepte une identité simple, borne la concurrence, retente
/// uniquement les échecs transitoires, puis journalise seulement un résultat borné.
/// </summary>
public sealed class HostedMatchNetworkEmitter : MonoBehaviour
{
    const int RequestTimeoutSeconds = 3;
    const int MaximumAttempts = 2;
    const float RetryDelaySeconds = 1.5f;
    /// <summary>
    /// When four deliveries are running, further submissions are rejected, not queued.
    /// </summary>
    const int MaximumInFlight = 4;

    public static HostedMatchNetworkEmitter Instance { get; private set; }

    /// <summary>
    /// Static, so it can be configured before any instance exists and survives instance
    /// destruction. While unset or returning empty, every submission is skipped.
    /// </summary>
    static Func<string> matchIdResolver;

    HostedAttestationEnvironment environment;
    string endpoint;
    /// <summary>
    /// Incremented when a Deliver coroutine starts and decremented in its finally block.
    /// </summary>
    int inFlight;

    public static HostedMatchNetworkEmitter EnsureOn(GameObject owner)
    {
        if (owner == null || !NetMode.IsServer ||
            !HostedAttestationEnvironment.Current.IsArmed)
            return null;
        if (Instance != null)
            return Instance;

        try
        {
            owner.AddComponent<HostedMatchNetworkEmitter>();
            return Instance;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[SOLVEDEXMatch] MATCH_NETWORK_ARM_SKIPPED reason=" +
                exception.GetType().Name
            );
            return null;
        }
    }

    public static void ConfigureMatchIdResolver(Func<string> resolver)
    {
        matchIdResolver = resolver;
    }

    /// <summary>
    /// Returns false for a null summary or when no armed instance exists.
    /// </summary>
    public static bool TrySubmit(MatchNetworkSummaryData summary)
    {
        HostedMatchNetworkEmitter emitter = Instance;
        if (summary == null || emitter == null)
            return false;
        return emitter.Submit(summary);
    }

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

            endpoint = environment.OnlineEndpoint.AbsoluteUri.TrimEnd('/') +
                "/server/match-network";
            Instance = this;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[SOLVEDEXMatch] MATCH_NETWORK_ARM_SKIPPED reason=" +
                exception.GetType().Name
            );
            Destroy(this);
        }
    }

    /// <summary>
    /// Returns true once delivery has started, not when it succeeds. MatchId is written onto the
    /// caller's summary before signing, so it stays set even if envelope creation then throws.
    /// </summary>
    bool Submit(MatchNetworkSummaryData summary)
    {
        try
        {
            if (environment == null || !environment.IsArmed || endpoint == null)
                return false;

            string matchId = matchIdResolver?.Invoke();
            if (string.IsNullOrEmpty(matchId))
            {
                Debug.LogWarning(
                    "[SOLVEDEXMatch] MATCH_NETWORK_SKIPPED reason=match-id-missing"
                );
                return false;
            }

            if (inFlight >= MaximumInFlight)
            {
                Debug.LogWarning(
                    "[SOLVEDEXMatch] MATCH_NETWORK_SKIPPED reason=in-flight-full capacity=" +
                    MaximumInFlight
                );
                return false;
            }

            summary.MatchId = matchId;
            // The secret copy is zeroed in finally whether or not CreateEnvelope throws.
            byte[] attestationSecret = environment.CopyAttestationSecretUtf8();
            AttestedMatchEnvelope envelope;
            try
            {
                envelope = MatchNetworkSummaryCanonicalizer.CreateEnvelope(
                    summary,
                    attestationSecret
                );
            }
            finally
            {
                Array.Clear(attestationSecret, 0, attestationSecret.Length);
            }

            byte[] body = envelope.CopyHttpBodyUtf8();
            string matchTag = MatchNetworkSummaryCanonicalizer.MatchIdTag(matchId);
            // StartCoroutine runs Deliver up to its first yield immediately, so inFlight is
            // already counted and the first request is sent before this returns. That is what
            // makes the in-flight cap hold.
            StartCoroutine(Deliver(body, matchTag));
            Debug.Log(
                "[SOLVEDEXMatch] MATCH_NETWORK_SUBMITTED match=" + matchTag +
                " reason=" + summary.EndReason +
                " peers=" + summary.Peers.Count +
                " bytes=" + body.Length
            );
            return true;
        }
        catch (Exception exception)
        {
            Debug.LogWarning(
                "[SOLVEDEXMatch] MATCH_NETWORK_SKIPPED reason=" +
                exception.GetType().Name
            );
            return false;
        }
    }

    /// <summary>
    /// Each attempt builds a fresh request from the same body and waits for it frame by frame.
    /// Success or a non-retryable status ends the loop.
    /// </summary>
    IEnumerator Deliver(byte[] body, string tag)
    {
        inFlight++;
        UnityWebRequest request = null;
        try
        {
            for (int attempt = 1; attempt <= MaximumAttempts; attempt++)
            {
                request = BeginRequest(body);
                // A request that cannot be built ends delivery without a retry. The finally block
                // still releases the in-flight slot.
                if (request == null)
                    yield break;

                while (!request.isDone)
                    yield return null;

                bool transportFailure =
                    request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.DataProcessingError;
                long statusCode = request.responseCode;
                string response = ResponseSnippet(request);
                request.Dispose();
                request = null;

                if (!transportFailure && statusCode >= 200 && statusCode < 300)
                {
                    // The "stored" flag is found by searching the raw response text, not by
                    // parsing JSON. If neither form appears, "unknown" is logged.
                    string stored = response.Contains("\"stored\":true")
                        ? "1"
                        : response.Contains("\"stored\":false")
                            ? "0"
                            : "unknown";
                    Debug.Log(
                        "[SOLVEDEXMatch] MATCH_NETWORK_ACK match=" + tag +
                        " attempt=" + attempt +
                        " status=" + statusCode +
                        " stored=" + stored
                    );
                    yield break;
                }

                string status = transportFailure
                    ? "transport"
                    : statusCode.ToString();
                // 503 on attempt 1 retries after 1.5 s, and 503 on attempt 2 is terminal. 400 or
                // 404 is terminal at once.
                bool retryable = transportFailure ||
                    statusCode == 429 ||
                    statusCode >= 500;

                if (!retryable || attempt == MaximumAttempts)
                {
                    Debug.LogWarning(
                        "[SOLVEDEXMatch] MATCH_NETWORK_TERMINAL match=" + tag +
                        " attempt=" + attempt +
                        " status=" + status +
                        " reponse=" + response
                    );
                    yield break;
                }

                Debug.LogWarning(
                    "[SOLVEDEXMatch] MATCH_NETWORK_RETRY match=" + tag +
                    " attempt=" + attempt +
                    " status=" + status
                );
                // Realtime wait, so the delay is unaffected by Time.timeScale.
                yield return new WaitForSecondsRealtime(RetryDelaySeconds);
            }
        }
        finally
        {
            request?.Dispose();
            // Math.Max keeps the counter from going below zero.
            inFlight = Math.Max(0, inFlight - 1);
        }
    }

    /// <summary>
    /// Logs and returns null on any setup failure. Redirects are not followed because redirectLimit
    /// is 0.
    /// </summary>
    UnityWebRequest BeginRequest(byte[] body)
    {
        UnityWebRequest request = null;
        try
        {
            request = new UnityWebRequest(endpoint, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(body),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = RequestTimeoutSeconds
            };
            request.redirectLimit = 0;
            request.SetRequestHeader("Content-Type", "application/json");
            request.SendWebRequest();
            return request;
        }
        catch (Exception exception)
        {
            request?.Dispose();
            Debug.LogWarning(
                "[SOLVEDEXMatch] MATCH_NETWORK_TERMINAL reason=request-" +
                exception.GetType().Name
            );
            return null;
        }
    }

    /// <summary>
    /// Newlines become spaces, and bodies over 200 characters are cut to 200 plus "...". A
    /// 250-character body yields 203 characters.
    /// </summary>
    static string ResponseSnippet(UnityWebRequest request)
    {
        try
        {
            string text = request.downloadHandler == null
                ? null
                : request.downloadHandler.text;
            if (string.IsNullOrEmpty(text))
                return "(corps-vide)";

            // Le diagnostic reste une trace courte sur une seule ligne.
            string cleaned = text
                .Replace('\r', ' ')
                .Replace('\n', ' ');
            return cleaned.Length <= 200
                ? cleaned
                : cleaned.Substring(0, 200) + "...";
        }
        catch (Exception)
        {
            return "(corps-illisible)";
        }
    }

    /// <summary>
    /// Only the published instance clears Instance. The match id resolver is kept.
    /// </summary>
    void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }
}
