/*
 * Answers the player motor's environment queries for client-side prediction. It turns Unity
 * Physics2D queries, two layers looked up by name, and the LevelManager singleton into
 * status-tagged results (Supported, Unsupported, Invalid, or an overlap status), so callers check
 * the status before trusting the value. ProbeLocalPath chains the other queries in order: a static
 * overlap test at the current position, a static circle sweep along the forward probe, an
 * opponent-near-path test, and then hazard, bounds, surface and replicated dynamic checks at
 * sampled points. The first check that does not come back clear decides the clearance. Moving
 * contact and moving support are passed straight to PlayableOnlineWorldReplication. The wet-floor
 * and plant layer masks are looked up on first use and kept for the life of the instance.
 */
using UnityEngine;
using SOLVEDEX.Simulation.Motor;

/// <summary>
/// Active client prediction boundary. It delegates physics and level state to existing game systems
/// and keeps native null/destroyed objects outside the deterministic motor.
/// </summary>
internal sealed class ClientPredictionEnvironment : IPlayerMotorEnvironment, IPlayerMotorZoneEnvironment, IPlayerMotorDynamicMapEnvironment, IPlayableOnlineLocalPathEchoEnvironment
{
    /// <summary>
    /// Used three ways: as the extra push-out distance during depenetration, as the minimum gap
    /// below which a push direction is not trusted, and as the smallest radius given to the hazard
    /// query.
    /// </summary>
    private const float OverlapSeparationEpsilon = 0.001f;
    /// <summary>
    /// Added to the physics radius only for the replicated dynamic-object probe, so moving objects
    /// are caught a little before real contact.
    /// </summary>
    private const float DynamicMargin = 0.75f;
    /// <summary>
    /// With 3 samples the fractions are 0, 0.5 and 1, which covers the start, middle and end of the
    /// probe delta.
    /// </summary>
    private const int LocalPathProbeSamples = 3;

    private readonly PlayerMotorConfig config;
    /// <summary>
    /// -1 means the layer has not been looked up yet; 0 means the named layer does not exist, and
    /// the query then reports Unsupported.
    /// </summary>
    private int wetFloorMask = -1;
    private int plantMask = -1;

    internal ClientPredictionEnvironment(in PlayerMotorConfig motorConfig)
    {
        config = motorConfig;
    }

