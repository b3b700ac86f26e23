namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Keeps the reason a dedicated lobby closed with, for the rest of the process. Only the first
    /// reason is kept.
    /// </summary>
    public static class DedicatedLobbyOutcome
    {
        private static int recorded;

        public static ServerCloseReason Reason { get; private set; }

        public static void Record(ServerCloseReason reason)
        {
            if (System.Threading.Interlocked.Exchange(ref recorded, 1) != 0)
            {
                return;
            }
            Reason = reason;
            UnityEngine.Debug.Log("[SOLVEDEXNet] SKELETON_LOBBY_OUTCOME reason=" + reason);
        }
    }
}
