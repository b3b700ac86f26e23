using UnityEngine;
using System.Collections.Generic;
using System;

/// <summary>
/// Builds one combined mesh at Awake from a tile prefab and animates it only through vertex colors;
/// the shader reads each cell's push from the rgb channels and its activation from alpha.
/// </summary>
[RequireComponent(typeof(MeshRenderer), typeof(MeshFilter))]
public class FoliagePatch : MonoBehaviour {
	#region Variables

	//Mesh
	[Header("Grid Settings")]
	[SerializeField] private Mesh tileMeshPrefab;					//Mesh prefab of a single instance of a tiled mesh
	[SerializeField] private int randomSeed;						//Seed for the random texture tile selection
	[SerializeField] private float meshScale = 0.5f;				//Scale multiplier for the vertices of the mesh prefab
	public int xTileCount = 5;										//How many tiles of random foliage there are allowed to be on the grid along the X axis
	public int yTileCount = 5;										//How many tiles of random foliage there are allowed to be on the grid along the Y axis
	public float xSpacing = 1f;										//Individual spacing per tile along the X axis
	public float ySpacing = 1f;										//Individual spacing per tile along the Y axis
	/// <summary>
	/// Added to the X of odd rows (y % 2 == 1), so alternating rows sit shifted by this amount.
	/// </summary>
	public float yOffset = 0.5f;									//Offset to even rows to create staging illusion

	//Textures
	[Header("UV Settings")]
	[SerializeField] private float vOffset = 0.5f; //UV offset for even rows of mesh
	/// <summary>
	/// UVs are divided by these counts, so a tile's UV offset of x + 3 with 4 tiles becomes 0.75.
	/// </summary>
	[SerializeField] private float xTextureTiles = 4f; //How many texture tiles there are horizontally on the spritesheet
	[SerializeField] private float yTextureTiles = 4f; //Same as above, but for vertically tiles 

	//Pushing
	[Header("Influencers")]
	[SerializeField] private float effectDistance = 1.5f;
	/// <summary>
	/// Compared as a square against the per-frame position change, so this is a distance per frame,
	/// not per second.
	/// </summary>
	[SerializeField] private float influenceMinSpeed = 0.005f;
	[SerializeField] private float influenceMaxSpeed = 2f;
	
	//Movement
	[Header("Movement")]
	[SerializeField] private float activationIncreaseRate = 6f;
	[SerializeField] private float activationDecreaseRate = 1.25f;
	[SerializeField] private float cellBounciness = 14f;

	//Cells
	[HideInInspector][SerializeField] private bool[] activePoints;
	/// <summary>
	/// Kept in step by SetActivePoints and ToggleActivePoint; it does not drive generation.
	/// </summary>
	private int activePointCount;
	[HideInInspector] private FoliageCell[] cells;
	[HideInInspector] private Color32[] colors32;
	/// <summary>
	/// Counts cells with activation above zero; UpdateCells may only skip work when this reaches
	/// zero, so every increment must be paired with a decrement on decay.
	/// </summary>
	private int numActiveCells;

	//Clustering
	private int clusterSize = 6;
	private int clusterTotalX;
	private int clusterTotalY;
	private bool[] activatedClusters;
	private Bounds[] clusterBounds;
	private const float clusterBoundsPadding = 1f;

	//Containers
	private MeshFilter meshFilter;
	private MeshRenderer meshRenderer;
	private Transform trans;
	private Influencer[] influencers;

	//Rooting/bounds
	private float groundHeight;
	private bool rootMoved;
	private Vector3 rootPos;
	private Vector3 prevRootPos;
	private Bounds totalGridBounds;
	private const float totalBoundsPadding = 0.5f;

	//Vars
	private Vector3 vec3zero;
	private Vector3 vec3one;
	private bool anyInfluencerInBounds; //Did ANY influencers enter the bounds of the total grid?
	private float effectDistanceSqr; //effectDistance variable but squared, for smart local space distance calculation
	private float influenceMinSpeedSqr;
	private float influenceMaxSpeedSqr;

	//Burn and cut targets
	private List<Transform> burnTargets = new List<Transform>();
	private List<Transform> cutTargets = new List<Transform>();
	#endregion Variables

