/// <summary>
/// A seat's score as one packed integer on the wire (protocol 21): the net score in the low 16
/// bits (signed), suicides in bits 16..23 and team kills in bits 24..31.
/// </summary>
public static class OnlineScorePenaltyWireV21
{
    public static int Pack(int netScore, int suicides, int teamKills)
    {
        return (netScore & 0xFFFF) | ((suicides & 0xFF) << 16) | ((teamKills & 0xFF) << 24);
    }

    /// <summary>Example: 0x0201FFFE gives -2.</summary>
    public static int UnpackNetScore(int packed)
    {
        return (short)(packed & 0xFFFF);
    }

    public static int UnpackSuicides(int packed)
    {
        return (packed >> 16) & 0xFF;
    }

    public static int UnpackTeamKills(int packed)
    {
        return (packed >> 24) & 0xFF;
    }
}
