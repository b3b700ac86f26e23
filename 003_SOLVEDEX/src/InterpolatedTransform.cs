using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Smooths a transform moved on fixed steps: the last two fixed poses are kept in the parent's
/// space, each fixed step starts again from the newest one, and frames in between show a blend.
/// InterpolatedTransformUpdater records the pose after the step (LateFixedUpdate).
/// </summary>
public class InterpolatedTransform : MonoBehaviour
{
	struct TransformData
	{
		public Vector3 position;
		public Quaternion rotation;
		public Vector3 scale;

		public TransformData(Vector3 position, Quaternion rotation, Vector3 scale)
		{
			this.position = position;
			this.rotation = rotation;
			this.scale = scale;
		}
	}

	static readonly List<InterpolatedTransform> actifs = new List<InterpolatedTransform>();

	TransformData[] m_lastTransforms = new TransformData[2];
	int m_newTransformIndex;

	/// <summary>
	/// World position of the newest fixed pose.
	/// </summary>
	public Vector3 DernierePositionFixeMonde
	{
		get
		{
			Vector3 local = m_lastTransforms[m_newTransformIndex].position;
			return transform.parent != null ? transform.parent.TransformPoint(local) : local;
		}
	}

	/// <summary>
	/// World rotation of the newest fixed pose.
	/// </summary>
	public Quaternion DerniereRotationFixeMonde
	{
		get
		{
			Quaternion local = m_lastTransforms[m_newTransformIndex].rotation;
			return transform.parent != null ? transform.parent.rotation * local : local;
		}
	}

	void OnEnable()
	{
		actifs.Add(this);
		ForgetPreviousTransforms();
	}

	void OnDisable()
	{
		actifs.Remove(this);
	}

	/// <summary>
	/// Both kept poses become the current one, so a teleport shows no blend.
	/// </summary>
	public void ForgetPreviousTransforms()
	{
		TransformData current = new TransformData(transform.localPosition, transform.localRotation, transform.localScale);
		m_lastTransforms[0] = current;
		m_lastTransforms[1] = current;
		m_newTransformIndex = 0;
	}

	/// <summary>
	/// The kept poses move from the old parent's space to the new one's (null is the world).
	/// </summary>
	public void ReparentPreviousTransforms(Transform oldParent, Transform newParent = null)
	{
		for (int i = 0; i < m_lastTransforms.Length; i++)
		{
			Vector3 position = m_lastTransforms[i].position;
			Quaternion rotation = m_lastTransforms[i].rotation;
			if (oldParent != null)
			{
				position = oldParent.TransformPoint(position);
				rotation = oldParent.rotation * rotation;
			}
			if (newParent != null)
			{
				position = newParent.InverseTransformPoint(position);
				rotation = Quaternion.Inverse(newParent.rotation) * rotation;
			}
			m_lastTransforms[i].position = position;
			m_lastTransforms[i].rotation = rotation;
		}
	}

	void FixedUpdate()
	{
		RestaurerLEtatFixe();
	}

	void RestaurerLEtatFixe()
	{
		TransformData newest = m_lastTransforms[m_newTransformIndex];
		transform.localPosition = newest.position;
		transform.localRotation = newest.rotation;
		transform.localScale = newest.scale;
	}

	/// <summary>
	/// Every smoothed transform goes back to its newest fixed pose.
	/// </summary>
	public static void RestaurerToutesLEtatFixe()
	{
		for (int i = 0; i < actifs.Count; i++)
		{
			if (actifs[i] != null)
			{
				actifs[i].RestaurerLEtatFixe();
			}
		}
	}

	public void LateFixedUpdate()
	{
		m_newTransformIndex = OldTransformIndex();
		m_lastTransforms[m_newTransformIndex] = new TransformData(transform.localPosition, transform.localRotation, transform.localScale);
	}

	void Update()
	{
		TransformData newest = m_lastTransforms[m_newTransformIndex];
		TransformData older = m_lastTransforms[OldTransformIndex()];
		float t = Time.fixedDeltaTime > 0f ? Mathf.Clamp01((Time.time - Time.fixedTime) / Time.fixedDeltaTime) : 1f;
		transform.localPosition = Vector3.Lerp(older.position, newest.position, t);
		transform.localRotation = Quaternion.Slerp(older.rotation, newest.rotation, t);
		transform.localScale = Vector3.Lerp(older.scale, newest.scale, t);
	}

	int OldTransformIndex()
	{
		return m_newTransformIndex == 0 ? 1 : 0;
	}
}