	#region PatchCellStruct
	/// <summary>
	/// One grid slot. Slots whose active point is false keep default values and a null vertIndices,
	/// and are never given vertex colors.
	/// </summary>
	[Serializable] public struct FoliageCell {
		public int cluster;
		public Vector3 center;
		public Vector3 worldPos;
		public Vector3 pushDirection;
		public Vector3 prevPushDirection;
		public Vector3 pushIntensity;
		public Vector3 displaceVector;
		public Color32 displaceVectorColor32;
		public float pushStrength;
		public float activation;
		public int[] vertIndices;

		public bool onFire;
		public float burnTimer;
	}
	#endregion PatchCellStruct

	[Serializable] public struct GridCell {
		public Vector3 center;
		public bool active;
	}

	#region InfluencerStruct
	/// <summary>
	/// Per-tracked-transform state; positions are flattened onto the patch's root height before
	/// use.
	/// </summary>
	public struct Influencer {
		public Transform transform;
		public Vector3 position;
		public Vector3 patchRelativePos;
		public Vector3 velocity;
		public float sqrSpeed; //Squared speed for cheaper speed comparisons
		public float speedRatio;
		public Vector3 prevPos;
	}
	#endregion InfluencerStruct

	#region FoliagePatchFunctions

	#region Init

	#region Start&Update
	/// <summary>
	/// GeneratePatch reads activePoints, so the serialized array must already hold xTileCount *
	/// yTileCount entries by Awake.
	/// </summary>
	private void Awake() {
		GeneratePatch();
		effectDistanceSqr = effectDistance * effectDistance;
		influenceMaxSpeedSqr = influenceMaxSpeed * influenceMaxSpeed;
		influenceMinSpeedSqr = influenceMinSpeed * influenceMinSpeed;
	}
	void Update() {
		if(influencers == null || influencers.Length == 0) {
			return;
		}

		//Check root position for changes (the transform that contains a foliage patch)
		rootPos = trans.position;
		// Height is replaced by groundHeight so that root moves along Z alone never count as
		// movement.
		rootPos.z = groundHeight;
		if(rootPos != prevRootPos) {
			rootMoved = true;
			prevRootPos = rootPos;
			CalculateClusterBounds();
			CalculateTotalBounds();
		} else {
			rootMoved = false;
		}

		// Cluster flags are rebuilt every frame; a cluster no influencer stands in this frame is
		// skipped, including decay of its cells.
		for(int i = 0; i < activatedClusters.Length; i++) {
			activatedClusters[i] = false;
		}

		UpdateInfluencers();
		UpdateCells();

		//Assign the color of the resting points list out to the mesh shader, so it can effect the mesh properties (vertex shader)
		meshFilter.mesh.colors32 = colors32;
	}

	void UpdateInfluencers() {
		anyInfluencerInBounds = false;
		for(int i = 0; i < influencers.Length; i++) {
			influencers[i].position = influencers[i].transform.position;

			//Bring height in line with the patch's root height for distance calculations
			influencers[i].position.z = rootPos.z;

			//Check to see if individual influencers are in the bounds of the total grid
			if(totalGridBounds.Contains(influencers[i].position)) {

				//Local space position
				influencers[i].patchRelativePos = influencers[i].position - rootPos;

				//Velocity calculations
				influencers[i].velocity = influencers[i].position - influencers[i].prevPos;
				// prevPos only advances while the influencer is inside the grid bounds, so the
				// first frame back in bounds measures velocity over the whole time outside.
				influencers[i].prevPos = influencers[i].position;
				influencers[i].sqrSpeed = Get2DSquareDistance(influencers[i].velocity.x, influencers[i].velocity.y);
				// Speeds are compared squared, so a per-frame move of 1 against a max of 2 gives 1
				// / 4 = 0.25, not 0.5.
				influencers[i].speedRatio = Mathf.Clamp01(influencers[i].sqrSpeed / influenceMaxSpeedSqr);

					//Verify which clusters have active influencers inside of them
				for(int f = 0; f < clusterBounds.Length; f++) {
					if(clusterBounds[f].Contains(influencers[i].position)) {
						activatedClusters[f] = true;
						// Overlapping padded clusters mean only the first match is flagged for
						// each influencer.
						break;
					}
				}

				//Set flag since at least one influencer was in bounds
				anyInfluencerInBounds = true;
			}
		}
	}

