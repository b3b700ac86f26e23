/*
 * Derives one match id per match from a base id: the first is the base itself, and match n is the
 * base + "#" + n. Next advances the internal counter, PeekNext previews the next id without
 * advancing, and TryCompose computes the id for any ordinal without state. For example, the third
 * Next call returns base#3.
 */
using System;
using System.Text.RegularExpressions;

namespace SOLVEDEX.Net.Attestation
{
  /// <summary>
  /// Dérive les identifiants d'une suite de parties. Le premier est
  /// l'identifiant de base; chaque partie suivante y ajoute un ordinal décimal.
  /// </summary>
  public sealed class HostedMatchIdSequence
  {
    private static readonly Regex BasePattern =
      new Regex("^mth_[0-9a-f]{32}$", RegexOptions.CultureInvariant);
    private readonly string baseMatchId;
    private int completedMatchCount;

    public HostedMatchIdSequence(string baseMatchId)
    {
      if (string.IsNullOrEmpty(baseMatchId) || !BasePattern.IsMatch(baseMatchId))
      {
        throw new ArgumentException("hosted-match-id-invalid", "baseMatchId");
      }

      this.baseMatchId = baseMatchId;
    }

    public string Next()
    {
      // checked makes the counter throw OverflowException past int.MaxValue instead of wrapping to
      // a negative ordinal.
      completedMatchCount = checked(completedMatchCount + 1);
      return completedMatchCount == 1
        ? baseMatchId
        : baseMatchId + "#" + completedMatchCount;
    }

    public string PeekNext()
    {
      int next = checked(completedMatchCount + 1);
      return next == 1 ? baseMatchId : baseMatchId + "#" + next;
    }

    public static bool TryCompose(string baseMatchId, int ordinal, out string matchId)
    {
      matchId = null;
      // Ordinals below 1 are refused; ordinal 1 maps to the bare base id, consistent with Next.
      if (string.IsNullOrEmpty(baseMatchId) || !BasePattern.IsMatch(baseMatchId) || ordinal < 1)
      {
        return false;
      }

      matchId = ordinal == 1 ? baseMatchId : baseMatchId + "#" + ordinal;
      return true;
    }
  }
}