    /// <summary>
    /// Returns the first non-safe classification found along the forward path, and Safe only after
    /// every sample passes every check.
    /// </summary>
    public PlayableOnlineLocalPathEchoClearance ProbeLocalPath(in PlayerMotorState state, Vector2 intendedMove, uint estimatedServerTick, uint remoteSampleServerTick, Vector2 remotePosition, Vector2 remoteVelocity, bool remoteCollidable)
    {
        PlayerMotorState local = state;
        // An estimated server tick of 0 counts as unusable. Remote position and velocity are only
        // validated when the remote player is collidable.
        if (!local.HasFiniteCoreValues() || !IsFinite(intendedMove) || estimatedServerTick == 0u || (remoteCollidable && (!IsFinite(remotePosition) || !IsFinite(remoteVelocity))))
        {
            return PlayableOnlineLocalPathEchoClearance.UnsupportedDynamicAuthority;
        }

        // Only the status of this preview is read; the later checks still start from the unmoved
        // state.position. The radius here is the physics radius shrunk by the overlap inset.
        var preview = ResolveStaticOverlap(state.position, config.physicsRadius - config.overlapRadiusInset, config.obstacleMask);
        if (preview.status != PlayerMotorOverlapStatus.Clear)
        {
            // Depenetration succeeded, so the player is already pressed against static geometry.
            if (preview.status == PlayerMotorOverlapStatus.Resolved || preview.status == PlayerMotorOverlapStatus.ResolvedDepthLimited)
            {
                return PlayableOnlineLocalPathEchoClearance.SharedObstacle;
            }

            // A fault with no collider kind or a static kind gives no usable authority. A player,
            // decoy or dynamic collider counts as non-blocking contact.
            return preview.colliderKind == PlayerMotorColliderKind.None || preview.colliderKind == PlayerMotorColliderKind.StaticEnvironment
                ? PlayableOnlineLocalPathEchoClearance.UnsupportedDynamicAuthority
                : PlayableOnlineLocalPathEchoClearance.NonBlockingContact;
        }

        Vector2 probeDelta = PlayableOnlineLocalPathEchoSafety.ForwardProbeDelta(in state, intendedMove, in config);
        // Destructables and triggers are included, so the sweep reports them too, even though
        // ClassifyCollider may not treat them as static.
        int staticMask = config.collisionMask | config.destructablesMask | config.triggerMask;
        PlayerMotorSweepResult movement = SweepStaticCircle(state.position, config.physicsRadius, probeDelta, staticMask);
        // This catches invalid input and sweeps that hit a non-static collider, because
        // SweepStaticCircle returns the unsupported-hit form for those.
        if (movement.status != PlayerMotorEnvironmentQueryStatus.Supported)
        {
            return PlayableOnlineLocalPathEchoClearance.UnsupportedDynamicAuthority;
        }

        if (movement.hit)
        {
            return movement.colliderKind == PlayerMotorColliderKind.StaticEnvironment
                ? PlayableOnlineLocalPathEchoClearance.SharedObstacle
                : PlayableOnlineLocalPathEchoClearance.NonBlockingContact;
        }

        // The opponent check runs only after the static path is clear, so a wall in the way takes
        // priority over shared occupancy.
        if (PlayableOnlineLocalPathEchoSafety.IsOpponentNearPath(
            state.position, probeDelta, config.physicsRadius,
            remotePosition, remoteVelocity, remoteCollidable,
            remoteSampleServerTick, estimatedServerTick, in config))
        {
            return PlayableOnlineLocalPathEchoClearance.SharedOccupancy;
        }

        for (int i = 0; i < LocalPathProbeSamples; i++)
        {
            // Example: i = 1 gives 1 / 2 = 0.5, so the probe sits at the midpoint of probeDelta.
            float fraction = i / (float)(LocalPathProbeSamples - 1);
            Vector2 probe = state.position + probeDelta * fraction;

            // Hazard is checked before bounds at each sample, so a hazard just past the boundary
            // is reported as UnsafeSurface, not OutOfBounds.
            PlayerMotorBooleanQuery hazard = IsHazardAt(probe, config.physicsRadius);
            if (hazard.status != PlayerMotorEnvironmentQueryStatus.Supported) return PlayableOnlineLocalPathEchoClearance.UnsupportedDynamicAuthority;
            if (hazard.value) return PlayableOnlineLocalPathEchoClearance.UnsafeSurface;

            PlayerMotorBooleanQuery inBounds = IsInBounds(probe);
            if (inBounds.status != PlayerMotorEnvironmentQueryStatus.Supported) return PlayableOnlineLocalPathEchoClearance.UnsupportedDynamicAuthority;
            if (!inBounds.value) return PlayableOnlineLocalPathEchoClearance.OutOfBounds;

            PlayerMotorBooleanQuery wet = IsWetFloorAt(probe);
            PlayerMotorBooleanQuery wadingPlant = IsWadingPlantAt(probe, config.physicsRadius);
            // Both surface queries must be answerable before either value is used. A missing
            // WetFloor or Plant layer makes the whole probe unsupported.
            if (wet.status != PlayerMotorEnvironmentQueryStatus.Supported || wadingPlant.status != PlayerMotorEnvironmentQueryStatus.Supported)
                return PlayableOnlineLocalPathEchoClearance.UnsupportedDynamicAuthority;
            if (wet.value || wadingPlant.value) return PlayableOnlineLocalPathEchoClearance.UnsafeSurface;

            // Uses the radius widened by DynamicMargin and the estimated server tick, so
            // replicated movers are sampled where they should be at that tick.
            PlayerMotorBooleanQuery dynamicQuery = PlayableOnlineWorldReplication.ProbeLocalPathEchoDynamic(
                probe, config.physicsRadius + DynamicMargin, estimatedServerTick, out bool canClassifyContact);
            if (dynamicQuery.status != PlayerMotorEnvironmentQueryStatus.Supported)
            {
                return PlayableOnlineLocalPathEchoClearance.UnsupportedDynamicAuthority;
            }
            if (dynamicQuery.value)
            {
                // A contact that replication cannot classify is downgraded to non-blocking rather
                // than reported as an obstacle.
                return canClassifyContact
                    ? PlayableOnlineLocalPathEchoClearance.DynamicObstacle
                    : PlayableOnlineLocalPathEchoClearance.NonBlockingContact;
            }
        }

        return PlayableOnlineLocalPathEchoClearance.Safe;
    }

    public PlayerMotorMovingContactResult ResolveMovingContact(Vector2 position, float radius, uint serverTick)
    {
        return PlayableOnlineWorldReplication.ResolveMovingContact(position, radius, serverTick);
    }