	void UpdateCells() {

		//If there are NO influencers within the total grid bounds AND there are NO remaining active cells, no need to update any cell values, save resources and leave
		if(!anyInfluencerInBounds && numActiveCells <= 0) {
			numActiveCells = 0;
			return;
		}

		for(int k = 0; k < cells.Length; k++) {
			if(activatedClusters[cells[k].cluster] || cells[k].activation > 0f) {

				//If cell is active (should it's position and distances be recalculated?)
				if(activePoints[k]) {

					//Calculate world pos only if the root transform has moved
					if(rootMoved) {
						// worldPos is refreshed only on frames the root moved; otherwise the value
						// set at generation or on the last move is reused.
						cells[k].worldPos = new Vector3(cells[k].center.x + rootPos.x, cells[k].center.y + rootPos.y, cells[k].center.z + rootPos.z);
					}

					//Reset last frame's push calculations
					cells[k].pushDirection = vec3zero;
					cells[k].pushStrength = 0f;

					//Per influencer calculations
					for(int i = 0; i < influencers.Length; i++) {

						//Only apply push if the influencer is travelling at a high enough velocity
						if(influencers[i].sqrSpeed >= influenceMinSpeedSqr) {

							//Difference vector from influencer to foliage cell
							Vector3 diff = new Vector3(cells[k].worldPos.x - influencers[i].position.x, cells[k].worldPos.y - influencers[i].position.y, cells[k].worldPos.z - influencers[i].position.z);
							// Despite the name this is a squared distance, matched against
							// effectDistanceSqr.
							float diffMag = Get2DSquareDistance(diff.x, diff.y);

							//Only apply force from an influencer if it's close enough to the cell (inside the effectDistance bubble)
							if(diffMag <= effectDistanceSqr) {

								//Encoding
								float pushPower = 1f - Mathf.Clamp01(diffMag / effectDistanceSqr);
								diff.Normalize();
								diff.x *= pushPower;
								diff.y *= pushPower;
								diff.z *= pushPower;

								//Adding influencer push vector contributions to cells, multiplied by a clamped 0-1 speed ratio for control
								cells[k].pushDirection = new Vector3(cells[k].pushDirection.x + diff.x, cells[k].pushDirection.y + diff.y, cells[k].pushDirection.z + diff.z);
								// Contributions from several influencers add up here and are
								// clamped to 0..1 below.
								cells[k].pushStrength = cells[k].pushStrength + pushPower * influencers[i].speedRatio;
							}
						}
					}

					//Normalize the high pushStrength calculated due to additive calculations
					cells[k].pushStrength = Mathf.Clamp01(cells[k].pushStrength);

					//Do we have enough push intensity to push the cell? apply movement/color, or start returning to base settings
					if(cells[k].pushStrength > 0.0125f) {	
						// A fully activated cell keeps its last color until the push falls away.
						if(cells[k].activation < 1f) {

							//Record the last pushed direction for springing effect calcs
							cells[k].prevPushDirection = cells[k].pushDirection;

							//Add to active cells count if it isn't already incorporated into it
							if(cells[k].activation <= 0f) {
								numActiveCells++;
							}

							//Activate cell movement, and apply color push encoding
							cells[k].activation += Time.deltaTime * cells[k].pushStrength * activationIncreaseRate;
							if(cells[k].activation >= 1f) {
								cells[k].activation = 1f;
							}
							UpdateVertexColor(k, false);
						}
					} else {

						//Decay cell activation (undo pushing) and encoding
						if(cells[k].activation > 0f) {
							cells[k].activation -= Time.deltaTime * activationDecreaseRate;

							//If we've decayed back to a resting state (no movement at all), this cell is no longer one of the active ones, take it out of the active cells count and set resting flag (affects end displacement direction)
							if(cells[k].activation <= 0f) {
								cells[k].activation = 0f;
								numActiveCells--;
							}
							UpdateVertexColor(k, true);
						}
					}
				} else {

					//Decay cell activation (undo pushing) and encoding (when cell is an inactive part of the grid)
					if(cells[k].activation > 0f) {
						cells[k].activation -= Time.deltaTime * activationDecreaseRate;
						if(cells[k].activation <= 0f) {
							cells[k].activation = 0f;
							numActiveCells--;
						}
						UpdateVertexColor(k, true);
					}
				}
			}
		}
	}

	private void UpdateBurnTargets() {

	}

	private void UpdateCutTargets() {

	}

	public void SetInfluencers(Transform[] _influencerTransforms) {
		int influenceCount = _influencerTransforms.Length;
		influencers = new Influencer[influenceCount];
		for(int i = 0; i < influenceCount; i++) {
			influencers[i] = new Influencer();
			influencers[i].transform = _influencerTransforms[i];
			influencers[i].velocity = Vector3.zero;
			influencers[i].sqrSpeed = 0f;
			influencers[i].prevPos = influencers[i].velocity;
		}
	}
	#endregion Start&Update

