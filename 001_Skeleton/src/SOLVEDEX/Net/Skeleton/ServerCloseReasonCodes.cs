namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Les codes de STATE=Closing déposés au backend, un par raison de fermeture. Unspecified n'a
    /// pas de code : il n'est jamais déposé.
    /// </summary>
    public static class ServerCloseReasonCodes
    {
        public static string Code(ServerCloseReason reason)
        {
            switch (reason)
            {
                case ServerCloseReason.LobbyInactive:
                    return "lobby-inactive";
                case ServerCloseReason.LobbyEmpty:
                    return "lobby-empty";
                case ServerCloseReason.LobbyNeverJoined:
                    return "lobby-never-joined";
                case ServerCloseReason.PostMatchIdle:
                    return "post-match-idle";
                case ServerCloseReason.PostMatchEmpty:
                    return "post-match-empty";
                case ServerCloseReason.MatchAllLeft:
                    return "match-all-left";
                case ServerCloseReason.MatchFinished:
                    return "match-finished";
                case ServerCloseReason.ServerError:
                    return "server-error";
                default:
                    return null;
            }
        }

        /// <summary>Le code pour les journaux, "unspecified" quand la raison n'en a pas.</summary>
        public static string Label(ServerCloseReason reason)
        {
            return Code(reason) ?? "unspecified";
        }

        /// <summary>Une sortie sans raison nommée : 0 est une fin de match, tout autre code une erreur.</summary>
        public static ServerCloseReason ForUnnamedExit(int exitCode)
        {
            return exitCode == 0 ? ServerCloseReason.MatchFinished : ServerCloseReason.ServerError;
        }
    }
}
