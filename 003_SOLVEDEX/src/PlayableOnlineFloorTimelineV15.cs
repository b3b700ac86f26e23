using System.Collections.Generic;

/// <summary>
/// La chronologie client des sols : les transitions autoritaires de chaque sol et les morts qu'un
/// sol a causées, présentées au tick de rendu. Advance rend, dans l'ordre des ticks, les actions
/// devenues dues (début de phase d'un sol, chute d'un acteur, mort d'un acteur); TrySample donne la
/// phase courante d'un sol et son avancement.
/// </summary>
public sealed class PlayableOnlineFloorTimelineV15
{
    private const double TicksPerSecond = 60d;
    // Phase lengths of TrapFloor and FallingFloor (warning, fall, respawn, rise), in seconds.
    private const float TrapWarningSeconds = 2.5f;
    private const float TrapFallSeconds = 1f;
    private const float TrapRespawnSeconds = 4f;
    private const float TrapRisingSeconds = 0.5f;
    private const float FallingWarningSeconds = 2f;
    private const float FallingFallSeconds = 0.75f;

    private struct FloorState
    {
        public PlayableOnlineFloorTransitionV15 Current;
        public bool Presented;
        public uint LastObservedEventId;
    }

    private struct PendingDeath
    {
        public uint EventId;
        public int ActorSlot;
        public uint ServerTick;
        public uint FloorEntityId;
        public uint FloorEventId;
        public bool FallingEmitted;
    }

    private readonly Dictionary<uint, FloorState> floors = new Dictionary<uint, FloorState>();
    private readonly List<PlayableOnlineFloorTransitionV15> pendingTransitions = new List<PlayableOnlineFloorTransitionV15>();
    private readonly List<PendingDeath> pendingDeaths = new List<PendingDeath>();
    private int actorCount = 8;

    public void ConfigureActorCount(int count)
    {
        actorCount = count < 0 ? 0 : count;
    }

    public void Reset()
    {
        floors.Clear();
        pendingTransitions.Clear();
        pendingDeaths.Clear();
    }

    /// <summary>Une transition plus ancienne que la dernière vue pour ce sol est ignorée.</summary>
    public void ObserveFloor(in PlayableOnlineFloorTransitionV15 transition)
    {
        if (transition.EventId == 0u || transition.EntityId == 0u)
            return;
        floors.TryGetValue(transition.EntityId, out FloorState state);
        if (transition.EventId <= state.LastObservedEventId)
            return;
        state.LastObservedEventId = transition.EventId;
        floors[transition.EntityId] = state;
        int index = pendingTransitions.Count;
        while (index > 0 && IsTickAfter(pendingTransitions[index - 1].ServerTick, transition.ServerTick))
            index--;
        pendingTransitions.Insert(index, transition);
    }

    public void ObservePlayerDied(uint eventId, int actorSlot, uint serverTick, uint floorEntityId, uint floorEventId)
    {
        if (eventId == 0u || actorSlot < 0 || (actorCount > 0 && actorSlot >= actorCount))
            return;
        for (int i = 0; i < pendingDeaths.Count; i++)
            if (pendingDeaths[i].EventId == eventId) return;
        pendingDeaths.Add(new PendingDeath
        {
            EventId = eventId,
            ActorSlot = actorSlot,
            ServerTick = serverTick,
            FloorEntityId = floorEntityId,
            FloorEventId = floorEventId
        });
    }

    public void CancelPendingDeaths(int actorSlot)
    {
        pendingDeaths.RemoveAll(death => death.ActorSlot == actorSlot);
    }