	#endregion Init

	#region GeneralLoops

	//Calculate 32-bit vertex color data (encoded push data) that will be loaded into the material (shader) to animate the patch
	private void UpdateVertexColor(int _cellIndex, bool _resting) {

		//If this foliage cell is coming to rest, reverse it's push direction for spring return type calcs
		if(_resting) {
			// While resting, the last push direction is scaled by a cosine bounce, giving a
			// 0.25..0.75 factor that oscillates as activation decays.
			cells[_cellIndex].displaceVector = VectorToColorRange(cells[_cellIndex].prevPushDirection) * CalculateBounce(cells[_cellIndex].activation);
		} else {

			//If it is not coming to rest, use new push directions
			cells[_cellIndex].displaceVector = VectorToColorRange(cells[_cellIndex].pushDirection);
		}

		//Convert to 32-bit formatting
		cells[_cellIndex].displaceVectorColor32 = ColorToColor32(cells[_cellIndex].displaceVector.x, cells[_cellIndex].displaceVector.y, cells[_cellIndex].displaceVector.z, cells[_cellIndex].activation);

		//For each vertex assigned to a cell, assign the loaded color data to it, in turn providing instructions to the shader
		for(int i = 0; i < cells[_cellIndex].vertIndices.Length; i++) {
			colors32[cells[_cellIndex].vertIndices[i]] = cells[_cellIndex].displaceVectorColor32;
		}
	}
	#endregion GeneralLoops

	#region Calculators

	float CalculateBounce(float _activation) {
		return Mathf.Cos(_activation * cellBounciness) * 0.25f + 0.5f;
	}

	/// <summary>
	/// Maps each component from -1..1 to 0..1, e.g. -1 to 0, 0 to 0.5, 1 to 1.
	/// </summary>
	Vector3 VectorToColorRange(Vector3 _vec) {
		return (_vec + vec3one) * 0.5f;
	}

	Color32 ColorToColor32(float _r, float _g, float _b, float _a) {
		return new Color32((byte)(_r * 255.0f), (byte)(_g * 255.0f), (byte)(_b * 255.0f), (byte) (_a * 255.0f));
	}
	#endregion Calculators

	#region Runtime Methods

	public void AddCutTarget(Transform _cutTarget) {
		bool duplicateCheck = false;
		for(int i = 0; i < cutTargets.Count; i++) {
			if(cutTargets[i] == _cutTarget) {
				duplicateCheck = true;
			}
		}
		if(duplicateCheck == false) {
			cutTargets.Add(_cutTarget);
			return;
		}
	}

	public void ClearCutTarget(Transform _cutTarget) {
		for(int i = 0; i < cutTargets.Count; i++) {
			if(cutTargets[i] == _cutTarget) {
				cutTargets.Remove(_cutTarget);
				return;
			}
		}
	}

	public void AddBurnTarget(Transform _burnTarget) {
		bool duplicateCheck = false;
		for(int i = 0; i < burnTargets.Count; i++) {
			if(burnTargets[i] == _burnTarget) {
				duplicateCheck = true;
			}
		}
		if(duplicateCheck == false) {
			burnTargets.Add(_burnTarget);
			return;
		}
	}

	public void ClearBurnTarget(Transform _burnTarget) {
		for(int i = 0; i < burnTargets.Count; i++) {
			if(burnTargets[i] == _burnTarget) {
				burnTargets.Remove(_burnTarget);
				return;
			}
		}
	}
	#endregion Runtime Methods

	#region Grid/Scene Generation

