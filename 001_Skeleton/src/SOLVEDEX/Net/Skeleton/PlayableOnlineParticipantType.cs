namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>A seat is played by a person (an account) or by the server (a persona bot).</summary>
    public enum PlayableOnlineParticipantType : byte
    {
        Human,
        Robot
    }
}
