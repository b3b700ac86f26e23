using UnityEngine;

/// <summary>
/// The post-processing of the game camera under URP: the menu look and the vignette. The
/// renderer reads these settings each frame.
/// </summary>
public class UrpPostProcessRuntime : MonoBehaviour
{
	public Camera GameCamera { get; private set; }
	public Camera UICamera { get; private set; }
	public bool MenuPostProcessing { get; private set; }
	public bool VignetteEnabled { get; private set; }
	public float VignetteIntensity { get; private set; }

	public void Initialize(Camera gameCamera, Camera uiCamera)
	{
		GameCamera = gameCamera;
		UICamera = uiCamera;
	}

	public void SetMenuPostProcessing(bool enabled)
	{
		MenuPostProcessing = enabled;
	}

	public void SetVignetteEnabled(bool enabled)
	{
		VignetteEnabled = enabled;
	}

	public void SetVignetteIntensity(float intensity)
	{
		VignetteIntensity = Mathf.Clamp01(intensity);
	}
}