	#region GridGeneration
	/// <summary>
	/// Cell index runs x-major (index = x * yTileCount + y), which must match how activePoints is
	/// laid out.
	/// </summary>
	public void GeneratePatch(bool[] _activePoints = null) {

		if(_activePoints != null) {
			SetActivePoints(_activePoints);
		}

		//Init some containers
		vec3one = Vector3.one;
		vec3zero = Vector3.zero;
		numActiveCells = 0;
		if(trans == null) {
			trans = transform;
		}
		if(meshRenderer == null) {
			meshRenderer = GetComponent<MeshRenderer>();
		}
		if(meshFilter == null) {
			meshFilter = GetComponent<MeshFilter>();
		}

		//Init position vars
		rootPos = trans.position;
		rootPos.z = groundHeight;

		//Set up our clustering bounds for the patch
		CalculateClusterBounds();
		activatedClusters = new bool[clusterTotalX * clusterTotalY];
		for(int i = 0; i < activatedClusters.Length; i++) {
			activatedClusters[i] = false;
		}

		//Init containers for mesh creation
		Mesh meshCreated = new Mesh();
		int vertCount = 0;
		List<Vector3> verts = new List<Vector3>();
		List<Vector2> uvs = new List<Vector2>();
		List<int> tris = new List<int>();
		List<Color32> colors = new List<Color32>();


		//Init cells
		cells = new FoliageCell[xTileCount * yTileCount];
		int cellIndex = 0;

		//Seed our random generation with a set value for identical generation patterns
		System.Random rand = new System.Random(randomSeed);

		//Loop through tiles for mesh grid gen
		for(int x = 0; x < xTileCount; x++) {
			for(int y = 0; y < yTileCount; y++) {
				if(activePoints[cellIndex]) {

					//Cluster tracking for update loop optimizations
					int thisCluster = (y / clusterSize) * clusterTotalX;
					int xIndex = x / clusterSize;
					// This index must stay below clusterTotalX * clusterTotalY or the
					// activatedClusters lookup in UpdateCells goes out of range.
					cells[cellIndex].cluster = thisCluster + xIndex;

					//Creating an offset center pos for each cell by tilecount multiplied by spacing (adding a new row or column multiplied by spacing)
					cells[cellIndex].center = new Vector3(x * xSpacing, y * ySpacing, 0f);

					//Applying an offset every even number row
					if(y % 2 == 1)
						cells[cellIndex].center.x += yOffset;
					cells[cellIndex].worldPos = rootPos + cells[cellIndex].center;

					//Base UV
					Vector2 uv = new Vector2(((float)x + rand.Next(0, 8)) / xTextureTiles, ((float)y + (rand.Next(0, 8) * 2)) / yTextureTiles);

					//Loop through mesh vertices
					cells[cellIndex].vertIndices = new int[tileMeshPrefab.vertices.Length];
					for(int v = 0; v < cells[cellIndex].vertIndices.Length; v++) {

						//Assigning mesh vert values (modified by local scale mult, then added to the pre determined offset pos)
						Vector3 newVert = tileMeshPrefab.vertices[v];
						newVert *= meshScale;
						newVert += cells[cellIndex].center;
						verts.Add(newVert);

						//Assign UV values
						Vector2 newUv = tileMeshPrefab.uv[v];
						newUv += uv;
						if(y % 2 == 1) {
							newUv.x += vOffset / yTextureTiles;
						}
						uvs.Add(newUv);

						//Assign colors
						colors.Add(new Color32(0, 0, 0, 0));

						// Records the cell's own vertex range so its colors can be written without
						// touching neighbours.
						cells[cellIndex].vertIndices[v] = vertCount;
						vertCount++;
					}

					//Tris
					for(int t = 0; t < tileMeshPrefab.triangles.Length; t++) {
						// Prefab triangle indices are rebased onto this cell's first vertex in the
						// combined mesh.
						tris.Add(tileMeshPrefab.triangles[t] + cells[cellIndex].vertIndices[0]);
					}

					//Individual cells
					cells[cellIndex].activation = 0f;
					
					cellIndex++;
				} else {
					//Skip this index
					cellIndex++;
				}
			}
		}

		//Apply the assembled mesh info
		meshCreated.vertices = verts.ToArray();
		meshCreated.uv = uvs.ToArray();
		meshCreated.triangles = tris.ToArray();
		colors32 = colors.ToArray();
		meshCreated.colors32 = colors32;
		meshFilter.mesh = meshCreated;

		//Calculate the bounds to check to see if any influencers ever enter it to create an initial opt check (it only checks these when influencers are inside it)
		CalculateTotalBounds();
	}
	#endregion GridGeneration

	#region ActivePointsManagement

	public bool[] GetCurrentActivePoints() {
		if(activePoints == null || activePoints.Length <= 0) {
			return null;
		} else {
			return activePoints;
		}
	}

	public int GetClusterSize() {
		return clusterSize;
	}
	
