using System;

/// <summary>
/// The match block of a snapshot once decoded, or as the server captures it: game state, round,
/// winner, event watermarks and each seat's net score and penalties. A value type: a copy can be
/// changed without touching the frame it came from, so the scores are held inline for the eight
/// seats a byte mask can name.
/// </summary>
public struct PlayableOnlineMatchFrame
{
    public const int MaximumSeats = 8;

    public GameManager.GameState GameState;
    public int RoundNumber;
    public int WinnerSlot;
    public uint LatestEventId;
    public uint LatestCriticalEventId;

    public int Score0, Score1, Score2, Score3, Score4, Score5, Score6, Score7;
    byte suicides0, suicides1, suicides2, suicides3, suicides4, suicides5, suicides6, suicides7;
    byte teamKills0, teamKills1, teamKills2, teamKills3, teamKills4, teamKills5, teamKills6, teamKills7;

    public int GetScore(int slot)
    {
        switch (slot)
        {
            case 0: return Score0;
            case 1: return Score1;
            case 2: return Score2;
            case 3: return Score3;
            case 4: return Score4;
            case 5: return Score5;
            case 6: return Score6;
            case 7: return Score7;
            default: throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    public void SetScore(int slot, int score)
    {
        switch (slot)
        {
            case 0: Score0 = score; break;
            case 1: Score1 = score; break;
            case 2: Score2 = score; break;
            case 3: Score3 = score; break;
            case 4: Score4 = score; break;
            case 5: Score5 = score; break;
            case 6: Score6 = score; break;
            case 7: Score7 = score; break;
            default: throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    public int GetSuicides(int slot)
    {
        switch (slot)
        {
            case 0: return suicides0;
            case 1: return suicides1;
            case 2: return suicides2;
            case 3: return suicides3;
            case 4: return suicides4;
            case 5: return suicides5;
            case 6: return suicides6;
            case 7: return suicides7;
            default: throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    public int GetTeamKills(int slot)
    {
        switch (slot)
        {
            case 0: return teamKills0;
            case 1: return teamKills1;
            case 2: return teamKills2;
            case 3: return teamKills3;
            case 4: return teamKills4;
            case 5: return teamKills5;
            case 6: return teamKills6;
            case 7: return teamKills7;
            default: throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    /// <summary>Each penalty count is a byte on the wire; larger counts are kept at 255.</summary>
    public void SetPenalties(int slot, int suicides, int teamKills)
    {
        byte s = (byte)Math.Min(Math.Max(suicides, 0), 255);
        byte t = (byte)Math.Min(Math.Max(teamKills, 0), 255);
        switch (slot)
        {
            case 0: suicides0 = s; teamKills0 = t; break;
            case 1: suicides1 = s; teamKills1 = t; break;
            case 2: suicides2 = s; teamKills2 = t; break;
            case 3: suicides3 = s; teamKills3 = t; break;
            case 4: suicides4 = s; teamKills4 = t; break;
            case 5: suicides5 = s; teamKills5 = t; break;
            case 6: suicides6 = s; teamKills6 = t; break;
            case 7: suicides7 = s; teamKills7 = t; break;
            default: throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    /// <summary>Both penalty bytes in one value: suicides in the low byte, team kills above.</summary>
    public int GetPenalties(int slot)
    {
        return GetSuicides(slot) | (GetTeamKills(slot) << 8);
    }

    /// <summary>The points before penalties: the net score with suicides and team kills added back.</summary>
    public int GetRawPoints(int slot)
    {
        return GetScore(slot) + GetSuicides(slot) + GetTeamKills(slot);
    }

    public void CopyScoresTo(int[] destination, int count)
    {
        for (int slot = 0; slot < count; slot++)
        {
            destination[slot] = GetScore(slot);
        }
    }

    public void CopyScorePenaltiesTo(byte[] suicides, byte[] teamKills, int count)
    {
        for (int slot = 0; slot < count; slot++)
        {
            suicides[slot] = (byte)GetSuicides(slot);
            teamKills[slot] = (byte)GetTeamKills(slot);
        }
    }
}
