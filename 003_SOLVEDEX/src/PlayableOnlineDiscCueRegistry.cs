using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The local throw cues: for each throw the client predicts (when the throw cue is on), where the
/// disc leaves the hand, how it flies and when. The server's DiscThrown binds a cue to the disc it
/// created; when that disc's puppet appears, the cue hands its flight over so the puppet starts
/// from where the predicted disc has got to instead of from the hand. A cue the server never binds
/// lapses once the confirmation budget and the presentation delay have passed.
/// </summary>
public sealed class PlayableOnlineDiscCueRegistry
{
    public const int Capacity = 8;

    private struct Cue
    {
        public uint InputTick;
        public uint EntityId;
        public int HeldDiscCount;
        public Vector2 ThrowHandPosition;
        public Vector3 SpawnOrigin;
        public Vector2 Aim;
        public Vector2 Velocity;
        public float AimPower;
        public float SpinAngle;
        public PowerupType Powerups;
        public float CreatedAt;
        public float LapsesAt;
    }

    private readonly List<Cue> cues = new List<Cue>(Capacity);

    public int Count => cues.Count;

    public bool TryCreate(
        GameManager gameManager,
        Player thrower,
        uint inputTick,
        int heldDiscCount,
        Vector2 throwHandPosition,
        Vector3 spawnOrigin,
        Vector2 aim,
        Vector2 velocity,
        float aimPower,
        float spinAngle,
        float confirmationBudgetSeconds,
        float presentationDelaySeconds,
        PowerupType powerups)
    {
        if (gameManager == null || thrower == null || inputTick == 0u || cues.Count >= Capacity
            || IndexOfInputTick(inputTick) >= 0)
        {
            return false;
        }
        float now = Time.unscaledTime;
        cues.Add(new Cue
        {
            InputTick = inputTick,
            HeldDiscCount = heldDiscCount,
            ThrowHandPosition = throwHandPosition,
            SpawnOrigin = spawnOrigin,
            Aim = aim,
            Velocity = velocity,
            AimPower = aimPower,
            SpinAngle = spinAngle,
            Powerups = powerups,
            CreatedAt = now,
            LapsesAt = now + Mathf.Max(0f, confirmationBudgetSeconds) + Mathf.Max(0f, presentationDelaySeconds)
        });
        return true;
    }

    /// <summary>Only the local seat's throws bind cues, by the input tick they were predicted at.</summary>
    public void ObserveReliableThrow(in PlayableOnlineEventFrame evt, int localSlot)
    {
        if (evt.Type != PlayableOnlineEventType.DiscThrown || evt.SubjectSlot != localSlot
            || evt.EntityId == 0u)
        {
            return;
        }
        int index = IndexOfInputTick(evt.CausalInputTick);
        if (index < 0)
        {
            return;
        }
        Cue cue = cues[index];
        cue.EntityId = evt.EntityId;
        cues[index] = cue;
    }

    public bool HasCueForEntity(uint entityId)
    {
        return entityId != 0u && IndexOfEntity(entityId) >= 0;
    }

    public bool TryGetPredictedAimPower(uint inputTick, out float aimPower)
    {
        int index = IndexOfInputTick(inputTick);
        aimPower = index >= 0 ? cues[index].AimPower : 0f;
        return index >= 0;
    }

    /// <summary>
    /// The puppet takes over from the cue's flight so far, bounded by the launch offset the cue
    /// policy allows; the cue then leaves.
    /// </summary>
    public bool TryBeginAuthorityHandoff(
        uint entityId,
        PlayableOnlineDiscPuppet puppet,
        bool ownerAvailable,
        Vector2 ownerPosition)
    {
        int index = IndexOfEntity(entityId);
        if (index < 0 || puppet == null)
        {
            return false;
        }
        Cue cue = cues[index];
        cues.RemoveAt(index);
        float elapsed = Mathf.Max(0f, Time.unscaledTime - cue.CreatedAt);
        Vector3 flown = cue.SpawnOrigin + (Vector3)(cue.Velocity * elapsed);
        float maximumOffset = SOLVEDEX.Simulation.Motor.PlayableOnlineDiscCuePolicy
            .CalculateMaximumLaunchOffsetDistance(cue.LapsesAt - cue.CreatedAt, 0f);
        puppet.BeginPredictedThrowPresentation(
            flown,
            ownerAvailable ? ownerPosition : cue.ThrowHandPosition,
            elapsed,
            !ownerAvailable,
            maximumOffset);
        return true;
    }

    public void RemoveEntity(uint entityId, string reason)
    {
        int index = IndexOfEntity(entityId);
        if (index < 0)
        {
            return;
        }
        cues.RemoveAt(index);
        if (NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] DISC_CUE_REMOVED entity=" + entityId + " reason=" + reason);
        }
    }

    /// <summary>Drops the cues the server let lapse.</summary>
    public void Update()
    {
        float now = Time.unscaledTime;
        for (int index = cues.Count - 1; index >= 0; index--)
        {
            if (cues[index].EntityId == 0u && now >= cues[index].LapsesAt)
            {
                if (NetMode.VerboseNetworkLogging)
                {
                    Debug.Log("[SOLVEDEXNet] DISC_CUE_LAPSED inputTick=" + cues[index].InputTick);
                }
                cues.RemoveAt(index);
            }
        }
    }

    public void Reset(string reason)
    {
        if (cues.Count > 0 && NetMode.VerboseNetworkLogging)
        {
            Debug.Log("[SOLVEDEXNet] DISC_CUE_RESET count=" + cues.Count + " reason=" + reason);
        }
        cues.Clear();
    }

    private int IndexOfInputTick(uint inputTick)
    {
        for (int index = 0; index < cues.Count; index++)
        {
            if (cues[index].InputTick == inputTick) return index;
        }
        return -1;
    }

    private int IndexOfEntity(uint entityId)
    {
        for (int index = 0; index < cues.Count; index++)
        {
            if (cues[index].EntityId == entityId) return index;
        }
        return -1;
    }
}
