/*
 * Instruction overlay that pauses and blurs the game. It shows either one control panel per
 * distinct joystick type or a single panel for a newly joined player. UIResponse_Continue fades it
 * out, and DelayedClose then hides the panels, unpauses and closes the menu.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using I2.Loc;
using UnityEngine;
using UnityEngine.UI;

public class UIMenuInstructions : UIMenuBase
{
	private CanvasGroup canvasGroup;

	public HorizontalLayoutGroup instructionsLayoutGroup;

	public InstructionPanel[] instructionPanels;

	public GameObject instructionsTitleGeneric;

	public TMPro.TextMeshProUGUI instructionsTitleSpecific;

	private int panelIndex;

	private void Awake()
	{
		this.canvasGroup = base.GetComponent<CanvasGroup>();
	}

	public override void Init()
	{
		this.canvasGroup.alpha = 0f;
		this.canvasGroup.DOFade(1f, 0.15f);
		base.Init();
		Singleton<UIManager>.Instance.ZoomFrom(0.9f, 0.15f);
		Singleton<Camera3D>.Instance.LerpFOVTo(17.5f, 0.15f);
	}

	public void ShowInstructionPanels(Player player = null)
	{
		Singleton<GameManager>.Instance.Pause();
		Singleton<CameraFX>.Instance.Blur();
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/roundtitle_other");
		if (player == null)
		{
			this.instructionsTitleGeneric.SetActive(true);
			this.instructionsTitleSpecific.gameObject.SetActive(false);
			this.panelIndex = 0;
			// Each joystick hardware type gets only one panel, keyed by the Guid of each player's
			// first joystick.
			HashSet<Guid> hashSet = new HashSet<Guid>();
			for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
			{
				RewiredController component = Singleton<GameManager>.Instance.players[i].GetComponent<RewiredController>();
				if (!(component == null))
				{
					if (Singleton<GameManager>.Instance.DoesPlayerHaveValidJoystick(component.rewiredPlayer))
					{
						if (hashSet.Contains(component.rewiredPlayer.controllers.Joysticks[0].hardwareTypeGuid))
						{
							continue;
						}
						hashSet.Add(component.rewiredPlayer.controllers.Joysticks[0].hardwareTypeGuid);
					}
					else if (Singleton<SettingsManager>.Instance.currentPlatform != SettingsManager.Platform.Xbox)
					{
						if (this.panelIndex > 0)
						{
							this.UIResponse_Continue();
						}
						break;
					}
					// Each panel is delayed by 0.1 s more than the one before it.
					this.instructionPanels[this.panelIndex].Show(Singleton<GameManager>.Instance.players[i].GetComponent<RewiredController>().rewiredPlayer, this.panelIndex * 0.1f);
					this.panelIndex++;
				}
			}
			if (Singleton<SettingsManager>.Instance.currentPlatform != SettingsManager.Platform.Xbox && this.panelIndex == 0)
			{
				this.UIResponse_Continue();
			}
			// Spacing shrinks as panels are added: 3 panels give 80, 4 give 40, 5 give 20, and 6
			// or more give 10.
			if (this.panelIndex >= 6)
			{
				this.instructionsLayoutGroup.spacing = 10f;
			}
			else if (this.panelIndex == 5)
			{
				this.instructionsLayoutGroup.spacing = 20f;
			}
			else if (this.panelIndex == 4)
			{
				this.instructionsLayoutGroup.spacing = 40f;
			}
			else
			{
				this.instructionsLayoutGroup.spacing = 80f;
			}
		}
		else
		{
			RewiredController component2 = player.GetComponent<RewiredController>();
			if (component2 != null)
			{
				// Only this player can drive the event system until UIResponse_Continue restores
				// all players.
				Singleton<UIManager>.Instance.ClearAllPlayersFromEventSystem();
				Singleton<UIManager>.Instance.AssignSpecificPlayerToEventSystem(component2.rewiredPlayer);
				Debug.Log("Assigned " + player.character.name + " to event system");
			}
			this.instructionsTitleGeneric.SetActive(false);
			this.instructionsTitleSpecific.gameObject.SetActive(true);
			this.instructionsTitleSpecific.SetText(LocalizationManager.GetTranslation(Singleton<GameManager>.Instance.characterNames[player.character.characterType], true, 0, true, false, null, null, true) + " " + LocalizationManager.GetTranslation("ui_suffix_joined", true, 0, true, false, null, null, true));
			this.instructionsTitleSpecific.color = player.character.Color;
			if (component2 != null)
			{
				this.instructionPanels[0].Show(component2.rewiredPlayer, 0.1f);
			}
		}
	}

	public void UIResponse_Continue()
	{
		// Navigation stays off during the 0.15 s fade and comes back on in DelayedClose.
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
		Singleton<UIManager>.Instance.AssignAllPlayersToEventSystem();
		Singleton<CameraFX>.Instance.UnBlur();
		this.canvasGroup.alpha = 1f;
		this.canvasGroup.DOFade(0f, 0.15f);
		Singleton<UIManager>.Instance.ZoomTo(1.111f, 0.15f);
		Singleton<Camera3D>.Instance.ResetFOV(0.15f);
		base.StartCoroutine(this.DelayedClose(0.15f));
	}

	private IEnumerator DelayedClose(float closeDelay)
	{
		float t = 0f;
		// Unscaled delta time is used so the delay runs whatever Time.timeScale is.
		while (t < closeDelay)
		{
			t += Time.unscaledDeltaTime;
			yield return null;
		}
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
		for (int i = 0; i < this.panelIndex; i++)
		{
			this.instructionPanels[i].Hide();
		}
		Singleton<GameManager>.Instance.Unpause();
		this.UIResponse_Close();
		// After the close, the UI zoom snaps back to 1.
		Singleton<UIManager>.Instance.ZoomTo(1f, 0f);
		yield break;
	}
}
