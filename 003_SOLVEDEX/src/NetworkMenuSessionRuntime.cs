/*
 * Tracks one process-wide online session as a static state machine. BeginClient or BeginRejoin
 * leaves Inactive, MarkMatchReady moves Lobby or Reconnecting to MatchStarting, and MarkPlaying
 * moves on to Playing. ReportFailure moves to Reconnecting or Failed, and Complete returns
 * everything to Inactive. ReportFailure asks the optional FailureInterceptor only in the
 * MatchStarting, Playing and Reconnecting phases. It raises FailureReported only when the
 * interceptor neither reconnects nor ends the session.
 */
using System;
using UnityEngine;

/// <summary>
/// Boundary between the online menu and the existing game lifecycle.
/// </summary>
public static class NetworkMenuSessionRuntime
{
    public enum SessionPhase
    {
        Inactive,
        Lobby,
        MatchStarting,
        Playing,
        Failed,
        Reconnecting
    }

    public enum FailureInterception { NotHandled, Reconnect, EndedByInterceptor }

    public static SessionPhase Phase { get; private set; }
    /// <summary>
    /// Records the phase ReportFailure left when it switched to Failed; BeginClient, BeginRejoin,
    /// Complete and the start-up reset set it back to Inactive.
    /// </summary>
    public static SessionPhase FailureOriginPhase { get; private set; }
    public static bool ClientActive => Phase != SessionPhase.Inactive;
    /// <summary>
    /// Set by MarkMatchReady and cleared only by BeginClient, BeginRejoin, Complete and the
    /// start-up reset, so it stays true after a failure.
    /// </summary>
    public static bool PlayableOnline { get; private set; }
    public static bool IsHost { get; private set; }
    /// <summary>
    /// Set when a failure during Playing is turned into a reconnect; MarkPlaying clears it once the
    /// match is running again.
    /// </summary>
    public static bool RejoinHoldsMatch { get; private set; }
    public static event Action<string> FailureReported;
    /// <summary>`Reconnect` keeps the client alive; `EndedByInterceptor` ends the session without further handling.</summary>
    public static Func<string, SessionPhase, FailureInterception> FailureInterceptor;

    /// <summary>
    /// SubsystemRegistration runs at each player start before scenes load, so static phase, flags
    /// and delegates from an earlier run do not carry over.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetForPlayerStart()
    {
        Phase = SessionPhase.Inactive;
        FailureOriginPhase = SessionPhase.Inactive;
        IsHost = false;
        PlayableOnline = false;
        RejoinHoldsMatch = false;
        FailureReported = null;
        FailureInterceptor = null;
    }

    public static bool BeginClient(bool isHost)
    {
        // Only one session may exist; a second call returns false and leaves the running session
        // untouched.
        if (Phase != SessionPhase.Inactive) return false;
        IsHost = isHost;
        PlayableOnline = false;
        RejoinHoldsMatch = false;
        FailureOriginPhase = SessionPhase.Inactive;
        Phase = SessionPhase.Lobby;
        Debug.Log("[SOLVEDEXNet] NET_MENU_SESSION_BEGIN host=" + (IsHost ? 1 : 0));
        return true;
    }

    public static bool BeginRejoin()
    {
        if (Phase != SessionPhase.Inactive) return false;
        IsHost = false;
        PlayableOnline = false;
        RejoinHoldsMatch = false;
        FailureOriginPhase = SessionPhase.Inactive;
        // Rejoining skips Lobby and starts in Reconnecting, which MarkMatchReady also accepts.
        Phase = SessionPhase.Reconnecting;
        Debug.Log("[SOLVEDEXNet] NET_MENU_SESSION_BEGIN host=0 mode=retour");
        return true;
    }

