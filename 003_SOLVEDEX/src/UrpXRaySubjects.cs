using UnityEngine;

/// <summary>
/// Actors seen through scenery: their renderers carry the X-ray rendering layer, and the X-ray
/// pass draws them in their occluded colour.
/// </summary>
public static class UrpXRaySubjects
{
	/// <summary>The rendering layer the X-ray pass draws; reserved so level lights leave it alone.</summary>
	const int RenderingLayerBit = 7;

	static readonly int OccludedColorId = Shader.PropertyToID("_XRayOccludedColor");

	public static bool Enabled;

	static uint RenderingLayerMask
	{
		get { return 1u << RenderingLayerBit; }
	}

	/// <summary>
	/// Level lights stop lighting the X-ray layer.
	/// </summary>
	public static void ReserveRenderingLayerBit()
	{
		Light[] lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
		for (int i = 0; i < lights.Length; i++)
		{
			lights[i].renderingLayerMask &= ~RenderingLayerMask;
		}
	}

	/// <summary>
	/// Every renderer under the root joins the X-ray layer, in the given colour.
	/// </summary>
	public static void MarkHierarchy(GameObject root, Color color)
	{
		if (root == null)
		{
			return;
		}
		Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
		for (int i = 0; i < renderers.Length; i++)
		{
			renderers[i].renderingLayerMask |= RenderingLayerMask;
		}
		SetOccludedColor(root, color);
	}

	public static void SetOccludedColor(GameObject root, Color color)
	{
		if (root == null)
		{
			return;
		}
		Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
		MaterialPropertyBlock block = new MaterialPropertyBlock();
		for (int i = 0; i < renderers.Length; i++)
		{
			if ((renderers[i].renderingLayerMask & RenderingLayerMask) == 0)
			{
				continue;
			}
			renderers[i].GetPropertyBlock(block);
			block.SetColor(OccludedColorId, color);
			renderers[i].SetPropertyBlock(block);
		}
	}
}
