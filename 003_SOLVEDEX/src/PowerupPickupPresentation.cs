/*
 * Sets a pickup's glyphs from its power and state. Nothing shows once it is Collected. A
 * consumable power shows the consumable glyph, and an unset or upgrade power shows the upgrade
 * glyph. Decoy adds a badge.
 */
using UnityEngine;

public sealed class PowerupPickupPresentation : MonoBehaviour
{
	public GameObject upgradeGlyph;
	public GameObject consumableGlyph;
	public GameObject decoyBadge;

	public void Apply(PowerupType power, Powerup.PowerupState state)
	{
		bool visible = state != Powerup.PowerupState.Collected;
		bool consumable = PowerupReworkRules.IsConsumable(power);
		if (upgradeGlyph != null)
			upgradeGlyph.SetActive(visible && !consumable && (power == PowerupType.None || PowerupReworkRules.IsUpgradePickup(power)));
		if (consumableGlyph != null)
			consumableGlyph.SetActive(visible && consumable);
		if (decoyBadge != null)
			decoyBadge.SetActive(visible && power == PowerupType.Decoy);
	}
}
