using UnityEngine;

/// <summary>
/// L'historique client d'une entrée dynamique : ses états autoritaires par tick serveur, du plus
/// ancien au plus récent, dans un anneau borné. Un tick entre deux états est interpolé; au-delà du
/// plus récent, la requête de collision extrapole par la vitesse jusqu'à son horizon, la
/// présentation tient le dernier état.
/// </summary>
public sealed class PlayableOnlineDynamicStateHistoryV14
{
    public const int Capacity = 64;
    /// <summary>Ticks au-delà du dernier état où une collision reste répondue.</summary>
    public const int CollisionHorizonTicks = 30;
    /// <summary>Ticks au-delà du dernier état où la sonde d'écho reste répondue.</summary>
    public const int ProbeHorizonTicks = 12;

    private readonly uint[] ticks = new uint[Capacity];
    private readonly PlayableOnlineDynamicStateWireV14[] states = new PlayableOnlineDynamicStateWireV14[Capacity];
    private int start;
    private int count;

    public int Count => count;

    public uint NewestServerTick => count == 0 ? 0u : ticks[(start + count - 1) % Capacity];

    public uint OldestServerTick => count == 0 ? 0u : ticks[start];

    public void Clear()
    {
        start = 0;
        count = 0;
    }

    /// <summary>Un état plus ancien que le dernier est ignoré; le même tick remplace l'état.</summary>
    public void Observe(uint serverTick, PlayableOnlineDynamicStateWireV14 state)
    {
        if (count > 0)
        {
            int newest = (start + count - 1) % Capacity;
            int order = unchecked((int)(serverTick - ticks[newest]));
            if (order < 0)
                return;
            if (order == 0)
            {
                states[newest] = state;
                return;
            }
        }
        if (count == Capacity)
        {
            start = (start + 1) % Capacity;
            count--;
        }
        int slot = (start + count) % Capacity;
        ticks[slot] = serverTick;
        states[slot] = state;
        count++;
    }

    public bool TrySample(uint serverTick, bool collision, out PlayableOnlineDynamicStateWireV14 state)
    {
        return TrySampleBounded(serverTick, collision, collision ? CollisionHorizonTicks : 0, out state);
    }

    /// <summary>Comme TrySample, mais faux au-delà de l'horizon court de la sonde.</summary>
    public bool TrySampleWithinHorizon(uint serverTick, bool collision, out PlayableOnlineDynamicStateWireV14 state)
    {
        return TrySampleBounded(serverTick, collision, ProbeHorizonTicks, out state);
    }

    /// <summary>Avant le plus ancien, l'état le plus ancien est rendu et clampedToOldest l'annonce.</summary>
    public bool TrySampleForPresentation(double renderServerTick, out PlayableOnlineDynamicStateWireV14 state, out bool clampedToOldest)
    {
        state = default(PlayableOnlineDynamicStateWireV14);
        clampedToOldest = false;
        if (count == 0 || double.IsNaN(renderServerTick) || double.IsInfinity(renderServerTick))
            return false;
        double oldest = ticks[start];
        double newest = ticks[(start + count - 1) % Capacity];
        if (renderServerTick <= oldest)
        {
            state = states[start];
            clampedToOldest = renderServerTick < oldest;
            return true;
        }
        if (renderServerTick >= newest)
        {
            state = states[(start + count - 1) % Capacity];
            return true;
        }
        for (int i = 0; i < count - 1; i++)
        {
            int a = (start + i) % Capacity;
            int b = (start + i + 1) % Capacity;
            if (renderServerTick >= ticks[a] && renderServerTick <= ticks[b])
            {
                float t = (float)((renderServerTick - ticks[a]) / (ticks[b] - (double)ticks[a]));
                state = Interpolate(states[a], states[b], t);
                return true;
            }
        }
        return false;
    }

    private bool TrySampleBounded(uint serverTick, bool collision, int horizonTicks, out PlayableOnlineDynamicStateWireV14 state)
    {
        state = default(PlayableOnlineDynamicStateWireV14);
        if (count == 0)
            return false;
        int newest = (start + count - 1) % Capacity;
        int sinceOldest = unchecked((int)(serverTick - ticks[start]));
        if (sinceOldest < 0)
            return false;
        int pastNewest = unchecked((int)(serverTick - ticks[newest]));
        if (pastNewest >= 0)
        {
            if (pastNewest > horizonTicks)
                return false;
            state = states[newest];
            if (collision && pastNewest > 0 && (state.Flags & PlayableOnlineDynamicStateBits.Moving) != 0)
            {
                float seconds = pastNewest / 60f;
                state.Position += (Vector3)(state.LinearVelocity * seconds);
                state.RotationDegrees += state.AngularVelocityDegrees * seconds;
            }
            return true;
        }
        for (int i = 0; i < count - 1; i++)
        {
            int a = (start + i) % Capacity;
            int b = (start + i + 1) % Capacity;
            int fromA = unchecked((int)(serverTick - ticks[a]));
            int span = unchecked((int)(ticks[b] - ticks[a]));
            if (fromA >= 0 && fromA <= span)
            {
                state = fromA == span ? states[b] : Interpolate(states[a], states[b], fromA / (float)span);
                return true;
            }
        }
        return false;
    }

    /// <summary>Les bits de l'état de départ valent jusqu'à l'état suivant.</summary>
    private static PlayableOnlineDynamicStateWireV14 Interpolate(PlayableOnlineDynamicStateWireV14 a, PlayableOnlineDynamicStateWireV14 b, float t)
    {
        PlayableOnlineDynamicStateWireV14 result = a;
        result.Position = Vector3.Lerp(a.Position, b.Position, t);
        result.RotationDegrees = Mathf.LerpAngle(a.RotationDegrees, b.RotationDegrees, t);
        result.LinearVelocity = Vector2.Lerp(a.LinearVelocity, b.LinearVelocity, t);
        result.AngularVelocityDegrees = Mathf.Lerp(a.AngularVelocityDegrees, b.AngularVelocityDegrees, t);
        return result;
    }
}
