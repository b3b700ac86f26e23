using System;
using System.Collections.Generic;
using System.Text;
using SOLVEDEX.Net.Attestation;

public interface IMatchLogDeliveryClock
{
    double RealtimeSeconds { get; }
}

public interface IMatchLogTransportAttempt : IDisposable
{
    bool IsCompleted { get; }
    bool TransportFailure { get; }
    long StatusCode { get; }
}

public interface IMatchLogAttemptTransport
{
    IMatchLogTransportAttempt Begin(byte[] bodyUtf8);
}

public enum MatchLogDeliveryEventKind
{
    None,
    Acknowledged,
    Retry,
    Superseded,
    Terminal
}

public sealed class MatchLogDeliveryItem
{
    internal MatchLogDeliveryItem(AttestedMatchLogEnvelope envelope, bool fatal)
    {
        MatchIdHash = AttestedMatchEnvelope.HashMatchId(envelope.MatchId);
        Checkpoint = envelope.Checkpoint;
        Sequence = envelope.Sequence;
        Fatal = fatal;
        Body = envelope.CopyBodyUtf8();
    }

    public string MatchIdHash { get; }
    public MatchLogCheckpointKind Checkpoint { get; }
    public int Sequence { get; }
    public bool Fatal { get; }
    public int Attempts { get; internal set; }
    internal byte[] Body { get; }
    internal double NextAttemptAtRealtime { get; set; }
}

public sealed class MatchLogDeliveryEvent
{
    public MatchLogDeliveryEventKind Kind;
    public MatchLogDeliveryItem Item;
    public long StatusCode;
    public bool TransportFailure;
}

/// <summary>
/// Livraison des points de contrôle du journal de match : un envoi à la fois, le plus ancien
/// d'abord. Un point de contrôle récent remplace le plus ancien non fatal quand la file est
/// pleine. Reprise avec attente croissante sur panne, 408, 429 ou 5xx, au plus cinq essais.
/// </summary>
public sealed class MatchLogDeliveryCoordinator : IDisposable
{
    public const int Capacity = 3;
    public const int MaximumAttempts = 5;
    private const double MaximumBackoffSeconds = 16d;

    private readonly IMatchLogAttemptTransport transport;
    private readonly IMatchLogDeliveryClock clock;
    private readonly List<MatchLogDeliveryItem> items = new List<MatchLogDeliveryItem>(Capacity);
    private readonly Queue<MatchLogDeliveryItem> superseded = new Queue<MatchLogDeliveryItem>();
    private IMatchLogTransportAttempt inFlight;
    private MatchLogDeliveryItem inFlightItem;
    private bool disposed;

    public MatchLogDeliveryCoordinator(IMatchLogAttemptTransport transport, IMatchLogDeliveryClock clock)
    {
        this.transport = transport ?? throw new ArgumentNullException("transport");
        this.clock = clock ?? throw new ArgumentNullException("clock");
    }

    public int PendingCount => items.Count;
    public bool HasWork => !disposed && (items.Count > 0 || superseded.Count > 0);

    public void Enqueue(AttestedMatchLogEnvelope envelope, bool fatal)
    {
        if (envelope == null)
            throw new ArgumentNullException("envelope");
        if (disposed)
            throw new ObjectDisposedException("MatchLogDeliveryCoordinator");
        var item = new MatchLogDeliveryItem(envelope, fatal) { NextAttemptAtRealtime = clock.RealtimeSeconds };
        if (items.Count >= Capacity)
        {
            int victim = -1;
            for (int i = 0; i < items.Count; i++)
            {
                if (!items[i].Fatal && !ReferenceEquals(items[i], inFlightItem))
                {
                    victim = i;
                    break;
                }
            }
            if (victim < 0)
                throw new InvalidOperationException("match-log-queue-full");
            superseded.Enqueue(items[victim]);
            items.RemoveAt(victim);
        }
        items.Add(item);
    }

