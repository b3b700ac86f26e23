using System.Threading.Tasks;
using SOLVEDEX.Replays;
using UnityEngine;

/// <summary>
/// Drives a prepared replay scene from recorded frames. Call order is PrepareAsync once, BeginRound
/// per round, then per frame pair PrepareSamples before Present; ClearPresentation ends playback
/// and later Present calls do nothing.
/// </summary>
public sealed class ReplaySnapshotView : MonoBehaviour
{
    [System.Serializable] public sealed class RoundScene
    {
        public string mapKey;
        public GameObject root;
        public Player[] players;
        public Level level;
        [System.NonSerialized] public PlayableOnlinePuppet[] puppets;
        [System.NonSerialized] public Animator[] animators;
        [System.NonSerialized] public ParticleSystem[] particles;
        [System.NonSerialized] public TrapFloor[] traps;
        [System.NonSerialized] public FallingFloor[] falling;
        public Transform[] dynamics = System.Array.Empty<Transform>();
        [System.NonSerialized] internal readonly System.Collections.Generic.List<EntitySlot> slots = new System.Collections.Generic.List<EntitySlot>();
    }
    internal sealed class EntitySlot
    {
        internal int Family; internal uint Id; internal bool Bound, Needed;
        internal GameObject Root; internal PlayableOnlineDiscPuppet Disc;
        internal PlayableOnlinePowerupPuppet Pickup; internal PlayableOnlineDecoyPuppet Decoy;
        internal readonly global::SOLVEDEX.Simulation.Motor.PlayableOnlineDiscSampleRing Path = new global::SOLVEDEX.Simulation.Motor.PlayableOnlineDiscSampleRing(8);
        internal uint LastSample;
        /// <summary>
        /// Rebinding to the id already bound does nothing, so the path samples survive between
        /// frames. A new id resets the sample clock and path before the puppet is rebound, so
        /// samples from the previous entity are never reused.
        /// </summary>
        internal void Bind(double[] row)
        {
            uint id = (uint)row[0];
            if (Bound && Id == id) return;
            Id = id; Bound = true; LastSample = 0; Path.Clear();
            // Family 0 is disc, 1 is pickup, anything else is treated as decoy, matching the
            // puppet field set for that slot.
            if (Family == 0)
            {
                var frame = ReplaySnapshotProjection.DiscFrame(row);
                Disc.RebindForReplay(in frame);
            }
            else if (Family == 1)
            {
                var frame = ReplaySnapshotProjection.PickupFrame(row);
                Pickup.RebindForReplay(in frame);
            }
            else
            {
                var frame = ReplaySnapshotProjection.DecoyFrame(row);
                Decoy.RebindForReplay(in frame);
            }
        }
    }

    public RoundScene[] rounds;
    public GameManager prefabs;
    public Camera replayCamera;
    public Transform zoneOutline;
    public SOLVEDEX.UI2.UI2ReplayScreen controls;

    public bool PresentationCleared { get; private set; }
    public int AppliedEvents { get; private set; }
    public int EntityIdentityCount => entities.Count;
    public int PresentationObjectCount { get { int n = 0; if (rounds != null) foreach (var r in rounds) n += r.slots.Count; return n; } }

    int activeRound = -1;
    RoundScene active;
    readonly System.Collections.Generic.Dictionary<ulong, EntitySlot> entities = new System.Collections.Generic.Dictionary<ulong, EntitySlot>();
    /// <summary>
    /// One history per dynamic index; 255 entries cover every index a byte can address below 255.
    /// </summary>
    readonly PlayableOnlineDynamicStateHistoryV14[] dynamics = new PlayableOnlineDynamicStateHistoryV14[255];
    readonly PlayableOnlineFloorTimelineV15 floor = new PlayableOnlineFloorTimelineV15();
    readonly System.Collections.Generic.List<PlayableOnlineFloorPresentationActionV15> floorActions = new System.Collections.Generic.List<PlayableOnlineFloorPresentationActionV15>();
    uint[] firstTicks;
    /// <summary>
    /// Converts a recorded tick into a round-relative stamp starting at 1, so the round's first
    /// tick maps to 1 and 0 stays below every real sample. Example: first tick 500, tick 503 gives
    /// 4. A tick before the first tick throws OverflowException because the subtraction is checked.
    /// </summary>
    uint Stamp(uint tick) => checked(tick - firstTicks[activeRound] + 1);
    /// <summary>
    /// Throws KeyNotFoundException when the plan gave no slot to this round, family and id; every
    /// disc, pickup or decoy row in a frame must have been planned.
    /// </summary>
    EntitySlot Slot(int family, uint id) => entities[global::SOLVEDEX.Replays.ReplayPresentationPlan.Key(activeRound, family, id)];
    Vector3 cameraOffset;
    bool cameraOffsetKnown;
    float animationRate = -1;
    uint lastInsertedTick;

