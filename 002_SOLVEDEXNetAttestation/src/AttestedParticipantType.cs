namespace SOLVEDEX.Net.Attestation
{
    public enum AttestedParticipantType
    {
        Human = 0,
        Robot = 1
    }
}