    public PlayerMotorMovingSupportResult ResolveMovingSupport(Vector2 position, float radius, uint serverTick, int previousSupportId)
    {
        return PlayableOnlineWorldReplication.ResolveMovingSupport(position, radius, serverTick, previousSupportId);
    }

    public PlayerMotorBooleanQuery IsWetFloorAt(Vector2 position)
    {
        if (!IsFinite(position))
        {
            return PlayerMotorBooleanQuery.Invalid();
        }

        if (wetFloorMask < 0)
        {
            int layer = LayerMask.NameToLayer("WetFloor");
            // Example: if the layer index is 8, the mask becomes 1 << 8 = 256. A missing layer
            // (-1) stores 0, and the lookup is not repeated.
            wetFloorMask = layer >= 0 ? 1 << layer : 0;
        }

        if (wetFloorMask == 0)
        {
            return PlayerMotorBooleanQuery.Unsupported();
        }

        return PlayerMotorBooleanQuery.Supported(Physics2D.OverlapPoint(position, wetFloorMask) != null);
    }

    public PlayerMotorBooleanQuery IsWadingPlantAt(Vector2 position, float radius)
    {
        if (!IsFinite(position) || !IsFinite(radius) || radius <= 0.0f)
        {
            return PlayerMotorBooleanQuery.Invalid();
        }

        if (plantMask < 0)
        {
            int layer = LayerMask.NameToLayer("Plant");
            plantMask = layer >= 0 ? 1 << layer : 0;
        }

        // UNITY-04-03: a bounded missing Plant authority is unsupported, not ordinary ground.
        if (plantMask == 0)
        {
            return PlayerMotorBooleanQuery.Unsupported();
        }

        Collider2D hit = Physics2D.OverlapCircle(position, radius, plantMask);
        // OverlapCircle returns a single collider, so only that collider's tag is checked. A
        // plant-layer collider without the Plant tag reads as false.
        return PlayerMotorBooleanQuery.Supported(hit != null && hit.CompareTag("Plant"));
    }

    public PlayerMotorSweepResult SweepStaticCircle(Vector2 start, float radius, Vector2 delta, int layerMask)
    {
        if (!IsFinite(start) || !IsFinite(delta) || !IsFinite(radius) || radius <= 0.0f)
        {
            return new PlayerMotorSweepResult { status = PlayerMotorEnvironmentQueryStatus.Invalid };
        }

        // A zero-length move returns no hit without casting, which also avoids normalizing a zero
        // vector.
        if (delta.sqrMagnitude <= 0.0f)
        {
            return PlayerMotorSweepResult.NoHit();
        }

        RaycastHit2D hit = Physics2D.CircleCast(start, radius, delta.normalized, delta.magnitude, layerMask);
        if (!hit)
        {
            return PlayerMotorSweepResult.NoHit();
        }

        PlayerMotorColliderKind kind = ClassifyCollider(hit.collider);
        // A hit whose collider yields no instance id is reported as Invalid, but the hit geometry
        // is still filled in for the caller.
        int colliderId = hit.collider != null ? hit.collider.GetInstanceID() : 0;
        if (colliderId == 0)
        {
            return new PlayerMotorSweepResult { status = PlayerMotorEnvironmentQueryStatus.Invalid, hit = true, normal = hit.normal, centroid = hit.centroid, point = hit.point, distance = hit.distance, colliderKind = kind };
        }

        // Any non-static kind comes back as an unsupported hit, so the motor does not slide along
        // objects it cannot predict.
        if (kind != PlayerMotorColliderKind.StaticEnvironment)
        {
            return PlayerMotorSweepResult.UnsupportedHit(hit.normal, hit.centroid, hit.point, hit.distance, colliderId, kind);
        }

        return PlayerMotorSweepResult.Hit(hit.normal, hit.centroid, hit.point, hit.distance, colliderId, kind);
    }

