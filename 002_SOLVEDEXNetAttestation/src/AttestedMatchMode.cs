namespace SOLVEDEX.Net.Attestation
{
    /// <summary>
    /// How a hosted match ended: played to its decided winner, or closed with no connected human
    /// left in a room with persona seats.
    /// </summary>
    public enum AttestedMatchMode
    {
        Completed = 0,
        PartyNoHuman = 1
    }
}
