/*
 * A decal that attaches itself to whatever reparentLayers collider lies under it when enabled. Its
 * colour is set through a property block.
 */
using UnityEngine;

public class SplatDecal : Decal
{
	public Renderer rend;

	public MaterialPropertyBlock block;

	public LayerMask reparentLayers;

	/// <summary>
	/// Manually sets the color of the decal's material.
	/// </summary>
	/// <param name="targetColor">The color to set.</param>
	public void SetColor(Color targetColor)
	{
		// Reusing one cleared MaterialPropertyBlock avoids creating a new one per call. Using a
		// property block also keeps the shared material unmodified.
		if (block == null)
		{
			block = new MaterialPropertyBlock();
		}
		else
		{
			block.Clear();
		}
		block.SetColor("_Color", targetColor);
		rend.SetPropertyBlock(block);
	}

	protected override void OnEnable()
	{
		Collider2D collider2D = Physics2D.OverlapPoint(base.transform.position, reparentLayers);
		if (collider2D != null)
		{
			// Parenting only happens under uniformly scaled transforms. Otherwise the decal
			// deactivates itself rather than being attached.
			if (collider2D.transform.IsUniformScale())
			{
				base.transform.SetParent(collider2D.transform, true);
			}
			else
			{
				Debug.LogWarning("Decal tried to parent with an object that has non-uniform scale!");
				base.gameObject.SetActive(false);
			}
		}
		base.OnEnable();
		// Applied after base.OnEnable, this gives each decal a slightly different transition
		// length, from 0.9× to 1.2×.
		transitionDuration *= Random.Range(0.9f, 1.2f);
	}
}
