namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// What a client reports of its reception with each heartbeat acknowledgement: snapshot loss
    /// in basis points, the 95th percentile of arrival jitter and of burst loss, underrun frames,
    /// and in Flags whether the presentation cushion sits at its floor and the input redundancy
    /// it sends.
    /// </summary>
    public struct PlayableOnlineQualityFeedbackV15
    {
        public ushort SnapshotLossBasisPoints;
        public ushort ArrivalJitterP95Milliseconds;
        public ushort UnderrunFrames;
        public byte BurstLossP95;
        public byte Flags;

        public bool PresentationCushionAtFloor
        {
            get { return (Flags & PlayableOnlineQualityFeedbackWireV15.CushionAtFloorFlag) != 0; }
        }

        public int InputRedundancy
        {
            get { return PlayableOnlineQualityFeedbackWireV15.DecodeInputRedundancy(Flags); }
        }
    }
}