    public static void MarkMatchReady()
    {
        // Throws on a wrong phase, whereas MarkPlaying silently ignores one.
        if (Phase != SessionPhase.Lobby && Phase != SessionPhase.Reconnecting)
            throw new InvalidOperationException("Network menu session is not in the lobby.");
        bool retour = Phase == SessionPhase.Reconnecting;
        PlayableOnline = true;
        Phase = SessionPhase.MatchStarting;
        Debug.Log("[SOLVEDEXNet] NET_MENU_MATCH_READY host=" + (IsHost ? 1 : 0)
            + (retour ? " mode=retour" : string.Empty));
    }

    public static void MarkPlaying()
    {
        // Outside MatchStarting this does nothing, so a repeat call or a call after a failure
        // cannot resurrect the match.
        if (Phase != SessionPhase.MatchStarting) return;
        Phase = SessionPhase.Playing;
        RejoinHoldsMatch = false;
        Debug.Log("[SOLVEDEXNet] NET_MENU_MATCH_PLAYING host=" + (IsHost ? 1 : 0));
    }

    public static void ReportFailure(string reason)
    {
        // Once Failed, further reports are ignored until Complete, so FailureReported fires at
        // most once per session.
        if (Phase == SessionPhase.Inactive || Phase == SessionPhase.Failed) return;
        FailureInterception interception = FailureInterception.NotHandled;
        Func<string, SessionPhase, FailureInterception> interceptor = FailureInterceptor;
        // Kept so a phase change made by the interceptor itself can be detected after it returns.
        SessionPhase entryPhase = Phase;
        // Lobby failures never reach the interceptor and always end in Failed.
        if (interceptor != null
            && (entryPhase == SessionPhase.MatchStarting
                || entryPhase == SessionPhase.Playing
                || entryPhase == SessionPhase.Reconnecting))
        {
            try { interception = interceptor(reason, entryPhase); }
            catch (Exception exception)
            {
                // An interceptor that throws counts as NotHandled, so the failure proceeds as if
                // none were set.
                interception = FailureInterception.NotHandled;
                Debug.LogError("[SOLVEDEXNet] NET_MENU_SESSION_INTERCEPTOR_THREW type="
                    + exception.GetType().Name + " message=" + exception.Message);
            }

            // If the interceptor changed the phase itself, for example by calling Complete, that
            // transition stands and its returned value is ignored.
            if (Phase != entryPhase)
            {
                Debug.LogWarning("[SOLVEDEXNet] NET_MENU_SESSION_PHASE_CHANGED_DURING_INTERCEPTOR from="
                    + entryPhase + " to=" + Phase + " interception=" + interception
                    + " reason=" + reason);
                return;
            }
        }

        if (interception == FailureInterception.Reconnect)
        {
            // Failures during MatchStarting or an ongoing reconnect do not set this flag.
            if (Phase == SessionPhase.Playing) RejoinHoldsMatch = true;
            // Warns only on entering reconnection, not on each further failure during it.
            if (Phase != SessionPhase.Reconnecting)
                Debug.LogWarning("[SOLVEDEXNet] NET_MENU_SESSION_RECONNECTING from=" + Phase + " reason=" + reason);
            Phase = SessionPhase.Reconnecting;
            return;
        }

        FailureOriginPhase = Phase;
        Phase = SessionPhase.Failed;
        Debug.LogError("[SOLVEDEXNet] NET_MENU_SESSION_FAIL reason=" + reason
            + (interception == FailureInterception.EndedByInterceptor ? " consequence=fin-par-le-retour" : string.Empty));
        // A session ended by the interceptor stays in Failed without raising FailureReported.
        if (interception == FailureInterception.EndedByInterceptor) return;
        var failureReported = FailureReported;
        if (failureReported != null) failureReported(reason);
    }

    public static void Complete(string reason)
    {
        // Calling it with no session is a harmless no-op.
        if (Phase == SessionPhase.Inactive) return;
        Debug.Log("[SOLVEDEXNet] NET_MENU_SESSION_END reason=" + reason + " host=" + (IsHost ? 1 : 0));
        Phase = SessionPhase.Inactive;
        FailureOriginPhase = SessionPhase.Inactive;
        IsHost = false;
        PlayableOnline = false;
        RejoinHoldsMatch = false;
    }
}