    public PlayerMotorOverlapResult ResolveStaticOverlap(Vector2 position, float radius, int layerMask)
    {
        if (!IsFinite(position) || !IsFinite(radius) || radius <= 0.0f)
        {
            // Bad input here gives Unsupported rather than Invalid, with the input position echoed
            // back.
            return new PlayerMotorOverlapResult { status = PlayerMotorOverlapStatus.Unsupported, resolvedPosition = position };
        }

        Vector2 resolved = position;
        int lastColliderId = 0;

        // Each pass pushes the circle out of one overlapping collider. The loop runs at most
        // overlapMaxProcessedDepth times.
        for (int depth = 0; depth < config.overlapMaxProcessedDepth; depth++)
        {
            Collider2D overlapping = Physics2D.OverlapCircle(resolved, radius, layerMask);
            if (overlapping == null)
            {
                // No overlap on the first pass means the original position was already clear. A
                // later pass reports how many pushes were needed.
                return depth == 0
                    ? PlayerMotorOverlapResult.Clear(position)
                    : PlayerMotorOverlapResult.Resolved(resolved, depth, lastColliderId, PlayerMotorColliderKind.StaticEnvironment);
            }

            lastColliderId = overlapping.GetInstanceID();
            PlayerMotorColliderKind kind = ClassifyCollider(overlapping);
            if (lastColliderId == 0)
            {
                return new PlayerMotorOverlapResult { status = PlayerMotorOverlapStatus.Unsupported, resolvedPosition = position };
            }

            // A non-static overlap is not resolved; the fault keeps the original position.
            if (kind != PlayerMotorColliderKind.StaticEnvironment)
            {
                return new PlayerMotorOverlapResult { status = PlayerMotorOverlapStatus.BoundedFault, resolvedPosition = position, processedDepth = depth, colliderId = lastColliderId, colliderKind = kind };
            }

            Vector2 closest = overlapping.ClosestPoint(resolved);
            Vector2 offset = resolved - closest;
            float distance = offset.magnitude;
            bool overlapsPoint = overlapping.OverlapPoint(resolved);

            // When the centre is inside the collider, or too close to its surface, offset has no
            // reliable direction to push along.
            if (!IsFinite(closest) || !IsFinite(distance) || overlapsPoint || distance <= OverlapSeparationEpsilon)
            {
                return new PlayerMotorOverlapResult { status = PlayerMotorOverlapStatus.BoundedFault, resolvedPosition = position, processedDepth = depth, colliderId = lastColliderId, colliderKind = kind };
            }

            // The collider reported an overlap, but its closest point lies outside the circle, so
            // the geometry disagrees and no push is made.
            if (distance > radius + OverlapSeparationEpsilon)
            {
                return new PlayerMotorOverlapResult { status = PlayerMotorOverlapStatus.Unsupported, resolvedPosition = position, processedDepth = depth, colliderId = lastColliderId, colliderKind = kind };
            }

            // Example: radius 0.5 and distance 0.3 give penetration 0.2, so the centre moves 0.201
            // away along the unit offset and ends up about 0.501 from the surface.
            float penetration = Mathf.Max(0.0f, radius - distance);
            resolved += (offset / distance) * (penetration + OverlapSeparationEpsilon);
            if (!IsFinite(resolved))
            {
                return new PlayerMotorOverlapResult { status = PlayerMotorOverlapStatus.Unsupported, resolvedPosition = position, processedDepth = depth, colliderId = lastColliderId, colliderKind = kind };
            }
        }

        // After the last allowed push, one more test runs. If something still overlaps, the
        // original position is returned with ResolvedDepthLimited.
        Collider2D remaining = Physics2D.OverlapCircle(resolved, radius, layerMask);
        return remaining == null
            ? PlayerMotorOverlapResult.Resolved(resolved, config.overlapMaxProcessedDepth, lastColliderId, PlayerMotorColliderKind.StaticEnvironment)
            : new PlayerMotorOverlapResult { status = PlayerMotorOverlapStatus.ResolvedDepthLimited, resolvedPosition = position, processedDepth = config.overlapMaxProcessedDepth, colliderId = remaining.GetInstanceID(), colliderKind = ClassifyCollider(remaining) };
    }

    public PlayerMotorBooleanQuery IsFloorAt(Vector2 position, float radius)
    {
        // Any radius other than exactly 0 is rejected, and Equals also rejects NaN.
        if (!IsFinite(position) || !radius.Equals(0.0f))
        {
            // The floor authority is a single static-layer probe at the listed point.
            return PlayerMotorBooleanQuery.Invalid();
        }

        return PlayerMotorBooleanQuery.Supported(Physics2D.OverlapPoint(position, config.floorMask) != null);
    }

    public PlayerMotorBooleanQuery IsHazardAt(Vector2 position, float radius)
    {
        // Reports Unsupported when there is no LevelManager or no loaded level, instead of
        // guessing that the ground is safe.
        if (!Singleton<LevelManager>.InstanceExists || Singleton<LevelManager>.Instance.level == null)
        {
            return PlayerMotorBooleanQuery.Unsupported();
        }

        // The radius is floored at OverlapSeparationEpsilon, so a zero or negative radius still
        // probes a small area.
        return PlayerMotorBooleanQuery.Supported(Singleton<LevelManager>.Instance.IsPositionOverHazard(position, Mathf.Max(radius, OverlapSeparationEpsilon)));
    }

