/*
 * Sets up and runs one arena scene from the level's root object. Init shuffles spawn points and
 * caches the child colliders, obstacle corners, switches, floors and props. It also chooses day or
 * stormy night lighting and the ambient loop, picks the URP main light and prepares hide-and-seek
 * props. The cached arrays and lists are read later by Update and the query methods, so Init must
 * run first. Update drops falling floors one by one from a sorted playlist when offline or on the
 * host, and on every peer it counts down storms that start lightning coroutines which flash the
 * global shader tint.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.Rendering;
using SOLVEDEX.NewDA;

public class Level : MonoBehaviour
{
    [Header("Level Boundaries")]
    public bool destroyDiscsOOB; // We want to destroy discs after X amount of time if they leave the level!
    public BoxCollider2D box; // The border of the level
    public bool allowPlayersOutOfBounds;
    public TextAsset pathfindingGraph;

    [Header("Spawn Points")] public List<Transform> playerSpawnPoints = new List<Transform>();
    public List<Transform> discSpawnPoints = new List<Transform>();
    public int playerStartingDiscs = 0;

    [Header("Lighting")]
    public GameObject lightingRigDay;
    public GameObject lightingRigNight;
    public Color fogColor = Color.white;
    public Color globalTintColorLight = Color.white;
    public Color globalTintColorDark = new Color(0.592f, 0.909f, 1f);
    public Color globalTintColorFlash = new Color(0.8f, 1f, 1f); // For lightning flashes

    [Header("Children")]
    [HideInInspector] public BoxCollider2D[] allMeshes;
    /// <summary>
    /// Filled by GetAllCorners with four world-space corners, with z set to 0, for each active
    /// Obstacle-layer box collider in allMeshes, so its count is always a multiple of four.
    /// </summary>
    [HideInInspector] public List<Vector3> allCorners = new List<Vector3>();
    [HideInInspector] public Switch[] allSwitches;
    [HideInInspector] public MovingObstacle[] allMovingObstacles;
    [HideInInspector] public MovingFloor[] allMovingFloors;
    [HideInInspector] public Teleportal[] allTeleportals;
    [HideInInspector] public FallingFloor[] allFallingFloors;
    [HideInInspector] public FoliagePatch[] allFoliagePatches;
    [HideInInspector] public List<InteractiveObstacle> allInteractiveObstacles;
    [HideInInspector] public CameraMagnet[] allCameraMagnets;
    public bool isTutorialLevel;
    public bool isFallingApart = false;
    private float fallingApartTimer = 0f;
    /// <summary>
    /// Init orders this nearest-first to a random point, and Update removes entries from the end,
    /// so the floors farthest from that point fall first.
    /// </summary>
    [HideInInspector] public List<FallingFloor> fallingFloorPlaylist = new List<FallingFloor>();
    public float fallingApartDuration = 0.5f;
    public bool isCloudLevel;
    public bool isDarkLevel;
    /// <summary>
    /// Range in seconds between lightning strikes on a dark level; index 0 is the lower bound and
    /// index 1 the upper bound passed to NetRoster.RoundRange.
    /// </summary>
    float[] stormDurations = { 2f, 4f };
    [SerializeField] private float stormTimer;

    // Lightning
    float[] lightningDuration = { 0.032f, 0.166f }; // Minimum of 2 frames, maximum of 10 frames

    [Header("Colours")]
    public Color dustColor = new Color(0.412f, 0.400f, 0.365f);
    public Color waterColor = new Color(0.289f, 0.908f, 0.984f);
    public Color movingPlatformColor = new Color(0.688f, 0.598f, 0.461f);
    public Color slidingColor = new(0.7176f, 0.9215f, 0.8862f);

    [Header("Cloud Puff Colours")]
    [ColorUsage(false, false)]
    [Tooltip("Day RGB for cloud puffs from player falls, demolition slabs and debris. Opacity and effect shape are retained.")]
    public Color cloudPuffDayColor = new Color(0.79f, 0.87f, 0.97f, 1f);
    [ColorUsage(false, false)]
    [Tooltip("Night RGB for the same puffs, selected by Day Night Mode or the classic level's dark flag.")]
    public Color cloudPuffNightColor = new Color(0.19f, 0.28f, 0.46f, 1f);

    /// <summary>Current level-authored RGB for cloud puff materials.</summary>
    public Color CloudPuffColor
    {
        get
        {
            // An active Day Night Mode component decides when present; only without one does the
            // dark flag decide, and Init may already have cleared that flag when it turned a dark
            // level into day.
            SOLVEDEXDayNightMode dayNight = GetComponent<SOLVEDEXDayNightMode>();
            bool isNight = dayNight != null && dayNight.isActiveAndEnabled
                ? dayNight.IsNight
                : isDarkLevel;
            Color cloudColour = isNight ? cloudPuffNightColor : cloudPuffDayColor;
            // Alpha is forced to 1 so only the RGB comes from the level, whatever alpha was
            // authored.
            cloudColour.a = 1f;
            return cloudColour;
        }
    }

    /// <summary>Normalizes the colour-only Day Night haze values for this level.</summary>
    [ContextMenu("Reset Cloud Puff Colours From Level Clouds")]
    public void ResetCloudPuffColorsFromClouds()
    {
        // The defaults are restored first, so they remain when there is no Day Night Mode, no
        // cloud layers, or no layer whose two materials both have _HazeColor.
        cloudPuffDayColor = new Color(0.79f, 0.87f, 0.97f, 1f);
        cloudPuffNightColor = new Color(0.19f, 0.28f, 0.46f, 1f);

        SOLVEDEXDayNightMode dayNight = GetComponent<SOLVEDEXDayNightMode>();
        if (dayNight == null || dayNight.cloudLayers == null) return;

        // Only the first qualifying layer is read, because the return ends the loop.
        foreach (SOLVEDEXDayNightMode.CloudLayer layer in dayNight.cloudLayers)
        {
            if (layer.dayMaterial == null || layer.nightMaterial == null) continue;
            if (!layer.dayMaterial.HasProperty("_HazeColor") || !layer.nightMaterial.HasProperty("_HazeColor")) continue;

            cloudPuffDayColor = layer.dayMaterial.GetColor("_HazeColor");
            cloudPuffNightColor = layer.nightMaterial.GetColor("_HazeColor");
            cloudPuffDayColor.a = cloudPuffNightColor.a = 1f;
            return;
        }
    }

    // Sounds
    [Header("Audio")]
    [EventRef] public string ambientSound = "event:/atmos/mountains";
    public EventInstance ambientSoundInstance;

    [Header("Disguises")]
    public Player.DisguiseType[] availableDisguiseTypes = new Player.DisguiseType[] { };
    public List<GameObject> hideAndSeekPropRoots = new List<GameObject>();
    public bool includeTeleportalsInPathfinding = true;

    // FUNCTIONS
    public virtual void Init(int spawnPointOffset)
    {
        // Only free-for-all matches with more than two players are shuffled; team matches and tie
        // breakers keep the authored spawn order.
        if (Singleton<GameManager>.Instance.players.Count > 2 && !Singleton<SettingsManager>.Instance.teamMatch && !Singleton<SettingsManager>.Instance.tieBreaker)
        {
            ShuffleSpawnPoints(playerSpawnPoints);
        }

        // GetAllMeshes must run before GetAllCorners, which reads allMeshes.
        GetAllMeshes();
        GetAllCorners();
        GetAllSwitchesAndMovingObstacles();
        GetAllFoliagePatches();

        // Falling-apart setup runs offline or on the host, never on an online client.
        if (!NetMode.PlayableOnline || !NetMode.IsClient)
        {
            if (isFallingApart && allFallingFloors.Length > 0 && Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.GoldenDisc && Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.KingOfTheHill)
            {
                // Each axis draws from minus to plus the full box size, scaled by 0.4. For
                // example, a box 20 wide gives x between -8 and 8. The range is centred on the
                // world origin, not on the box position or offset.
                Vector2 finalPoint = new Vector2(Random.Range(0 - box.size.x, box.size.x) * 0.4f, Random.Range(0 - box.size.y, box.size.y) * 0.4f);
                fallingFloorPlaylist.AddRange(allFallingFloors);
                // The floors are sorted by ascending distance to finalPoint. Update takes from the
                // end, so the collapse works inward toward that point.
                fallingFloorPlaylist.Sort((a, b) => Vector2.Distance(finalPoint, a.transform.position).CompareTo(Vector2.Distance(finalPoint, b.transform.position)));

                // The first floor drops one full fallingApartDuration after Init.
                fallingApartTimer = fallingApartDuration;
            }
        }

        // Lighting
        if (isDarkLevel)
        {
            // The keyword follows the flag as authored, before the block below may clear it.
            Shader.EnableKeyword("GlobalTint_ON");
        }
        else
        {
            Shader.DisableKeyword("GlobalTint_ON");
        }

        if (isDarkLevel)
        {
            // Any of these makes a dark level play as day: the 90 percent roll, Golden Disc or
            // Hide and Seek, a match index below 6, or more than four players. isDarkLevel is then
            // cleared, so Update never starts storms and CloudPuffColor falls back to day.
            if (NetRoster.RoundPercentageTrue(90) || Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.GoldenDisc || Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek || Singleton<LevelManager>.Instance.matchIndex < 6 || Singleton<GameManager>.Instance.players.Count > 4)
            {
                SetAmbientLight();
                isDarkLevel = false;
                if (lightingRigDay != null)
                {
                    lightingRigDay.SetActive(true);
                }
                if (lightingRigNight != null)
                {
                    lightingRigNight.SetActive(false);
                }
                if (!string.IsNullOrEmpty(ambientSound))
                {
                    ambientSoundInstance = Singleton<AudioManager>.Instance.PlayLooping(ambientSound, transform);
                }
            }
            else
            {
                SetAmbientDark();
                if (lightingRigDay != null)
                {
                    lightingRigDay.SetActive(false);
                }
                if (lightingRigNight != null)
                {
                    lightingRigNight.SetActive(true);
                }
                // Seeds the countdown to the first lightning strike from stormDurations.
                stormTimer = NetRoster.RoundRange(stormDurations[0], stormDurations[1]);
                if (!string.IsNullOrEmpty(ambientSound))
                {
                    // The night loop replaces the level's own event, but it is only started when
                    // ambientSound is set.
                    ambientSoundInstance = Singleton<AudioManager>.Instance.PlayLooping("event:/atmos/night", transform);
                }
            }
        }
        else
        {
            SetAmbientLight();
            if (!string.IsNullOrEmpty(ambientSound))
            {
                ambientSoundInstance = Singleton<AudioManager>.Instance.PlayLooping(ambientSound, transform);
            }
        }
        UrpXRaySubjects.ReserveRenderingLayerBit();
        ConfigureMainLightForUrp();

        // Hide & Seek
        if (Singleton<SettingsManager>.Instance.matchType == SettingsManager.MatchType.HideAndSeek)
        {
            // When there are bots, only the first prop root is activated.
            for (int i = 0; i < hideAndSeekPropRoots.Count; i++)
            {
                if (Singleton<SettingsManager>.Instance.numBots > 0 && i > 0)
                    continue; // Dont activate other prop groups if there's bots

                hideAndSeekPropRoots[i].SetActive(true);
            }
            // The obstacles are collected again after the roots are activated, because
            // GetComponentsInChildren skips inactive objects and the pass in Init would have
            // missed these props.
            allInteractiveObstacles = gameObject.GetComponentsInChildren<InteractiveObstacle>().ToList();
            List<InteractiveObstacle> disguisables = allInteractiveObstacles.Where(x => x.disguiseType != Player.DisguiseType.None).ToList();
            Chance.Shuffle(disguisables);
            int numDestroyed = 0;
            // Walking backwards keeps the indices valid during RemoveAt. Props outside the box or
            // within 0.5 of a hazard are only dropped from the list; they are not deactivated.
            for (int i = disguisables.Count - 1; i >= 0; i--)
            {
                if (!IsInBounds(disguisables[i].transform.position) || Singleton<LevelManager>.Instance.IsPositionOverHazard(disguisables[i].transform.position, 0.5f))
                {
                    disguisables.RemoveAt(i);
                    numDestroyed++;
                }
            }
            // Random.Range with int arguments excludes the maximum, so this adds 0 or 1. With 4
            // players, the first 22 or 23 shuffled props stay active and the rest are hidden.
            int numToDeactivate = 18 + Singleton<GameManager>.Instance.players.Count + Random.Range(0, 2);
            for (int i = numToDeactivate; i < disguisables.Count; i++)
            {
                disguisables[i].gameObject.SetActive(false);
            }
            if (Singleton<SettingsManager>.Instance.numBots > 0)
            {
                // The graph is rescanned after the props are hidden, so bot paths reflect the
                // final layout.
                Singleton<LevelManager>.Instance.RescanPathfindingGraph();
            }
        }
        else
        {
            foreach (GameObject hideAndSeekPropRoot in hideAndSeekPropRoots)
            {
                hideAndSeekPropRoot.SetActive(false);
            }
        }
    }

    // Classic levels intentionally author lighting through RenderSettings.sun.
    // Preserve that fixed-scene contract for URP by exposing those lights on the
    // selected layered mesh root; no camera or post-processing state changes.
    public void ConfigureMainLightForUrp()
    {
        // With no render pipeline asset set, the built-in renderer is in use and nothing is
        // changed.
        if (GraphicsSettings.currentRenderPipeline == null) return;

        int requiredLayerMask = GetPlayfieldGeometryLayerMask();
        // A zero mask means no renderer under the level is on a playfield layer. The culling test
        // below would then pass for every light, so the step is skipped.
        if (requiredLayerMask == 0)
        {
            Debug.LogWarning($"SONDE_MAINLIGHT|scene={gameObject.scene.name}|requiredMask=0|status=SKIP_NO_PLAYFIELD_GEOMETRY");
            return;
        }

        Light selectedLight = null;
        var lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
        foreach (Light light in lights)
        {
            if (light.gameObject.scene != gameObject.scene || !light.isActiveAndEnabled) continue;
            if (light.type != LightType.Directional || light.renderMode == LightRenderMode.ForceVertex) continue;
            // The light must render every required layer, not just some of them.
            if ((light.cullingMask & requiredLayerMask) != requiredLayerMask) continue;

            if (IsBetterMainLightCandidate(light, selectedLight))
            {
                selectedLight = light;
            }
        }

        if (selectedLight != null)
        {
            // When no light qualifies, RenderSettings.sun is left as it was.
            RenderSettings.sun = selectedLight;
        }
    }

    // Combine the existing playfield layers; the X-ray bit and other UI/support
    // layers must not turn a visible FallingFloor mesh into a missing key light.
    int GetPlayfieldGeometryLayerMask()
    {
        int requiredLayerMask = 0;
        // Inactive renderers are included, so geometry that is switched on later still counts
        // toward the mask.
        Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            int layer = renderer.gameObject.layer;
            // For example, renderers on layers 0 and 8 give 1 | 256 = 257.
            if (IsPlayfieldGeometryLayer(layer)) requiredLayerMask |= 1 << layer;
        }
        return requiredLayerMask;
    }

    static bool IsPlayfieldGeometryLayer(int layer)
    {
        // LayerMask.NameToLayer returns -1 for an unknown name, which no real layer equals, so a
        // layer missing from the project never matches.
        return layer == LayerMask.NameToLayer("Default")
            || layer == LayerMask.NameToLayer("Obstacle")
            || layer == LayerMask.NameToLayer("Destructables")
            || layer == LayerMask.NameToLayer("Floor")
            || layer == LayerMask.NameToLayer("Hazard")
            || layer == LayerMask.NameToLayer("Plant")
            || layer == LayerMask.NameToLayer("Switch")
            || layer == LayerMask.NameToLayer("Teleportal")
            || layer == LayerMask.NameToLayer("WetFloor")
            || layer == LayerMask.NameToLayer("MovingFloor");
    }

    // Prefer a pixel light; intensity and hierarchy are deterministic
    // fallbacks only for unusual art-authored scenes with several valid lights.
    static bool IsBetterMainLightCandidate(Light candidate, Light current)
    {
        // The first light checked is always accepted.
        if (current == null) return true;

        // ForceVertex lights are filtered out earlier, so this only separates ForcePixel from
        // Auto, and ForcePixel wins.
        if (candidate.renderMode != current.renderMode) return candidate.renderMode == LightRenderMode.ForcePixel;

        if (candidate.intensity != current.intensity)
        {
            return candidate.intensity > current.intensity;
        }

        // As a last resort, the light earlier in the hierarchy wins, so the result does not depend
        // on the unsorted order of FindObjectsByType.
        return CompareSerializedHierarchyOrder(candidate, current) < 0;
    }

    static int CompareSerializedHierarchyOrder(Light left, Light right)
    {
        // Two lights on one GameObject are ordered by their component index.
        if (left.transform == right.transform)
        {
            Light[] lights = left.GetComponents<Light>();
            return System.Array.IndexOf(lights, left).CompareTo(System.Array.IndexOf(lights, right));
        }

        var leftPath = GetSiblingIndexPath(left.transform);
        var rightPath = GetSiblingIndexPath(right.transform);
        // Paths compare element by element from the root, so [1,0,3] comes before [1,2]. When one
        // path is a prefix of the other, the shorter ancestor path comes first.
        int sharedLength = Mathf.Min(leftPath.Count, rightPath.Count);
        for (int i = 0; i < sharedLength; i++)
        {
            if (leftPath[i] != rightPath[i]) return leftPath[i].CompareTo(rightPath[i]);
        }
        return leftPath.Count.CompareTo(rightPath.Count);
    }

    static List<int> GetSiblingIndexPath(Transform transform)
    {
        var path = new List<int>();
        while (transform != null)
        {
            // At the top level, this is the index among the scene's root objects.
            path.Add(transform.GetSiblingIndex());
            transform = transform.parent;
        }
        // The list is reversed so index 0 is the root and the last entry is the light's own
        // transform.
        path.Reverse();
        return path;
    }

    private bool IsInBounds(Vector2 point)
    {
        // Without a boundary box, every point counts as in bounds.
        if (box == null) return true;

        // Moving into the box's local space accounts for its position, rotation and scale, so the
        // half sizes below compare directly.
        point = (Vector2)box.transform.InverseTransformPoint(point) - box.offset;
        float xExtent = box.size.x * 0.5f;
        float yExtent = box.size.y * 0.5f;
        // The comparisons are strict, so a point exactly on an edge is out of bounds.
        if (point.x < xExtent && point.x > 0 - xExtent && point.y < yExtent && point.y > 0 - yExtent)
        {
            return true;
        }
        return false;
    }

    private void Update()
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient)
        {
            if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing)
            {
                // The collapse pauses while six or fewer floors remain or fewer than two opponents
                // stand, and it never runs in Golden Disc or King of the Hill.
                if (Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.GoldenDisc && Singleton<SettingsManager>.Instance.matchType != SettingsManager.MatchType.KingOfTheHill && isFallingApart && fallingFloorPlaylist.Count > 6 && Singleton<GameManager>.Instance.OpponentsLeftStandingNow() > 1)
                {
                    if (fallingApartTimer > 0f)
                    {
                        // The timer counts down by the frame time, so its pace is independent of
                        // frame rate.
                        fallingApartTimer -= Time.deltaTime;
                    }
                    else
                    {
                        // The next interval is randomized; with the default 0.5 it lands between
                        // 0.45 and about 0.556 seconds.
                        fallingApartTimer = fallingApartDuration * Random.Range(0.9f, 1.111f);
                        // Takes the last entry, the floor farthest from the point chosen in Init,
                        // and removes it so it cannot fall twice.
                        int targetFallingFloor = fallingFloorPlaylist.Count - 1;
                        fallingFloorPlaylist[targetFallingFloor].StartFalling();
                        fallingFloorPlaylist.RemoveAt(targetFallingFloor);
                    }
                }
            }
        }

        // This runs on every peer. Once one opponent or none is left standing, isFallingApart is
        // cleared and the collapse does not resume.
        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing && isFallingApart && Singleton<GameManager>.Instance.OpponentsLeftStandingNow() <= 1)
        {
            isFallingApart = false;
        }

        // isDarkLevel is only still set here when Init took the night branch.
        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Playing && isDarkLevel)
        {
            stormTimer -= Time.deltaTime;
            if (stormTimer <= 0f)
            {
                // The timer is rearmed before the coroutine starts, so strikes repeat at
                // stormDurations intervals for as long as the state is Playing.
                stormTimer = NetRoster.RoundRange(stormDurations[0], stormDurations[1]);

                StartCoroutine(LightningStrike());
            }
        }

        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.PreFight)
        {
            // This is checked on every PreFight frame; isValid skips an instance that was never
            // created or has already been stopped.
            if (ambientSoundInstance.isValid())
            {
                Singleton<AudioManager>.Instance.StopLooping(ambientSoundInstance, true);
            }
        }
    }

    public void UpdateObstacles()
    {
        // Only the corners are rebuilt, from the allMeshes cached in Init. Colliders that moved or
        // changed active state are picked up, but colliders added later are not.
        GetAllCorners();
    }

    private void GetAllMeshes()
    {
        allMeshes = gameObject.GetComponentsInChildren<BoxCollider2D>();
    }

    private void GetAllCorners()
    {
        // The list is cleared first so repeated calls do not pile up duplicate corners.
        allCorners.Clear();
        for (int m = 0; m < allMeshes.Length; m++)
        {
            if (allMeshes[m].gameObject.layer == LayerMask.NameToLayer("Obstacle") && allMeshes[m].isActiveAndEnabled)
            {
                Transform t = allMeshes[m].transform;
                // The transform origin is used as the centre; the collider offset is not applied,
                // and z is flattened to 0.
                Vector3 center = t.TransformPoint(0, 0, 0);
                center = new Vector3(center.x, center.y, 0);
                // Half extents are size times localScale; for example, size (2,1) with scale (3,1)
                // gives (3,0.5). Parent scaling is not included.
                Vector2 corner = new Vector2((allMeshes[m].size.x) * t.localScale.x * 0.5f, (allMeshes[m].size.y) * t.localScale.y * 0.5f);
                // Only the z rotation is applied, so the corners stay in the XY plane.
                Vector3 rotation = new Vector3(0, 0, t.eulerAngles.z);
                Vector3 c1 = new Vector2(0 - corner.x, 0 - corner.y);
                Vector3 c2 = new Vector2(0 - corner.x, corner.y);
                Vector3 c3 = new Vector2(corner.x, 0 - corner.y);
                Vector3 c4 = new Vector2(corner.x, corner.y);

                // Rotate
                c1 = VectorExt.RotatePointAroundPivot(c1, Vector3.zero, rotation);
                c2 = VectorExt.RotatePointAroundPivot(c2, Vector3.zero, rotation);
                c3 = VectorExt.RotatePointAroundPivot(c3, Vector3.zero, rotation);
                c4 = VectorExt.RotatePointAroundPivot(c4, Vector3.zero, rotation);

                allCorners.Add(center + c1);
                allCorners.Add(center + c2);
                allCorners.Add(center + c3);
                allCorners.Add(center + c4);
            }
        }
    }

    private void GetAllSwitchesAndMovingObstacles()
    {
        // GetComponentsInChildren without includeInactive only returns components on active
        // objects, so children that are inactive at Init are left out.
        allSwitches = gameObject.GetComponentsInChildren<Switch>();
        allMovingObstacles = gameObject.GetComponentsInChildren<MovingObstacle>();
        allMovingFloors = gameObject.GetComponentsInChildren<MovingFloor>();
        allTeleportals = gameObject.GetComponentsInChildren<Teleportal>();
        allFallingFloors = gameObject.GetComponentsInChildren<FallingFloor>();
        allInteractiveObstacles = gameObject.GetComponentsInChildren<InteractiveObstacle>().ToList();
        allCameraMagnets = gameObject.GetComponentsInChildren<CameraMagnet>();
    }

    private void GetAllFoliagePatches()
    {
        allFoliagePatches = gameObject.GetComponentsInChildren<FoliagePatch>();
        // This is a snapshot of the player transforms at Init; players added later are not passed
        // to the patches.
        Transform[] players = new Transform[Singleton<GameManager>.Instance.players.Count];
        for (int i = 0; i < players.Length; i++)
        {
            players[i] = Singleton<GameManager>.Instance.players[i].transform;
        }
        for (int f = 0; f < allFoliagePatches.Length; f++)
        {
            allFoliagePatches[f].SetInfluencers(players);
        }
    }

    private void ShuffleSpawnPoints(List<Transform> spawnPoints)
    {
        // spawnPoints must hold at least as many entries as there are players. Each slot below the
        // player count is swapped with the index that NetRoster.SpawnRange returns for it.
        for (int t = 0; t < Singleton<GameManager>.Instance.players.Count; t++)
        {
            // Swap with random spawn point
            Transform temp = spawnPoints[t];
            int tr = NetRoster.SpawnRange(t, Singleton<GameManager>.Instance.players.Count);
            spawnPoints[t] = spawnPoints[tr];
            spawnPoints[tr] = temp;
        }
    }

    private void SetAmbientDark()
    {
        RenderSettings.ambientLight = new Color(0.7f, 0.7f, 0.75f);
        Shader.SetGlobalColor("_GlobalTint", globalTintColorDark);
        RenderSettings.fogColor = new Color(0.85f, 0.875f, 1f);

        Singleton<Camera3D>.Instance.TurnOnRain();
    }

    private void LightningOn(float duration)
    {
        // The flash swaps the global tint, and each player's Illuminate receives the same duration
        // as the flash.
        Shader.SetGlobalColor("_GlobalTint", globalTintColorFlash);

        for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
        {
            Singleton<GameManager>.Instance.players[i].Illuminate(duration);
        }
    }

    private void LightningOff()
    {
        // Restores the dark tint rather than the light one, because lightning only runs while
        // isDarkLevel is set.
        Shader.SetGlobalColor("_GlobalTint", globalTintColorDark);
    }

    private void SetAmbientLight()
    {
        RenderSettings.ambientLight = new Color(0.77f, 0.77f, 0.77f);
        Shader.SetGlobalColor("_GlobalTint", globalTintColorLight);
        RenderSettings.fogColor = fogColor;

        Singleton<Camera3D>.Instance.TurnOffRain();
    }

    private IEnumerator LightningStrike()
    {
        Singleton<AudioManager>.Instance.PlayOneShot("event:/environment/lightning");

        // The pattern is flash, gap, flash, gap, flash, with each length drawn from
        // lightningDuration. The next length is drawn before LightningOff, so the gaps vary too.
        float duration = NetRoster.RoundRange(lightningDuration[0], lightningDuration[1]);
        LightningOn(duration);
        yield return new WaitForSeconds(duration);
        duration = NetRoster.RoundRange(lightningDuration[0], lightningDuration[1]);
        LightningOff();
        yield return new WaitForSeconds(duration);
        duration = NetRoster.RoundRange(lightningDuration[0], lightningDuration[1]);
        LightningOn(duration);
        yield return new WaitForSeconds(duration);
        duration = NetRoster.RoundRange(lightningDuration[0], lightningDuration[1]);
        LightningOff();
        yield return new WaitForSeconds(duration);
        duration = NetRoster.RoundRange(lightningDuration[0], lightningDuration[1]);
        LightningOn(duration);
        yield return new WaitForSeconds(duration);
        // Ends on LightningOff so the dark tint is restored.
        LightningOff();
        yield break;
    }

    public Player.DisguiseType GetNearestDisguse(Vector3 pos, float maxRadius)
    {
        // Loop through all disguisables and see if we got one in range
        float distance = maxRadius;
        // distance starts at maxRadius, so only props within it count. Because the test is <=, a
        // prop exactly at maxRadius qualifies and ties go to the later prop. None is returned when
        // nothing is close enough.
        Player.DisguiseType type = Player.DisguiseType.None;

        for (int i = 0; i < allInteractiveObstacles.Count; i++)
        {
            // activeSelf is used, so props hidden during Hide and Seek setup are skipped, while a
            // prop under an inactive parent still counts.
            if (allInteractiveObstacles[i].disguiseType == Player.DisguiseType.None || !allInteractiveObstacles[i].gameObject.activeSelf)
                continue;

            float distEnemy = (allInteractiveObstacles[i].transform.position - pos).magnitude;

            if (distEnemy <= distance)
            {
                distance = distEnemy;
                type = allInteractiveObstacles[i].disguiseType;
            }
        }

        return type;
    }

    public void MakeStatuesReactToKill()
    {
        FacialExpression reactionType = FacialExpression.shocked;
        // Enraged or evil is picked with even odds, and the same expression is used for every
        // expressive obstacle.
        reactionType = Chance.PercentageTrue(50) ? FacialExpression.enraged : FacialExpression.evil;
        for (int f = 0; f < allInteractiveObstacles.Count; f++)
        {
            if (allInteractiveObstacles[f] is ExpressiveObstacle)
            {
                (allInteractiveObstacles[f] as ExpressiveObstacle).ReactToKill(reactionType);
            }
        }
    }

    public void RescanRandomizedMovingObstacles()
    {
        // Only obstacles flagged randomizedStart recompute their paths.
        foreach (MovingObstacle mo in allMovingObstacles)
            if (mo.randomizedStart)
                mo.UpdatePaths();
    }

    void DrawSpawnPoints(List<Transform> spawnPoints, Color color, float radius)
    {
        // Null entries are skipped, so gaps in the list are tolerated.
        for (int m = 0; m < spawnPoints.Count; m++)
        {
            if (spawnPoints[m] != null)
            {
                Gizmos.color = color;
                Gizmos.DrawWireSphere(spawnPoints[m].position, radius);
            }
        }
    }

    public void OnDisable()
    {
        // AudioManager may be null by the time the level is disabled, so both conditions are
        // checked.
        if (ambientSoundInstance.isValid() && Singleton<AudioManager>.Instance != null)
        {
            Singleton<AudioManager>.Instance.StopLooping(ambientSoundInstance, true);
        }
    }
}
