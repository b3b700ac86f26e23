namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// Who played one seat of a frozen match: the account of a person or the persona of a bot,
    /// and whether that person abandoned the match.
    /// </summary>
    public sealed class PlayableOnlineParticipant
    {
        public PlayableOnlineParticipant(string participantId, PlayableOnlineParticipantType participantType)
        {
            ParticipantId = participantId;
            ParticipantType = participantType;
        }

        public string ParticipantId { get; }
        public PlayableOnlineParticipantType ParticipantType { get; }
        public bool Abandoned { get; internal set; }
    }
}
