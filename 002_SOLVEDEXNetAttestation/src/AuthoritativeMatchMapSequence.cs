using System;
using System.Collections.Generic;

namespace SOLVEDEX.Net.Attestation
{
  /// <summary>
  /// Journal des cartes chargées et acceptées, dans l'ordre des manches.
  /// La manche 1 ouvre une nouvelle suite.
  /// </summary>
  public sealed class AuthoritativeMatchMapSequence
  {
    private readonly List<int> mapIds = new List<int>(16);

    /// <summary>
    /// Round 1 discards the previous run; later rounds only append, without checking that their
    /// number matches their position.
    /// </summary>
    public void RecordAcceptedLevelLoad(int roundNumber, int mapId)
    {
      if (roundNumber < 1 || mapId < 0)
      {
        throw new ArgumentOutOfRangeException("roundNumber");
      }

      if (roundNumber == 1)
      {
        mapIds.Clear();
      }

      mapIds.Add(mapId);
    }

    public int[] Copy()
    {
      return mapIds.ToArray();
    }
  }
}
