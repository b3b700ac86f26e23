namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// v24 snapshot refusal causes, carried in the v28 refusal byte after the v28 causes.
    /// </summary>
    public enum PlayableOnlineSnapshotRejectCauseV24 : byte
    {
        /// <summary>The local actor acknowledges an input tick the client has not sent yet.</summary>
        InvalidActorMap = 70
    }
}
