/*
 * Drives the Image material's _SetTimer value in a repeating ramp from 0 up to maxValue, using a
 * private copy of the material.
 */
using UnityEngine;
using UnityEngine.UI;

public class ShaderAnimate : MonoBehaviour
{
	public float speed = 0.06f;

	public float maxValue = 0.172f;

	private Image theImage;

	private float timer;

	private void Start()
	{
		theImage = GetComponent<Image>();
		// The material is copied so that changing _SetTimer here leaves other images that share
		// the original material unchanged.
		theImage.material = Object.Instantiate(theImage.material);
	}

	private void Update()
	{
		if (theImage != null)
		{
			// Unscaled time keeps the ramp moving while the game is paused. With the defaults, one
			// cycle lasts 0.172 / 0.06 ≈ 2.87 s before the modulo wraps it back to 0.
			timer = (timer + speed * Time.unscaledDeltaTime) % maxValue;
			theImage.material.SetFloat("_SetTimer", timer);
		}
	}
}