	/// <summary>
	/// Flips one flag only; the mesh is not rebuilt until GeneratePatch runs again.
	/// </summary>
	public void ToggleActivePoint(int _pointIndex) {
		activePoints[_pointIndex] = !activePoints[_pointIndex];
		if(activePoints[_pointIndex]) {
			activePointCount++;
		} else {
			activePointCount--;
		}
	}

	public void SetActivePoints(bool[] _activePoints) {
		activePoints = _activePoints;
		activePointCount = 0;
		for(int i = 0; i < activePoints.Length; i++) {
			if(activePoints[i]) {
				activePointCount++;
			}
		}
	}
	#endregion ActivePointsManagement

	#region Clustering

	//Total Grid Bounds for the patch
	public Bounds CalculateTotalBounds() {
		Vector3 firstCellPos = new Vector3(transform.position.x - xSpacing * 0.5f - totalBoundsPadding, transform.position.y - ySpacing * 0.5f - totalBoundsPadding, rootPos.z);
		// Far corner of the grid, taken from the tile counts so inactive slots do not matter.
		Vector3 finalCellPos = rootPos + new Vector3((xTileCount - 1) * xSpacing + yOffset, (yTileCount - 1) * ySpacing, 0f);

		Vector3 calculatedCellPos = finalCellPos;

		Debug.Log("Finalcellpos " + calculatedCellPos);

		Vector3 lastCellPos = new Vector3(finalCellPos.x + xSpacing * 0.5f + totalBoundsPadding, finalCellPos.y + ySpacing * 0.5f + totalBoundsPadding, rootPos.z);
		totalGridBounds.SetMinMax(firstCellPos, lastCellPos);
		return totalGridBounds;
	}

	//Get our cluster bounds. We'll check these to see if ANY influencers are even in these clusters, if they aren't, no need to calc physics (have different levels of distribution over clusters to really control where the foliage rolls through it)
	public Bounds[] CalculateClusterBounds() {
		// With a cluster size of 6 and 5 tiles, CeilToInt(5 / 6) = 1 cluster on that axis.
		float dividedClusterSize = GetClusterSize();

		//Clusters along X and Y, IE, 2 cluster total horizontall, 3 total vertically
		clusterTotalX = Mathf.CeilToInt(xTileCount / dividedClusterSize);
		clusterTotalY = Mathf.CeilToInt(yTileCount / dividedClusterSize);

		//Generate a cluster for each quadrant
		clusterBounds = new Bounds[clusterTotalX * clusterTotalY];
		Vector3 clusterPos = Vector3.zero;
		// Cluster bounds have zero depth; influencer positions are flattened to root height, so
		// Contains still matches on Z.
		Vector3 clusterSizeVec = new Vector3((dividedClusterSize * xSpacing) + clusterBoundsPadding, (dividedClusterSize * ySpacing) + clusterBoundsPadding, 0f);
		for(int i = 0; i < clusterBounds.Length; i++) {
			int xMod = i % clusterTotalX;
			clusterPos.x = rootPos.x + (xMod * xSpacing * dividedClusterSize) + (dividedClusterSize * 0.5f) - 0.5f;

			int yMod = Mathf.FloorToInt((float)i / (float)clusterTotalX);
			clusterPos.y = rootPos.y + (yMod * ySpacing * dividedClusterSize) + (dividedClusterSize * 0.5f) - 0.5f;

			clusterPos.z = rootPos.z;

			clusterBounds[i] = new Bounds(clusterPos, clusterSizeVec);
		}
		return clusterBounds;
	}
	#endregion Clustering
	#endregion Grid/Scene Generation
	#endregion FoliagePatchFunctions

	#region MathFuncs
	float Get2DSquareDistance(float _x, float _y) {
		return (_x * _x) + (_y * _y);
	}
	#endregion MathFuncs

	#region FoliagePatchDebug
	//Optional Debug
	string text = "";
	private void OnGUI() {
		GUI.color = Color.black;
		for(int i = 0; i < cells.Length; i++) {

			// Labels only clusters 0 and 9; needs a main camera in the scene.
			if(cells[i].cluster == 0 || cells[i].cluster == 9) {
				text = "CL: " + cells[i].cluster + "\nAC: " + cells[i].activation.ToString("0.0");
				Vector3 vertScreenPos = Camera.main.WorldToScreenPoint(cells[i].worldPos);
				GUI.Label(new Rect(vertScreenPos.x, Screen.height - vertScreenPos.y, 300, 50), text);
			}
		}
	}
	#endregion FoliagePatchDebug
}
