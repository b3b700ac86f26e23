/*
 * Orders between one and six team scores into placements 1, 2, 3, … with no ties. The declared
 * winner always comes first; the others follow higher net score, then fewer team kills, then fewer
 * suicides, then lower team id. CurrentLeaderTeamId applies the same comparer with winner 0, which
 * no valid team id can equal, so it picks the leader by score alone.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Attestation
{
  /// <summary>Score net et cumuls d'une équipe pour établir le classement final.</summary>
  public sealed class MatchTeamScore
  {
    public MatchTeamScore(int teamId, int netScore, int teamKills, int suicides)
    {
      // Net score may be negative; only team id, team kills and suicides are range-checked.
      if (teamId < 1 || teamKills < 0 || suicides < 0)
      {
        throw new ArgumentOutOfRangeException("teamId");
      }

      TeamId = teamId;
      NetScore = netScore;
      TeamKills = teamKills;
      Suicides = suicides;
    }

    public int TeamId { get; }
    public int NetScore { get; }
    public int TeamKills { get; }
    public int Suicides { get; }
  }

  /// <summary>Place d'une équipe dans le classement final.</summary>
  public sealed class MatchTeamPlacement
  {
    internal MatchTeamPlacement(int teamId, int placement)
    {
      TeamId = teamId;
      Placement = placement;
    }

    public int TeamId { get; }
    public int Placement { get; }
  }

  /// <summary>Classe le gagnant en tête puis départage les autres équipes.</summary>
  public static class DenseTeamRanking
  {
    public static bool TryCalculate(
      IList<MatchTeamScore> teams,
      int winningTeamId,
      out MatchTeamPlacement[] placements,
      out string reason)
    {
      placements = null;
      reason = "ranking-invalid";
      // Reason stays "ranking-invalid" for a null list, a count outside 1..6, a non-positive
      // winner, a null entry or a duplicate team id.
      if (teams == null || teams.Count < 1 || teams.Count > 6 || winningTeamId < 1)
      {
        return false;
      }

      List<MatchTeamScore> ordered = new List<MatchTeamScore>(teams.Count);
      HashSet<int> unique = new HashSet<int>();
      bool winnerPresent = false;
      for (int index = 0; index < teams.Count; index += 1)
      {
        MatchTeamScore team = teams[index];
        if (team == null || team.TeamId < 1 || !unique.Add(team.TeamId))
        {
          return false;
        }

        winnerPresent |= team.TeamId == winningTeamId;
        ordered.Add(team);
      }

      if (!winnerPresent)
      {
        reason = "ranking-winner-missing";
        return false;
      }

      // Example: winner 2 with net 1, team 1 with net 5 and 2 kills, team 3 with net 5 and 0 kills
      // give the order 2, 3, 1 and placements 1, 2, 3.
      ordered.Sort((left, right) => Compare(left, right, winningTeamId));
      placements = new MatchTeamPlacement[ordered.Count];
      for (int index = 0; index < ordered.Count; index += 1)
      {
        placements[index] = new MatchTeamPlacement(ordered[index].TeamId, index + 1);
      }

      reason = null;
      return true;
    }

    /// <summary>
    /// Skips null entries and returns 0 for a null list, an empty list or a list of only nulls.
    /// Because the comparer ends on team id, two identical scores resolve to the lower id.
    /// </summary>
    public static int CurrentLeaderTeamId(IList<MatchTeamScore> teams)
    {
      if (teams == null)
      {
        return 0;
      }

      MatchTeamScore leader = null;
      for (int index = 0; index < teams.Count; index += 1)
      {
        MatchTeamScore team = teams[index];
        if (team != null && (leader == null || Compare(team, leader, 0) < 0))
        {
          leader = team;
        }
      }

      return leader == null ? 0 : leader.TeamId;
    }

    private static int Compare(
      MatchTeamScore left,
      MatchTeamScore right,
      int winner)
    {
      bool leftWinner = left.TeamId == winner;
      bool rightWinner = right.TeamId == winner;
      if (leftWinner != rightWinner)
      {
        return leftWinner ? -1 : 1;
      }

      // The operands are swapped so that a higher net score sorts first.
      int comparison = right.NetScore.CompareTo(left.NetScore);
      if (comparison != 0)
      {
        return comparison;
      }

      comparison = left.TeamKills.CompareTo(right.TeamKills);
      if (comparison != 0)
      {
        return comparison;
      }

      comparison = left.Suicides.CompareTo(right.Suicides);
      return comparison != 0 ? comparison : left.TeamId.CompareTo(right.TeamId);
    }
  }
}
