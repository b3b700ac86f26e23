using System;

namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// One seat of a signed match result: who sat there, its team, the team's placement (1 is the
    /// winner) and whether the account abandoned the match.
    /// </summary>
    public sealed class AttestedMatchParticipant
    {
        public AttestedMatchParticipant(string participantId, AttestedParticipantType participantType,
            int placement, int teamId, bool abandoned)
        {
            if (string.IsNullOrEmpty(participantId) || participantId != participantId.Trim() ||
                (participantType != AttestedParticipantType.Human &&
                 participantType != AttestedParticipantType.Robot) ||
                placement < 1 || teamId < 1)
            {
                throw new ArgumentException("match-participant-invalid", "participantId");
            }
            ParticipantId = participantId;
            ParticipantType = participantType;
            Placement = placement;
            TeamId = teamId;
            Abandoned = abandoned;
        }

        public string ParticipantId { get; }
        public AttestedParticipantType ParticipantType { get; }
        public int Placement { get; }
        public int TeamId { get; }
        public bool Abandoned { get; }
    }
}
