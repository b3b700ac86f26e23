/*
 * Sends a match-end request on its own GameObject, kept across scene loads, so the send can finish
 * after the calling object is gone. Dispatch checks inputs, creates the host and starts Send,
 * which logs, waits for EndMatch's callback, logs the outcome and destroys its host.
 */
using System.Collections;
using SOLVEDEX.Online;
using UnityEngine;

/// <summary>
/// Owns the lifecycle of a non-blocking serialized MatchEnd POST while the
/// original game/replay object can be destroyed normally.
/// </summary>
public sealed class SolvedexOnlineMatchEndDispatcher : MonoBehaviour
{
    public static void Dispatch(
        SolvedexOnlineServiceClient client, SolvedexOnlineMatchEndRequest request, string reason)
    {
        if (client == null || request == null)
        {
            // A null client or request is only logged with status 0; nothing is sent.
            Debug.LogWarning("[SOLVEDEXOnline] ONLINE_MATCH_END_FAILED reason=invalid-dispatch status=0");
            return;
        }
        var go = new GameObject("SolvedexOnlineMatchEndDispatcher");
        // Without this, a scene change would destroy the host and stop the coroutine mid-request.
        DontDestroyOnLoad(go);
        var duty = go.AddComponent<SolvedexOnlineMatchEndDispatcher>();
        duty.StartCoroutine(duty.Send(
            client, request, string.IsNullOrEmpty(reason) ? "unspecified" : reason));
    }

    private IEnumerator Send(
        SolvedexOnlineServiceClient client, SolvedexOnlineMatchEndRequest request, string reason)
    {
        Debug.Log("[SOLVEDEXOnline] ONLINE_MATCH_END_REQUESTED reason=" + reason);
        SolvedexOnlineServiceClient.Result<bool> result = null;
        // If the callback never sets result, it stays null and the failure log reports status 0
        // and no-result.
        yield return client.EndMatch(request, value => result = value);
        if (result != null && result.Success)
        {
            Debug.Log("[SOLVEDEXOnline] ONLINE_MATCH_END_SUCCEEDED reason=" + reason);
        }
        else
        {
            Debug.LogWarning(
                "[SOLVEDEXOnline] ONLINE_MATCH_END_FAILED reason=" + reason
                + " status=" + (result == null ? 0L : result.StatusCode)
                + " failure=" + (result == null ? "no-result" : result.Failure));
        }
        // Runs after either outcome.
        Destroy(gameObject);
    }
}
