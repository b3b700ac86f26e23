/*
 * Shows a player's active powerup icons on a canvas that follows that player on screen. Init binds
 * the player and cancels a pending hide. It then turns on the icons whose type appears in the
 * player's flags, with Shield optionally added, and reveals them one at a time. HideBar plays each
 * visible icon's hide animation and turns the canvas off a second later. Init uses rectTransform,
 * so Start has to run before it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PowerupBar : MonoBehaviour
{
	public Player player;
	public PowerupIcon[] powerupIcons;
	public int iconsShowing;
	bool _isDisplayed;
	public bool IsDisplayed
	{
		get { return _isDisplayed; }
		// The flag is stored even when there is no canvas to toggle.
		set
		{
			if (canvas != null)
			{
				canvas.enabled = value;
			}
			_isDisplayed = value;
		}
	}

	RectTransform rectTransform;
	RectTransform parentRect;
	Canvas canvas;
	Coroutine hideRoutine;

	void Start()
	{
		rectTransform = GetComponent<RectTransform>();
		parentRect = transform.parent.GetComponent<RectTransform>();
		canvas = GetComponent<Canvas>();
	}

	public void Init(Player player, bool addShield = false)
	{
		this.player = player;
		if (hideRoutine != null)
		{
			StopCoroutine(hideRoutine);
			hideRoutine = null;
		}
		PowerupType activePowerup = player.activePowerup;
		if (addShield)
		{
			activePowerup |= PowerupType.Shield;
		}
		SetupIcons(activePowerup);
		rectTransform.localScale = Vector3.one;
		IsDisplayed = true;
	}

	void Update()
	{
		if (IsDisplayed && player != null)
		{
			// Each frame the player's world position goes to screen space and then into the parent
			// rect's local space, so the bar stays on the player.
			var screenPosition = Singleton<Camera3D>.Instance.gameCamera.WorldToScreenPoint(player.transform.position);
			Vector2 localPos;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPosition, Singleton<Camera3D>.Instance.gameCamera, out localPos);
			transform.localPosition = localPos;
		}
	}

	public int GetNumIcons(PowerupType activePowerups)
	{
		PowerupReworkPresentation.EnsureIcons(this);
		var numIcons = 0;
		// The count matches the icons SetupIcons would switch on for the same flags.
		for (int i = 0; i < powerupIcons.Length; i++)
		{
			if (EnumExt.HasPowerup(activePowerups, powerupIcons[i].powerupType))
			{
				numIcons++;
			}
		}
		return numIcons;
	}

	void SetupIcons(PowerupType activePowerups)
	{
		PowerupReworkPresentation.EnsureIcons(this);
		if (EnumExt.HasPowerup(activePowerups, PowerupType.Shield))
		{
			Debug.Log("Show shield icon", gameObject);
		}
		iconsShowing = 0;
		for (int i = 0; i < powerupIcons.Length; i++)
		{
			if (EnumExt.HasPowerup(activePowerups, powerupIcons[i].powerupType))
			{
				powerupIcons[i].gameObject.SetActive(true);
				iconsShowing++;
			}
			else
			{
				powerupIcons[i].gameObject.SetActive(false);
			}
		}
		StartCoroutine(ShowIcons());
	}

	IEnumerator ShowIcons()
	{
		for (int i = 0; i < powerupIcons.Length; i++)
		{
			if (powerupIcons[i].gameObject.activeSelf)
			{
				powerupIcons[i].Show();
				// The reveal is staggered by 0.15 s of real time, so pausing the game does not
				// hold it up.
				yield return new WaitForSecondsRealtime(0.15f);
			}
		}		
	}

	public void HideBar(float delay = 0)
	{
		// StartCoroutine needs an active object, so an inactive bar starts no hide. The handle is
		// kept so Init can cancel the hide.
		if (gameObject.activeSelf)
		{
			hideRoutine = StartCoroutine(HideIcons(delay));
		}
	}

	IEnumerator HideIcons(float delay)
	{
		if (delay > 0)
		{
			yield return new WaitForSecondsRealtime(delay);
		}
		for (int i = 0; i < powerupIcons.Length; i++)
		{
			if (powerupIcons[i].gameObject.activeSelf)
			{
				powerupIcons[i].Hide();
			}
		}
		yield return new WaitForSecondsRealtime(1.0f);
		IsDisplayed = false;
	}
}
