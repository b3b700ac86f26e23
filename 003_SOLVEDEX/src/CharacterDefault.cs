/*
 * A character whose look comes from tinted materials. UpdateColors finds materials by instance
 * name on every listed renderer and tints them from the game manager's color for the actor's
 * character and team. It then tints the headband by controller and match type. Burning, squishing
 * or slicing hides the character, and SetMeleeDiscs swaps hands for discs.
 */
using UnityEngine;

public class CharacterDefault : Character
{
	public GameObject leftHand;
	public GameObject rightHand;

	public Renderer[] renderers;

	public override bool IsBurnt
	{
		get { return base.IsBurnt; }
		set
		{
			base.IsBurnt = value;

			if (value == true)
			{
				IsVisible = false;
			}
		}
	}

	public override bool IsSquished
	{
		get { return base.IsSquished; }
		set
		{
			base.IsSquished = value;

			if (value == true)
			{
				IsVisible = false;
			}	
		}
	}

	public override void UpdateColors()
	{
		base.UpdateColors();
		var color = Singleton<GameManager>.Instance.GetCharacterColor(actor.characterID, actor.team);

		foreach (Renderer r in renderers)
		{
			for (int i = 0; i < r.materials.Length; ++i)
			{
				// The names carry the " (Instance)" suffix that Unity gives to materials copied
				// for a renderer, so only those copies match.
				if (r.materials[i].name == $"m_disc (Instance)")
				{
					r.materials[i].color = color;
					r.materials[i].SetColor("_EmissionColor", color * Mathf.LinearToGammaSpace(0.03f));
				} 
				else if (r.materials[i].name == $"m_char (Instance)")
				{
					// The body is 0.2 darker per channel; a color of (1, 0.5, 0.4) becomes (0.8,
					// 0.3, 0.2).
					r.materials[i].color = color - new Color(0.2f, 0.2f, 0.2f);
				}
				else if (r.materials[i].name == $"Sprites-Default (Instance)" || r.materials[i].name == $"Fade (Instance)")
				{
					r.materials[i].color = color;
				}
				else if (r.materials[i].name == $"Shield (Instance)")
				{
					r.materials[i].color = new Color(color.r, color.g, color.b, 0.25f);
				}
			}
		}
		
		UpdateHeadbandColor();
	}

	private void UpdateHeadbandColor(bool isAI = false)
	{
		foreach (Renderer r in renderers)
		{
			for (int i = 0; i < r.materials.Length; ++i)
			{
				if (r.materials[i].name == $"m_headband (Instance)")
				{
					// The headband is grey when isAI is passed or the actor has no
					// RewiredController. With a controller, it takes the team color in team
					// matches and near black otherwise.
					if (isAI || actor.GetComponent<RewiredController>() == null)
					{
						r.materials[i].color = new Color(0.7f, 0.7f, 0.7f);
					}
					else
					{
						if (Singleton<SettingsManager>.Instance.teamMatch)
						{
							r.materials[i].color = Singleton<ColorManager>.Instance.GetTeamColor(actor.team);
						}
						else
						{
							r.materials[i].color = new Color(0.075f, 0.075f, 0.075f);
						}
					}
				}
			}
		}
	}

	public override void SetMeleeDiscs(int numDiscs)
	{
		switch (numDiscs)
		{
			// Only counts 0, 1 and 2 change anything, and with one disc the disc goes in the right
			// hand.
			default:
				break;

			case 0:
				rightHand.SetActive(true);
				leftHand.SetActive(true);
				rightDisc.SetActive(false);
				leftDisc.SetActive(false);
				break;

			case 1:
				rightHand.SetActive(false);
				leftHand.SetActive(true);
				rightDisc.SetActive(true);
				leftDisc.SetActive(false);
				break;

			case 2:
				rightHand.SetActive(false);
				leftHand.SetActive(false);
				rightDisc.SetActive(true);
				leftDisc.SetActive(true);
				break;
		}
	}

	public override void Slice(Vector3 sliceVector)
	{
		base.Slice(sliceVector);
		IsVisible = false;
	}
}
