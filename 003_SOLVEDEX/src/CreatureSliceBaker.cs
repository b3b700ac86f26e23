/*
 * Cuts a mesh horizontally at a given height into a top mesh and a bottom mesh for slice effects.
 * SplitAsync sends every source triangle to two HalfBuilder instances: one keeps vertices at or
 * above the cut and the other keeps those below. Each builder copies whole triangles and splits
 * crossing ones at interpolated edge points. The above builder also records each cut edge as a
 * segment. ChainLoops joins these segments into outlines, and each outline is fanned into a flat
 * cap on both halves, so every half becomes a mesh with body and cap submeshes. Equip splits each
 * shared mesh once at its bounds midpoint, caches the pair and hands it to a CreatureSliceParts
 * component.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GLTFast;
using Refonte.Hermes;
using UnityEngine;
using Object = UnityEngine.Object;
public static class CreatureSliceBaker
{
	/// <summary>
	/// Cached result for one source mesh. Both fields are null when the split threw, so the failure
	/// is cached as well.
	/// </summary>
	private class Baked
	{
		public Mesh top;

		public Mesh bottom;
	}

	/// <summary>
	/// Builds one half of the cut. It holds new attribute lists, body triangles for submesh 0 and
	/// cap triangles for submesh 1, all indexing into those lists. The source arrays are shared
	/// read-only with the other half's builder.
	/// </summary>
	private class HalfBuilder
	{
		private readonly Vector3[] sVerts;

		private readonly Vector3[] sNorms;

		private readonly Vector2[] sUvs;

		private readonly Color32[] sCols;

		private readonly BoneWeight[] sWeights;

		private readonly bool hasNorm;

		private readonly bool hasUv;

		private readonly bool hasCol;

		private readonly bool hasW;

		private readonly float cutY;

		private readonly bool keepAbove;

		private readonly List<Vector3> verts = new List<Vector3>();

		private readonly List<Vector3> norms = new List<Vector3>();

		private readonly List<Vector2> uvs = new List<Vector2>();

		private readonly List<Color32> cols = new List<Color32>();

		private readonly List<BoneWeight> weights = new List<BoneWeight>();

		private readonly List<int> bodyTris = new List<int>();

		private readonly List<int> capTris = new List<int>();

		/// <summary>
		/// Maps a source vertex index to its new index, so a source vertex used by several kept
		/// triangles is copied only once.
		/// </summary>
		private readonly Dictionary<int, int> srcMap = new Dictionary<int, int>();

		/// <summary>
		/// Maps a cut edge to the vertex made on it. The smaller index sits in the high 32 bits, so
		/// neighbouring triangles reuse one cut point and the seam stays closed.
		/// </summary>
		private readonly Dictionary<ulong, int> edgeMap = new Dictionary<ulong, int>();

		public HalfBuilder(Vector3[] v, Vector3[] n, Vector2[] u, Color32[] c, BoneWeight[] w, bool hn, bool hu, bool hc, bool hw, float cut, bool above)
		{
			sVerts = v;
			sNorms = n;
			sUvs = u;
			sCols = c;
			sWeights = w;
			hasNorm = hn;
			hasUv = hu;
			hasCol = hc;
			hasW = hw;
			cutY = cut;
			keepAbove = above;
		}

		/// <summary>
		/// A vertex exactly at cutY counts as above, so each vertex belongs to exactly one of the
		/// two builders.
		/// </summary>
		private bool Inside(int i)
		{
			if (!keepAbove)
			{
				return sVerts[i].y < cutY;
			}
			return sVerts[i].y >= cutY;
		}

		/// <summary>
		/// Throws once 65534 vertices exist, before another is added, so indices fit the 16-bit
		/// index format that a new Mesh uses by default.
		/// </summary>
		private void VerifierLaPlaceDuSommet()
		{
			if (verts.Count >= 65534)
			{
				throw new InvalidOperationException("slice-sommets-hors-limite");
			}
		}

		/// <summary>
		/// Missing attributes get defaults: an up normal, a zero UV, white with alpha 0 and an
		/// empty bone weight.
		/// </summary>
		private int MapSrc(int i)
		{
			if (srcMap.TryGetValue(i, out var index))
			{
				return index;
			}
			index = verts.Count;
			VerifierLaPlaceDuSommet();
			verts.Add(sVerts[i]);
			norms.Add(hasNorm ? sNorms[i] : Vector3.up);
			uvs.Add(hasUv ? sUvs[i] : Vector2.zero);
			cols.Add(hasCol ? sCols[i] : new Color32(255, 255, 255, 0));
			weights.Add(hasW ? sWeights[i] : default(BoneWeight));
			srcMap[i] = index;
			return index;
		}

		/// <summary>
		/// Position and weight are recomputed on every call, even when the vertex already exists,
		/// because callers need them for the cut segment. Example: endpoints at y 0 and 2 with cutY
		/// 0.5 give t = 0.25. The point then lies a quarter of the way along the edge, and its y is
		/// set exactly to cutY so all cut points share the plane.
		/// </summary>
		private int MapEdge(int i, int j, out Vector3 pos, out BoneWeight bw)
		{
			ulong key = (i < j) ? (((ulong)(uint)i << 32) | (uint)j) : (((ulong)(uint)j << 32) | (uint)i);
			float t = Mathf.InverseLerp(sVerts[i].y, sVerts[j].y, cutY);
			pos = Vector3.Lerp(sVerts[i], sVerts[j], t);
			pos.y = cutY;
			bw = hasW ? LerpWeights(sWeights[i], sWeights[j], t) : default(BoneWeight);
			if (edgeMap.TryGetValue(key, out var index))
			{
				return index;
			}
			index = verts.Count;
			VerifierLaPlaceDuSommet();
			verts.Add(pos);
			norms.Add(hasNorm ? Vector3.Lerp(sNorms[i], sNorms[j], t).normalized : Vector3.up);
			uvs.Add(hasUv ? Vector2.Lerp(sUvs[i], sUvs[j], t) : Vector2.zero);
			cols.Add(hasCol ? Color32.Lerp(sCols[i], sCols[j], t) : new Color32(255, 255, 255, 0));
			weights.Add(bw);
			edgeMap[key] = index;
			return index;
		}

		/// <summary>
		/// Fully inside triangles are copied and fully outside ones dropped. Otherwise the vertices
		/// are rotated cyclically, which keeps the winding, so that first is the lone inside vertex
		/// (one inside) or the lone outside vertex (two inside). One inside vertex yields one
		/// smaller triangle. Two inside vertices yield a quad of the two kept vertices and two cut
		/// points, split into two triangles.
		/// </summary>
		public void AddTriangle(int a, int b, int c, List<CutSeg> segs, bool collectSegs)
		{
			bool insideA = Inside(a);
			bool insideB = Inside(b);
			bool insideC = Inside(c);
			int insideCount = (insideA ? 1 : 0) + (insideB ? 1 : 0) + (insideC ? 1 : 0);
			if (insideCount == 3)
			{
				bodyTris.Add(MapSrc(a));
				bodyTris.Add(MapSrc(b));
				bodyTris.Add(MapSrc(c));
				return;
			}
			if (insideCount == 0)
			{
				return;
			}
			int first = a;
			int second = b;
			int third = c;
			if (insideCount == 1)
			{
				if (insideB)
				{
					first = b;
					second = c;
					third = a;
				}
				else if (insideC)
				{
					first = c;
					second = a;
					third = b;
				}
				int edgeFirst = MapEdge(first, second, out var posFirst, out var weightFirst);
				int edgeSecond = MapEdge(first, third, out var posSecond, out var weightSecond);
				bodyTris.Add(MapSrc(first));
				bodyTris.Add(edgeFirst);
				bodyTris.Add(edgeSecond);
				// The segment follows the kept triangle's winding, from edgeFirst to edgeSecond.
				// ChainLoops depends on this to link each segment's end to the next segment's
				// start.
				if (collectSegs && segs != null)
				{
					CutSeg seg = default(CutSeg);
					seg.a = posFirst;
					seg.b = posSecond;
					seg.wa = weightFirst;
					seg.wb = weightSecond;
					segs.Add(seg);
				}
			}
			else
			{
				if (!insideB)
				{
					first = b;
					second = c;
					third = a;
				}
				else if (!insideC)
				{
					first = c;
					second = a;
					third = b;
				}
				int edgeFirst = MapEdge(first, second, out var posFirst, out var weightFirst);
				// Edge keys do not depend on order, so (third, first) finds the same vertex that a
				// neighbour created as (first, third).
				int edgeSecond = MapEdge(third, first, out var posSecond, out var weightSecond);
				int keptSecond = MapSrc(second);
				int keptThird = MapSrc(third);
				bodyTris.Add(edgeFirst);
				bodyTris.Add(keptSecond);
				bodyTris.Add(keptThird);
				bodyTris.Add(edgeFirst);
				bodyTris.Add(keptThird);
				bodyTris.Add(edgeSecond);
				// The segment runs from the third–first cut point to the first–second one, which
				// matches the winding of triangle (edgeFirst, keptThird, edgeSecond).
				if (collectSegs && segs != null)
				{
					CutSeg seg = default(CutSeg);
					seg.a = posSecond;
					seg.b = posFirst;
					seg.wa = weightSecond;
					seg.wb = weightFirst;
					segs.Add(seg);
				}
			}
		}

		/// <summary>
		/// Fans the outline around its averaged centre. Cap vertices are always new, so they carry
		/// a flat normal, a zero UV and InteriorInk. Loops with fewer than three points add
		/// nothing.
		/// </summary>
		public void AddCap(List<Vector3> loop, bool faceUp)
		{
			if (loop.Count < 3)
			{
				return;
			}
			Vector3 center = Vector3.zero;
			for (int i = 0; i < loop.Count; i++)
			{
				center += loop[i];
			}
			center /= (float)loop.Count;
			BoneWeight centerWeight = NearestWeight(center);
			Vector3 normal = faceUp ? Vector3.up : Vector3.down;
			int centerIndex = AddCapVert(center, normal, centerWeight);
			int[] ring = new int[loop.Count];
			for (int j = 0; j < loop.Count; j++)
			{
				ring[j] = AddCapVert(loop[j], normal, NearestWeight(loop[j]));
			}
			for (int k = 0; k < loop.Count; k++)
			{
				int next = (k + 1) % loop.Count;
				// Each triangle's order is chosen so that the cross product of its two spokes
				// points along normal. Example with the centre at the origin: spokes (1,0,0) and
				// (0,0,1) cross to (0,-1,0), so an upward-facing cap reverses that pair.
				bool flip = Vector3.Dot(Vector3.Cross(verts[ring[k]] - verts[centerIndex], verts[ring[next]] - verts[centerIndex]), normal) < 0f;
				capTris.Add(centerIndex);
				if (flip)
				{
					capTris.Add(ring[next]);
					capTris.Add(ring[k]);
				}
				else
				{
					capTris.Add(ring[k]);
					capTris.Add(ring[next]);
				}
			}
		}

		private int AddCapVert(Vector3 pos, Vector3 normal, BoneWeight bw)
		{
			int index = verts.Count;
			VerifierLaPlaceDuSommet();
			verts.Add(pos);
			norms.Add(normal);
			uvs.Add(Vector2.zero);
			cols.Add(InteriorInk);
			weights.Add(bw);
			return index;
		}

		/// <summary>
		/// Linear scan over this builder's cut-edge vertices that returns the bone weight of the
		/// closest one. It returns default when there are no weights or no edge vertex yet.
		/// </summary>
		private BoneWeight NearestWeight(Vector3 pos)
		{
			if (!hasW)
			{
				return default(BoneWeight);
			}
			float best = float.MaxValue;
			int bestIndex = -1;
			foreach (KeyValuePair<ulong, int> item in edgeMap)
			{
				float sqr = (verts[item.Value] - pos).sqrMagnitude;
				if (sqr < best)
				{
					best = sqr;
					bestIndex = item.Value;
				}
			}
			if (bestIndex < 0)
			{
				return default(BoneWeight);
			}
			return weights[bestIndex];
		}

		/// <summary>
		/// Copies the lists into a new mesh, with body triangles in submesh 0 and cap triangles in
		/// submesh 1, awaiting tranches.Point between stages. Bind poses come from src, so the
		/// skinned half uses the source skeleton. Any failure destroys the partial mesh before the
		/// exception is rethrown.
		/// </summary>
		public async Task<Mesh> ToMeshAsync(Mesh src, string suffix, HermesWorkSlices tranches)
		{
			Mesh mesh = new Mesh();
			try
			{
				mesh.name = src.name + suffix;
				mesh.SetVertices(verts);
				await tranches.Point("gags-mesh-sommets", forcer: true);
				mesh.SetNormals(norms);
				mesh.SetUVs(0, uvs);
				mesh.SetColors(cols);
				await tranches.Point("gags-mesh-attributs", forcer: true);
				if (hasW)
				{
					mesh.boneWeights = weights.ToArray();
					mesh.bindposes = src.bindposes;
					await tranches.Point("gags-mesh-peau", forcer: true);
				}
				mesh.subMeshCount = 2;
				mesh.SetTriangles(bodyTris, 0);
				await tranches.Point("gags-mesh-triangles", forcer: true);
				mesh.SetTriangles(capTris, 1);
				mesh.RecalculateBounds();
				return mesh;
			}
			catch
			{
				Object.DestroyImmediate(mesh);
				throw;
			}
		}
	}

	private struct CutSeg
	{
		public Vector3 a;

		public Vector3 b;

		public BoneWeight wa;

		public BoneWeight wb;
	}

	/// <summary>
	/// Colour given to every cap vertex.
	/// </summary>
	private static readonly Color32 InteriorInk = new Color32(58, 48, 62, 0);

	/// <summary>
	/// Keyed by shared mesh. Entries with null halves mark meshes whose split failed.
	/// </summary>
	private static readonly Dictionary<Mesh, Baked> cache = new Dictionary<Mesh, Baked>();

	private static Material capMaterial;

	/// <summary>
	/// Cuts at the vertical midpoint of the bounds without reading or filling the cache.
	/// </summary>
	public static void DecouperSansCache(Mesh source, out Mesh top, out Mesh bottom)
	{
		Split(source, source.bounds.min.y + source.bounds.size.y * 0.5f, out top, out bottom);
	}

	public static Task<Mesh[]> DecouperSansCacheAsync(Mesh source, IDeferAgent agent, Action<string, double> mesurer)
	{
		return SplitAsync(source, source.bounds.min.y + source.bounds.size.y * 0.5f, agent, mesurer);
	}

	public static Material CapMaterialPartage => GetCapMaterial();

	/// <summary>
	/// Returns null when the avatar, its body renderer or its shared mesh is missing. The cut
	/// height is the bounds midpoint: min.y -1 and size.y 4 give cutY 1. A failed split is logged
	/// and cached as null halves, so it is not retried, and HasHalves on the returned component
	/// stays false.
	/// </summary>
	public static CreatureSliceParts Equip(CreatureAvatar avatar)
	{
		if (avatar == null || avatar.bodyRenderer == null || avatar.bodyRenderer.sharedMesh == null)
		{
			return null;
		}
		Mesh sharedMesh = avatar.bodyRenderer.sharedMesh;
		if (!cache.TryGetValue(sharedMesh, out var value))
		{
			value = new Baked();
			float cutY = sharedMesh.bounds.min.y + sharedMesh.bounds.size.y * 0.5f;
			try
			{
				Split(sharedMesh, cutY, out value.top, out value.bottom);
			}
			catch (Exception ex)
			{
				Debug.LogWarning("[CreatureSliceBaker] Découpe échouée sur '" + sharedMesh.name + "' : " + ex.Message);
				value.top = null;
				value.bottom = null;
			}
			cache[sharedMesh] = value;
		}
		// The component is reused if it is already on the renderer's object, and every field is
		// rewritten on each call.
		CreatureSliceParts creatureSliceParts = ((Component)avatar.bodyRenderer).gameObject.GetComponent<CreatureSliceParts>();
		if ((Object)creatureSliceParts == (Object)null)
		{
			creatureSliceParts = ((Component)avatar.bodyRenderer).gameObject.AddComponent<CreatureSliceParts>();
		}
		creatureSliceParts.smr = avatar.bodyRenderer;
		creatureSliceParts.fullMesh = sharedMesh;
		creatureSliceParts.fullMaterials = avatar.bodyRenderer.sharedMaterials;
		creatureSliceParts.topHalf = value.top;
		creatureSliceParts.bottomHalf = value.bottom;
		creatureSliceParts.capMaterial = GetCapMaterial();
		return creatureSliceParts;
	}

	/// <summary>
	/// Creates one shared material on first use. It falls back to the URP lit shader when the toon
	/// shader is not found, and it zeroes outline width where the shader has that property.
	/// </summary>
	private static Material GetCapMaterial()
	{
		if ((Object)capMaterial == (Object)null)
		{
			Shader shader = Shader.Find("UU/Refonte/CreatureToon");
			if ((Object)shader == (Object)null)
			{
				shader = UrpShaderFallbacks.FindLit();
			}
			capMaterial = new Material(shader);
			((Object)capMaterial).name = "m_slice_interior";
			if (capMaterial.HasProperty("_OutlineWidth"))
			{
				capMaterial.SetFloat("_OutlineWidth", 0f);
			}
		}
		return capMaterial;
	}

	/// <summary>
	/// Blocks the caller until SplitAsync finishes, passing no defer agent and no measuring
	/// callback.
	/// </summary>
	private static void Split(Mesh src, float cutY, out Mesh top, out Mesh bottom)
	{
		Mesh[] array = SplitAsync(src, cutY, null, null).GetAwaiter().GetResult();
		top = array[0];
		bottom = array[1];
	}

	/// <summary>
	/// Attribute arrays are read once. Each array is used only if it has one entry per vertex;
	/// otherwise the builders write defaults.
	/// </summary>
	private static async Task<Mesh[]> SplitAsync(Mesh src, float cutY, IDeferAgent agent, Action<string, double> mesurer)
	{
		HermesWorkSlices tranches = new HermesWorkSlices(agent, mesurer);
		Vector3[] sourceVertices = src.vertices;
		Vector3[] sourceNormals = src.normals;
		Vector2[] sourceUvs = src.uv;
		Color32[] sourceColors = src.colors32;
		BoneWeight[] sourceWeights = src.boneWeights;
		int[] sTris = src.triangles;
		bool hasNorm = sourceNormals != null && sourceNormals.Length == sourceVertices.Length;
		bool hasUv = sourceUvs != null && sourceUvs.Length == sourceVertices.Length;
		bool hasCol = sourceColors != null && sourceColors.Length == sourceVertices.Length;
		bool hasW = sourceWeights != null && sourceWeights.Length == sourceVertices.Length;
		HalfBuilder above = new HalfBuilder(sourceVertices, sourceNormals, sourceUvs, sourceColors, sourceWeights, hasNorm, hasUv, hasCol, hasW, cutY, above: true);
		HalfBuilder below = new HalfBuilder(sourceVertices, sourceNormals, sourceUvs, sourceColors, sourceWeights, hasNorm, hasUv, hasCol, hasW, cutY, above: false);
		List<CutSeg> segs = new List<CutSeg>(256);
		// Both builders see every triangle, but only the above builder collects cut segments. Each
		// loop then caps both halves, facing down under the top half and up on the bottom half.
		await tranches.Calculer("gags-decoupe", delegate
		{
			for (int i = 0; i < sTris.Length; i += 3)
			{
				above.AddTriangle(sTris[i], sTris[i + 1], sTris[i + 2], segs, collectSegs: true);
				below.AddTriangle(sTris[i], sTris[i + 1], sTris[i + 2], null, collectSegs: false);
			}
			List<List<Vector3>> list = ChainLoops(segs);
			foreach (List<Vector3> item in list)
			{
				above.AddCap(item, faceUp: false);
				below.AddCap(item, faceUp: true);
			}
		});
		Mesh top = null;
		Mesh bottom = null;
		// If building the second mesh fails, the first one is destroyed as well before the
		// exception is rethrown.
		try
		{
			top = await above.ToMeshAsync(src, "_sliceTop", tranches);
			await tranches.Point("gags-mesh-haut", forcer: true);
			bottom = await below.ToMeshAsync(src, "_sliceBottom", tranches);
			tranches.Finir("gags-mesh-bas");
			return new Mesh[2] { top, bottom };
		}
		catch
		{
			if ((Object)top != (Object)null)
			{
				Object.DestroyImmediate(top);
			}
			if ((Object)bottom != (Object)null)
			{
				Object.DestroyImmediate(bottom);
			}
			throw;
		}
	}

	/// <summary>
	/// Blends two skin weights into at most four influences. Each endpoint's bones are scaled by
	/// 1-t and t, summed per bone and sorted in descending order, and the top four are
	/// renormalised. Example: bone 2 at weight 1 and bone 5 at weight 1, with t 0.25, give bone 2
	/// at 0.75 and bone 5 at 0.25. If no weight is positive, a is returned.
	/// </summary>
	private static BoneWeight LerpWeights(BoneWeight a, BoneWeight b, float t)
	{
		Dictionary<int, float> dictionary = new Dictionary<int, float>(8);
		AccumulateWeight(dictionary, a, 1f - t);
		AccumulateWeight(dictionary, b, t);
		List<KeyValuePair<int, float>> list = new List<KeyValuePair<int, float>>(dictionary);
		list.Sort((KeyValuePair<int, float> x, KeyValuePair<int, float> y) => y.Value.CompareTo(x.Value));
		float num = 0f;
		int num2 = Mathf.Min(4, list.Count);
		for (int i = 0; i < num2; i++)
		{
			num += list[i].Value;
		}
		if (num <= 0f)
		{
			return a;
		}
		BoneWeight result = default(BoneWeight);
		if (num2 > 0)
		{
			result.boneIndex0 = list[0].Key;
			result.weight0 = list[0].Value / num;
		}
		if (num2 > 1)
		{
			result.boneIndex1 = list[1].Key;
			result.weight1 = list[1].Value / num;
		}
		if (num2 > 2)
		{
			result.boneIndex2 = list[2].Key;
			result.weight2 = list[2].Value / num;
		}
		if (num2 > 3)
		{
			result.boneIndex3 = list[3].Key;
			result.weight3 = list[3].Value / num;
		}
		return result;
	}

	/// <summary>
	/// An endpoint whose factor is zero or less adds nothing; for example, b adds nothing when t is
	/// 0.
	/// </summary>
	private static void AccumulateWeight(Dictionary<int, float> acc, BoneWeight w, float k)
	{
		if (!(k <= 0f))
		{
			AddW(acc, w.boneIndex0, w.weight0 * k);
			AddW(acc, w.boneIndex1, w.weight1 * k);
			AddW(acc, w.boneIndex2, w.weight2 * k);
			AddW(acc, w.boneIndex3, w.weight3 * k);
		}
	}

	/// <summary>
	/// Zero weights are skipped, so empty slots add no entry for their bone index.
	/// </summary>
	private static void AddW(Dictionary<int, float> acc, int bone, float w)
	{
		if (!(w <= 0f))
		{
			acc.TryGetValue(bone, out var value);
			acc[bone] = value + w;
		}
	}

	/// <summary>
	/// Links segments into outlines by matching each segment's end to an unused segment's start on
	/// the Quant grid. A walk stops when it reaches its own start key, when no unused continuation
	/// exists, or after segs.Count + 4 steps. Chains of fewer than three points are dropped, but
	/// open chains of three or more are still returned.
	/// </summary>
	private static List<List<Vector3>> ChainLoops(List<CutSeg> segs)
	{
		List<List<Vector3>> list = new List<List<Vector3>>();
		if (segs.Count == 0)
		{
			return list;
		}
		// Indexes segments by their quantised start point, with a list per key because several
		// segments can start at the same point.
		Dictionary<Vector3Int, List<int>> dictionary = new Dictionary<Vector3Int, List<int>>(segs.Count);
		for (int i = 0; i < segs.Count; i++)
		{
			Vector3Int key = Quant(segs[i].a);
			if (!dictionary.TryGetValue(key, out var value))
			{
				value = new List<int>(2);
				dictionary[key] = value;
			}
			value.Add(i);
		}
		bool[] array = new bool[segs.Count];
		for (int j = 0; j < segs.Count; j++)
		{
			if (array[j])
			{
				continue;
			}
			List<Vector3> list2 = new List<Vector3>(64);
			array[j] = true;
			list2.Add(segs[j].a);
			Vector3 endA = segs[j].b;
			Vector3Int startKey = Quant(segs[j].a);
			int num = segs.Count + 4;
			while (num-- > 0)
			{
				Vector3Int key2 = Quant(endA);
				if (key2 == startKey)
				{
					break;
				}
				list2.Add(endA);
				if (!dictionary.TryGetValue(key2, out var value2))
				{
					break;
				}
				int num2 = -1;
				for (int k = 0; k < value2.Count; k++)
				{
					if (!array[value2[k]])
					{
						num2 = value2[k];
						break;
					}
				}
				if (num2 < 0)
				{
					break;
				}
				array[num2] = true;
				endA = segs[num2].b;
			}
			if (list2.Count >= 3)
			{
				list.Add(list2);
			}
		}
		return list;
	}

	/// <summary>
	/// Snaps a point to a 0.0001-unit grid so that cut points computed from different triangles
	/// match; for example, x values 0.10001 and 0.10004 both map to 1000.
	/// </summary>
	private static Vector3Int Quant(Vector3 p)
	{
		return new Vector3Int(Mathf.RoundToInt(p.x * 10000f), Mathf.RoundToInt(p.y * 10000f), Mathf.RoundToInt(p.z * 10000f));
	}
}
