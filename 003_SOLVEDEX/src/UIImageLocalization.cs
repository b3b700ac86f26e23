/*
 * Each time the object is enabled, swaps its Image sprite for the override whose language name
 * equals the current language. When no entry matches, it falls back to the stored default sprite.
 */
using System;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class UIImageLocalization : MonoBehaviour
{
	private void OnEnable()
	{
		if (this.spriteOverrides == null)
		{
			return;
		}
		if (this.image == null)
		{
			this.image = base.GetComponent<Image>();
			// The sprite present at first enable is the fallback when no override matches the current
			// language.
			this.defaultSprite = this.image.sprite;
		}
		// The first matching entry wins, so later entries for the same language are ignored.
		for (int i = 0; i < this.spriteOverrides.Length; i++)
		{
			if (LocalizationManager.CurrentLanguage == this.spriteOverrides[i].language)
			{
				this.image.sprite = this.spriteOverrides[i].sprite;
				return;
			}
		}
		this.image.sprite = this.defaultSprite;
	}

	public UIImageLocalization.LocalizedSprite[] spriteOverrides;

	private Image image;

	private Sprite defaultSprite;

	[Serializable]
	public class LocalizedSprite
	{
		public string language;

		public Sprite sprite;
	}
}
