/*
 * An asset, created from the SOLVEDEX menu, that maps the five rework powers to their icon
 * sprites. Icon returns null for any other power, so callers must cope with a missing sprite.
 */
using UnityEngine;

[CreateAssetMenu(menuName="SOLVEDEX/Powerup Rework Icon Catalog")]
public sealed class PowerupReworkIconCatalog : ScriptableObject
{
	public Sprite phaseDisc;
	public Sprite overdriveDisc;
	public Sprite mobileRecall;
	public Sprite rescueSpecialist;
	public Sprite wideSlash;

	public Sprite Icon(PowerupType power)
	{
		switch(power)
		{
			case PowerupType.PhaseDisc: return phaseDisc;
			case PowerupType.OverdriveDisc: return overdriveDisc;
			case PowerupType.MobileRecall: return mobileRecall;
			case PowerupType.RescueSpecialist: return rescueSpecialist;
			case PowerupType.WideSlash: return wideSlash;
			default: return null;
		}
	}
}
