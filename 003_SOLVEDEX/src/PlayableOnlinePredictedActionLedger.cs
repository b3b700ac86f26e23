using System;
using System.Collections.Generic;

/// <summary>
/// The local actions predicted and not yet settled by the server. An action is registered when it
/// is presented, confirmed (or realigned to the server's input tick) when the server's event
/// agrees with it, consumed when that event is presented so it does not play twice, cancelled when
/// the server contradicts it, and rejected when the server acknowledged its input tick without
/// ever producing it.
/// </summary>
public sealed class PlayableOnlinePredictedActionLedger
{
    public const int Capacity = 32;

    private readonly List<PlayableOnlinePredictedActionEntry> entries =
        new List<PlayableOnlinePredictedActionEntry>(Capacity);

    public int Count => entries.Count;

    /// <summary>
    /// True while a critical event the client knows of (received on the reliable channel, or
    /// announced by a snapshot's watermark) has not been applied yet.
    /// </summary>
    public static bool HasUnappliedCriticalPrefix(
        uint lastAppliedCriticalEventId,
        uint lastReliableCriticalEventId,
        uint latestReceivedCriticalEventWatermark)
    {
        return lastAppliedCriticalEventId < Math.Max(lastReliableCriticalEventId,
            latestReceivedCriticalEventWatermark);
    }

    /// <summary>Refused when the ledger is full or the same action is already held for the tick.</summary>
    public bool TryRegister(PlayableOnlinePredictedActionKind kind, uint inputTick, int variant,
        int heldDiscCount)
    {
        if (entries.Count >= Capacity || inputTick == 0u || IndexOf(kind, inputTick) >= 0)
        {
            return false;
        }
        entries.Add(new PlayableOnlinePredictedActionEntry
        {
            kind = kind,
            inputTick = inputTick,
            variant = variant,
            heldDiscCount = heldDiscCount
        });
        return true;
    }

    /// <summary>The prediction at exactly this tick, with the server's variant.</summary>
    public bool TryConfirm(PlayableOnlinePredictedActionKind kind, uint inputTick, uint entityId,
        int authoritativeVariant, ref PlayableOnlinePredictedActionEntry confirmed)
    {
        int index = IndexOf(kind, inputTick);
        if (index < 0 || entries[index].confirmed || entries[index].variant != authoritativeVariant)
        {
            return false;
        }
        return Confirm(index, inputTick, entityId, ref confirmed);
    }

    /// <summary>
    /// The closest unconfirmed prediction within window ticks of the server's tick, with the
    /// server's variant; it is moved to the server's tick.
    /// </summary>
    public bool TryConfirmNear(PlayableOnlinePredictedActionKind kind, uint inputTick, uint window,
        uint entityId, int authoritativeVariant, ref PlayableOnlinePredictedActionEntry confirmed)
    {
        int best = -1;
        uint bestDistance = uint.MaxValue;
        for (int index = 0; index < entries.Count; index++)
        {
            PlayableOnlinePredictedActionEntry entry = entries[index];
            if (entry.kind != kind || entry.confirmed || entry.variant != authoritativeVariant)
            {
                continue;
            }
            uint distance = entry.inputTick > inputTick ? entry.inputTick - inputTick : inputTick - entry.inputTick;
            if (distance <= window && distance < bestDistance)
            {
                best = index;
                bestDistance = distance;
            }
        }
        if (best < 0 || (entries[best].inputTick != inputTick && IndexOf(kind, inputTick) >= 0))
        {
            return false;
        }
        return Confirm(best, inputTick, entityId, ref confirmed);
    }

    public bool TryCancel(PlayableOnlinePredictedActionKind kind, uint inputTick,
        ref PlayableOnlinePredictedActionEntry cancelled)
    {
        int index = IndexOf(kind, inputTick);
        if (index < 0)
        {
            return false;
        }
        cancelled = entries[index];
        entries.RemoveAt(index);
        return true;
    }

    /// <summary>The server's event for this action is being presented; the prediction leaves.</summary>
    public bool TryConsumeDeduplication(PlayableOnlinePredictedActionKind kind, uint inputTick,
        ref PlayableOnlinePredictedActionEntry consumed)
    {
        return TryCancel(kind, inputTick, ref consumed);
    }

    /// <summary>
    /// Moves into rejected every unconfirmed prediction whose input tick the server acknowledged;
    /// a throw only while the server still shows at least the discs held when it was predicted.
    /// Confirmed predictions the server acknowledged are settled and simply leave.
    /// </summary>
    public void CollectRejected(uint ackedInputTick, int heldDiscCount,
        List<PlayableOnlinePredictedActionEntry> rejected)
    {
        if (ackedInputTick == 0u)
        {
            return;
        }
        for (int index = entries.Count - 1; index >= 0; index--)
        {
            PlayableOnlinePredictedActionEntry entry = entries[index];
            if (entry.inputTick > ackedInputTick)
            {
                continue;
            }
            if (entry.confirmed)
            {
                entries.RemoveAt(index);
                continue;
            }
            if (entry.kind == PlayableOnlinePredictedActionKind.Throw && heldDiscCount < entry.heldDiscCount)
            {
                continue;
            }
            rejected.Add(entry);
            entries.RemoveAt(index);
        }
    }

    public void Reset()
    {
        entries.Clear();
    }

    private bool Confirm(int index, uint inputTick, uint entityId, ref PlayableOnlinePredictedActionEntry confirmed)
    {
        PlayableOnlinePredictedActionEntry entry = entries[index];
        entry.inputTick = inputTick;
        entry.entityId = entityId;
        entry.confirmed = true;
        entries[index] = entry;
        confirmed = entry;
        return true;
    }

    private int IndexOf(PlayableOnlinePredictedActionKind kind, uint inputTick)
    {
        for (int index = 0; index < entries.Count; index++)
        {
            if (entries[index].kind == kind && entries[index].inputTick == inputTick)
            {
                return index;
            }
        }
        return -1;
    }
}
