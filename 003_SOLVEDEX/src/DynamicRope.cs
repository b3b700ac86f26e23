/*
 * Aims this object along the line to endTransform and stretches it to span that distance; Start
 * runs this once, and other code can call it again.
 */
using UnityEngine;

public class DynamicRope : MonoBehaviour
{
	public Transform endTransform;

	public float defaultLength = 12f;

	private void Start()
	{
		UpdateConnection();
	}

	private void Update()
	{
	}

	public void UpdateConnection()
	{
		base.transform.rotation = Quaternion.LookRotation(endTransform.position - base.transform.position, Vector3.forward);
		// Z scale is distance / defaultLength, so 24 units apart with the default 12 gives 2.
		base.transform.localScale = new Vector3(1f, 1f, Vector3.Magnitude(endTransform.position - base.transform.position) / defaultLength);
	}
}
