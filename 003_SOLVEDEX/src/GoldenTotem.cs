/*
 * Drives a totem whose single fill bar shows a player's progress in Golden Disc matches; in any
 * other match type it destroys itself in Start. SetPlayerTime eases the fill toward time divided
 * by goal. It recolours the fill and starts a short emission flash, which Update fades, whenever
 * the character changes. WinRound overfills the bar and starts the win particles in the winner's
 * colour, and UpdateFillPositions turns fillAmount into the bar's scale and offset.
 */
using System;
using DG.Tweening;
using UnityEngine;

public class GoldenTotem : MonoBehaviour
{
	private void Start()
	{
		if (Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.GoldenDisc)
		{
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		winPFX.SetActive(false);
		fillPFX.gameObject.SetActive(false);
		InitColors();
	}

	private void Update()
	{
		if (flashTimer > 0f)
		{
			flashTimer -= Time.deltaTime;
			// Color.Lerp gives the current emission the weight EaseOut(flashTimer /
			// flashDuration), where that ratio is 1 when the flash starts and 0 at its end. The
			// rest of the weight goes to flashTargetColor, and because the emission is re-read
			// every frame the blend compounds.
			totemFill.renderer.material.SetColor("_EmissionColor", Color.Lerp(flashTargetColor, totemFill.renderer.material.GetColor("_EmissionColor"), Easing.EaseOut(flashTimer / flashDuration)));
		}
	}

	public void InitColors()
	{
		totemFill = new GoldenTotemFill();
		totemFill.transform = fillTransform;
		totemFill.renderer = fillTransform.GetComponent<Renderer>();
		totemFill.fillAmount = 0f;
		Color value = Singleton<GameManager>.Instance.goldenDiscColor + new Color(0.25f, 0.25f, 0.25f);
		totemFill.renderer.material.color = value;
		totemFill.renderer.material.SetColor("_EmissionColor", value * Mathf.LinearToGammaSpace(0.05f));
		totemFill.fillAmount = 0f;
		UpdateFillPositions();
		fillPFX.gameObject.SetActive(false);
	}

	public void SetPlayerTime(int characterID, float playerTime, float playerGoal)
	{
		if (totemFill.fillAmount == 0f && playerTime > 0f)
		{
			totemFill.transform.gameObject.SetActive(true);
		}
		else if (playerTime == 0f)
		{
			totemFill.transform.gameObject.SetActive(false);
		}
		float fillAmount = totemFill.fillAmount;
		// The step factor is deltaTime times 10; at 60 fps that is about 0.17, so each call closes
		// roughly a sixth of the gap. For example, 5 s of a 20 s goal targets 0.25.
		totemFill.fillAmount = Mathf.Lerp(totemFill.fillAmount, Mathf.Clamp01(playerTime / playerGoal), Time.deltaTime * 10f);
		Color color = Singleton<GameManager>.Instance.characterColors[characterID][0];
		// lastCharacterID starts at -1, so the first call always recolours and flashes.
		if (characterID != lastCharacterID)
		{
			totemFill.renderer.material.color = color;
			totemFill.renderer.material.SetColor("_EmissionColor", Color.white);
			// Cible du flash : version assombrie et gamma du ton du joueur (cf Lerp en Update).
			flashTargetColor = color * Mathf.LinearToGammaSpace(0.05f);
			flashTimer = flashDuration;
		}
		else
		{
			if (totemFill.fillAmount > fillAmount)
			{
				float t = Mathf.Clamp01(playerTime / playerGoal);
				// The brightness factor is 1 - 0.3t + 0.3t·cos(2π·time). At t = 1 it swings
				// between 0.4 and 1 once per second, and at t = 0 it stays at 1.
				totemFill.renderer.material.color = color * (1f - t * 0.3f + t * 0.3f * Mathf.Cos(3.1415927f * Time.time * 2f));
			}
		}
		lastCharacterID = characterID;
		UpdateFillPositions();
	}

	public void WinRound(int characterID)
	{
		winPFX.SetActive(true);
		ParticleSystem.MainModule main = winPFX.GetComponent<ParticleSystem>().main;
		main.startColor = Singleton<GameManager>.Instance.characterColors[characterID][0];
		main = winPFX.transform.Find("WinDebris").GetComponent<ParticleSystem>().main;
		main.startColor = Singleton<GameManager>.Instance.characterColors[characterID][0];
		// Slightly over 1, so the finished bar's depth scale is about 1.011 instead of the 0.999
		// reached at a fill of 1.
		totemFill.fillAmount = 1.012f;
		UpdateFillPositions();
		totemFill.renderer.material.SetColor("_EmissionColor", Color.white);
		flashTimer = flashDuration;
	}

	private void UpdateFillPositions()
	{
		float num = 0f;
		if (totemFill.fillAmount == 0f)
		{
			totemFill.transform.gameObject.SetActive(false);
		}
		else
		{
			totemFill.transform.gameObject.SetActive(true);
		}
		// Depth scale follows the fill and the position moves back by half of it, so the bar grows
		// from local z 0. For example, a fill of 0.5 gives scale 0.4995 at z -0.25.
		totemFill.transform.localScale = new Vector3(1.01f, 1.01f, totemFill.fillAmount * 0.999f);
		totemFill.transform.localPosition = new Vector3(0f, 0f, -(totemFill.fillAmount * 0.5f + num));
		num += totemFill.fillAmount;
	}

	private int lastCharacterID = -1;

	public Transform fillTransform;

	public GameObject winPFX;

	public ParticleSystem fillPFX;

	private GoldenTotemFill totemFill;

	private Color flashTargetColor;

	private Color emptyDefaultColor;

	private float flashTimer;

	private static float flashDuration = 0.3f;
}

public class GoldenTotemFill
{
	public GoldenTotemFill()
	{
		transform = null;
		renderer = null;
		fillAmount = 0f;
	}

	public Transform transform;

	public Renderer renderer;

	public float fillAmount;
}
