namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>One seat of a frozen participant roster: an account (its id) or a bot seat (no id).</summary>
    public struct PlayableOnlineParticipant
    {
        public PlayableOnlineParticipantType ParticipantType;
        public string ParticipantId;
    }
}
