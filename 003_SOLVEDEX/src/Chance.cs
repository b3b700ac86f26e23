using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Local random draws of the game (online draws go through NetRoster's seeded streams).
/// </summary>
public static class Chance
{
	/// <summary>
	/// True with the given probability in percent: 0 never, 100 always.
	/// </summary>
	public static bool PercentageTrue(float percentage)
	{
		return Random.value * 100f < percentage;
	}

	/// <summary>
	/// Fisher-Yates shuffle in place.
	/// </summary>
	public static void Shuffle<T>(IList<T> list)
	{
		for (int i = list.Count - 1; i > 0; i--)
		{
			int j = Random.Range(0, i + 1);
			T temp = list[i];
			list[i] = list[j];
			list[j] = temp;
		}
	}
}