    public PlayerMotorBooleanQuery IsInBounds(Vector2 position)
    {
        if (!Singleton<LevelManager>.InstanceExists || Singleton<LevelManager>.Instance.levelBoundary == null)
        {
            return PlayerMotorBooleanQuery.Unsupported();
        }

        return PlayerMotorBooleanQuery.Supported(Singleton<LevelManager>.Instance.levelBoundary.OverlapPoint(position));
    }

    /// <summary>
    /// The checks run in a fixed order and the first matching parent component wins. Moving any
    /// check changes how overlapping component types are classified.
    /// </summary>
    private static PlayerMotorColliderKind ClassifyCollider(Collider2D collider)
    {
        if (collider == null)
        {
            return PlayerMotorColliderKind.Unsupported;
        }

        // Gameplay components share the physical wall mask, so they are classified by component
        // before the rigidbody fallback.
        if (collider.GetComponentInParent<Player>() != null)
        {
            return PlayerMotorColliderKind.Player;
        }

        if (collider.GetComponentInParent<Decoy>() != null)
        {
            return PlayerMotorColliderKind.Decoy;
        }

        if (collider.GetComponentInParent<DestructableObstacle>() != null)
        {
            // A solid destructable blocks like a wall; only its trigger colliders are treated as
            // dynamic.
            return collider.isTrigger ? PlayerMotorColliderKind.DynamicOrTrigger : PlayerMotorColliderKind.StaticEnvironment;
        }

        if (collider.GetComponentInParent<MovingObstacle>() != null || collider.GetComponentInParent<MovingFloor>() != null || collider.GetComponentInParent<MovingDoor>() != null)
        {
            return PlayerMotorColliderKind.DynamicBody;
        }

        WobblyObstacle wobbly = collider.GetComponentInParent<WobblyObstacle>();
        if (wobbly != null)
        {
            Rigidbody2D body = collider.attachedRigidbody;
            // The wobbly obstacle counts as static only when the collider is not a trigger, has no
            // rigidbody or a static one, sits on the wobbly transform itself, and the wobbly root
            // is a separate child under that transform.
            bool ordinaryBody = body == null || body.bodyType == RigidbodyType2D.Static;
            bool physicalAnchor = wobbly.root != null && wobbly.root != wobbly.transform && wobbly.root.IsChildOf(wobbly.transform);
            return !collider.isTrigger && ordinaryBody && physicalAnchor && collider.transform == wobbly.transform
                ? PlayerMotorColliderKind.StaticEnvironment
                : PlayerMotorColliderKind.DynamicOrTrigger;
        }

        if (collider.GetComponentInParent<InteractiveObstacle>() != null)
        {
            return collider.isTrigger ? PlayerMotorColliderKind.DynamicOrTrigger : PlayerMotorColliderKind.StaticEnvironment;
        }

        // Plants, falling floors and any remaining trigger are treated as dynamic, whatever body
        // they have.
        if (collider.GetComponentInParent<Plant>() != null || collider.GetComponentInParent<FallingFloor>() != null || collider.isTrigger)
        {
            return PlayerMotorColliderKind.DynamicOrTrigger;
        }

        // For colliders not matched above, a non-static rigidbody makes them dynamic; otherwise
        // they are static environment.
        Rigidbody2D attached = collider.attachedRigidbody;
        return attached != null && attached.bodyType != RigidbodyType2D.Static
            ? PlayerMotorColliderKind.DynamicBody
            : PlayerMotorColliderKind.StaticEnvironment;
    }

    private static bool IsFinite(Vector2 value)
    {
        return IsFinite(value.x) && IsFinite(value.y);
    }

    private static bool IsFinite(float value)
    {
        // Rejects NaN and both infinities, so these values can be passed safely to Physics2D and
        // used in the depenetration arithmetic.
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    PlayableOnlineLocalPathEchoClearance IPlayableOnlineLocalPathEchoEnvironment.ProbeLocalPath(in PlayerMotorState state, Vector2 intendedMove, uint estimatedServerTick, uint remoteSampleServerTick, Vector2 remotePosition, Vector2 remoteVelocity, bool remoteCollidable)
    {
        // The explicit interface member forwards to the public method, so both entry points give
        // the same result.
        return ProbeLocalPath(state, intendedMove, estimatedServerTick, remoteSampleServerTick, remotePosition, remoteVelocity, remoteCollidable);
    }
}
