/*
 * Plays a looping flipbook by showing one canvas from dustFrames at a time and stepping to the
 * next on the TimeKeeper's unscaled clock. Each step can also jolt shakeRoot to a random offset.
 */
using UnityEngine;

public class DustCanvas : MonoBehaviour
{
	public RectTransform shakeRoot;

	public Canvas[] dustFrames;

	/// <summary>
	/// 0.05 seconds per frame, about 20 frames per second. It is static, so every instance shares
	/// it.
	/// </summary>
	private static float timeBetweenFrames = 0.05f;

	private int currentFrameIndex;

	private float lastFrameTimestamp;

	private void Start()
	{
		if (dustFrames.Length != 0)
		{
			dustFrames[0].enabled = true;
		}
		for (int i = 1; i < dustFrames.Length; i++)
		{
			dustFrames[i].enabled = false;
		}
	}

	private void Update()
	{
		if (Singleton<TimeKeeper>.Instance.TimeSinceUnscaled(lastFrameTimestamp) > timeBetweenFrames)
		{
			lastFrameTimestamp = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
			dustFrames[currentFrameIndex].enabled = false;
			currentFrameIndex++;
			// Wraps to the first frame; with 3 frames the index runs 0, 1, 2, 0.
			if (currentFrameIndex >= dustFrames.Length)
			{
				currentFrameIndex = 0;
			}
			dustFrames[currentFrameIndex].enabled = true;
			if (shakeRoot != null)
			{
				// Random offset up to 100 units in any direction.
				shakeRoot.anchoredPosition = Random.insideUnitCircle * 100f;
			}
		}
	}
}
