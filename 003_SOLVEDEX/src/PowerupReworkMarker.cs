/*
 * A HUD image that follows a transform, or a fixed world point, every LateUpdate. With a negative
 * Lifetime it lives until its target is gone or inactive. Otherwise it fades out linearly and
 * destroys itself after Lifetime seconds; a Lifetime of 0 ends it on the first frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class PowerupReworkMarker : MonoBehaviour
{
	public Transform Follow;
	public Vector3 WorldPosition;
	public float Lifetime = -1f;
	Image image;
	float elapsed;

	void Awake()
	{
		image = GetComponent<Image>();
	}

	void LateUpdate()
	{
		if(Lifetime < 0f && (Follow == null || !Follow.gameObject.activeInHierarchy))
		{
			Destroy(gameObject);
			return;
		}
		if(Lifetime >= 0f)
		{
			elapsed += Time.deltaTime;
			if(elapsed >= Lifetime)
			{
				Destroy(gameObject);
				return;
			}
		}
		image.enabled = PowerupReworkPresentation.PlaceHudImage(image, Follow != null ? Follow.position : WorldPosition, Vector2.zero);
		if(Lifetime > 0f)
			image.color = new Color(1f, 1f, 1f, Mathf.Clamp01(1f - (elapsed / Lifetime)));
	}
}