    public void Advance(double renderServerTick, List<PlayableOnlineFloorPresentationActionV15> actions)
    {
        while (pendingTransitions.Count > 0 && pendingTransitions[0].ServerTick <= renderServerTick)
        {
            PlayableOnlineFloorTransitionV15 transition = pendingTransitions[0];
            pendingTransitions.RemoveAt(0);
            floors.TryGetValue(transition.EntityId, out FloorState state);
            state.Current = transition;
            state.Presented = true;
            floors[transition.EntityId] = state;
            actions?.Add(new PlayableOnlineFloorPresentationActionV15
            {
                Kind = PlayableOnlineFloorPresentationActionKindV15.StartTransition,
                EventId = transition.EventId,
                EntityId = transition.EntityId,
                ServerTick = transition.ServerTick,
                ActorSlot = -1,
                Phase = transition.Phase
            });
        }
        for (int i = 0; i < pendingDeaths.Count; i++)
        {
            PendingDeath death = pendingDeaths[i];
            // The actor falls with its floor once the floor's causal transition is on screen.
            if (!death.FallingEmitted && FloorTransitionPresented(death.FloorEntityId, death.FloorEventId, out uint fallingTick))
            {
                death.FallingEmitted = true;
                pendingDeaths[i] = death;
                actions?.Add(new PlayableOnlineFloorPresentationActionV15
                {
                    Kind = PlayableOnlineFloorPresentationActionKindV15.ActorFalling,
                    EventId = death.FloorEventId,
                    EntityId = death.FloorEntityId,
                    ServerTick = fallingTick,
                    ActorSlot = death.ActorSlot,
                    Phase = PlayableOnlineFloorPhaseV15.Falling
                });
            }
        }
        for (int i = 0; i < pendingDeaths.Count; i++)
        {
            PendingDeath death = pendingDeaths[i];
            if (!death.FallingEmitted || death.ServerTick > renderServerTick)
                continue;
            pendingDeaths.RemoveAt(i--);
            actions?.Add(new PlayableOnlineFloorPresentationActionV15
            {
                Kind = PlayableOnlineFloorPresentationActionKindV15.PlayerDied,
                EventId = death.EventId,
                EntityId = death.FloorEntityId,
                ServerTick = death.ServerTick,
                ActorSlot = death.ActorSlot,
                Phase = PlayableOnlineFloorPhaseV15.Falling
            });
        }
    }

    public bool TrySample(uint entityId, double renderServerTick, out PlayableOnlineFloorPresentationSampleV15 sample)
    {
        sample = default(PlayableOnlineFloorPresentationSampleV15);
        if (!floors.TryGetValue(entityId, out FloorState state) || !state.Presented)
            return false;
        PlayableOnlineFloorTransitionV15 current = state.Current;
        double elapsed = (renderServerTick - current.ServerTick) / TicksPerSecond;
        if (elapsed < 0d) elapsed = 0d;
        float duration = PhaseSeconds(current.Family, current.Phase);
        sample.EntityId = entityId;
        sample.EventId = current.EventId;
        sample.PhaseStartTick = current.ServerTick;
        sample.Family = current.Family;
        sample.Phase = current.Phase;
        sample.ElapsedSeconds = (float)elapsed;
        sample.NormalizedProgress = duration > 0f ? UnityEngine.Mathf.Clamp01((float)(elapsed / duration)) : 1f;
        return true;
    }

    /// <summary>
    /// Tient un acteur en chute tant que l'instantané présenté, arrivé au tick de la chute ou
    /// après, le montre encore vivant.
    /// </summary>
    public static bool ShouldHoldActorFalling(uint authoritativeFallingServerTick, uint presentedServerTick, bool presentedAlive)
    {
        return authoritativeFallingServerTick != 0u && presentedAlive
            && !IsTickAfter(authoritativeFallingServerTick, presentedServerTick);
    }

    private bool FloorTransitionPresented(uint entityId, uint eventId, out uint serverTick)
    {
        serverTick = 0u;
        if (!floors.TryGetValue(entityId, out FloorState state) || !state.Presented)
            return false;
        if (state.Current.EventId < eventId)
            return false;
        serverTick = state.Current.ServerTick;
        return true;
    }

    private static float PhaseSeconds(PlayableOnlineFloorFamilyV15 family, PlayableOnlineFloorPhaseV15 phase)
    {
        bool trap = family == PlayableOnlineFloorFamilyV15.TrapFloor;
        switch (phase)
        {
            case PlayableOnlineFloorPhaseV15.Warning: return trap ? TrapWarningSeconds : FallingWarningSeconds;
            case PlayableOnlineFloorPhaseV15.Falling: return trap ? TrapFallSeconds : FallingFallSeconds;
            case PlayableOnlineFloorPhaseV15.Respawning: return TrapRespawnSeconds;
            case PlayableOnlineFloorPhaseV15.Rising: return TrapRisingSeconds;
            default: return 0f;
        }
    }

    private static bool IsTickAfter(uint left, uint right)
    {
        return unchecked((int)(left - right)) > 0;
    }
}