    public void Hide() { if (rounds != null) foreach (var r in rounds) if (r.root != null) r.root.SetActive(false); }
    public void Show() { if (active?.root != null) active.root.SetActive(true); }

    public async Task PrepareAsync(ReplayPacket packet, System.Threading.CancellationToken cancellation)
    {
        // A running online runtime means a live match owns the scene, so replay setup refuses to
        // start. The serialized rounds must match the packet one to one.
        if (PlayableOnlineRuntime.Instance != null || rounds == null || rounds.Length != packet.Rounds.Length || prefabs == null)
            throw new System.InvalidOperationException("replay_scene_invalid");
        PresentationCleared = false;
        firstTicks = new uint[packet.Rounds.Length];
        for (int r = 0; r < firstTicks.Length; r++) firstTicks[r] = packet.Rounds[r].FirstTick;
        if (replayCamera != null) replayCamera.clearFlags = CameraClearFlags.SolidColor;
        // The camera offset is measured once, relative to round 0's root, and kept across later
        // prepares so a moved camera does not shift it.
        if (!cameraOffsetKnown && replayCamera != null) { cameraOffset = replayCamera.transform.position - rounds[0].root.transform.position; cameraOffsetKnown = true; }
        for (int r = 0; r < rounds.Length; r++)
        {
            cancellation.ThrowIfCancellationRequested();
            var scene = rounds[r];
            // Each serialized round must show the same map and seat count as the recording,
            // otherwise seat indexes in frames would point at the wrong players.
            if (scene.root == null || scene.players == null || scene.players.Length != packet.SeatCount || scene.mapKey != packet.Rounds[r].MapKey) throw new System.InvalidOperationException("replay_content_mismatch");
            scene.puppets = new PlayableOnlinePuppet[scene.players.Length];
            for (int seat = 0; seat < scene.players.Length; seat++)
            {
                cancellation.ThrowIfCancellationRequested();
                var player = scene.players[seat];
                if (player == null || player.character == null) throw new System.InvalidOperationException("replay_seat_unprepared");
                var puppet = player.gameObject.AddComponent<PlayableOnlinePuppet>();
                puppet.InitializeForReplay(player, seat);
                scene.puppets[seat] = puppet;
                // Physics is switched off so only recorded poses move the players.
                foreach (var body in player.GetComponentsInChildren<Rigidbody2D>(true)) body.simulated = false;
                // Yields per seat and per slot spread the setup over several frames instead of
                // stalling one.
                await Task.Yield();
            }
            if (scene.level != null)
            {
                // Level scripts and physics are disabled so floors and parts change only through
                // replayed state.
                foreach (var behaviour in scene.level.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
                foreach (var body in scene.level.GetComponentsInChildren<Rigidbody2D>(true)) body.simulated = false;
                scene.traps = scene.level.GetComponentsInChildren<TrapFloor>(true);
                scene.falling = scene.level.GetComponentsInChildren<FallingFloor>(true);
            }
            else { scene.traps = System.Array.Empty<TrapFloor>(); scene.falling = System.Array.Empty<FallingFloor>(); }
        }
        // The plan is built off the main thread; it touches only the packet, not Unity objects.
        var plan = await Task.Run(() => SOLVEDEX.Replays.ReplayPresentationPlan.Build(packet, cancellation), cancellation);
        var prepared = new System.Collections.Generic.List<EntitySlot>(plan.Slots.Count);
        foreach (var row in plan.Slots)
        {
            cancellation.ThrowIfCancellationRequested();
            var scene = rounds[row.Round];
            var slot = new EntitySlot { Family = row.Family };
            if (row.Family == 0)
            {
                var frame = ReplaySnapshotProjection.DiscFrame(row.Seed);
                slot.Disc = PlayableOnlineDiscPuppet.CreateForReplay(prefabs, in frame);
                slot.Root = slot.Disc.gameObject;
            }
            else if (row.Family == 1)
            {
                var frame = ReplaySnapshotProjection.PickupFrame(row.Seed);
                slot.Pickup = PlayableOnlinePowerupPuppet.Create(prefabs.powerupPrefab, in frame);
                slot.Root = slot.Pickup.gameObject;
                slot.Pickup.enabled = false;
            }
            else
            {
                var frame = ReplaySnapshotProjection.DecoyFrame(row.Seed);
                slot.Decoy = PlayableOnlineDecoyPuppet.CreateForReplay(prefabs.decoyPrefab, in frame, scene.players[frame.OwnerSlot]);
                slot.Root = slot.Decoy.gameObject;
            }
            slot.Root.transform.SetParent(scene.root.transform, true);
            // Slots start hidden and are shown by PrepareSamples only while a frame lists them.
            slot.Root.SetActive(false);
            scene.slots.Add(slot); prepared.Add(slot);
            await Task.Yield();
        }
        cancellation.ThrowIfCancellationRequested();
        // Assignments map plan keys to indexes into the prepared list, so several keys may share
        // one pooled slot. A duplicate key throws from Dictionary.Add.
        foreach (var pair in plan.Assignments) entities.Add(pair.Key, prepared[pair.Value]);
        cancellation.ThrowIfCancellationRequested();
        foreach (var r in rounds) { r.animators = r.root.GetComponentsInChildren<Animator>(true); r.particles = r.root.GetComponentsInChildren<ParticleSystem>(true); }
        // Histories are created only after all setup succeeds; BeginRound clears them per round.
        for (int i = 0; i < dynamics.Length; i++) dynamics[i] = new PlayableOnlineDynamicStateHistoryV14();
    }

    public void BeginRound(int round)
    {
        // Resetting lastInsertedTick and animationRate forces dynamics to be reinserted and
        // animation speeds to be reapplied for the new round.
        Hide(); active = rounds[round]; activeRound = round; lastInsertedTick = 0; animationRate = -1;
        floor.Reset();
        foreach (var history in dynamics) history.Clear();
        if (Singleton<LevelManager>.InstanceExists && active.level != null) Singleton<LevelManager>.Instance.level = active.level;
        Show();
    }

    public void Present(ReplayFrame from, ReplayFrame to, float alpha, double tick, float rate, int followedSeat)
    {
        if (PresentationCleared || active == null) return;
        // Speeds are pushed only when the rate changes, avoiding a walk over every animator and
        // particle system each frame.
        if (animationRate != rate)
        {
            animationRate = rate;
            foreach (var animator in active.animators) if (animator != null) animator.speed = rate;
            foreach (var particle in active.particles) if (particle != null) { var main = particle.main; main.simulationSpeed = rate; }
        }
        for (int i = 0; i < active.puppets.Length; i++)
        {
            var player = active.players[i];
            // Actor field 1 equal to 255 marks an absent player. If the player is gone in the
            // target frame, the start pose is held instead of blending toward it.
            bool alive = from.Actors[i][1] != 255;
            if (player.gameObject.activeSelf != alive) player.gameObject.SetActive(alive);
            if (!alive) continue;
            var previous = ReplaySnapshotProjection.ActorFrame(from.Actors[i]);
            var current = to.Actors[i][1] == 255 ? previous : ReplaySnapshotProjection.ActorFrame(to.Actors[i]);
            active.puppets[i].RenderSnapshot(Stamp(from.Tick), Stamp(from.Tick), Stamp(to.Tick), previous, current, alpha, false);
            // Bit 2048 of actor field 8 is read as the shield flag.
            player.IsShielded = ((int)from.Actors[i][8] & 2048) != 0;
        }
        foreach (var row in from.Discs)
        {
            uint id = (uint)row[0]; var slot = Slot(0, id); var disc = slot.Disc;
            var previous = ReplaySnapshotProjection.DiscFrame(row);
            var next = Find(to.Discs, id); var current = next == null ? previous : ReplaySnapshotProjection.DiscFrame(next);
            // The disc pose is sampled at the fractional round-relative tick; PrepareSamples must
            // have inserted bracketing samples or playback stops with an exception.
            if (!slot.Path.TryEvaluate(tick - firstTicks[activeRound] + 1, out var pose)) throw new System.InvalidOperationException("replay_disc_sample_missing");
            // A disc counts as held only when its owner seat exists and that actor's field 1 is 0.
            bool hasOwner = previous.OwnerSlot >= 0 && from.Actors[previous.OwnerSlot][1] == 0;
            Vector2 ownerPosition = hasOwner ? (Vector2)active.players[previous.OwnerSlot].transform.position : Vector2.zero;
            byte charge = hasOwner ? ReplaySnapshotProjection.ActorFrame(from.Actors[previous.OwnerSlot]).RetrieveCharge : (byte)0;
            disc.RenderAuthoritativeSample(
                Stamp(from.Tick), tick - firstTicks[activeRound] + 1, in previous, in current, alpha, in pose,
                charge, !hasOwner, hasOwner, ownerPosition, hasOwner, ownerPosition, 0f,
                0, float.PositiveInfinity);
        }
        foreach (var row in from.Pickups)
        {
            var frame = ReplaySnapshotProjection.PickupFrame(row); var slot = Slot(1, frame.EntityId);
            slot.Pickup.ApplySnapshot(in frame);
        }
        foreach (var row in from.Decoys)
        {
            var frame = ReplaySnapshotProjection.DecoyFrame(row); var next = Find(to.Decoys, (uint)row[0]);
            var current = next == null ? frame : ReplaySnapshotProjection.DecoyFrame(next); var slot = Slot(2, frame.EntityId);
            slot.Decoy.Render(Stamp(from.Tick), Stamp(from.Tick), Stamp(to.Tick), in frame, in current, alpha);
        }
        foreach (var row in from.Dynamics)
        {
            int index = (int)row[0];
            if (index >= active.dynamics.Length || active.dynamics[index] == null) throw new System.InvalidOperationException("replay_dynamic_registry_mismatch");
            // Indexes with no sample yet at this tick are left where they are.
            if (!dynamics[index].TrySampleForPresentation(tick - firstTicks[activeRound] + 1, out var state, out _)) continue;
            var dynamicTransform = active.dynamics[index];
            // Flag bit 1 in the sampled state decides whether the moving part is shown.
            dynamicTransform.gameObject.SetActive((state.Flags & 1) != 0);
            dynamicTransform.SetPositionAndRotation((Vector3)state.Position, Quaternion.AngleAxis(state.RotationDegrees, Vector3.forward));
        }
        PresentFloor(tick - firstTicks[activeRound] + 1);
        if (zoneOutline != null) { zoneOutline.position = new Vector3((float)from.Zone[0], (float)from.Zone[1], zoneOutline.position.z); zoneOutline.rotation = Quaternion.AngleAxis((float)from.Zone[4], Vector3.forward); zoneOutline.localScale = new Vector3((float)from.Zone[2], (float)from.Zone[3], 1); }
        if (replayCamera != null && followedSeat >= 0 && followedSeat < active.players.Length)
        {
            var focus = active.players[followedSeat].transform.position;
            replayCamera.transform.position = new Vector3(focus.x, focus.y, 0) + cameraOffset;
        }
    }

    public void PrepareSamples(ReplayFrame from, ReplayFrame to)
    {
        // Every slot is first marked unneeded, then the rows of this frame mark theirs, so slots
        // absent from the frame are hidden.
        foreach (var slot in active.slots) slot.Needed = false;
        BindRows(0, from.Discs); BindRows(1, from.Pickups); BindRows(2, from.Decoys);
        foreach (var slot in active.slots) if (slot.Root.activeSelf != slot.Needed) slot.Root.SetActive(slot.Needed);
        foreach (var row in from.Discs)
        {
            var slot = Slot(0, (uint)row[0]); ObserveDisc(slot, Stamp(from.Tick), row);
            // The target frame is inserted too, so the path has a sample on both sides of the
            // interpolated tick.
            var next = Find(to.Discs, (uint)row[0]); if (next != null) ObserveDisc(slot, Stamp(to.Tick), next);
        }
        InsertDynamics(from); InsertDynamics(to);
    }
    void BindRows(int family, double[][] rows)
    {
        foreach (var row in rows)
        {
            var slot = Slot(family, (uint)row[0]); slot.Needed = true; slot.Bind(row);
        }
    }
    static void ObserveDisc(EntitySlot slot, uint tick, double[] row)
    {
        // Samples must arrive with increasing ticks; repeats from overlapping frame pairs are
        // dropped.
        if (tick <= slot.LastSample) return;
        slot.LastSample = tick;
        slot.Path.InsertSnapshot(tick, ReplaySnapshotProjection.V(row, 3), ReplaySnapshotProjection.V(row, 5));
    }
    void InsertDynamics(ReplayFrame frame)
    {
        uint tick = Stamp(frame.Tick);
        // Dynamics are inserted once per tick; consecutive frame pairs share a frame, and this
        // skips the second insert.
        if (tick <= lastInsertedTick) return;
        lastInsertedTick = tick;
        foreach (var row in frame.Dynamics)
        {
            var state = ReplaySnapshotProjection.DynamicFrame(row);
            dynamics[(int)state.Index].Observe(tick, ref state);
        }
    }

    public void ApplyEvent(double[] row)
    {
        var e = ReplaySnapshotProjection.EventFrame(row);
        // Event ticks are rewritten to round-relative stamps before any presentation uses them.
        e.ServerTick = Stamp(e.ServerTick);
        AppliedEvents++;
        Player subject = e.SubjectSlot >= 0 ? active.players[e.SubjectSlot] : null;
        PlayableOnlinePuppet puppet = e.SubjectSlot >= 0 ? active.puppets[e.SubjectSlot] : null;
        entities.TryGetValue(ReplayPresentationPlan.Key(activeRound, 0, e.EntityId), out var discSlot);
        switch (e.Type)
        {
            case PlayableOnlineEventType.Attack: if (puppet != null) puppet.PlayAttackPresentationWithPowers((int)e.EntityId, e.EventId, 0, SOLVEDEX.Net.Skeleton.PlayableOnlineAttackAnimatorProbeSource.LocalExactBodyBoundaryDispatch, (PowerupType)e.StateData); break;
            // OtherSlot 1 selects the left throw animation; any other value selects the right one.
            case PlayableOnlineEventType.Throw: if (subject != null) subject.TriggerOnlinePresentationVerb(e.OtherSlot == 1 ? "ThrowLeft" : "ThrowRight"); break;
            case PlayableOnlineEventType.Death: if (puppet != null) puppet.PlayDeathPresentation(e.ServerTick, e.StateCode, -1, new Vector2(e.StateX, e.StateY), e.ServerTick, false); break;
            case PlayableOnlineEventType.Respawn: if (puppet != null) puppet.PlayRespawnPresentation(e.ServerTick); break;
            case PlayableOnlineEventType.Teleport: puppet?.DeclareAuthoritativeTeleportDiscontinuity(e.EventId, e.ServerTick, new Vector2(e.StateX, e.StateY)); if (subject != null) subject.PlayOnlineTeleportPresentation(new Vector2(e.StatePositionX, e.StatePositionY), new Vector2(e.StateX, e.StateY)); break;
            case PlayableOnlineEventType.DiscCatch: case PlayableOnlineEventType.DiscRelease:
                // Disc events are ignored unless the slot is currently bound to the same disc,
                // because a pooled slot may now hold another entity.
                if (discSlot == null || !discSlot.Bound || discSlot.Id != e.EntityId) break;
                var path = discSlot.Path; var anchor = new Vector2(e.StatePositionX, e.StatePositionY);
                var next = new Vector2(e.StateX, e.StateY); var d0 = new Vector2(e.StateVector0X, e.StateVector0Y);
                var d1 = new Vector2(e.StateVector1X, e.StateVector1Y);
                if (e.Type == PlayableOnlineEventType.DiscCatch) path.InsertDiscontinuity(e.ServerTick, e.EventId, global::SOLVEDEX.Simulation.Motor.PlayableOnlineDiscSampleKind.PickupDiscontinuityMarker, anchor, next, d0, d1);
                else path.InsertTransition(e.ServerTick, e.EventId, global::SOLVEDEX.Simulation.Motor.PlayableOnlineDiscSampleKind.ThrowTransition, anchor, d0, d1);
                break;
            case PlayableOnlineEventType.PickupExpiredBeforeClaim: if (puppet != null) puppet.ObserveAuthoritativeDiscPickupPresentation(e.EventId); break;
            case PlayableOnlineEventType.WorldState:
                if (!PlayableOnlineWorldReplication.ApplyClientState(e, -1)) throw new System.InvalidOperationException("replay_world_unavailable");
                break;
            case PlayableOnlineEventType.FloorState:
                // Floor entity ids must decode to a known family, otherwise playback stops.
                if (!PlayableOnlineFloorRegistryV15.TryDecode(e.EntityId, out var family, out _))
                    throw new System.InvalidOperationException("replay_floor_invalid");
                var transition = new PlayableOnlineFloorTransitionV15
                {
                    EventId = e.EventId, EntityId = e.EntityId, Family = family,
                    Phase = (PlayableOnlineFloorPhaseV15)e.StateCode, ServerTick = e.ServerTick,
                    CausalActorMask = (byte)e.StateData
                };
                floor.ObserveFloor(ref transition);
                break;
        }
    }

    void PresentFloor(double tick)
    {
        floorActions.Clear();
        floor.Advance(tick, floorActions);
        foreach (var action in floorActions)
        {
            // Only transition actions change floor phase here; the timer sampling below updates
            // every floor each frame.
            if (action.Kind != PlayableOnlineFloorPresentationActionKindV15.StartTransition) continue;
            if (!PlayableOnlineFloorRegistryV15.TryDecode(
                action.EntityId, out var family, out var ordinal))
                throw new System.InvalidOperationException("replay_floor_invalid");
            // The decoded ordinal indexes the trap or falling floor arrays gathered in scene order
            // during PrepareAsync.
            if (family == PlayableOnlineFloorFamilyV15.Trap) active.traps[ordinal].ApplyOnlineTransition(action.Phase, action.EventId);
            else active.falling[ordinal].ApplyOnlineTransition(action.Phase, action.EventId);
        }
        for (int trap = 0; trap < active.traps.Length; trap++)
            if (floor.TrySample(PlayableOnlineFloorRegistryV15.Encode(
                PlayableOnlineFloorFamilyV15.Trap, trap), tick, out var timer))
                active.traps[trap].ApplyOnlinePresentation(in timer);
        // The loop variable shadows the floor field, so the timeline is reached through
        // this.floor.
        for (int floor = 0; floor < active.falling.Length; floor++)
            if (this.floor.TrySample(PlayableOnlineFloorRegistryV15.Encode(
                PlayableOnlineFloorFamilyV15.FallingFloor, floor), tick, out var timer))
                active.falling[floor].ApplyOnlinePresentation(in timer);
    }

    public void ApplyEmote(ReplayEmote emote) => controls?.ShowEmote(emote.Seat, emote.Key);
    public void ClearPresentation()
    {
        Hide(); PresentationCleared = true; active = null;
        if (replayCamera != null)
        {
            replayCamera.clearFlags = CameraClearFlags.SolidColor;
            var target = replayCamera.targetTexture;
            // The target texture is cleared directly so the last replay image does not stay
            // visible after playback stops. The previous active render texture is restored even if
            // clearing throws.
            if (target != null && target.IsCreated())
            {
                var previous = RenderTexture.active;
                try { RenderTexture.active = target; GL.Clear(true, true, replayCamera.backgroundColor); }
                finally { RenderTexture.active = previous; }
            }
        }
        if (rounds != null)
            foreach (var r in rounds)
            {
                foreach (var slot in r.slots) if (slot.Root != null) Destroy(slot.Root);
                r.slots.Clear();
            }
        entities.Clear();
        floor.Reset();
        firstTicks = null;
        // Puppets are removed after slots and identities so that nothing still refers to them.
        if (rounds != null) foreach (var r in rounds) if (r.puppets != null) foreach (var p in r.puppets) if (p != null) Destroy(p);
    }
    /// <summary>
    /// Linear search by entity id in column 0; null when the target frame lacks the entity.
    /// </summary>
    static double[] Find(double[][] rows, uint id)
    {
        foreach (var row in rows) if ((uint)row[0] == id) return row;
        return null;
    }
}
