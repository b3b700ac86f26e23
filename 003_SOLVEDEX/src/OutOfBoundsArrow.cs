using UnityEngine;

/// <summary>
/// The arrow that points an actor out of bounds back to the arena; its owner sets its alpha to
/// pulse while it is shown.
/// </summary>
public class OutOfBoundsArrow : MonoBehaviour
{
	public SpriteRenderer[] renderers;

	public float alpha
	{
		get { return currentAlpha; }
		set
		{
			currentAlpha = value;
			for (int i = 0; renderers != null && i < renderers.Length; i++)
			{
				if (renderers[i] != null)
				{
					renderers[i].color = renderers[i].color.SetAlpha(value);
				}
			}
		}
	}

	float currentAlpha;

	public void Enable()
	{
		gameObject.SetActive(true);
	}

	public void Disable()
	{
		alpha = 0f;
		gameObject.SetActive(false);
	}
}
