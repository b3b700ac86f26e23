/*
 * Is a serializable holder for one player's match numbers, whose Rank MatchEndPlayer displays.
 */
using System;

[Serializable]
public class MatchScore
{
    public int Points { get; set; }
    public int Suicides { get; set; }
    public int TeamKills { get; set; }
    public int Total { get; set; }
    public int Rank { get; set; }
}
