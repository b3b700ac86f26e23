using System;

/// <summary>
/// Which liveness window applies while a level or a round changes: a peer still loading the
/// current level is in the level window, one between the end of a round and the next start in the
/// round window, any other in the ordinary one.
/// </summary>
public static class PlayableOnlineTransitionLivenessPolicy
{
    /// <summary>The timeout during a round transition is never below this many seconds.</summary>
    public const double RoundTransitionFloorSeconds = 30d;

    public static PlayableOnlineServerLivenessWindow ResolveServerPeerWindow(
        bool inRematchLobby, bool roundTransitionOpen, uint levelEpoch, uint peerLoadedLevelEpoch,
        bool levelLoadFollowsRoundTransition, double levelLoadStartedAtSeconds,
        double peerLastActivitySeconds)
    {
        if (inRematchLobby) return PlayableOnlineServerLivenessWindow.Ordinary;
        if (levelEpoch != 0u && peerLoadedLevelEpoch != levelEpoch)
            return PlayableOnlineServerLivenessWindow.Opening;
        if (roundTransitionOpen || levelLoadFollowsRoundTransition)
            return PlayableOnlineServerLivenessWindow.LeadIn;
        return PlayableOnlineServerLivenessWindow.Ordinary;
    }

    public static bool ClientAwaitsTransition(
        bool inRematchLobby, bool roundTransitionOpen, uint pendingLevelEpoch,
        uint loadedLevelEpoch, bool awaitingRoundStart)
    {
        if (inRematchLobby) return false;
        return roundTransitionOpen || pendingLevelEpoch > loadedLevelEpoch || awaitingRoundStart;
    }

    /// <summary>A round or match end opens the round transition; a round start closes it.</summary>
    public static bool ObserveCriticalEvent(bool roundTransitionOpen, PlayableOnlineEventType type)
    {
        if (type == PlayableOnlineEventType.RoundEnded || type == PlayableOnlineEventType.MatchEnded)
            return true;
        if (type == PlayableOnlineEventType.RoundStarted) return false;
        return roundTransitionOpen;
    }

    public static double ApplyRoundTransitionFloor(double adaptiveTimeoutSeconds)
    {
        return Math.Max(adaptiveTimeoutSeconds, RoundTransitionFloorSeconds);
    }
}
