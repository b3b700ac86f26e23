using System;

/// <summary>
/// The server's captured samples waiting for the snapshot fan-out, oldest first. Capture copies
/// the tick into a sample the outbox owns (its arrays are reused from sample to sample); when the
/// outbox is full the oldest sample is dropped and counted.
/// </summary>
public sealed class PlayableOnlineSnapshotOutbox<TMatch, TActor, TDisc, TMotor, TAction, TEvent>
{
    private readonly PlayableOnlineOwnedSnapshotSample<TMatch, TActor, TDisc, TMotor, TAction, TEvent>[] samples;
    private int head;
    private int count;

    public PlayableOnlineSnapshotOutbox(int capacity)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        samples = new PlayableOnlineOwnedSnapshotSample<TMatch, TActor, TDisc, TMotor, TAction, TEvent>[capacity];
        for (int i = 0; i < capacity; i++)
            samples[i] = new PlayableOnlineOwnedSnapshotSample<TMatch, TActor, TDisc, TMotor, TAction, TEvent>();
    }

    public int Count => count;
    public long DroppedSamples { get; private set; }

    public void Capture(uint serverTick, in TMatch match, TActor[] actors, TDisc[] discs, int discCount,
        TMotor[] motorStates, TAction[] actionStates, TEvent[] events, int eventCount,
        PlayableOnlineDynamicStateWireV14[] dynamicStates, int dynamicStateCount, int dynamicTotalCount,
        PlayableOnlineSnapshotPowerupWireV14[] powerups, int powerupCount,
        PlayableOnlineSnapshotDecoyWireV14[] decoys, int decoyCount,
        PlayableOnlineDynamicStateWireV14[] registryStates, int registryStateCount, uint registryGeneration)
    {
        if (count == samples.Length)
        {
            RemoveFirst();
            DroppedSamples++;
        }
        var sample = samples[(head + count) % samples.Length];
        sample.ServerTick = serverTick;
        sample.Metadata = match;
        sample.Actors = CopyExact(sample.Actors, actors);
        sample.MotorStates = CopyExact(sample.MotorStates, motorStates);
        sample.ActionStates = CopyExact(sample.ActionStates, actionStates);
        sample.Discs = CopyPrefix(sample.Discs, discs, discCount);
        sample.DiscCount = discCount;
        sample.Events = CopyPrefix(sample.Events, events, eventCount);
        sample.EventCount = eventCount;
        sample.DynamicStates = CopyPrefix(sample.DynamicStates, dynamicStates, dynamicStateCount);
        sample.DynamicStateCount = dynamicStateCount;
        sample.DynamicTotalCount = dynamicTotalCount;
        sample.Powerups = CopyPrefix(sample.Powerups, powerups, powerupCount);
        sample.PowerupCount = powerupCount;
        sample.Decoys = CopyPrefix(sample.Decoys, decoys, decoyCount);
        sample.DecoyCount = decoyCount;
        sample.DynamicRegistryStates = CopyPrefix(sample.DynamicRegistryStates, registryStates, registryStateCount);
        sample.DynamicRegistryStateCount = registryStateCount;
        sample.DynamicRegistryGeneration = registryGeneration;
        count++;
    }

    public bool TryPeek(out PlayableOnlineOwnedSnapshotSample<TMatch, TActor, TDisc, TMotor, TAction, TEvent> sample)
    {
        sample = count > 0 ? samples[head] : null;
        return count > 0;
    }

    public void RemoveFirst()
    {
        if (count == 0) throw new InvalidOperationException("snapshot-outbox-empty");
        head = (head + 1) % samples.Length;
        count--;
    }

    private static T[] CopyExact<T>(T[] owned, T[] source)
    {
        if (source == null) return null;
        if (owned == null || owned.Length != source.Length) owned = new T[source.Length];
        Array.Copy(source, owned, source.Length);
        return owned;
    }

    private static T[] CopyPrefix<T>(T[] owned, T[] source, int length)
    {
        if (owned == null || owned.Length < length) owned = new T[Math.Max(length, 1)];
        if (length > 0) Array.Copy(source, owned, length);
        return owned;
    }
}
