using UnityEngine;

/// <summary>
/// The full-screen effects of the URP renderer: the menu blur, the bloom of the effects and the
/// screen transition material. The renderer's passes read these settings each frame.
/// </summary>
public static class UrpScreenFxRuntime
{
	public static bool BlurEnabled { get; private set; }
	public static bool EffectsBloomEnabled { get; private set; } = true;
	public static Material TransitionMaterial { get; private set; }

	public static void SetBlurEnabled(bool enabled)
	{
		BlurEnabled = enabled;
	}

	public static void SetEffectsBloomEnabled(bool enabled)
	{
		EffectsBloomEnabled = enabled;
	}

	/// <summary>
	/// Null removes the transition from the screen.
	/// </summary>
	public static void SetTransitionMaterial(Material material)
	{
		TransitionMaterial = material;
	}
}
