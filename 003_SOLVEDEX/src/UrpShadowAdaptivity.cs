using UnityEngine;

/// <summary>
/// Shadow distance follows the camera in play, so shadows cover the arena and no more; menus
/// and pauses keep the last distance, and RestoreAll brings back the quality setting.
/// </summary>
public static class UrpShadowAdaptivity
{
	const float Margin = 10f;

	static bool captured;
	static float originalShadowDistance;

	public static void Tick(float cameraDistance, UrpShadowAdaptivityState state)
	{
		if (!captured)
		{
			originalShadowDistance = QualitySettings.shadowDistance;
			captured = true;
		}
		if (state != UrpShadowAdaptivityState.Gameplay)
		{
			return;
		}
		QualitySettings.shadowDistance = Mathf.Min(originalShadowDistance, cameraDistance + Margin);
	}

	public static void RestoreAll()
	{
		if (!captured)
		{
			return;
		}
		QualitySettings.shadowDistance = originalShadowDistance;
		captured = false;
	}
}
