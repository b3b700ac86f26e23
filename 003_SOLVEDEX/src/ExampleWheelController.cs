/*
 * Maps a rigidbody's spin about its x axis into the _MotionAmount shader property on
 * motionVectorRenderer's material each frame.
 */
using UnityEngine;

public class ExampleWheelController : MonoBehaviour
{
	private static class Uniforms
	{
		/// <summary>
		/// Property ID is looked up once and cached for every SetFloat call.
		/// </summary>
		internal static readonly int _MotionAmount = Shader.PropertyToID("_MotionAmount");
	}

	public float acceleration;

	public Renderer motionVectorRenderer;

	private Rigidbody m_Rigidbody;

	private void Start()
	{
		m_Rigidbody = GetComponent<Rigidbody>();
		m_Rigidbody.maxAngularVelocity = 100f;
	}

	private void Update()
	{
		// Angular velocity is negated and divided by the 100 cap set in Start, then clamped to
		// ±0.25; -10 rad/s gives 0.1.
		float num = (0f - m_Rigidbody.angularVelocity.x) / 100f;
		if ((bool)motionVectorRenderer)
		{
			motionVectorRenderer.material.SetFloat(Uniforms._MotionAmount, Mathf.Clamp(num, -0.25f, 0.25f));
		}
	}
}
