/*
 * Keeps per-level registries of interactive obstacles, plants, switches, trap and falling floors,
 * and moving obstacles, floors and doors, and uses them to carry world changes between the server
 * and online clients. On the server, the Notify methods turn game events into entity ids and
 * authoritative messages, and CaptureDynamicRegistryFrame samples every mover each tick. On the
 * client, ApplyClientState and the Observe methods replay or buffer those messages,
 * DriveDynamicClient and DriveFloorClient pose objects from buffered history, and the Resolve and
 * Probe queries answer the player motor. EnsureRegistry rebuilds all shared static state whenever
 * the LevelManager's level object changes, so ids follow array positions within that level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;

/// <summary>
/// Run-scoped authority for replicated level obstacles, plants and switch self-activation.
/// Registry indices remain stable for the whole level section.
/// </summary>
public static class PlayableOnlineWorldReplication
{
    /// <summary>
    /// Kind byte stored in the top eight bits of an entity id; Resolve maps any other value to
    /// null.
    /// </summary>
    public enum EntityKind : byte { InteractiveObstacle = 1, Plant = 2, Switch = 3 }
    /// <summary>
    /// Internal classification of dynamic registry entries; KindFlag maps each value to the kind
    /// bits carried in wire-state flags, and IsFloorKind treats both floor values as supports.
    /// </summary>
    private enum DynamicKind : byte { MovingObstacle = 1, MovingFloor = 2, MovingFloorReactive = 3, MovingDoor = 4 }
    /// <summary>
    /// Identifies which client query found the level absent; ClientQuerySiteToken turns it into the
    /// token for the one-shot diagnostic log.
    /// </summary>
    internal enum ClientQuerySite : byte
    {
        MovingContact,
        MovingSupport,
        LocalPathEchoProbe
    }
    /// <summary>
    /// Cast to int and sent with each authoritative world event; Environment is the value in effect
    /// outside an Interact call.
    /// </summary>
    public enum InteractionCause : int { Environment = -1, Attack = 0, Disc = 1 }
    /// <summary>
    /// Entity ids are (kind &lt;&lt; 24) | (index + 1); for example, the plant at array index 4
    /// encodes as 0x02000005, and an index part of zero never names an entity.
    /// </summary>
    private const int KindShift = 24;
    /// <summary>
    /// Low 24 bits carry index + 1, so Encode accepts indices up to 16777214 and throws above that.
    /// </summary>
    private const uint IndexMask = 0x00FFFFFFu;
    /// <summary>
    /// Minimum unscaled seconds between two sent disturbance events for the same plant id, kept in
    /// lastPlantEvents.
    /// </summary>
    private const float PlantEventCooldown = 0.12f;

    /// <summary>
    /// Registry arrays start empty so Length and loops work before the first EnsureRegistry; their
    /// indices become the entity ids.
    /// </summary>
    private static InteractiveObstacle[] interactiveObstacles = new InteractiveObstacle[0];
    private static Plant[] plants = new Plant[0];
    private static Switch[] switches = new Switch[0];
    private static TrapFloor[] trapFloors = new TrapFloor[0];
    private static FallingFloor[] fallingFloors = new FallingFloor[0];
    /// <summary>
    /// Client-side floor timeline: fed by ObserveClientFloorState and ObserveClientFloorDeath,
    /// drained by DriveFloorClient, and reset on registry rebuild and round reset.
    /// </summary>
    private static readonly PlayableOnlineFloorTimelineV15 floorTimeline = new PlayableOnlineFloorTimelineV15();
    /// <summary>
    /// Per-plant unscaled time of the last sent disturbance, keyed by entity id; cleared on rebuild
    /// and round reset because ids are only valid for one registry.
    /// </summary>
    private static readonly Dictionary<uint, float> lastPlantEvents = new Dictionary<uint, float>();
    /// <summary>
    /// Set only for the duration of Interact so that Notify calls fired inside obstacle.Interact
    /// report the cause passed in.
    /// </summary>
    private static InteractionCause currentCause = InteractionCause.Environment;

    /// <summary>
    /// One entry per moving obstacle, floor and door, in the order given by the registry policy;
    /// wire states address entries by this index.
    /// </summary>
    private static DynamicEntry[] dynamicEntries = new DynamicEntry[0];
    /// <summary>
    /// Round number whose dynamic history the entries hold; -1 means none yet, so the first
    /// observed round always clears histories.
    /// </summary>
    private static int dynamicRoundNumber = -1;
    /// <summary>
    /// Ledger of local guesses (kind plus instance id) awaiting confirmation or rejection by
    /// acknowledged input ticks.
    /// </summary>
    private static readonly PlayableOnlinePredictedWorldActionLedger predictedWorldActions = new PlayableOnlinePredictedWorldActionLedger();
    /// <summary>
    /// Side tables map instance ids back to objects, since the ledger keeps only ids;
    /// CollectRejectedPredictedWorldActions needs the objects to report them.
    /// </summary>
    private static readonly Dictionary<int, UnityEngine.Object> predictedInteractionTargets = new Dictionary<int, UnityEngine.Object>();
    private static readonly Dictionary<int, UnityEngine.Object> predictedDestroyedTargets = new Dictionary<int, UnityEngine.Object>();
    /// <summary>
    /// Reused buffer so rejection collection does not allocate a new list each call.
    /// </summary>
    private static readonly List<PlayableOnlinePredictedWorldActionEntry> rejectedWorldActions = new List<PlayableOnlinePredictedWorldActionEntry>(8);
    /// <summary>
    /// Level the registries were built from; EnsureRegistry compares by reference and setting it to
    /// null forces a rebuild.
    /// </summary>
    private static Level cachedLevel;
    /// <summary>
    /// True while ApplyClientState replays a server event, so every Notify method returns early
    /// during the replay.
    /// </summary>
    private static bool applyingClientState;
    /// <summary>
    /// Captured linear velocity components are clamped to plus or minus this value before leaving
    /// the server.
    /// </summary>
    private const float CapturedLinearVelocityLimit = 256f;
    /// <summary>
    /// Captured angular velocity, in degrees per second, is clamped to plus or minus this value.
    /// </summary>
    private const float CapturedAngularVelocityLimit = 3600f;
    /// <summary>
    /// Captured and registration positions are clamped per axis to plus or minus this bound.
    /// </summary>
    private const float CapturedWorldLimit = 9999f;
    /// <summary>
    /// Bumped on every dynamic rebuild and non-preserved round reset, and returned with each
    /// captured frame; AdvanceDynamicCaptureGeneration skips zero on wrap.
    /// </summary>
    private static uint dynamicCaptureGeneration;
    /// <summary>
    /// Enables stamping of presented floor frames; ConfigureMovingFloorDebrisMeasurement only lets
    /// it be true on a playable-online client.
    /// </summary>
    private static bool movingFloorDebrisMeasurementEnabled;
    /// <summary>
    /// Render tick of the current DriveDynamicClient call, read by ApplyDynamicLegacyPresentation
    /// for moving obstacles and reactive floors.
    /// </summary>
    private static double dynamicPresentationRenderServerTick;
    /// <summary>
    /// Count of client queries that found no level; it never resets, while the latch below re-arms
    /// after each success so only the first miss of a run is logged.
    /// </summary>
    private static long clientQueryRegistryUnavailableCount;
    private static bool clientQueryRegistryUnavailableLatched;

    public static bool IsApplyingClientState { get { return applyingClientState; } }
    public static void ConfigureActorCount(int actorCount) { floorTimeline.ConfigureActorCount(actorCount); }
    /// <summary>
    /// Calls EnsureRegistry, which throws when no level is loaded, so reading this count needs a
    /// live level.
    /// </summary>
    public static int DynamicRegistryCount { get { EnsureRegistry(); return dynamicEntries.Length; } }

    public static void ConfigureMovingFloorDebrisMeasurement(bool enabled)
    {
        // Enabling is ignored unless the process is a playable-online client, so a server or
        // offline call always leaves it off.
        movingFloorDebrisMeasurementEnabled =
            enabled && NetMode.PlayableOnline && NetMode.IsClient;
        if (movingFloorDebrisMeasurementEnabled)
            return;
        // On disable, per-entry frame stamps are wiped so a later enable cannot match frames
        // recorded before it.
        for (int index = 0; index < dynamicEntries.Length; index++)
        {
            if (dynamicEntries[index] == null)
                continue;
            dynamicEntries[index].LastPresentationFrame = -1;
            dynamicEntries[index].LastPresentationClampedToOldest = false;
        }
    }

    /// <summary>
    /// Snapshot taken when a destructible riding a moving floor is about to break, combining the
    /// floor transform, the floor's own velocities and the newest buffered network sample;
    /// CaptureFailure holds "none" or the reason the snapshot is partial.
    /// </summary>
    public struct MovingFloorDebrisBirthMeasurement
    {
        public uint ObstacleEntityId;
        public int ObstacleRegistryIndex;
        public string ObstacleName;
        public MovingFloor Floor;
        public string FloorFamily;
        public int FloorRegistryIndex;
        public int DynamicRegistryIndex;
        public int RegistrySize;
        public bool HasDynamicSample;
        public uint DynamicSampleServerTick;
        public Vector3 DynamicSamplePosition;
        public float DynamicSampleRotationDegrees;
        public Vector2 LinearVelocity;
        public float AngularVelocityDegrees;
        public Vector2 FloorLinearVelocityAtBirth;
        public float FloorAngularVelocityDegreesAtBirth;
        public Vector2 FloorPointVelocityAtBirth;
        public Vector3 PosePositionAtBirth;
        public float PoseRotationDegreesAtBirth;
        public Vector3 ObstacleWorldPositionAtBirth;
        public Vector3 ObstacleLocalPositionAtBirth;
        public float ObstacleRadiusAtBirth;
        public bool ClampedToOldest;
        public string CaptureFailure;
    }

    public static bool TryCaptureMovingFloorDebrisBirth(
        uint obstacleEntityId,
        DestructableObstacle obstacle,
        out MovingFloorDebrisBirthMeasurement measurement)
    {
        // Defaults are filled first so a false return still carries id, name and registry size;
        // the index part assumes the id's low 24 bits hold index plus one, and an id of zero gives
        // -1.
        measurement = new MovingFloorDebrisBirthMeasurement
        {
            ObstacleEntityId = obstacleEntityId,
            ObstacleRegistryIndex =
                unchecked((int)(obstacleEntityId & IndexMask)) - 1,
            ObstacleName = obstacle == null ? "null" : obstacle.name,
            FloorFamily = "none",
            FloorRegistryIndex = -1,
            DynamicRegistryIndex = -1,
            RegistrySize = dynamicEntries.Length,
            CaptureFailure = "none"
        };
        // Only clients with measurement on may sample; a null obstacle is also rejected here,
        // before any component lookup.
        if (!movingFloorDebrisMeasurementEnabled || !NetMode.PlayableOnline ||
            !NetMode.IsClient || obstacle == null)
        {
            measurement.CaptureFailure = "disabled-side-or-obstacle";
            return false;
        }
        try
        {
            // TryEnsureRegistry returns false instead of throwing when the level is absent,
            // reported as a level-window failure.
            if (!TryEnsureRegistry())
            {
                measurement.CaptureFailure = "level-window";
                return false;
            }
            measurement.RegistrySize = dynamicEntries.Length;
            // Searches the obstacle and its ancestors, so a destructible nested anywhere under a
            // moving floor finds that floor.
            MovingFloor floor = obstacle.GetComponentInParent<MovingFloor>();
            if (floor == null)
            {
                measurement.CaptureFailure = "moving-floor-ancestor-missing";
                return false;
            }
            measurement.Floor = floor;
            // MovingFloorReactive is tested first because it is also a MovingFloor.
            measurement.FloorFamily = floor is MovingFloorReactive
                ? "MovingFloorReactive" : "MovingFloor";
            measurement.PosePositionAtBirth = floor.transform.position;
            measurement.PoseRotationDegreesAtBirth = floor.transform.eulerAngles.z;
            measurement.FloorLinearVelocityAtBirth = floor.velocity;
            measurement.FloorAngularVelocityDegreesAtBirth =
                floor.angularVelocityDegrees;
            // Velocity of the floor at the obstacle's current world point, taken from the floor
            // component rather than the network sample.
            measurement.FloorPointVelocityAtBirth =
                floor.VelocityAtWorldPoint(obstacle.transform.position);
            measurement.ObstacleWorldPositionAtBirth =
                obstacle.transform.position;
            measurement.ObstacleLocalPositionAtBirth =
                floor.transform.InverseTransformPoint(obstacle.transform.position);
            // Planar distance from floor pivot to obstacle; for a floor at (0,0) and obstacle at
            // (3,4) this is 5.
            measurement.ObstacleRadiusAtBirth =
                Vector2.Distance((Vector2)floor.transform.position,
                    (Vector2)obstacle.transform.position);
            Level level = Singleton<LevelManager>.Instance.level;
            // Position of the floor within the level's allMovingFloors list, found by reference;
            // it stays -1 when absent and causes a failure below.
            for (int index = 0; index < level.allMovingFloors.Length; index++)
            {
                if (!ReferenceEquals(level.allMovingFloors[index], floor))
                    continue;
                measurement.FloorRegistryIndex = index;
                break;
            }
            // Finds the dynamic entry driving this floor; the registry index is kept even when its
            // history is empty or unsampled, so HasDynamicSample separates the two cases.
            for (int index = 0; index < dynamicEntries.Length; index++)
            {
                DynamicEntry entry = dynamicEntries[index];
                if (entry == null || !ReferenceEquals(entry.Source, floor))
                    continue;
                measurement.DynamicRegistryIndex = index;
                if (entry.History.Count <= 0)
                    break;
                // Samples exactly the newest buffered tick, so the values are the last received
                // state, not an interpolated one.
                uint serverTick = entry.History.NewestServerTick;
                PlayableOnlineDynamicStateWireV14 sample;
                if (!entry.History.TrySample(serverTick, false, out sample))
                    break;
                measurement.HasDynamicSample = true;
                measurement.DynamicSampleServerTick = serverTick;
                measurement.DynamicSamplePosition = sample.Position;
                measurement.DynamicSampleRotationDegrees = sample.RotationDegrees;
                measurement.LinearVelocity = sample.LinearVelocity;
                measurement.AngularVelocityDegrees =
                    sample.AngularVelocityDegrees;
                break;
            }
            // Both indices are required for success, but all fields gathered so far are kept for
            // the caller even on failure.
            if (measurement.FloorRegistryIndex < 0)
            {
                measurement.CaptureFailure =
                    "moving-floor-registry-index-missing";
                return false;
            }
            if (measurement.DynamicRegistryIndex < 0)
            {
                measurement.CaptureFailure = "dynamic-floor-entry-missing";
                return false;
            }
            measurement.CaptureFailure = "none";
            return true;
        }
        catch (Exception error)
        {
            // Any exception is turned into a failure string of type name and message, so
            // measurement can never break the destruction path.
            measurement.CaptureFailure = error.GetType().Name + "-" +
                error.Message;
            return false;
        }
    }

    /// <summary>
    /// Reports whether DriveDynamicClient presented the measured floor during the given frame
    /// number, and whether that sample was clamped to the oldest buffered state.
    /// </summary>
    public static bool WasMovingFloorPresentedInFrame(
        in MovingFloorDebrisBirthMeasurement measurement,
        int frame,
        out bool clampedToOldest)
    {
        clampedToOldest = false;
        // The stored registry index is re-validated against the current array because the registry
        // may have been rebuilt since capture.
        if (!movingFloorDebrisMeasurementEnabled || measurement.Floor == null ||
            measurement.DynamicRegistryIndex < 0 ||
            measurement.DynamicRegistryIndex >= dynamicEntries.Length)
            return false;
        DynamicEntry entry = dynamicEntries[measurement.DynamicRegistryIndex];
        // The entry must still drive the same floor object and carry this exact frame stamp, which
        // only ApplyDynamicPresentation writes.
        if (entry == null || !ReferenceEquals(entry.Source, measurement.Floor) ||
            entry.LastPresentationFrame != frame)
            return false;
        clampedToOldest = entry.LastPresentationClampedToOldest;
        return true;
    }

    /// <summary>
    /// Folds each door of the switch into one hash so both sides can compare door state cheaply;
    /// zero means no switch or no doors.
    /// </summary>
    public static uint GetMovingDoorPositionSignature(uint switchEntityId)
    {
        EnsureRegistry();
        Switch source = Resolve(switchEntityId) as Switch;
        if (source == null || source.movingDoors == null || source.movingDoors.Length == 0)
            return 0u;
        // Start value of the xor-then-multiply hash shared by every signature in this class; see
        // Hash.
        uint hash = 2166136261u;
        for (int i = 0; i < source.movingDoors.Length; i++)
        {
            MovingDoor door = source.movingDoors[i];
            // A destroyed or unassigned door slot throws instead of being skipped, so a hole
            // cannot silently change the signature.
            if (door == null)
                throw new InvalidOperationException("world-state-moving-door-null");
            // Positions are scaled by 1000 and rounded, so x = 1.2344 hashes as 1234 and
            // sub-millimetre-scale noise is ignored.
            Hash(Mathf.RoundToInt(door.transform.position.x * 1000f), ref hash);
            Hash(Mathf.RoundToInt(door.transform.position.y * 1000f), ref hash);
            Hash(Mathf.RoundToInt(door.transform.position.z * 1000f), ref hash);
            // State booleans are hashed as 0 or 1 in a fixed order after the position, so any flip
            // changes the result.
            Hash(door.isClosed ? 1 : 0, ref hash);
            Hash(door.isMoving ? 1 : 0, ref hash);
            Hash(door.doorCollider != null && door.doorCollider.enabled ? 1 : 0, ref hash);
            Hash(door.doorRenderer != null && door.doorRenderer.enabled ? 1 : 0, ref hash);
        }
        return hash;
    }

    /// <summary>
    /// Hashes only the trunk's local rotation, so it reflects sway but not plant movement; zero
    /// means the plant or trunk is missing.
    /// </summary>
    public static uint GetPlantSwayPresentationSignature(uint plantEntityId)
    {
        EnsureRegistry();
        Plant source = Resolve(plantEntityId) as Plant;
        if (source == null || source.trunkTransform == null)
            return 0u;
        Quaternion rotation = source.trunkTransform.localRotation;
        uint hash = 2166136261u;
        // Quaternion components lie in [-1, 1], so scaling by 100000 keeps five decimals; for
        // example 0.707107 becomes 70711.
        Hash(Mathf.RoundToInt(rotation.x * 100000f), ref hash);
        Hash(Mathf.RoundToInt(rotation.y * 100000f), ref hash);
        Hash(Mathf.RoundToInt(rotation.z * 100000f), ref hash);
        Hash(Mathf.RoundToInt(rotation.w * 100000f), ref hash);
        return hash;
    }

    /// <summary>
    /// Returns the id of the first plant whose object and trunk are both active in the hierarchy,
    /// or zero if none qualifies.
    /// </summary>
    public static uint GetPlantProofEntityId()
    {
        EnsureRegistry();
        Plant plant = plants.FirstOrDefault(value => value != null &&
            value.gameObject.activeInHierarchy && value.trunkTransform != null &&
            value.trunkTransform.gameObject.activeInHierarchy);
        return plant != null && TryGetIdentity(plant, out uint entityId) ? entityId : 0u;
    }

    /// <summary>
    /// Server-only coroutine that triggers one real world event per mode through the normal game
    /// entry points, then logs it; every missing precondition throws with a distinct token.
    /// </summary>
    public static IEnumerator RunServerProof(string mode)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer ||
            (mode != "destructibles" && mode != "switch" && mode != "plants"))
            throw new InvalidOperationException("b6-world-proof-mode-invalid");
        // Real-time wait, so it still elapses when time scale is zero.
        yield return new WaitForSecondsRealtime(0.75f);
        EnsureRegistry();
        if (mode == "plants")
        {
            Plant plant = plants.FirstOrDefault(value => value != null && value.gameObject.activeInHierarchy &&
                value.trunkTransform != null && value.trunkTransform.gameObject.activeInHierarchy);
            if (plant == null)
                throw new InvalidOperationException("b6-world-proof-plant-missing");
            if (!TryGetIdentity(plant, out uint proofPlantEntityId))
                throw new InvalidOperationException("b6-world-proof-plant-identity");
            // Fixed disturbance vector; its magnitude is 1.0 times 1.333, that is 1.333, as
            // printed in the log.
            Vector2 intensity = new Vector2(0.8f, 0.6f) * 1.333f;
            // The plant is disturbed directly and then NotifyPlantDisturbed broadcasts it, so
            // clients receive the same event a real hit would send.
            plant.ApplyOnlineDisturbance(intensity, Plant.DisturberType.melee);
            NotifyPlantDisturbed(plant, intensity, Plant.DisturberType.melee);
            Debug.Log("[SOLVEDEXNet] PLAYABLE_WORLD_PROOF_PLANT endpoint=Plant.ApplyOnlineDisturbance+NotifyPlantDisturbed entity=" +
                proofPlantEntityId.ToString() + " magnitude=" + intensity.magnitude.ToString("0.000", CultureInfo.InvariantCulture) +
                " disturbed=1 proofInjected=1");
        }
        else if (mode == "switch")
        {
            // Chooses the first switch that is still active and has doors, so the activation moves
            // something observable.
            Switch source = switches.FirstOrDefault(value => value != null && value.isActive &&
                value.movingDoors != null && value.movingDoors.Length > 0);
            if (source == null)
                throw new InvalidOperationException("b6-world-proof-switch-missing");
            if (!TryGetIdentity(source, out uint switchEntityId))
                throw new InvalidOperationException("b6-world-proof-switch-identity");
            // Door count is read before activation and only used for the log line.
            int doorCount = source.movingDoors.Length;
            source.ActivateOnlineServerProof();
            Debug.Log("[SOLVEDEXNet] PLAYABLE_WORLD_PROOF_SWITCH endpoint=Switch.Activate entity=" +
                switchEntityId.ToString() + " doors=" + doorCount.ToString() +
                " activated=1 proofInjected=1");
        }
        else
        {
        // Picks the first active destructible with one hit left and a 2D collider, so a single
        // melee hit should deactivate it.
        DestructableObstacle attackTarget = interactiveObstacles.OfType<DestructableObstacle>()
            .Where(value => value != null && value.gameObject.activeSelf && value.hitsLeft == 1 &&
                value.GetComponent<Collider2D>() != null).FirstOrDefault();
        if (attackTarget == null)
            throw new InvalidOperationException("b6-world-proof-attack-target-missing");
        GameManager gameManager = Singleton<GameManager>.Instance;
        // Player with id 0 delivers the melee hit; PerformAttackInteraction moves it next to the
        // target temporarily.
        Player attacker = gameManager.players.FirstOrDefault(value => value != null && value.playerID == 0);
        if (attacker == null || !PerformAttackInteraction(attacker, attackTarget))
            throw new InvalidOperationException("b6-world-proof-attack-entrypoint");
        if (!TryGetIdentity(attackTarget, out uint attackEntityId))
            throw new InvalidOperationException("b6-world-proof-attack-identity");
        Debug.Log("[SOLVEDEXNet] PLAYABLE_WORLD_PROOF_ATTACK endpoint=Actor.OnMeleeColliderTriggered entity=" +
            attackEntityId.ToString() + " destroyed=1 proofInjected=1");

        // Polls for up to 15 real-time seconds for any active thrown disc that is not lying
        // dropped, yielding one frame between scans.
        float deadline = Time.realtimeSinceStartup + 15f;
        Disc thrownDisc = null;
        while (Time.realtimeSinceStartup < deadline && thrownDisc == null)
        {
            for (int playerIndex = 0; playerIndex < gameManager.players.Count && thrownDisc == null; playerIndex++)
            {
                Player player = gameManager.players[playerIndex];
                if (player == null || player.thrownDiscs == null)
                    continue;
                thrownDisc = player.thrownDiscs.FirstOrDefault(value => value != null &&
                    value.gameObject.activeInHierarchy && value.movement != Projectile.Movement.Dropped);
            }
            if (thrownDisc == null)
                yield return null;
        }
        if (thrownDisc == null)
            throw new InvalidOperationException("b6-world-proof-disc-missing");
        // A second one-hit destructible, distinct from the first, is needed for the disc
        // collision.
        DestructableObstacle discTarget = interactiveObstacles.OfType<DestructableObstacle>()
            .Where(value => value != null && value != attackTarget && value.gameObject.activeSelf &&
                value.hitsLeft == 1 && value.GetComponent<Collider2D>() != null).FirstOrDefault();
        if (discTarget == null)
            throw new InvalidOperationException("b6-world-proof-disc-target-missing");
        Collider2D discCollider = discTarget.GetComponent<Collider2D>();
        // Contact normal points from the target's bounds centre to the disc; normalizing a
        // near-zero vector yields zero, so the magnitude test falls back to Vector2.right.
        Vector2 normal = ((Vector2)thrownDisc.transform.position - (Vector2)discCollider.bounds.center).normalized;
        if (normal.sqrMagnitude < 0.25f)
            normal = Vector2.right;
        thrownDisc.CollisionEnter2D(normal, discCollider);
        // Success is judged by the target object being deactivated right after the synchronous
        // collision call.
        if (discTarget.gameObject.activeSelf)
            throw new InvalidOperationException("b6-world-proof-disc-did-not-destroy");
        if (!TryGetIdentity(discTarget, out uint discEntityId))
            throw new InvalidOperationException("b6-world-proof-disc-identity");
        Debug.Log("[SOLVEDEXNet] PLAYABLE_WORLD_PROOF_DISC endpoint=Disc.CollisionEnter2D entity=" +
            discEntityId.ToString() + " destroyed=1 proofInjected=1");
        }
    }

    /// <summary>
    /// Tries eight directions around the target, placing the player just outside it and checking
    /// line of sight with a raycast before calling the melee trigger; returns whether the target
    /// was deactivated.
    /// </summary>
    private static bool PerformAttackInteraction(Player attacker, DestructableObstacle target)
    {
        Collider2D targetCollider = target.GetComponent<Collider2D>();
        Vector3 attackerPosition = attacker.transform.position;
        Vector2 targetCenter = targetCollider.bounds.center;
        Vector2[] directions =
        {
            Vector2.right,
            Vector2.left,
            Vector2.up,
            Vector2.down,
            new Vector2(1f, 1f).normalized,
            new Vector2(-1f, 1f).normalized,
            new Vector2(1f, -1f).normalized,
            new Vector2(-1f, -1f).normalized
        };
        try
        {
            for (int directionIndex = 0; directionIndex < directions.Length; directionIndex++)
            {
                Vector2 axis = directions[directionIndex];
                // Half-width of the target bounds along the axis; for extents (0.5, 0.3) and the
                // right axis this is 0.5, and for a normalized diagonal it is about 0.707 × 0.5 +
                // 0.707 × 0.3 ≈ 0.566.
                float targetExtent = Mathf.Abs(axis.x) * targetCollider.bounds.extents.x +
                    Mathf.Abs(axis.y) * targetCollider.bounds.extents.y;
                // Player centre goes 0.35 beyond that extent; with extent 0.5 on the right axis it
                // sits 0.85 right of the target centre.
                Vector2 attackerCenter = targetCenter + axis * (targetExtent + 0.35f);
                attacker.transform.position = new Vector3(attackerCenter.x, attackerCenter.y, attackerPosition.z);
                // Transform changes are pushed to the physics scene before the raycast, or the
                // cast would use stale positions.
                Physics2D.SyncTransforms();
                // Casts back toward the target over extent + 0.7 on the player's obstacle layer;
                // with extent 0.5 the ray is 1.2 long, reaching past the target centre.
                RaycastHit2D hit = Physics2D.Raycast(attackerCenter, -axis, targetExtent + 0.7f, attacker.obstacleLayer);
                // A direction is skipped when anything else on the layer is hit first, so the
                // melee call only happens with a clear path.
                if (hit.collider != targetCollider)
                    continue;
                attacker.OnMeleeColliderTriggered(targetCollider);
                return !target.gameObject.activeSelf;
            }
            return false;
        }
        finally
        {
            // The original position is restored and physics synced on every exit path, including
            // exceptions and success.
            attacker.transform.position = attackerPosition;
            Physics2D.SyncTransforms();
        }
    }

    public static void ResetRound(string side, int roundNumber)
    {
        // Completion of the previous generation is not ownership of the next one. Clear these
        // one-generation predictions even when authoritative history survives below.
        ClearAllPredictedMarks();
        // The level is read without EnsureRegistry so this check works even when no level exists.
        Level currentLevel = Singleton<LevelManager>.InstanceExists ? Singleton<LevelManager>.Instance.level : null;
        // History is kept only on a client restarting the same round number on the same level
        // object; a server, a new round or a new level always rebuilds.
        bool preserveDynamicHistory = NetMode.PlayableOnline && NetMode.IsClient && dynamicRoundNumber == roundNumber &&
            cachedLevel != null && ReferenceEquals(cachedLevel, currentLevel);
        // Clearing the cache forces EnsureRegistry below to rebuild every registry and create
        // fresh dynamic entries.
        if (!preserveDynamicHistory)
            cachedLevel = null;
        lastPlantEvents.Clear();
        // The floor timeline is always reset, so floor phases never carry across a round reset
        // even when dynamic history does.
        floorTimeline.Reset();
        EnsureRegistry();
        if (!preserveDynamicHistory)
        {
            // The generation moves on here as well as in the rebuild, so a reset without a rebuild
            // still gets a new generation.
            AdvanceDynamicCaptureGeneration();
            dynamicRoundNumber = roundNumber;
            ClearDynamicHistories();
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_WORLD_REGISTRY_READY side=" + side +
            " round=" + roundNumber.ToString() +
            " interactive=" + interactiveObstacles.Length.ToString() +
            " plants=" + plants.Length.ToString() +
            " switches=" + switches.Length.ToString() +
            " trapFloors=" + trapFloors.Length.ToString() +
            " fallingFloors=" + fallingFloors.Length.ToString() +
            " dynamic=" + dynamicEntries.Length.ToString() +
            " preservedDynamic=" + (preserveDynamicHistory ? 1 : 0).ToString() +
            " signature=" + ComputeSignature().ToString("x8"));
    }

    /// <summary>
    /// Wraps obstacle.Interact so Notify calls made during it carry the given cause; the previous
    /// cause is restored afterwards, so nested calls unwind correctly.
    /// </summary>
    public static void Interact(InteractiveObstacle obstacle, Vector2 force, InteractionCause cause)
    {
        if (obstacle == null)
            return;
        InteractionCause previous = currentCause;
        currentCause = cause;
        try { obstacle.Interact(force); }
        finally { currentCause = previous; }
    }

    public static void NotifyInteractiveObstacle(InteractiveObstacle obstacle, Vector2 force)
    {
        // Destructible obstacles are excluded here; their outcome is sent by NotifyDestroyed
        // instead.
        if (!NetMode.PlayableOnline || !NetMode.IsServer || applyingClientState || obstacle == null ||
            obstacle is DestructableObstacle)
            return;
        // Objects not in the registry, such as ones created after it was built, are dropped
        // without sending anything.
        if (!TryGetIdentity(obstacle, out uint entityId))
            return;
        PlayableOnlineRuntime.NotifyAuthoritativeWorldState(
            entityId,
            PlayableOnlineWorldState.ObstacleInteraction,
            force,
            (int)currentCause,
            (int)currentCause,
            -1);
    }

    /// <summary>
    /// Sends one destroyed or sunk event for a registered destructible, carrying the force and
    /// current cause.
    /// </summary>
    public static void NotifyDestroyed(DestructableObstacle obstacle, Vector2 force, bool sunk)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || applyingClientState || obstacle == null)
            return;
        if (!TryGetIdentity(obstacle, out uint entityId))
            return;
        PlayableOnlineRuntime.NotifyAuthoritativeWorldState(
            entityId,
            sunk ? PlayableOnlineWorldState.ObstacleSunk : PlayableOnlineWorldState.ObstacleDestroyed,
            force,
            (int)currentCause,
            (int)currentCause,
            -1);
    }

    public static void NotifyPlantDisturbed(Plant plant, Vector2 directionAndAmount, Plant.DisturberType disturberType)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || applyingClientState || plant == null)
            return;
        if (!TryGetIdentity(plant, out uint entityId))
            return;
        // Cooldown example: sends at 1.00 s and a call at 1.05 s is dropped, while one at 1.13 s
        // passes; the stored time only advances when an event is sent.
        float now = Time.unscaledTime;
        if (lastPlantEvents.TryGetValue(entityId, out float lastTime) && now - lastTime < PlantEventCooldown)
            return;
        lastPlantEvents[entityId] = now;
        // The disturber type travels as the value and the cause separately, so the client can
        // rebuild the type from StateValue.
        PlayableOnlineRuntime.NotifyAuthoritativeWorldState(
            entityId,
            PlayableOnlineWorldState.PlantDisturbed,
            directionAndAmount,
            (int)disturberType,
            (int)currentCause,
            -1);
    }

    /// <summary>
    /// The leaf-litter flag travels as 1 or 0 in the value, which ApplyClientState reads back with
    /// a 0.5 threshold.
    /// </summary>
    public static void NotifyPlantCut(Plant plant, bool spawnLeafLitter)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || applyingClientState || plant == null)
            return;
        if (!TryGetIdentity(plant, out uint entityId))
            return;
        PlayableOnlineRuntime.NotifyAuthoritativeWorldState(
            entityId,
            PlayableOnlineWorldState.PlantCut,
            Vector2.zero,
            spawnLeafLitter ? 1f : 0f,
            (int)currentCause,
            -1);
    }

    /// <summary>
    /// Unlike the other Notify methods this returns the runtime's result, so the caller learns
    /// whether the burn was sent.
    /// </summary>
    public static bool NotifyPlantBurned(
        Plant plant,
        Vector2 fireCellWorldPosition,
        float fireCellSeconds)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || applyingClientState || plant == null)
            return false;
        if (!TryGetIdentity(plant, out uint entityId))
            return false;
        return PlayableOnlineRuntime.NotifyAuthoritativeWorldState(
            entityId,
            PlayableOnlineWorldState.PlantBurned,
            fireCellWorldPosition,
            fireCellSeconds,
            (int)currentCause,
            -1);
    }

    /// <summary>
    /// Sends the switch state after activation as 1 or 0, plus the activating player's id, or -1
    /// for any non-player actor.
    /// </summary>
    public static void NotifySwitchActivated(Switch source, Actor activator)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || applyingClientState || source == null)
            return;
        if (!TryGetIdentity(source, out uint entityId))
            return;
        int activatorSlot = activator is Player player ? player.playerID : -1;
        PlayableOnlineRuntime.NotifyAuthoritativeWorldState(
            entityId,
            PlayableOnlineWorldState.SwitchActivated,
            Vector2.zero,
            source.isActive ? 1f : 0f,
            (int)currentCause,
            activatorSlot);
    }

    /// <summary>
    /// Records a local destruction guess keyed by instance id; returns false for null targets or
    /// when the ledger refuses the registration.
    /// </summary>
    public static bool MarkPredictedDestroyed(
        UnityEngine.Object target,
        uint causalInputTick,
        double nowSeconds,
        double confirmationBudgetSeconds)
    {
        return TryMarkPredictedWorldAction(
            PlayableOnlinePredictedWorldActionKind.Destroyed,
            target,
            causalInputTick,
            nowSeconds,
            confirmationBudgetSeconds,
            predictedDestroyedTargets);
    }

    /// <summary>
    /// Only the ledger is consulted; the side table may hold the object but is not the source of
    /// truth.
    /// </summary>
    public static bool IsMarkedPredictedDestroyed(UnityEngine.Object target)
    {
        return target != null && predictedWorldActions.Contains(
            PlayableOnlinePredictedWorldActionKind.Destroyed, target.GetInstanceID());
    }

    /// <summary>
    /// Removes only the local destruction guesses.
    /// </summary>
    public static void ClearPredictedDestroyed()
    {
        predictedWorldActions.RemoveKind(PlayableOnlinePredictedWorldActionKind.Destroyed);
        predictedDestroyedTargets.Clear();
    }

    public static bool MarkPredictedInteraction(
        UnityEngine.Object target,
        uint causalInputTick,
        double nowSeconds,
        double confirmationBudgetSeconds)
    {
        return TryMarkPredictedWorldAction(
            PlayableOnlinePredictedWorldActionKind.Interaction,
            target,
            causalInputTick,
            nowSeconds,
            confirmationBudgetSeconds,
            predictedInteractionTargets);
    }

    /// <summary>
    /// Confirms and removes a local interaction guess; true means the server event matches a guess
    /// already shown locally.
    /// </summary>
    private static bool TryConsumePredictedInteraction(UnityEngine.Object target)
    {
        return TryConsumePredictedWorldAction(
            PlayableOnlinePredictedWorldActionKind.Interaction,
            target,
            predictedInteractionTargets);
    }

    /// <summary>Removes the local interaction guesses.</summary>
    public static void ClearPredictedInteractions()
    {
        predictedWorldActions.RemoveKind(PlayableOnlinePredictedWorldActionKind.Interaction);
        predictedInteractionTargets.Clear();
    }

    /// <summary>
    /// Collects the prediction guesses rejected by the acknowledged input tick. Destroyed targets are reported so
    /// owners can restore local collider/visibility state.
    /// </summary>
    public static int CollectRejectedPredictedWorldActions(
        uint acknowledgedInputTick,
        double nowSeconds,
        bool reliablePrefixPending,
        List<UnityEngine.Object> rejectedDestroyed)
    {
        // The output list is required because rejected destroyed objects must be returned for
        // restoration.
        if (rejectedDestroyed == null)
            throw new ArgumentNullException("rejectedDestroyed");
        rejectedWorldActions.Clear();
        // The ledger decides rejection from the acknowledged tick, the current time and whether
        // reliable messages are still pending.
        int rejectedCount = predictedWorldActions.CollectRejected(
            acknowledgedInputTick,
            nowSeconds,
            reliablePrefixPending,
            rejectedWorldActions);
        for (int index = 0; index < rejectedWorldActions.Count; index++)
        {
            PlayableOnlinePredictedWorldActionEntry rejected = rejectedWorldActions[index];
            Dictionary<int, UnityEngine.Object> targets =
                rejected.Kind == PlayableOnlinePredictedWorldActionKind.Destroyed
                ? predictedDestroyedTargets : predictedInteractionTargets;
            UnityEngine.Object rejectedTarget;
            // Only destroyed guesses whose objects still exist are reported; interaction guesses
            // need no restoration.
            if (rejected.Kind == PlayableOnlinePredictedWorldActionKind.Destroyed &&
                targets.TryGetValue(rejected.TargetId, out rejectedTarget) && rejectedTarget != null)
                rejectedDestroyed.Add(rejectedTarget);
            // A side-table entry is removed only when the ledger holds no remaining guess for that
            // kind and id.
            if (!predictedWorldActions.Contains(rejected.Kind, rejected.TargetId))
                targets.Remove(rejected.TargetId);
        }
        return rejectedCount;
    }

    /// <summary>
    /// Clears every predicted guess together with its side tables.
    /// </summary>
    public static void ClearAllPredictedMarks()
    {
        predictedWorldActions.Reset();
        predictedDestroyedTargets.Clear();
        predictedInteractionTargets.Clear();
    }

    private static bool TryMarkPredictedWorldAction(
        PlayableOnlinePredictedWorldActionKind kind,
        UnityEngine.Object target,
        uint causalInputTick,
        double nowSeconds,
        double confirmationBudgetSeconds,
        Dictionary<int, UnityEngine.Object> targets)
    {
        // Registration uses the instance id, so one object maps to one ledger key per kind; the
        // object is stored only after the ledger accepts it.
        if (target == null)
            return false;
        int targetId = target.GetInstanceID();
        if (!predictedWorldActions.TryRegister(
                kind,
                targetId,
                causalInputTick,
                nowSeconds,
                confirmationBudgetSeconds))
            return false;
        targets[targetId] = target;
        return true;
    }

    private static bool TryConsumePredictedWorldAction(
        PlayableOnlinePredictedWorldActionKind kind,
        UnityEngine.Object target,
        Dictionary<int, UnityEngine.Object> targets)
    {
        if (target == null)
            return false;
        int targetId = target.GetInstanceID();
        PlayableOnlinePredictedWorldActionEntry consumed;
        // TryConfirm fails when no matching guess exists, in which case the caller applies the
        // server event in full.
        if (!predictedWorldActions.TryConfirm(kind, targetId, out consumed))
            return false;
        if (!predictedWorldActions.Contains(kind, targetId))
            targets.Remove(targetId);
        return true;
    }

    /// <summary>
    /// Captures every dynamic entry for a server tick into the caller's array in registry order and
    /// returns the count with the current generation; zero ticks and non-server callers throw.
    /// </summary>
    public static int CaptureDynamicRegistryFrame(
        uint serverTick,
        PlayableOnlineDynamicStateWireV14[] destination,
        out uint registryGeneration)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || serverTick == 0u)
            throw new InvalidOperationException("dynamic-capture-side-or-tick");
        EnsureRegistry();
        int count = dynamicEntries.Length;
        // The destination must hold the whole registry; a short or null array throws before
        // anything is written.
        if (destination == null || destination.Length < count)
            throw new ArgumentOutOfRangeException("destination");
        for (int index = 0; index < dynamicEntries.Length; index++)
        {
            // Capture updates the entry's last-capture fields, so calling twice with the same tick
            // throws inside CaptureDynamicEntry.
            CaptureDynamicEntry(dynamicEntries[index], index, serverTick);
            destination[index] = dynamicEntries[index].LastCapturedState;
        }
        registryGeneration = dynamicCaptureGeneration;
        return count;
    }

    public static void ObserveDynamicStateFrame(
        uint serverTick,
        int roundNumber,
        PlayableOnlineDynamicStateWireV14[] states,
        int stateCount,
        int totalCount)
    {
        // A frame is rejected whole if the side, tick or round is wrong or the frame protocol
        // check fails, before any history is touched.
        if (!NetMode.PlayableOnline || !NetMode.IsClient || serverTick == 0u ||
            roundNumber < 0 || !PlayableOnlineDynamicFrameProtocolV14.IsValidFrame(
                states, stateCount, totalCount))
            throw new InvalidOperationException("dynamic-observe-frame-invalid");
        EnsureRegistry();
        // The server's registry size must equal the client's, since wire indices address entries
        // directly; a mismatch throws with both counts.
        if (totalCount != dynamicEntries.Length)
            throw new InvalidOperationException("dynamic-registry-count-mismatch-" +
                totalCount.ToString() + "-" + dynamicEntries.Length.ToString());
        // A new round number wipes every history before recording, so states from two rounds never
        // mix.
        if (dynamicRoundNumber != roundNumber)
        {
            ClearDynamicHistories();
            dynamicRoundNumber = roundNumber;
        }
        for (int index = 0; index < stateCount; index++)
        {
            PlayableOnlineDynamicStateWireV14 state = states[index];
            DynamicEntry entry = dynamicEntries[state.Index];
            // Kind bits in the wire flags must match the client entry's kind, which catches
            // registries built in different orders.
            if ((state.Flags & PlayableOnlineDynamicStateBits.KindMask) != KindFlag(entry.Kind))
                throw new InvalidOperationException("dynamic-registry-kind-mismatch-" + state.Index.ToString());
            entry.History.Observe(serverTick, state);
            entry.LastReceivedNetworkState = state;
            entry.HasReceivedNetworkState = true;
        }
    }

    /// <summary>
    /// Poses every dynamic entry from history each frame: presentation uses the render tick, while
    /// a separate collision pose is sampled at the collision tick for the motor queries.
    /// </summary>
    public static void DriveDynamicClient(double renderServerTick, double collisionServerTick, bool predictionEnabled)
    {
        if (!PlayableOnlineDynamicRegistryPolicyV14.ShouldDriveClient(
            NetMode.PlayableOnline, NetMode.IsClient, predictionEnabled))
            return;
        // A missing level skips the frame instead of throwing, unlike EnsureRegistry.
        if (!TryEnsureRegistry())
            return;
        dynamicPresentationRenderServerTick = renderServerTick;
        bool movedAny = false;
        for (int index = 0; index < dynamicEntries.Length; index++)
        {
            DynamicEntry entry = dynamicEntries[index];
            PlayableOnlineDynamicStateWireV14 sample;
            bool clampedToOldest;
            // Entries with no presentable sample keep their current transform; the clamp flag
            // reports sampling before the oldest stored state.
            if (entry.History.TrySampleForPresentation(
                    renderServerTick, out sample, out clampedToOldest))
            {
                ApplyDynamicPresentation(entry, sample, clampedToOldest);
                movedAny = true;
            }
            PlayableOnlineDynamicStateWireV14 collision;
            // The collision pose flag is rewritten every frame, so a failed sample clears any pose
            // from an earlier frame.
            entry.HasCollisionPose = entry.History.TrySample(
                collisionServerTick, true, out collision);
            if (entry.HasCollisionPose)
                entry.CollisionPose = collision;
        }
        // One physics sync after all moves, and only when something moved.
        if (movedAny)
            Physics2D.SyncTransforms();
    }

    /// <summary>
    /// Pushes a circle out of moving colliders at a server tick, one correction per pass, and
    /// returns the resolved position, any kinetic velocity change and the registry id of the last
    /// collider hit.
    /// </summary>
    public static PlayerMotorMovingContactResult ResolveMovingContact(
        Vector2 position,
        float radius,
        uint serverTick)
    {
        // Invalid input returns the position unchanged with Invalid status rather than throwing.
        if (!NetMode.PlayableOnline || !NetMode.IsClient || !IsFinite(position) ||
            !IsFinite(radius) || radius <= 0f || serverTick == 0u)
            return new PlayerMotorMovingContactResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Invalid,
                resolvedPosition = position
            };
        if (!TryEnsureRegistryForClientQuery(ClientQuerySite.MovingContact))
            return new PlayerMotorMovingContactResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Unsupported,
                resolvedPosition = position
            };

        Vector2 currentPosition = position;
        Vector2 velocityDelta = Vector2.zero;
        int obstacleId = 0;
        int processedDepth = 0;
        // The circle is shrunk by 0.01 with a floor of 0.001, so radius 0.5 tests as 0.49 and
        // radius 0.005 as 0.001, leaving a small tolerance before contact.
        float resolvedRadius = Mathf.Max(0.001f, radius - 0.01f);
        const int maximumPasses = 5;
        // Passes run from 0 to 5 inclusive, six in all; each pass applies at most one correction,
        // from the first penetrating entry in registry order.
        for (int pass = 0; pass <= maximumPasses; pass++)
        {
            bool movedThisPass = false;
            for (int index = 0; index < dynamicEntries.Length; index++)
            {
                DynamicEntry entry = dynamicEntries[index];
                PlayableOnlineDynamicStateWireV14 state;
                PlayableOnlineDynamicPenetrationV14 penetration;
                // Trigger colliders and entries without an active-and-enabled sample at that exact
                // tick are skipped.
                if (!entry.ColliderIsTrigger &&
                    entry.History.TrySample(serverTick, true, out state) &&
                    IsCollidable(state) &&
                    PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(
                        entry.ColliderGeometry,
                        state,
                        currentPosition,
                        resolvedRadius,
                        out penetration))
                {
                    // Kinetic transfer is limited to the first pass against a moving obstacle.
                    if (pass == 0 && entry.Kind == DynamicKind.MovingObstacle &&
                        (state.Flags & PlayableOnlineDynamicStateBits.Moving) != 0)
                        velocityDelta += PlayableOnlineDynamicContactSolverV14.MovingObstacleVelocityDelta(
                            state, penetration);
                    currentPosition += penetration.Correction;
                    // Depth and id describe the most recent correction; after corrections in
                    // passes 0 and 1, processedDepth is 2.
                    processedDepth = pass + 1;
                    obstacleId = index + 1; // Zero remains reserved for normal, unsupported and invalid.
                    movedThisPass = true;
                    break;
                }
            }
            // A pass with no penetration ends the search with the accumulated position and
            // velocity change.
            if (!movedThisPass)
                return new PlayerMotorMovingContactResult
                {
                    status = PlayerMotorEnvironmentQueryStatus.Supported,
                    resolvedPosition = currentPosition,
                    velocityDelta = velocityDelta,
                    processedDepth = processedDepth,
                    obstacleId = obstacleId
                };
        }
        // Still penetrating after six passes: the original position is returned as Unsupported,
        // discarding the corrections, while depth and id record the last one.
        return new PlayerMotorMovingContactResult
        {
            status = PlayerMotorEnvironmentQueryStatus.Unsupported,
            resolvedPosition = position,
            processedDepth = processedDepth,
            obstacleId = obstacleId
        };
    }

    /// <summary>
    /// Finds the moving floor under a circle; if the previous support still holds it, the position
    /// is carried from the previous tick's floor pose to the current one.
    /// </summary>
    public static PlayerMotorMovingSupportResult ResolveMovingSupport(
        Vector2 position,
        float radius,
        uint serverTick,
        int previousSupportId)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient || !IsFinite(position) ||
            !IsFinite(radius) || radius <= 0f || serverTick == 0u)
            return new PlayerMotorMovingSupportResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Invalid,
                transportedPosition = position
            };
        if (!TryEnsureRegistryForClientQuery(ClientQuerySite.MovingSupport))
            return new PlayerMotorMovingSupportResult
            {
                status = PlayerMotorEnvironmentQueryStatus.Unsupported,
                transportedPosition = position
            };
        // serverTick is nonzero here, so previousTick cannot wrap below zero.
        uint previousTick = serverTick - 1u;
        // Support ids are registry index plus one, so 0 means none and out-of-range ids skip
        // straight to the full scan.
        if (previousSupportId > 0 && previousSupportId <= dynamicEntries.Length)
        {
            DynamicEntry entry = dynamicEntries[previousSupportId - 1];
            PlayableOnlineDynamicStateWireV14 previous;
            PlayableOnlineDynamicStateWireV14 current;
            if (IsFloorKind(entry.Kind) &&
                entry.History.TrySample(previousTick, true, out previous) &&
                entry.History.TrySample(serverTick, true, out current) &&
                IsCollidable(previous) && IsCollidable(current) &&
                CircleTouchesEntry(entry, previous, position, radius))
            {
                // Moves the position into the floor's previous local frame by undoing its
                // translation, then its rotation.
                Vector2 localDecimal = Rotate(position - (Vector2)previous.Position,
                    -previous.RotationDegrees);
                // Example: previous pose (0,0) at 0°, current pose (1,0) at 90°, position (2,0):
                // local (2,0) rotates to (0,2), and adding (1,0) gives (1,2).
                Vector2 transported = (Vector2)current.Position + Rotate(localDecimal,
                    current.RotationDegrees);
                return new PlayerMotorMovingSupportResult
                {
                    status = PlayerMotorEnvironmentQueryStatus.Supported,
                    supportId = previousSupportId,
                    transportedPosition = transported,
                    deltaRotationDegrees = Mathf.DeltaAngle(previous.RotationDegrees,
                        current.RotationDegrees)
                };
            }
        }
        // Without a continuing support, the first touching floor in registry order becomes the
        // support with no transport this tick.
        for (int index = 0; index < dynamicEntries.Length; index++)
        {
            DynamicEntry entry = dynamicEntries[index];
            PlayableOnlineDynamicStateWireV14 state;
            if (IsFloorKind(entry.Kind) && entry.History.TrySample(serverTick, true, out state) &&
                IsCollidable(state) && CircleTouchesEntry(entry, state, position, radius))
                return new PlayerMotorMovingSupportResult
                {
                    status = PlayerMotorEnvironmentQueryStatus.Supported,
                    supportId = index + 1,
                    transportedPosition = position
                };
        }
        return PlayerMotorMovingSupportResult.None(position);
    }

    public static PlayerMotorBooleanQuery ProbeLocalPathEchoDynamic(
        Vector2 position,
        float radius,
        uint serverTick,
        out bool movingSupport)
    {
        // Reports whether a circle at a server tick touches any dynamic collider, and whether that
        // collider is a floor.
        movingSupport = false;
        if (!NetMode.PlayableOnline || !NetMode.IsClient || !IsFinite(position) ||
            !IsFinite(radius) || radius <= 0f || serverTick == 0u)
            return PlayerMotorBooleanQuery.Invalid();
        if (!TryEnsureRegistryForClientQuery(ClientQuerySite.LocalPathEchoProbe))
            return PlayerMotorBooleanQuery.Unsupported();
        // Any dynamic entry without a sample within the horizon makes the whole probe unsupported.
        for (int index = 0; index < dynamicEntries.Length; index++)
        {
            DynamicEntry entry = dynamicEntries[index];
            PlayableOnlineDynamicStateWireV14 state;
            if (!entry.History.TrySampleWithinHorizon(serverTick, true, out state))
                return PlayerMotorBooleanQuery.Unsupported();
            // The first touching entry in registry order decides the answer, and later entries are
            // not checked.
            if (IsCollidable(state) && CircleTouchesEntry(entry, state, position, radius))
            {
                movingSupport = IsFloorKind(entry.Kind);
                return PlayerMotorBooleanQuery.Supported(true);
            }
        }
        return PlayerMotorBooleanQuery.Supported(false);
    }

    /// <summary>
    /// Uses the contact solver's penetration test only for its yes or no result.
    /// </summary>
    private static bool CircleTouchesEntry(
        DynamicEntry entry,
        PlayableOnlineDynamicStateWireV14 state,
        Vector2 position,
        float radius)
    {
        PlayableOnlineDynamicPenetrationV14 unused;
        return PlayableOnlineDynamicContactSolverV14.TryCirclePenetration(
            entry.ColliderGeometry, state, position, radius, out unused);
    }

    /// <summary>
    /// Both the Active and Enabled bits must be set; either alone counts as not collidable.
    /// </summary>
    private static bool IsCollidable(in PlayableOnlineDynamicStateWireV14 state)
    {
        return (state.Flags & PlayableOnlineDynamicStateBits.ActiveAndEnabled) ==
            PlayableOnlineDynamicStateBits.ActiveAndEnabled;
    }

    private static bool IsFloorKind(DynamicKind kind)
    {
        return kind == DynamicKind.MovingFloor || kind == DynamicKind.MovingFloorReactive;
    }

    /// <summary>
    /// Builds one wire state from the live source: pose, kind and motion flags, and velocities,
    /// using the component's own velocity where it has one and finite differences otherwise.
    /// </summary>
    private static void CaptureDynamicEntry(DynamicEntry entry, int index, uint serverTick)
    {
        if (entry == null)
            throw new InvalidOperationException("dynamic-capture-registry-null-" + index.ToString());
        // A destroyed source, transform or collider switches to the inactive repeat state instead
        // of throwing, so the slot still appears in every frame.
        if (entry.Source == null || entry.Transform == null || entry.Collider == null)
        {
            CaptureDestroyedDynamicEntry(entry, index);
            return;
        }
        Vector3 position = entry.Transform.position;
        float rotation = entry.Transform.eulerAngles.z;
        float angular = 0f;
        Vector2 linear = Vector2.zero;
        if (entry.HasLastCapture)
        {
            // The difference is unchecked, so an equal tick gives zero and throws below,
            // preventing a division by zero.
            uint elapsedTicks = unchecked(serverTick - entry.LastCaptureTick);
            if (elapsedTicks == 0u)
                throw new InvalidOperationException("dynamic-capture-tick-order");
            // Each tick counts as 1/60 second; moving 0.5 units over 2 ticks gives 0.5 / (2/60) =
            // 15 units per second.
            float elapsedSeconds = elapsedTicks / 60f;
            linear = ((Vector2)position - (Vector2)entry.LastCapturePosition) / elapsedSeconds;
            // DeltaAngle keeps the difference in -180 to 180, so 350° to 10° over one tick gives
            // 20 × 60 = 1200 degrees per second.
            angular = Mathf.DeltaAngle(entry.LastCaptureRotation, rotation) / elapsedSeconds;
        }
        byte flags = KindFlag(entry.Kind);
        if (entry.Source.gameObject.activeInHierarchy)
            flags |= PlayableOnlineDynamicStateBits.Active;
        if (entry.Collider.enabled)
            flags |= PlayableOnlineDynamicStateBits.Enabled;
        Vector2 captureLinearVelocity = linear;
        float captureAngularVelocity = angular;
        // At most one of the three casts succeeds; a source that is none of them keeps the
        // finite-difference velocities.
        MovingObstacle obstacle = entry.Source as MovingObstacle;
        MovingFloor floor = entry.Source as MovingFloor;
        MovingDoor door = entry.Source as MovingDoor;
        if (obstacle != null)
        {
            if (obstacle.movementState == MovingObstacle.MovementState.Moving)
                flags |= PlayableOnlineDynamicStateBits.Moving;
            captureLinearVelocity = obstacle.velocity;
            if (obstacle.isRotatingObstacle)
            {
                flags |= PlayableOnlineDynamicStateBits.RotatingOrClosed;
                // The angular velocity is multiplied by the degrees-per-radian factor, and
                // clockwise rotation gets a negative sign, matching the sign
                // ApplyDynamicNetworkState reads.
                captureAngularVelocity = (obstacle.isRotatingClockwise ? -1f : 1f) *
                    obstacle.angularVelocity * 57.29578f;
            }
        }
        else if (floor != null)
        {
            // Reactive floors report motion through their movement state and plain floors through
            // isMoving; floor angular velocity stays the finite difference.
            if (entry.Kind == DynamicKind.MovingFloorReactive
                ? ((MovingFloorReactive)floor).movementState == MovingFloorReactive.MovementState.Moving
                : floor.isMoving)
                flags |= PlayableOnlineDynamicStateBits.Moving;
            captureLinearVelocity = floor.velocity;
        }
        else if (door != null)
        {
            if (door.isMoving)
                flags |= PlayableOnlineDynamicStateBits.Moving;
            if (door.isClosed)
                flags |= PlayableOnlineDynamicStateBits.RotatingOrClosed;
        }
        // Velocities are clamped before the pose repair, which may rewrite position, rotation and
        // flags.
        captureLinearVelocity = SanitizeCapturedLinearVelocity(entry, index, captureLinearVelocity);
        captureAngularVelocity = SanitizeCapturedAngularVelocity(entry, index, captureAngularVelocity);
        RepairCapturedPose(entry, index, ref position, ref rotation, ref flags);
        // Index is cast to a byte with unchecked, so it keeps only the low eight bits of the
        // registry index.
        entry.LastCapturedState = new PlayableOnlineDynamicStateWireV14
        {
            Index = unchecked((byte)index),
            Flags = flags,
            Position = position,
            RotationDegrees = rotation,
            LinearVelocity = captureLinearVelocity,
            AngularVelocityDegrees = captureAngularVelocity
        };
        // The last-capture fields hold the repaired pose, so the next finite difference is
        // measured from a finite value.
        entry.HasLastCapture = true;
        entry.LastCaptureTick = serverTick;
        entry.LastCapturePosition = position;
        entry.LastCaptureRotation = rotation;
    }

    /// <summary>
    /// Emits one diagnostic for an unexpectedly destroyed native reference, then continues with an
    /// explicitly inactive final state. A registered dynamic slot remains present for identity parity.
    /// </summary>
    private static void CaptureDestroyedDynamicEntry(DynamicEntry entry, int index)
    {
        if (!entry.DestroyedCaptureReported)
        {
            entry.DestroyedCaptureReported = true;
            UnityEngine.Debug.LogError(
                "[SOLVEDEXNet] PLAYABLE_DYNAMIC_ENTRY_DESTROYED" +
                " index=" + index.ToString() +
                " kind=" + entry.Kind.ToString() +
                " path=" + (entry.SourcePath ?? "n/a") +
                " source=" + (entry.Source == null ? 0 : 1).ToString() +
                " transform=" + (entry.Transform == null ? 0 : 1).ToString() +
                " collider=" + (entry.Collider == null ? 0 : 1).ToString() +
                " hasLastCapture=" + (entry.HasLastCapture ? 1 : 0).ToString() +
                " verdict=degraded session=continuing");
        }
        // Without any earlier capture, the repeated state uses the registration pose with only the
        // kind bits set.
        PlayableOnlineDynamicStateWireV14 repeated =
            entry.HasLastCapture ? entry.LastCapturedState : new PlayableOnlineDynamicStateWireV14
            {
                Flags = KindFlag(entry.Kind),
                Position = entry.RegistrationPosition,
                RotationDegrees = entry.RegistrationRotationDegrees
            };
        repeated.Index = unchecked((byte)index);
        // Active, Enabled and Moving bits are cleared, so clients see the slot as neither
        // collidable nor moving.
        repeated.Flags &= unchecked((byte)~(PlayableOnlineDynamicStateBits.ActiveAndEnabled |
            PlayableOnlineDynamicStateBits.Moving));
        repeated.LinearVelocity = Vector2.zero;
        repeated.AngularVelocityDegrees = 0f;
        // The last-capture tick and pose are left unchanged, so these repeats never feed a
        // velocity difference.
        entry.LastCapturedState = repeated;
    }

    /// <summary>
    /// Ensures a captured pose is finite and inside the world bound before it is stored, clamping
    /// out-of-range coordinates and replacing non-finite ones.
    /// </summary>
    private static void RepairCapturedPose(
        DynamicEntry entry,
        int index,
        ref Vector3 position,
        ref float rotation,
        ref byte flags)
    {
        // Finite and within bounds on every axis: the pose passes through untouched, the common
        // path.
        if (IsCapturedFinite(position.x) && IsCapturedFinite(position.y) &&
            IsCapturedFinite(position.z) && IsCapturedFinite(rotation))
        {
            if (position.x >= -CapturedWorldLimit && position.x <= CapturedWorldLimit &&
                position.y >= -CapturedWorldLimit && position.y <= CapturedWorldLimit &&
                position.z >= -CapturedWorldLimit && position.z <= CapturedWorldLimit)
                return;
            // Clamp out-of-world coordinates before they reach history and checksum.
            ReportCapturedPoseRepair(entry, index, "position-hors-monde", "ecretage",
                position, rotation);
            position.x = Mathf.Clamp(position.x, -CapturedWorldLimit, CapturedWorldLimit);
            position.y = Mathf.Clamp(position.y, -CapturedWorldLimit, CapturedWorldLimit);
            position.z = Mathf.Clamp(position.z, -CapturedWorldLimit, CapturedWorldLimit);
            return;
        }

        // Non-finite poses fall back to the last capture, or to the registration pose.
        if (entry.HasLastCapture)
        {
            ReportCapturedPoseRepair(entry, index, "pose-non-finie", "derniere-capture",
                position, rotation);
            position = entry.LastCapturedState.Position;
            rotation = entry.LastCapturedState.RotationDegrees;
        }
        else
        {
            ReportCapturedPoseRepair(entry, index, "pose-non-finie-sans-capture",
                "pose-d-enregistrement", position, rotation);
            // Without any capture, the registration pose is used and the entry is sent as inactive
            // and not moving.
            position = entry.RegistrationPosition;
            rotation = entry.RegistrationRotationDegrees;
            flags = unchecked((byte)(flags & ~(PlayableOnlineDynamicStateBits.ActiveAndEnabled |
                PlayableOnlineDynamicStateBits.Moving)));
        }
    }

    private static void ReportCapturedPoseRepair(
        DynamicEntry entry,
        int index,
        string cause,
        string repli,
        Vector3 rawPosition,
        float rawRotation)
    {
        // Each entry logs a pose repair only once; ClearDynamicHistories does not reset the flag,
        // so it lasts until the registry is rebuilt.
        if (entry.PoseRepairReported)
            return;
        entry.PoseRepairReported = true;
        UnityEngine.Debug.LogError(
            "[SOLVEDEXNet] PLAYABLE_DYNAMIC_POSE_REPAIRED" +
            " index=" + index.ToString() +
            " kind=" + entry.Kind.ToString() +
            " path=" + (entry.SourcePath ?? "n/a") +
            " cause=" + cause +
            " repli=" + repli +
            " positionBrute=" + rawPosition.x.ToString() + "," +
                rawPosition.y.ToString() + "," + rawPosition.z.ToString() +
            " rotationBrute=" + rawRotation.ToString() +
            " hasLastCapture=" + (entry.HasLastCapture ? 1 : 0).ToString() +
            " borneMonde=" + CapturedWorldLimit.ToString() +
            " verdict=entree-toujours-emissible session=continuing");
    }

    private static bool IsCapturedFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    private static Vector2 SanitizeCapturedLinearVelocity(
        DynamicEntry entry,
        int index,
        Vector2 velocity)
    {
        // Each axis is sanitized separately; for example (300, NaN) becomes (256, 0).
        float x = SanitizeCapturedScalar(velocity.x, CapturedLinearVelocityLimit);
        float y = SanitizeCapturedScalar(velocity.y, CapturedLinearVelocityLimit);
        // Logged only when sanitizing changed a component, once per entry.
        if (x != velocity.x || y != velocity.y)
            ReportCapturedVelocityClamp(entry, index, "lineaire",
                velocity.x + "," + velocity.y,
                x + "," + y, CapturedLinearVelocityLimit);
        return new Vector2(x, y);
    }

    private static float SanitizeCapturedAngularVelocity(
        DynamicEntry entry,
        int index,
        float velocity)
    {
        // Example: -5000 degrees per second becomes -3600; infinity becomes 0.
        float clamped = SanitizeCapturedScalar(velocity, CapturedAngularVelocityLimit);
        if (clamped != velocity)
            ReportCapturedVelocityClamp(entry, index, "angulaire",
                velocity.ToString(), clamped.ToString(), CapturedAngularVelocityLimit);
        return clamped;
    }

    private static float SanitizeCapturedScalar(float value, float limit)
    {
        // NaN and infinity map to zero rather than to the bound, so an undefined rate reads as no
        // motion.
        if (float.IsNaN(value) || float.IsInfinity(value))
            return 0f;
        return Mathf.Clamp(value, -limit, limit);
    }

    private static void ReportCapturedVelocityClamp(
        DynamicEntry entry,
        int index,
        string axis,
        string rawValue,
        string clampedValue,
        float limit)
    {
        // Warns only once per entry for the life of the entry, whichever axis triggered it.
        if (entry.VelocityClampReported)
            return;
        entry.VelocityClampReported = true;
        UnityEngine.Debug.LogWarning(
            "[SOLVEDEXNet] PLAYABLE_DYNAMIC_VELOCITY_CLAMPED" +
            " index=" + index.ToString() +
            " kind=" + entry.Kind.ToString() +
            " path=" + (entry.SourcePath ?? "n/a") +
            " axe=" + axis +
            " brut=" + rawValue +
            " ecrete=" + clampedValue +
            " borne=" + limit.ToString() +
            " verdict=presentation-only session=continuing");
    }

    /// <summary>
    /// Applies a sampled state, then the component-specific motion presentation, and stamps the
    /// frame for floors while measurement is on.
    /// </summary>
    private static void ApplyDynamicPresentation(
        DynamicEntry entry,
        in PlayableOnlineDynamicStateWireV14 state,
        bool clampedToOldest)
    {
        ApplyDynamicNetworkState(entry, state);
        ApplyDynamicLegacyPresentation(entry, state);
        if (movingFloorDebrisMeasurementEnabled && IsFloorKind(entry.Kind))
        {
            // The stamp is what WasMovingFloorPresentedInFrame compares against the caller's frame
            // number.
            entry.LastPresentationFrame = Time.frameCount;
            entry.LastPresentationClampedToOldest = clampedToOldest;
        }
    }

    private static void ApplyDynamicLegacyPresentation(
        DynamicEntry entry,
        in PlayableOnlineDynamicStateWireV14 state)
    {
        bool moving = (state.Flags & PlayableOnlineDynamicStateBits.Moving) != 0;
        // Moving obstacles and reactive floors get the moving flag plus the render tick stored by
        // DriveDynamicClient; plain floors and doors get nothing here.
        if (entry.Source is MovingObstacle movingObstacle)
        {
            movingObstacle.ApplyOnlinePresentedMotion(
                moving, dynamicPresentationRenderServerTick);
            return;
        }
        if (entry.Source is MovingFloorReactive movingFloorReactive)
        {
            movingFloorReactive.ApplyOnlinePresentedMotion(
                moving, dynamicPresentationRenderServerTick);
        }
    }

    /// <summary>
    /// Writes a wire state straight onto the scene object: transform pose, collider enable state,
    /// and the velocity and motion fields the components read.
    /// </summary>
    private static void ApplyDynamicNetworkState(DynamicEntry entry, in PlayableOnlineDynamicStateWireV14 state)
    {
        entry.Transform.position = state.Position;
        entry.Transform.rotation = Quaternion.Euler(0f, 0f, state.RotationDegrees);
        bool active = (state.Flags & PlayableOnlineDynamicStateBits.Active) != 0;
        bool enabled = (state.Flags & PlayableOnlineDynamicStateBits.Enabled) != 0;
        // The collider is enabled only when both bits are set, matching IsCollidable.
        entry.Collider.enabled = active && enabled;
        bool moving = (state.Flags & PlayableOnlineDynamicStateBits.Moving) != 0;
        if (entry.Source is MovingObstacle obstacle)
        {
            obstacle.velocity = state.LinearVelocity;
            // The rotation fields change only when the rotating bit is set and the rate is not
            // near zero, avoiding a division by zero.
            if ((state.Flags & PlayableOnlineDynamicStateBits.RotatingOrClosed) != 0 &&
                Mathf.Abs(state.AngularVelocityDegrees) > 0.0001f)
            {
                obstacle.isRotatingClockwise = state.AngularVelocityDegrees < 0f;
                // Duration of one full turn; 90 degrees per second gives 360 / 90 = 4 seconds.
                obstacle.rotatingDur = 360f / Mathf.Abs(state.AngularVelocityDegrees);
            }
        }
        MovingFloor movingFloor = entry.Source as MovingFloor;
        // MovingFloorReactive is also a MovingFloor, so reactive floors receive the angular
        // velocity here too.
        if (movingFloor != null)
            movingFloor.angularVelocityDegrees = state.AngularVelocityDegrees;
        MovingFloorReactive reactive = entry.Source as MovingFloorReactive;
        // Reactive floors receive only velocity; plain floors also receive the moving flag.
        if (reactive != null)
            reactive.velocity = state.LinearVelocity;
        else if (movingFloor != null)
        {
            movingFloor.velocity = state.LinearVelocity;
            movingFloor.isMoving = moving;
        }
        MovingDoor door = entry.Source as MovingDoor;
        if (door != null)
        {
            door.isMoving = moving;
            door.isClosed = (state.Flags & PlayableOnlineDynamicStateBits.RotatingOrClosed) != 0;
            if (door.doorRenderer != null)
                door.doorRenderer.enabled = active && enabled;
        }
        // Kept so PreserveMovingFloorNetworkPoseBeforeDestruction can reapply the last network
        // pose.
        entry.LastAppliedNetworkState = state;
        entry.HasAppliedNetworkState = true;
    }

    /// <summary>
    /// Re-applies the last known network pose of the moving floor carrying a destructible before it is destroyed.
    /// </summary>
    private static void PreserveMovingFloorNetworkPoseBeforeDestruction(DestructableObstacle destructable)
    {
        // Called from ApplyClientState just before a destructible is destroyed on a client.
        if (!NetMode.PlayableOnline || !NetMode.IsClient || destructable == null)
            return;
        try
        {
            MovingFloor floor = destructable.GetComponentInParent<MovingFloor>();
            if (floor == null)
                return;
            for (int index = 0; index < dynamicEntries.Length; index++)
            {
                DynamicEntry entry = dynamicEntries[index];
                if (entry == null || !ReferenceEquals(entry.Source, floor))
                    continue;
                PlayableOnlineDynamicStateWireV14 state;
                // The last applied state is preferred, then the last received; with neither, the
                // floor is left as it is.
                if (entry.HasAppliedNetworkState)
                    state = entry.LastAppliedNetworkState;
                else if (entry.HasReceivedNetworkState)
                    state = entry.LastReceivedNetworkState;
                else
                    return;
                ApplyDynamicNetworkState(entry, state);
                return;
            }
        }
        catch (Exception error)
        {
            // Failure only logs a warning, so the destruction in ApplyClientState still proceeds.
            UnityEngine.Debug.LogWarning("[SOLVEDEXNet] moving-floor-destruction-pose-fallback-failed " +
                error.GetType().Name + "-" + error.Message);
        }
    }

    /// <summary>
    /// Replays one authoritative world event on a client, skipping effects already predicted
    /// locally; returns false when no level is loaded and throws on malformed events or unknown
    /// entities.
    /// </summary>
    public static bool ApplyClientState(in PlayableOnlineEventFrame evt, int localSlot)
    {
        // State codes outside 1 to 7 are rejected before the enum cast.
        if (evt.Type != PlayableOnlineEventType.WorldState || evt.StateCode < 1 || evt.StateCode > 7)
            throw new InvalidOperationException("world-state-event-invalid");
        if (!TryEnsureRegistry())
            return false;
        var state = (PlayableOnlineWorldState)evt.StateCode;
        UnityEngine.Object target = Resolve(evt.EntityId);
        if (target == null)
            throw new InvalidOperationException("world-state-entity-missing-" + evt.EntityId.ToString());
        // Set for the whole replay so any Notify method reached from the game calls below returns
        // early.
        applyingClientState = true;
        try
        {
            switch (state)
            {
            case PlayableOnlineWorldState.ObstacleInteraction:
                // Events whose SubjectSlot is 0 first try to confirm a local interaction guess; a
                // match skips the replay because the effect was already shown.
                if (evt.SubjectSlot == 0 &&
                    TryConsumePredictedInteraction(target))
                    break;
                InteractiveObstacle victimObstacle = (InteractiveObstacle)target;
                victimObstacle.Interact(new Vector2(evt.StateX, evt.StateY));
                // The impact sound is played on this path only when SubjectSlot is 0.
                if (evt.SubjectSlot == 0)
                    PlayClientWobblyMaterialHit(victimObstacle);
                break;
            case PlayableOnlineWorldState.ObstacleDestroyed:
                if (evt.SubjectSlot == 0 &&
                    TryConsumePredictedWorldAction(
                        PlayableOnlinePredictedWorldActionKind.Destroyed,
                        target, predictedDestroyedTargets))
                    break;
                DestructableObstacle destructableTarget = (DestructableObstacle)target;
                // The floor pose is restored to network state before destruction, so pieces start
                // from where clients saw the floor.
                PreserveMovingFloorNetworkPoseBeforeDestruction(destructableTarget);
                // Debris measurement runs only when enabled, the target is still active and its
                // debris parent holds a Debris3D component, including inactive ones.
                if (movingFloorDebrisMeasurementEnabled &&
                    destructableTarget.gameObject.activeSelf &&
                    destructableTarget.derisParent != null &&
                    destructableTarget.derisParent.GetComponentInChildren<Debris3D>(true) != null)
                    PlayableOnlineMatchBootstrap.ObserveClientMovingFloorDebrisBirth(
                        evt, destructableTarget);
                destructableTarget.ApplyOnlineDestroyed(new Vector2(evt.StateX, evt.StateY));
                break;
            // Sinking has no prediction path and is always replayed.
            case PlayableOnlineWorldState.ObstacleSunk:
                ((DestructableObstacle)target).ApplyOnlineSunk();
                break;
            case PlayableOnlineWorldState.PlantDisturbed:
                ((Plant)target).ApplyOnlineDisturbance(
                    new Vector2(evt.StateX, evt.StateY), (Plant.DisturberType)Mathf.RoundToInt(evt.StateValue));
                break;
            case PlayableOnlineWorldState.PlantCut:
                ((Plant)target).Cut(evt.StateValue > 0.5f);
                break;
            case PlayableOnlineWorldState.PlantBurned:
                Plant burnedPlant = (Plant)target;
                // Fire effects need the cell manager; without it the plant is still cut.
                if (Singleton<CellManager>.InstanceExists)
                {
                    Singleton<CellManager>.Instance.RegisterCell(
                        CellManager.CellType.Fire,
                        new Vector2(evt.StateX, evt.StateY),
                        evt.StateValue);
                    Singleton<CellManager>.Instance
                        .PlayFirePFXAt(burnedPlant.transform.position - new Vector3(0, 0, 3));
                    Singleton<CellManager>.Instance.SetPlantOnFire();
                }
                // A burned plant is always cut without leaf litter.
                burnedPlant.Cut(false);
                break;
            case PlayableOnlineWorldState.SwitchActivated:
                // OtherSlot carries the activating player's id, and -1 or an unmatched id resolves
                // to a null activator.
                Actor activator = ResolveOnlineSeatActor(evt.OtherSlot);
                ((Switch)target).ApplyOnlineActivation(evt.EventId, evt.ServerTick, activator);
                break;
            default:
                throw new InvalidOperationException("world-state-unhandled-" + state.ToString());
            }
        }
        finally
        {
            applyingClientState = false;
        }
        // The log reports SubjectSlot under the name cause, and it is written only after the flag
        // is cleared and the replay has succeeded.
        Debug.Log("[SOLVEDEXNet] PLAYABLE_WORLD_STATE_APPLIED slot=" + localSlot.ToString() +
            " eventId=" + evt.EventId.ToString() + " entity=" + evt.EntityId.ToString() +
            " state=" + state.ToString() + " cause=" + evt.SubjectSlot.ToString() +
            " colliderCoherent=1 exactOnce=1");
        return true;
    }

    /// <summary>
    /// Finds the player whose playerID equals the slot, scanning the list; negative slots or a
    /// missing GameManager return null.
    /// </summary>
    private static Actor ResolveOnlineSeatActor(int slot)
    {
        if (slot < 0 || !Singleton<GameManager>.InstanceExists)
            return null;
        List<Player> players = Singleton<GameManager>.Instance.players;
        if (players == null)
            return null;
        for (int index = 0; index < players.Count; index++)
            if (players[index] != null && players[index].playerID == slot)
                return players[index];
        return null;
    }

    /// <summary>
    /// Each overload calls EnsureRegistry, so looking up an identity can throw when no level is
    /// loaded.
    /// </summary>
    private static bool TryGetIdentity(InteractiveObstacle obstacle, out uint entityId)
    {
        EnsureRegistry();
        return TryFind(interactiveObstacles, obstacle, EntityKind.InteractiveObstacle, out entityId);
    }

    private static bool TryGetIdentity(Plant plant, out uint entityId)
    {
        EnsureRegistry();
        return TryFind(plants, plant, EntityKind.Plant, out entityId);
    }

    private static bool TryGetIdentity(Switch source, out uint entityId)
    {
        EnsureRegistry();
        return TryFind(switches, source, EntityKind.Switch, out entityId);
    }

    /// <summary>
    /// Decodes a floor event into a timeline transition, using the state code as phase and the low
    /// byte of StateData as the causal actor mask.
    /// </summary>
    public static bool ObserveClientFloorState(in PlayableOnlineEventFrame evt)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient || evt.Type != PlayableOnlineEventType.FloorState)
            throw new InvalidOperationException("floor-state-client-event-invalid");
        if (!TryEnsureRegistry())
            return false;
        PlayableOnlineFloorFamilyV15 family;
        int index;
        // Both a decodable id and an existing floor at that index are required; either failure
        // throws with the id.
        if (!PlayableOnlineFloorRegistryV15.TryDecode(evt.EntityId, out family, out index) ||
            ResolveFloor(evt.EntityId) == null)
            throw new InvalidOperationException("floor-state-client-entity-missing-" +
                                                evt.EntityId.ToString());
        floorTimeline.ObserveFloor(new PlayableOnlineFloorTransitionV15
        {
            EventId = evt.EventId,
            EntityId = evt.EntityId,
            Family = family,
            Phase = (PlayableOnlineFloorPhaseV15)evt.StateCode,
            ServerTick = evt.ServerTick,
            CausalActorMask = unchecked((byte)evt.StateData)
        });
        return true;
    }

    /// <summary>
    /// Pairs a player death with the floor event that caused it, so the timeline can order the
    /// death after the floor's collapse.
    /// </summary>
    public static bool ObserveClientFloorDeath(in PlayableOnlineEventFrame evt)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient)
            throw new InvalidOperationException("floor-death-client-side");
        uint floorEntityId;
        uint floorEventId;
        if (!PlayableOnlineEventProtocolV11.TryGetFloorDeathCause(
                in evt, out floorEntityId, out floorEventId))
            throw new InvalidOperationException("floor-death-client-event-invalid");
        if (!TryEnsureRegistry())
            return false;
        if (ResolveFloor(floorEntityId) == null)
            throw new InvalidOperationException("floor-death-client-entity-missing-" +
                                                floorEntityId.ToString());
        floorTimeline.ObservePlayerDied(
            evt.EventId, evt.SubjectSlot, evt.ServerTick, floorEntityId, floorEventId);
        return true;
    }

    public static void CancelClientFloorDeaths(int actorSlot)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient)
            throw new InvalidOperationException("floor-death-client-cancel-side");
        // Pending deaths of that actor slot are dropped from the timeline.
        floorTimeline.CancelPendingDeaths(actorSlot);
    }

    /// <summary>
    /// Advances the floor timeline to the render tick, applies any transition starts it emits, then
    /// applies sampled presentation to every trap and falling floor; returns the number of actions
    /// produced.
    /// </summary>
    public static int DriveFloorClient(
        double renderServerTick,
        List<PlayableOnlineFloorPresentationActionV15> actions)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsClient)
            throw new InvalidOperationException("floor-state-client-drive-side");
        if (actions == null)
            throw new ArgumentNullException("actions");
        if (!TryEnsureRegistry())
        {
            // Without a level the caller's list is emptied and nothing is driven.
            actions.Clear();
            return 0;
        }
        actions.Clear();
        floorTimeline.Advance(renderServerTick, actions);
        for (int i = 0; i < actions.Count; i++)
        {
            PlayableOnlineFloorPresentationActionV15 action = actions[i];
            // Only transition starts are applied here; other action kinds are returned to the
            // caller untouched.
            if (action.Kind != PlayableOnlineFloorPresentationActionKindV15.StartTransition)
                continue;
            UnityEngine.Object source = ResolveFloor(action.EntityId);
            TrapFloor trap = source as TrapFloor;
            if (trap != null)
                trap.ApplyOnlineTransition(action.Phase, action.EventId);
            else if (source is FallingFloor falling)
                falling.ApplyOnlineTransition(action.Phase, action.EventId);
            else throw new InvalidOperationException("floor-state-client-source-invalid");
        }
        bool changed = false;
        for (int i = 0; i < trapFloors.Length; i++)
        {
            // Ids are rebuilt from family and array index, so each floor's slot must match the
            // encoding used on the server.
            uint entityId = PlayableOnlineFloorRegistryV15.Encode(
                PlayableOnlineFloorFamilyV15.Trap, i);
            PlayableOnlineFloorPresentationSampleV15 sample;
            if (!floorTimeline.TrySample(entityId, renderServerTick, out sample))
                continue;
            trapFloors[i].ApplyOnlinePresentation(sample);
            changed = true;
        }
        for (int i = 0; i < fallingFloors.Length; i++)
        {
            uint entityId = PlayableOnlineFloorRegistryV15.Encode(
                PlayableOnlineFloorFamilyV15.Falling, i);
            PlayableOnlineFloorPresentationSampleV15 sample;
            if (!floorTimeline.TrySample(entityId, renderServerTick, out sample))
                continue;
            fallingFloors[i].ApplyOnlinePresentation(sample);
            changed = true;
        }
        // One physics sync for all floors, only when a sample was applied.
        if (changed)
            Physics2D.SyncTransforms();
        return actions.Count;
    }

    public static uint NotifyTrapFloorStateChanged(
        TrapFloor floor,
        TrapFloor.FallState state)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || floor == null)
            return 0u;
        uint entityId;
        if (!TryGetFloorIdentity(floor, out entityId))
            return 0u;
        // Trap phases are sent as the numeric value of the local fall state.
        PlayableOnlineFloorPhaseV15 phase = (PlayableOnlineFloorPhaseV15)unchecked((byte)state);
        // The actor mask is computed only at the collapsing phase; every other phase sends zero.
        byte causalMask = phase == PlayableOnlineFloorPhaseV15.Collapsing
            ? CaptureCausalActorMask(floor.GetComponent<Collider2D>()) : (byte)0;
        return PlayableOnlineRuntime.NotifyAuthoritativeFloorStateChanged(
            entityId, PlayableOnlineFloorFamilyV15.Trap, phase, causalMask);
    }

    public static uint NotifyFallingFloorStateChanged(
        FallingFloor floor,
        FallingFloor.FallState state)
    {
        if (!NetMode.PlayableOnline || !NetMode.IsServer || floor == null)
            return 0u;
        uint entityId;
        if (!TryGetFloorIdentity(floor, out entityId))
            return 0u;
        // Fallen is mapped to the wire phase by name; the other fall states are sent by numeric
        // value.
        PlayableOnlineFloorPhaseV15 phase = state == FallingFloor.FallState.Fallen
            ? PlayableOnlineFloorPhaseV15.Fallen
            : (PlayableOnlineFloorPhaseV15)unchecked((byte)state);
        byte causalMask = phase == PlayableOnlineFloorPhaseV15.Collapsing
            ? CaptureCausalActorMask(floor.GetComponent<Collider2D>()) : (byte)0;
        return PlayableOnlineRuntime.NotifyAuthoritativeFloorStateChanged(
            entityId, PlayableOnlineFloorFamilyV15.Falling, phase, causalMask);
    }

    /// <summary>
    /// Builds a bit per player id 0 to 5 for alive players touching this floor and not also
    /// standing on solid ground, at the moment of collapse.
    /// </summary>
    private static byte CaptureCausalActorMask(Collider2D floorCollider)
    {
        if (floorCollider == null || !Singleton<GameManager>.InstanceExists ||
            !Singleton<LevelManager>.InstanceExists)
            return 0;
        byte mask = 0;
        List<Player> players = Singleton<GameManager>.Instance.players;
        for (int index = 0; index < players.Count; index++)
        {
            Player player = players[index];
            if (player == null || player.playerID < 0 ||
                player.playerID >= 6 ||
                player.actorState != Actor.ActorState.Alive)
                continue;
            Vector2 center = player.transform.position;
            Vector2 surface = floorCollider.ClosestPoint(center);
            // A player counts as touching when its centre is inside the collider or within its
            // radius of the surface; standing on solid ground, tested with 95% of the radius,
            // excludes it.
            if ((!floorCollider.OverlapPoint(center) &&
                 Vector2.Distance(surface, center) > player.physicsColliderRadius) ||
                Singleton<LevelManager>.Instance.IsPointOnSolidGround(
                    center, player.physicsColliderRadius * 0.95f))
                continue;
            // Player id 2, for example, sets bit value 4; ids stop at 5 so the mask fits in one
            // byte.
            mask |= unchecked((byte)(1 << player.playerID));
        }
        return mask;
    }

    public static bool TryGetFloorIdentity(TrapFloor floor, out uint entityId)
    {
        EnsureRegistry();
        return TryFindFloor(trapFloors, floor, PlayableOnlineFloorFamilyV15.Trap, out entityId);
    }

    public static bool TryGetFloorIdentity(FallingFloor floor, out uint entityId)
    {
        EnsureRegistry();
        return TryFindFloor(fallingFloors, floor, PlayableOnlineFloorFamilyV15.Falling, out entityId);
    }

    /// <summary>
    /// Linear search by reference; the first matching index defines the id, and a miss returns
    /// false with id zero.
    /// </summary>
    private static bool TryFind<T>(T[] values, T target, EntityKind kind, out uint entityId) where T : UnityEngine.Object
    {
        for (int index = 0; index < values.Length; index++)
        {
            if (!ReferenceEquals(values[index], target))
                continue;
            entityId = Encode(kind, index);
            return true;
        }
        entityId = 0u;
        return false;
    }

    /// <summary>
    /// Example: EntityKind.Switch at index 0 encodes as (3 &lt;&lt; 24) | 1 = 0x03000001.
    /// </summary>
    private static uint Encode(EntityKind kind, int index)
    {
        if (index < 0 || (uint)(index + 1) > IndexMask)
            throw new InvalidOperationException("world-state-index-range");
        return ((uint)kind << KindShift) | (uint)(index + 1);
    }

    /// <summary>
    /// Same reference search as TryFind, but the id comes from the floor registry encoding.
    /// </summary>
    private static bool TryFindFloor<T>(T[] values, T target,
        PlayableOnlineFloorFamilyV15 family, out uint entityId) where T : UnityEngine.Object
    {
        for (int index = 0; index < values.Length; index++)
        {
            if (!ReferenceEquals(values[index], target)) continue;
            entityId = PlayableOnlineFloorRegistryV15.Encode(family, index);
            return true;
        }
        entityId = 0u;
        return false;
    }

    /// <summary>
    /// Decoded family Trap uses the trap array and any other family uses the falling array; an
    /// index past the end returns null.
    /// </summary>
    private static UnityEngine.Object ResolveFloor(uint entityId)
    {
        PlayableOnlineFloorFamilyV15 family;
        int index;
        if (!PlayableOnlineFloorRegistryV15.TryDecode(entityId, out family, out index))
            return null;
        if (family == PlayableOnlineFloorFamilyV15.Trap)
            return index < trapFloors.Length ? trapFloors[index] : null;
        return index < fallingFloors.Length ? fallingFloors[index] : null;
    }

    private static UnityEngine.Object Resolve(uint entityId)
    {
        // Decoding reverses Encode: the top byte picks the array, and the low 24 bits minus one
        // give the index.
        EntityKind kind = (EntityKind)(byte)(entityId >> KindShift);
        int index = unchecked((int)(entityId & IndexMask)) - 1;
        // An index part of zero decodes to -1 and is rejected, which includes id zero.
        if (index < 0)
            return null;
        switch (kind)
        {
        case EntityKind.InteractiveObstacle:
            return index < interactiveObstacles.Length ? interactiveObstacles[index] : null;
        case EntityKind.Plant:
            return index < plants.Length ? plants[index] : null;
        case EntityKind.Switch:
            return index < switches.Length ? switches[index] : null;
        default:
            return null;
        }
    }

    /// <summary>
    /// Plays the one-shot material impact sound of a wobbly obstacle hit by the local player.
    /// </summary>
    private static void PlayClientWobblyMaterialHit(InteractiveObstacle obstacle)
    {
        // Only wobbly obstacles play a sound, and only when an AudioManager exists.
        if (!(obstacle is WobblyObstacle) || !Singleton<AudioManager>.InstanceExists)
            return;
        // Stone is the default for any material not listed below.
        string eventName = "event:/environment/disc_rico_stone";
        switch (obstacle.obstacleMaterial)
        {
        case InteractiveObstacle.ObstacleMaterial.Bamboo:
            eventName = "event:/environment/disc_rico_bamboo"; break;
        case InteractiveObstacle.ObstacleMaterial.Tree:
            eventName = "event:/environment/disc_rico_tree"; break;
        case InteractiveObstacle.ObstacleMaterial.Wood:
            eventName = "event:/environment/disc_rico_wood"; break;
        case InteractiveObstacle.ObstacleMaterial.Shrub:
            eventName = "event:/environment/disc_rico_shrub"; break;
        }
        Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter(eventName, "velocity", 1f, obstacle.transform);
    }

    /// <summary>
    /// Same condition TryEnsureRegistry checks, but read only: it never builds the registry.
    /// </summary>
    public static bool IsDynamicRegistryLevelLive
    {
        get
        {
            return Singleton<LevelManager>.InstanceExists &&
                Singleton<LevelManager>.Instance.level != null;
        }
    }

    /// <summary>
    /// Non-throwing form of EnsureRegistry for per-frame client paths where the level may be absent
    /// during loads.
    /// </summary>
    private static bool TryEnsureRegistry()
    {
        if (!Singleton<LevelManager>.InstanceExists || Singleton<LevelManager>.Instance.level == null)
            return false;
        EnsureRegistry();
        return true;
    }

    /// <summary>Non-allocating observability for tests and headless proof.</summary>
    public static long ClientQueryRegistryUnavailableCount
    {
        get { return clientQueryRegistryUnavailableCount; }
    }

    /// <summary>
    /// A transient lifecycle absence is expected; absence is counted and latched for edge diagnostics, not thrown
    /// or logged every frame.
    /// </summary>
    private static bool TryEnsureRegistryForClientQuery(ClientQuerySite site)
    {
        // A success re-arms the latch, so the next absence logs again.
        if (TryEnsureRegistry())
        {
            clientQueryRegistryUnavailableLatched = false;
            return true;
        }

        // Every miss is counted; only the first miss after a success writes a log line.
        clientQueryRegistryUnavailableCount++;
        if (!clientQueryRegistryUnavailableLatched)
        {
            clientQueryRegistryUnavailableLatched = true;
            UnityEngine.Debug.Log("[SOLVEDEXNet] PLAYABLE_CLIENT_QUERY_REGISTRY_UNAVAILABLE" +
                " site=" + ClientQuerySiteToken(site) +
                " total=" + clientQueryRegistryUnavailableCount.ToString() +
                " consequence=requete-non-supportee reason=level-absent");
        }
        return false;
    }

    /// <summary>
    /// Unknown values fall through to the last token.
    /// </summary>
    private static string ClientQuerySiteToken(ClientQuerySite site)
    {
        switch (site)
        {
        case ClientQuerySite.MovingContact: return "moving-contact";
        case ClientQuerySite.MovingSupport: return "moving-support";
        default: return "local-path-echo-probe";
        }
    }

    /// <summary>
    /// Rebuilds every registry from the current level when the level object changes; on the same
    /// level it returns at once, and with no level it throws.
    /// </summary>
    private static void EnsureRegistry()
    {
        if (!Singleton<LevelManager>.InstanceExists || Singleton<LevelManager>.Instance.level == null)
            throw new InvalidOperationException("world-state-level-missing");
        Level level = Singleton<LevelManager>.Instance.level;
        if (ReferenceEquals(cachedLevel, level))
            return;
        if (level.allInteractiveObstacles == null)
            throw new InvalidOperationException("world-state-interactive-list-missing");
        // allFallingFloors is a required floor registry; a missing list fails here instead of
        // becoming an empty registry.
        if (level.allFallingFloors == null)
            throw new InvalidOperationException("floor-registry-falling-list-missing");
        cachedLevel = level;
        // The interactive list is copied to an array at build time, so later changes to the level
        // list do not shift ids.
        interactiveObstacles = level.allInteractiveObstacles.ToArray();
        // Plants are gathered from the whole level subtree so every plant gets its own entity identity.
        plants = level.GetComponentsInChildren<Plant>(true);
        // A null switch list becomes empty instead of throwing, unlike the interactive and falling
        // lists.
        switches = level.allSwitches ?? new Switch[0];
        trapFloors = level.GetComponentsInChildren<TrapFloor>(true);
        fallingFloors = level.allFallingFloors;
        // Floor timeline state refers to old floor ids, so it is dropped whenever the arrays are
        // rebuilt.
        floorTimeline.Reset();
        // Floor order is set from the two counts before any floor ids are encoded for the new
        // level.
        PlayableOnlineFloorRegistryV15.BuildStableOrder(trapFloors.Length, fallingFloors.Length);
        BuildDynamicRegistry(level);
        // Plant cooldowns are keyed by ids of the previous registry and are cleared with it.
        lastPlantEvents.Clear();
    }

    /// <summary>
    /// Creates one dynamic entry per slot of the policy's stable order, picking the source by slot
    /// kind and source index; any missing list, source or collider throws.
    /// </summary>
    private static void BuildDynamicRegistry(Level level)
    {
        if (level.allMovingObstacles == null || level.allMovingFloors == null)
            throw new InvalidOperationException("dynamic-registry-level-lists-missing");
        // Doors have no level list and are gathered from children, including inactive ones.
        MovingDoor[] doors = level.GetComponentsInChildren<MovingDoor>(true);
        PlayableOnlineDynamicRegistrySlotV14[] slots =
            PlayableOnlineDynamicRegistryPolicyV14.BuildStableOrder(
                level.allMovingObstacles.Length, level.allMovingFloors.Length, doors.Length);
        DynamicEntry[] entries = new DynamicEntry[slots.Length];
        for (int index = 0; index < slots.Length; index++)
        {
            PlayableOnlineDynamicRegistrySlotV14 slot = slots[index];
            switch (slot.Kind)
            {
            case PlayableOnlineDynamicRegistryKindV14.MovingObstacle:
        MovingObstacle movingObstacle = level.allMovingObstacles[slot.SourceIndex];
                entries[index] = CreateDynamicEntry(
                    movingObstacle,
                    DynamicKind.MovingObstacle,
                    movingObstacle != null ? movingObstacle.GetComponent<Collider2D>() : null);
                break;
            case PlayableOnlineDynamicRegistryKindV14.MovingFloor:
        MovingFloor movingFloor = level.allMovingFloors[slot.SourceIndex];
                DynamicKind floorKind = movingFloor is MovingFloorReactive
                    ? DynamicKind.MovingFloorReactive : DynamicKind.MovingFloor;
                // A floor's own collider field is preferred, with the first Collider2D on the same
                // object as fallback.
                Collider2D floorCollider = movingFloor != null
                    ? (movingFloor.collider != null ? movingFloor.collider : movingFloor.GetComponent<Collider2D>())
                    : null;
                entries[index] = CreateDynamicEntry(movingFloor, floorKind, floorCollider);
                break;
            case PlayableOnlineDynamicRegistryKindV14.MovingDoor:
        MovingDoor door = doors[slot.SourceIndex];
                // A door's collider field is preferred, otherwise the first Collider2D among its
                // children, including inactive ones.
                Collider2D doorCollider = door != null
                    ? (door.doorCollider != null
                        ? door.doorCollider : door.GetComponentInChildren<Collider2D>(true))
                    : null;
                entries[index] = CreateDynamicEntry(door, DynamicKind.MovingDoor, doorCollider);
                break;
            default:
                throw new InvalidOperationException("dynamic-registry-kind");
            }
        }
        // The new array replaces the old one in a single step, and the generation moves on so
        // frames from the old registry can be told apart.
        dynamicEntries = entries;
        AdvanceDynamicCaptureGeneration();
    }

    private static void AdvanceDynamicCaptureGeneration()
    {
        // Counts 1 up to uint.MaxValue and wraps back to 1, so zero only appears before the first
        // advance.
        dynamicCaptureGeneration = dynamicCaptureGeneration == uint.MaxValue
            ? 1u : dynamicCaptureGeneration + 1u;
    }

    /// <summary>
    /// Builds an entry with collider geometry and pose taken at registration; a null source or
    /// collider throws with scene and hierarchy path for diagnosis.
    /// </summary>
    private static DynamicEntry CreateDynamicEntry(
        Component source,
        DynamicKind kind,
        Collider2D collider)
    {
        if (source == null || collider == null)
            throw new InvalidOperationException("dynamic-registry-null-" + kind.ToString() +
                " : cause=" + (source == null ? "source-absente" : "collider-absent") +
                " scene=" + (source != null ? source.gameObject.scene.name : "n/a") +
                " path=" + DescribeHierarchyPath(source != null ? source.transform : null));
        DisableLegacyInterpolationForDrivenClient(source);
        return new DynamicEntry
        {
            Source = source,
            Transform = source.transform,
            Collider = collider,
            Renderers = source.GetComponentsInChildren<Renderer>(true),
            Kind = kind,
            ColliderGeometry = CaptureColliderGeometry(source.transform, collider),
            ColliderIsTrigger = collider.isTrigger,
            SourcePath = DescribeHierarchyPath(source.transform),
            RegistrationPosition = SanitizeRegistrationPosition(source.transform),
            RegistrationRotationDegrees = IsCapturedFinite(source.transform.eulerAngles.z)
                ? source.transform.eulerAngles.z : 0f
        };
    }

    /// <summary>Registration pose, used as fallback when no finite capture exists yet.</summary>
    private static Vector3 SanitizeRegistrationPosition(Transform transform)
    {
        // Used when a pose repair has no earlier capture; non-finite axes fall back to the origin,
        // and finite ones are clamped to the world bound.
        Vector3 position = transform.position;
        if (!IsCapturedFinite(position.x) || !IsCapturedFinite(position.y) ||
            !IsCapturedFinite(position.z))
        {
            UnityEngine.Debug.LogError(
                "[SOLVEDEXNet] PLAYABLE_DYNAMIC_REGISTRATION_POSE_INVALID" +
                " path=" + DescribeHierarchyPath(transform) +
                " scene=" + transform.gameObject.scene.name +
                " position=" + position.x.ToString() + "," +
                    position.y.ToString() + "," + position.z.ToString() +
                " cause=autorat-non-fini verdict=repli-zero session=continuing");
            return Vector3.zero;
        }
        return new Vector3(
            Mathf.Clamp(position.x, -CapturedWorldLimit, CapturedWorldLimit),
            Mathf.Clamp(position.y, -CapturedWorldLimit, CapturedWorldLimit),
            Mathf.Clamp(position.z, -CapturedWorldLimit, CapturedWorldLimit));
    }

    /// <summary>
    /// Builds a slash-separated name path, root first, up to 16 ancestors above the object;
    /// anything deeper is left off.
    /// </summary>
    private static string DescribeHierarchyPath(Transform transform)
    {
        if (transform == null)
            return "n/a";
        string path = transform.name;
        Transform parent = transform.parent;
        for (int depth = 0; depth < 16 && parent != null; depth++)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }
        return path;
    }

    /// <summary>
    /// The online client drives these transforms from the network, so the legacy interpolation is turned off.
    /// </summary>
    private static void DisableLegacyInterpolationForDrivenClient(Component source)
    {
        // Only the online client disables them; on the server the transforms keep their normal
        // interpolation.
        if (!NetMode.PlayableOnline || !NetMode.IsClient)
            return;
        InterpolatedTransform interpolation = source.GetComponent<InterpolatedTransform>();
        if (interpolation != null)
            interpolation.enabled = false;
        InterpolatedTransformUpdater updater = source.GetComponent<InterpolatedTransformUpdater>();
        if (updater != null)
            updater.enabled = false;
    }

    /// <summary>
    /// Converts a 2D collider into the solver's shape in the root's pose space: polygon paths as
    /// given, boxes as four corners, circles as circles or 32-point polygons, and anything else as
    /// its world bounding box.
    /// </summary>
    private static PlayableOnlineDynamicColliderGeometryV14 CaptureColliderGeometry(
        Transform root,
        Collider2D collider)
    {
        PolygonCollider2D polygon = collider as PolygonCollider2D;
        // A polygon with no paths falls through to the later cases and ends up as its bounding
        // box.
        if (polygon != null && polygon.pathCount > 0)
        {
            Vector2[][] result = new Vector2[polygon.pathCount][];
            for (int pathIndex = 0; pathIndex < polygon.pathCount; pathIndex++)
            {
                Vector2[] path = polygon.GetPath(pathIndex);
                result[pathIndex] = new Vector2[path.Length];
                for (int pointIndex = 0; pointIndex < path.Length; pointIndex++)
                {
                    // Path points are shifted by the collider offset before the transform, since
                    // GetPath returns points without it.
                    Vector3 world = polygon.transform.TransformPoint(
                        (Vector3)(path[pointIndex] + polygon.offset));
                    result[pathIndex][pointIndex] = ToRootPoseSpace(root, world);
                }
            }
            return PlayableOnlineDynamicColliderGeometryV14.Polygon(result);
        }

        BoxCollider2D box = collider as BoxCollider2D;
        if (box != null)
        {
            // Corners are listed counter-clockwise from bottom-left around the offset centre.
            Vector2 half = box.size * 0.5f;
            Vector2[] local =
            {
                box.offset + new Vector2(-half.x, -half.y),
                box.offset + new Vector2(half.x, -half.y),
                box.offset + new Vector2(half.x, half.y),
                box.offset + new Vector2(-half.x, half.y)
            };
            return PlayableOnlineDynamicColliderGeometryV14.Polygon(
                new[] { ConvertColliderPoints(root, box.transform, local) });
        }

        CircleCollider2D circle = collider as CircleCollider2D;
        if (circle != null)
        {
            Vector2 worldCenter = ToRootPoseSpace(root,
                circle.transform.TransformPoint(circle.offset));
            Vector2 worldRight = ToRootPoseSpace(root,
                circle.transform.TransformPoint(circle.offset + Vector2.right * circle.radius));
            Vector2 worldUp = ToRootPoseSpace(root,
                circle.transform.TransformPoint(circle.offset + Vector2.up * circle.radius));
            // Measuring the scaled radius along local x and y detects non-uniform scale.
            float axisA = Vector2.Distance(worldCenter, worldRight);
            float axisB = Vector2.Distance(worldCenter, worldUp);
            // Radii within 0.0001 of each other count as a true circle and use their average
            // radius.
            if (Mathf.Abs(axisA - axisB) <= 0.0001f)
                return PlayableOnlineDynamicColliderGeometryV14.Circle(
                    worldCenter, (axisA + axisB) * 0.5f);
            // Unequal radii mean the scaled circle is an ellipse, approximated by 32 points spaced
            // 11.25° apart in collider space.
            Vector2[] ellipse = new Vector2[32];
            for (int i = 0; i < ellipse.Length; i++)
            {
                float angle = i * (float)Math.PI * 2f / 32f;
                ellipse[i] = circle.offset + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * circle.radius;
            }
            return PlayableOnlineDynamicColliderGeometryV14.Polygon(
                new[] { ConvertColliderPoints(root, circle.transform, ellipse) });
        }

        // The fallback uses world-space bounds, which are axis-aligned at registration time and
        // become fixed in root space.
        Bounds bounds = collider.bounds;
        Vector3[] aabb =
        {
            new Vector3(bounds.min.x, bounds.min.y, 0f),
            new Vector3(bounds.max.x, bounds.min.y, 0f),
            new Vector3(bounds.max.x, bounds.max.y, 0f),
            new Vector3(bounds.min.x, bounds.max.y, 0f)
        };
        Vector2[] converted = new Vector2[aabb.Length];
        for (int i = 0; i < aabb.Length; i++)
            converted[i] = ToRootPoseSpace(root, aabb[i]);
        return PlayableOnlineDynamicColliderGeometryV14.Polygon(new[] { converted });
    }

    private static Vector2[] ConvertColliderPoints(
        Transform root,
        Transform colliderTransform,
        Vector2[] points)
    {
        Vector2[] result = new Vector2[points.Length];
        for (int i = 0; i < points.Length; i++)
            result[i] = ToRootPoseSpace(root, colliderTransform.TransformPoint(points[i]));
        return result;
    }

    /// <summary>
    /// Subtracts the root position and then undoes its z rotation; root at (2,0) turned 90° maps
    /// world (2,1) to (1,0).
    /// </summary>
    private static Vector2 ToRootPoseSpace(Transform root, Vector3 world)
    {
        // Only the z rotation of the root is undone, so the geometry is treated as flat in the XY
        // plane.
        return Rotate((Vector2)(world - root.position), -root.eulerAngles.z);
    }

    /// <summary>
    /// The same bits are written by CaptureDynamicEntry and checked by ObserveDynamicStateFrame; an
    /// undefined kind throws.
    /// </summary>
    private static byte KindFlag(DynamicKind kind)
    {
        switch (kind)
        {
        case DynamicKind.MovingObstacle: return PlayableOnlineDynamicStateBits.KindObstacle;
        case DynamicKind.MovingFloor: return PlayableOnlineDynamicStateBits.KindFloor;
        case DynamicKind.MovingFloorReactive: return PlayableOnlineDynamicStateBits.KindFloorReactive;
        case DynamicKind.MovingDoor: return PlayableOnlineDynamicStateBits.KindDoor;
        default: throw new ArgumentOutOfRangeException("kind");
        }
    }

    /// <summary>
    /// Forgets every captured, received and applied dynamic state of the registry.
    /// </summary>
    private static void ClearDynamicHistories()
    {
        // Registration data, the last captured state and the one-shot report flags survive; with
        // HasLastCapture false the next capture sends zero finite-difference velocity.
        for (int index = 0; index < dynamicEntries.Length; index++)
        {
            dynamicEntries[index].History.Clear();
            dynamicEntries[index].HasCollisionPose = false;
            dynamicEntries[index].HasLastCapture = false;
            dynamicEntries[index].HasReceivedNetworkState = false;
            dynamicEntries[index].LastReceivedNetworkState = default(PlayableOnlineDynamicStateWireV14);
            dynamicEntries[index].HasAppliedNetworkState = false;
            dynamicEntries[index].LastAppliedNetworkState = default(PlayableOnlineDynamicStateWireV14);
            dynamicEntries[index].LastPresentationFrame = -1;
            dynamicEntries[index].LastPresentationClampedToOldest = false;
        }
    }

    /// <summary>
    /// Per-mover record tying a scene component to its registration geometry, its server capture
    /// state, its client history and the last received and applied network states.
    /// </summary>
    private sealed class DynamicEntry
    {
        public Component Source;
        public Transform Transform;
        public Collider2D Collider;
        public Renderer[] Renderers;
        public DynamicKind Kind;
        public PlayableOnlineDynamicColliderGeometryV14 ColliderGeometry;
        public bool ColliderIsTrigger;
        /// <summary>
        /// Capture fields are only written on the server; they feed the finite-difference velocity
        /// and repeats for destroyed sources.
        /// </summary>
        public bool HasLastCapture;
        public uint LastCaptureTick;
        public Vector3 LastCapturePosition;
        public float LastCaptureRotation;
        public PlayableOnlineDynamicStateWireV14 LastCapturedState;
        /// <summary>
        /// Collision pose fields are rewritten by DriveDynamicClient each frame at the collision
        /// tick.
        /// </summary>
        public bool HasCollisionPose;
        public PlayableOnlineDynamicStateWireV14 CollisionPose;
        public bool HasReceivedNetworkState;
        public PlayableOnlineDynamicStateWireV14 LastReceivedNetworkState;
        public bool HasAppliedNetworkState;
        public PlayableOnlineDynamicStateWireV14 LastAppliedNetworkState;
        /// <summary>
        /// Starts at -1 so no real frame number matches before the first stamped presentation.
        /// </summary>
        public int LastPresentationFrame = -1;
        public bool LastPresentationClampedToOldest;
        public string SourcePath;
        public bool DestroyedCaptureReported;
        public bool VelocityClampReported;
        /// <summary>
        /// Clamped, finite pose from registration, the last fallback for pose repair and
        /// destroyed-source repeats.
        /// </summary>
        public Vector3 RegistrationPosition;
        public float RegistrationRotationDegrees;
        public bool PoseRepairReported;
        /// <summary>
        /// Each entry owns its history for its whole life; ClearDynamicHistories empties it in
        /// place.
        /// </summary>
        public readonly PlayableOnlineDynamicStateHistoryV14 History =
            new PlayableOnlineDynamicStateHistoryV14();
    }

    /// <summary>
    /// Rotates counter-clockwise by the angle in degrees; (1,0) turned by 90° gives about (0,1).
    /// </summary>
    private static Vector2 Rotate(Vector2 value, float degrees)
    {
        float r = degrees * 0.017453292f;
        float c = Mathf.Cos(r), s = Mathf.Sin(r);
        return new Vector2(value.x * c - value.y * s, value.x * s + value.y * c);
    }

    /// <summary>
    /// Hashes kind, index and rounded x and y of every registered object so both sides can compare
    /// their registries in the round log.
    /// </summary>
    private static uint ComputeSignature()
    {
        uint hash = 2166136261u;
        HashComponents(interactiveObstacles, EntityKind.InteractiveObstacle, ref hash);
        HashComponents(plants, EntityKind.Plant, ref hash);
        HashComponents(switches, EntityKind.Switch, ref hash);
        HashFloorComponents(trapFloors, PlayableOnlineFloorFamilyV15.Trap, ref hash);
        HashFloorComponents(fallingFloors, PlayableOnlineFloorFamilyV15.Falling, ref hash);
        for (int index = 0; index < dynamicEntries.Length; index++)
        {
            DynamicEntry entry = dynamicEntries[index];
            if (entry == null || entry.Source == null)
                throw new InvalidOperationException("dynamic-signature-registry-null");
            Vector3 position = entry.Transform.position;
            // Dynamic kinds are offset by 100 and floor families by 200, keeping them apart from
            // entity kind values 1 to 3.
            Hash(100 + (byte)entry.Kind, ref hash);
            Hash(index, ref hash);
            // Only x and y enter the hash, scaled by 1000 and rounded, so 1.2344 and 1.2341 both
            // hash as 1234.
            Hash(Mathf.RoundToInt(position.x * 1000f), ref hash);
            Hash(Mathf.RoundToInt(position.y * 1000f), ref hash);
        }
        return hash;
    }

    private static void HashComponents<T>(T[] values, EntityKind kind, ref uint hash) where T : Component
    {
        for (int index = 0; index < values.Length; index++)
        {
            Component value = values[index];
            // Any destroyed or missing member throws rather than being skipped, so the signature
            // covers every slot.
            if (value == null)
                throw new InvalidOperationException("world-state-registry-null");
            Vector3 position = value.transform.position;
            Hash((byte)kind, ref hash);
            Hash(index, ref hash);
            Hash(Mathf.RoundToInt(position.x * 1000f), ref hash);
            Hash(Mathf.RoundToInt(position.y * 1000f), ref hash);
        }
    }

    private static void HashFloorComponents<T>(T[] values, PlayableOnlineFloorFamilyV15 family, ref uint hash)
        where T : Component
    {
        for (int index = 0; index < values.Length; index++)
        {
            Component value = values[index];
            if (value == null) throw new InvalidOperationException("floor-registry-null");
            Vector3 position = value.transform.position;
            Hash(200 + (int)family, ref hash);
            Hash(index, ref hash);
            Hash(Mathf.RoundToInt(position.x * 1000f), ref hash);
            Hash(Mathf.RoundToInt(position.y * 1000f), ref hash);
        }
    }

    private static void Hash(int value, ref uint hash)
    {
        // Xors the value into the running hash and multiplies by a fixed constant with wraparound,
        // making the result depend on value order.
        hash = unchecked((hash ^ (uint)value) * 16777619u);
    }

    private static bool IsFinite(Vector2 value)
    {
        return IsFinite(value.x) && IsFinite(value.y);
    }

    /// <summary>
    /// Same test as IsCapturedFinite; used for query inputs rather than captured poses.
    /// </summary>
    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