    public MatchLogDeliveryEvent Tick()
    {
        if (disposed)
            return null;
        if (superseded.Count > 0)
            return new MatchLogDeliveryEvent { Kind = MatchLogDeliveryEventKind.Superseded, Item = superseded.Dequeue() };
        if (inFlight != null)
        {
            if (!inFlight.IsCompleted)
                return null;
            MatchLogDeliveryItem item = inFlightItem;
            bool transportFailure = inFlight.TransportFailure;
            long status = inFlight.StatusCode;
            inFlight.Dispose();
            inFlight = null;
            inFlightItem = null;
            var result = new MatchLogDeliveryEvent { Item = item, StatusCode = status, TransportFailure = transportFailure };
            if (!transportFailure && ((status >= 200 && status < 300) || status == 409))
            {
                result.Kind = MatchLogDeliveryEventKind.Acknowledged;
                items.Remove(item);
            }
            else if ((transportFailure || status == 408 || status == 429 || status >= 500) && item.Attempts < MaximumAttempts)
            {
                result.Kind = MatchLogDeliveryEventKind.Retry;
                item.NextAttemptAtRealtime = clock.RealtimeSeconds + Math.Min(MaximumBackoffSeconds, Math.Pow(2d, item.Attempts - 1));
            }
            else
            {
                result.Kind = MatchLogDeliveryEventKind.Terminal;
                items.Remove(item);
            }
            return result;
        }
        if (items.Count == 0)
            return null;
        MatchLogDeliveryItem next = items[0];
        if (clock.RealtimeSeconds < next.NextAttemptAtRealtime)
            return null;
        try
        {
            next.Attempts++;
            inFlight = transport.Begin(next.Body);
            inFlightItem = next;
        }
        catch (Exception)
        {
            inFlight = null;
            inFlightItem = null;
            items.Remove(next);
            return new MatchLogDeliveryEvent { Kind = MatchLogDeliveryEventKind.Terminal, Item = next, TransportFailure = true };
        }
        return new MatchLogDeliveryEvent { Kind = MatchLogDeliveryEventKind.None, Item = next };
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        inFlight?.Dispose();
        inFlight = null;
        inFlightItem = null;
        items.Clear();
        superseded.Clear();
    }
}

/// <summary>Ce que l'anneau tient au moment d'un point de contrôle.</summary>
public struct ServerMatchLogSnapshot
{
    public string Logs;
    public int DroppedLines;
}

/// <summary>
/// L'anneau des lignes de journal du serveur, borné en octets UTF-8 : les plus anciennes lignes
/// tombent d'abord et sont comptées. Appelé depuis n'importe quel fil.
/// </summary>
public sealed class ServerMatchLogRing
{
    private readonly object gate = new object();
    private readonly Queue<string> lines = new Queue<string>();
    private readonly Queue<int> sizes = new Queue<int>();
    private int bytes;
    private int droppedLines;

    public ServerMatchLogRing(int capacityBytes)
    {
        if (capacityBytes <= 0)
            throw new ArgumentOutOfRangeException("capacityBytes");
        CapacityBytes = capacityBytes;
    }

    public int CapacityBytes { get; }

    public void Append(string line)
    {
        if (string.IsNullOrEmpty(line))
            return;
        int size = Encoding.UTF8.GetByteCount(line);
        lock (gate)
        {
            if (size > CapacityBytes)
            {
                droppedLines++;
                return;
            }
            while (bytes + size > CapacityBytes && lines.Count > 0)
            {
                lines.Dequeue();
                bytes -= sizes.Dequeue();
                droppedLines++;
            }
            lines.Enqueue(line);
            sizes.Enqueue(size);
            bytes += size;
        }
    }

    /// <summary>Les lignes tenues, de la plus ancienne à la plus récente; l'anneau reste intact.</summary>
    public ServerMatchLogSnapshot CaptureSnapshot()
    {
        lock (gate)
        {
            var builder = new StringBuilder(bytes);
            foreach (string line in lines)
                builder.Append(line);
            string logs = builder.ToString();
            int dropped = droppedLines;
            if (logs.Length > AttestedMatchLogData.MaximumLogCharacters)
            {
                logs = logs.Substring(logs.Length - AttestedMatchLogData.MaximumLogCharacters);
                dropped++;
            }
            return new ServerMatchLogSnapshot { Logs = logs, DroppedLines = dropped };
        }
    }
}
