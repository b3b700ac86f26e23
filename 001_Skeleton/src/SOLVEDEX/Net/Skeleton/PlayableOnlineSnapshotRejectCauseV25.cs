namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// v25 snapshot refusal causes, carried in the v28 refusal byte after the v28 causes.
    /// </summary>
    public enum PlayableOnlineSnapshotRejectCauseV25 : byte
    {
        /// <summary>The snapshot's critical watermark names a critical event not yet received.</summary>
        CriticalEventGap = 69
    }
}
