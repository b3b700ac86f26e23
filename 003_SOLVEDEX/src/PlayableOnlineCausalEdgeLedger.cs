using System.Collections.Generic;

/// <summary>
/// The client's causal edges (ticks whose input carries a dash, attack or throw button) not yet
/// acknowledged by the server. Every command repeats those still inside its window, so a lost
/// command does not lose an action; an edge older than MaximumAgeTicks is given up as expired.
/// </summary>
public sealed class PlayableOnlineCausalEdgeLedger
{
    public const int Capacity = PlayableOnlineCausalEdgeProtocol.MaximumEdgesPerCommand;
    public const uint MaximumAgeTicks = 128u;

    private readonly List<PlayableOnlineCausalEdgeRecord> pending =
        new List<PlayableOnlineCausalEdgeRecord>(Capacity);

    public int PendingCount => pending.Count;

    /// <summary>Edges given up since the start, as a running total.</summary>
    public long ExpiredCount { get; private set; }

    /// <summary>
    /// Keeps the tick's input when it carries a causal button. False only when the ledger is full
    /// and the edge would be lost.
    /// </summary>
    public bool TryCapture(ref PlayableOnlineCausalEdgeRecord record, out bool captured)
    {
        captured = false;
        if ((record.Buttons & PlayableOnlineCausalEdgeProtocol.CausalButtonsMask) == 0 || record.Tick == 0u)
            return true;
        if (pending.Count >= Capacity) return false;
        pending.Add(record);
        captured = true;
        return true;
    }

    /// <summary>
    /// Drops the edges past their age, then copies those the command at clientTick may carry,
    /// oldest first. Returns how many were copied.
    /// </summary>
    public int CopyForCommand(uint clientTick, PlayableOnlineCausalEdgeRecord[] destination)
    {
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            if (unchecked(clientTick - pending[i].Tick) >= MaximumAgeTicks &&
                PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(clientTick, pending[i].Tick))
            {
                pending.RemoveAt(i);
                ExpiredCount++;
            }
        }
        int count = 0;
        uint previous = 0u;
        for (int i = 0; i < pending.Count && count < destination.Length; i++)
        {
            PlayableOnlineCausalEdgeRecord edge = pending[i];
            if (!PlayableOnlineCausalEdgeProtocol.IsValidAtCommand(in edge, clientTick, previous)) continue;
            destination[count++] = edge;
            previous = edge.Tick;
        }
        return count;
    }

    /// <summary>Removes the edges at or before the acknowledged input tick; returns how many.</summary>
    public int Acknowledge(uint acknowledgedInputTick)
    {
        int removed = 0;
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            if (PlayableOnlineCausalEdgeProtocol.IsStrictlyAfter(pending[i].Tick, acknowledgedInputTick)) continue;
            pending.RemoveAt(i);
            removed++;
        }
        return removed;
    }

    public void Reset()
    {
        pending.Clear();
    }
}
