using Pathfinding;
using UnityEngine;

/// <summary>
/// A flee path for a persona bot: the same search as a flee path, away from the point to avoid,
/// with its random choices drawn from the bot's own seed so the server repeats it.
/// </summary>
public class PersonaFleePath : FleePath
{
	public int seed;

	public static PersonaFleePath Construct(Vector3 start, Vector3 avoid, int searchLength, OnPathDelegate callback, int seed)
	{
		PersonaFleePath path = new PersonaFleePath
		{
			startPoint = start,
			originalStartPoint = start,
			searchLength = searchLength,
			callback = callback,
			seed = seed
		};
		path.aim = start + (start - avoid);
		path.aimStrength = 1f;
		return path;
	}
}
