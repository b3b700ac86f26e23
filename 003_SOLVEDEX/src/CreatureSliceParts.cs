/*
 * Swaps a skinned body between its full mesh and the cut halves set by CreatureSliceBaker.Equip.
 * SliceNow bakes the posed top half into a static mesh on a separate flying object, leaves the
 * bottom half skinned on the body and launches the piece. ResetParts and HideFlying undo or hide
 * that, and OnDestroy frees what this component created.
 */
using UnityEngine;
public class CreatureSliceParts : MonoBehaviour
{
	public SkinnedMeshRenderer smr;

	public Mesh fullMesh;

	public Material[] fullMaterials;

	public Mesh topHalf;

	public Mesh bottomHalf;

	public Material capMaterial;

	private bool slicedActive;

	private Mesh bakedFly;

	private CreatureSliceHalf flying;

	public bool HasHalves
	{
		get
		{
			if ((Object)topHalf != (Object)null && (Object)bottomHalf != (Object)null)
			{
				return (Object)smr != (Object)null;
			}
			return false;
		}
	}

	public bool SlicedActive => slicedActive;

	public CreatureSliceHalf Flying => flying;

	/// <summary>
	/// Returns false without changing anything when halves are missing or a slice is already
	/// active. The top half stays on the renderer only long enough to bake its current pose. After
	/// that, the body shows the bottom half with its first original material on submesh 0 and the
	/// cap material on submesh 1.
	/// </summary>
	public bool SliceNow(Vector3 worldDir)
	{
		if (!HasHalves || slicedActive)
		{
			return false;
		}
		Material material = ((((Renderer)smr).sharedMaterials != null && ((Renderer)smr).sharedMaterials.Length != 0) ? ((Renderer)smr).sharedMaterials[0] : ((Renderer)smr).sharedMaterial);
		smr.sharedMesh = topHalf;
		if ((Object)bakedFly == (Object)null)
		{
			bakedFly = new Mesh();
			((Object)bakedFly).name = ((Object)fullMesh).name + "_flyBake";
		}
		smr.BakeMesh(bakedFly, true);
		smr.sharedMesh = bottomHalf;
		((Renderer)smr).sharedMaterials = new Material[2] { material, capMaterial };
		// The flying object is created once and reused. Its scale is set to one because the bake
		// is asked to include the renderer's scale.
		if ((Object)flying == (Object)null)
		{
			GameObject gameObject = new GameObject(((Object)this).name + "_TopSlice");
			gameObject.layer = ((Component)this).gameObject.layer;
			gameObject.AddComponent<MeshFilter>().sharedMesh = bakedFly;
			gameObject.AddComponent<MeshRenderer>();
			flying = gameObject.AddComponent<CreatureSliceHalf>();
		}
		((Renderer)((Component)flying).GetComponent<MeshRenderer>()).sharedMaterials = new Material[2] { material, capMaterial };
		((Component)flying).transform.SetParent(null, false);
		((Component)flying).transform.position = ((Component)smr).transform.position;
		((Component)flying).transform.rotation = ((Component)smr).transform.rotation;
		((Component)flying).transform.localScale = Vector3.one;
		// The piece's floor height is the body's current z.
		flying.Launch(worldDir, ((Component)smr).transform.position.z);
		slicedActive = true;
		return true;
	}

	public void ResetParts()
	{
		if (!((Object)smr == (Object)null))
		{
			if (slicedActive)
			{
				smr.sharedMesh = fullMesh;
				if (fullMaterials != null)
				{
					((Renderer)smr).sharedMaterials = fullMaterials;
				}
				slicedActive = false;
			}
			if ((Object)flying != (Object)null)
			{
				flying.Park();
			}
		}
	}

	public Vector3 HideFlying()
	{
		if ((Object)flying != (Object)null && ((Component)flying).gameObject.activeSelf)
		{
			Vector3 position = ((Component)flying).transform.position;
			flying.Park();
			return position;
		}
		return Vector3.zero;
	}

	/// <summary>
	/// Destroys only the objects this component created. The halves come from the baker's cache and
	/// are left alone.
	/// </summary>
	private void OnDestroy()
	{
		if ((Object)flying != (Object)null)
		{
			Object.Destroy((Object)((Component)flying).gameObject);
		}
		if ((Object)bakedFly != (Object)null)
		{
			Object.Destroy((Object)bakedFly);
		}
	}
}
