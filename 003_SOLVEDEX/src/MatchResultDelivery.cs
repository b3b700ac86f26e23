using System;
using System.Collections.Generic;
using SOLVEDEX.Net.Attestation;

public interface IMatchResultDeliveryClock
{
    double RealtimeSeconds { get; }
    DateTimeOffset UtcNow { get; }
}

public interface IMatchResultTransportAttempt : IDisposable
{
    bool IsCompleted { get; }
    bool TransportFailure { get; }
    long StatusCode { get; }
}

public interface IMatchResultAttemptTransport
{
    IMatchResultTransportAttempt Begin(byte[] bodyUtf8);
}

public enum MatchResultDeliveryEventKind
{
    None,
    Acknowledged,
    RetryScheduled,
    Expired,
    StateFailed,
    Rejected
}

public enum MatchResultExpirationReason
{
    FreshnessWindow,
    ItemLifetime
}

/// <summary>Un résultat signé en file : son corps, ses essais et sa prochaine échéance.</summary>
public sealed class MatchResultDeliveryItem
{
    internal MatchResultDeliveryItem(AttestedMatchEnvelope envelope, double enqueuedAtRealtime, DateTimeOffset enqueuedAtUtc)
    {
        MatchId = envelope.MatchId;
        MatchIdHash = AttestedMatchEnvelope.HashMatchId(envelope.MatchId);
        Body = envelope.CopyHttpBodyUtf8();
        EnqueuedAtRealtime = enqueuedAtRealtime;
        EnqueuedAtUtc = enqueuedAtUtc;
        NextAttemptAtRealtime = enqueuedAtRealtime;
    }

    public string MatchId { get; }
    public string MatchIdHash { get; }
    public int Attempts { get; internal set; }
    internal byte[] Body { get; }
    internal double EnqueuedAtRealtime { get; }
    internal DateTimeOffset EnqueuedAtUtc { get; }
    internal double NextAttemptAtRealtime { get; set; }
}

public sealed class MatchResultDeliveryEvent
{
    public MatchResultDeliveryEventKind Kind;
    public MatchResultDeliveryItem Item;
    public long StatusCode;
    public bool TransportFailure;
    public MatchResultExpirationReason ExpirationReason;
}

/// <summary>La file des résultats en attente, bornée à quatre.</summary>
public sealed class MatchResultDeliveryState
{
    public const int Capacity = 4;

    internal readonly List<MatchResultDeliveryItem> Items = new List<MatchResultDeliveryItem>(Capacity);
}

/// <summary>
/// Livraison des résultats signés : un envoi à la fois, reprise avec attente croissante sur une
/// panne de transport ou une réponse 408, 429 ou 5xx, accusé sur 2xx ou 409 (déjà enregistré),
/// refus définitif sur tout autre code. Un résultat expire hors de sa fenêtre de fraîcheur ou de sa
/// durée de vie. Le drain d'arrêt attend la file vide, au plus 180 s, ou 8 s de grâce quand rien
/// n'est en file.
/// </summary>
public sealed class MatchResultDeliveryCoordinator
{
    public const double FreshnessWindowSeconds = 600d;
    public const double ItemLifetimeSeconds = 900d;
    public const double EmptyDrainGraceSeconds = 8d;
    public const double PendingDrainMaximumSeconds = 180d;
    private const double MaximumBackoffSeconds = 30d;

    private readonly MatchResultDeliveryState state;
    private readonly IMatchResultAttemptTransport transport;
    private readonly IMatchResultDeliveryClock clock;
    private IMatchResultTransportAttempt inFlight;
    private double drainStartedAt;
    private bool handledSinceDrain;

    public MatchResultDeliveryCoordinator(MatchResultDeliveryState state, IMatchResultAttemptTransport transport, IMatchResultDeliveryClock clock)
    {
        this.state = state ?? throw new ArgumentNullException("state");
        this.transport = transport ?? throw new ArgumentNullException("transport");
        this.clock = clock ?? throw new ArgumentNullException("clock");
    }

    public int PendingCount => state.Items.Count;
    public bool HasPending => state.Items.Count > 0;
    public bool DrainRequested { get; private set; }
    public bool DrainTimedOut { get; private set; }
    public double DrainElapsedSeconds => DrainRequested ? Math.Max(0d, clock.RealtimeSeconds - drainStartedAt) : 0d;

    public bool TryEnqueue(AttestedMatchEnvelope envelope, out MatchResultDeliveryItem item)
    {
        item = new MatchResultDeliveryItem(envelope, clock.RealtimeSeconds, clock.UtcNow);
        if (state.Items.Count >= MatchResultDeliveryState.Capacity)
            return false;
        state.Items.Add(item);
        return true;
    }

    public MatchResultDeliveryEvent Tick()
    {
        if (state.Items.Count == 0)
            return null;
        MatchResultDeliveryItem item = state.Items[0];
        double now = clock.RealtimeSeconds;
        if (inFlight != null)
        {
            if (!inFlight.IsCompleted)
                return null;
            bool transportFailure = inFlight.TransportFailure;
            long status = inFlight.StatusCode;
            inFlight.Dispose();
            inFlight = null;
            var result = new MatchResultDeliveryEvent { Item = item, StatusCode = status, TransportFailure = transportFailure };
            if (!transportFailure && ((status >= 200 && status < 300) || status == 409))
            {
                result.Kind = MatchResultDeliveryEventKind.Acknowledged;
                Remove(item);
            }
            else if (transportFailure || status == 408 || status == 429 || status >= 500)
            {
                result.Kind = MatchResultDeliveryEventKind.RetryScheduled;
                item.NextAttemptAtRealtime = now + Math.Min(MaximumBackoffSeconds, Math.Pow(2d, Math.Max(0, item.Attempts - 1)));
            }
            else
            {
                result.Kind = MatchResultDeliveryEventKind.Rejected;
                Remove(item);
            }
            return result;
        }
        if ((clock.UtcNow - item.EnqueuedAtUtc).TotalSeconds >= FreshnessWindowSeconds)
            return Expire(item, MatchResultExpirationReason.FreshnessWindow);
        if (now - item.EnqueuedAtRealtime >= ItemLifetimeSeconds)
            return Expire(item, MatchResultExpirationReason.ItemLifetime);
        if (now < item.NextAttemptAtRealtime)
            return null;
        try
        {
            item.Attempts++;
            inFlight = transport.Begin(item.Body);
        }
        catch (Exception)
        {
            inFlight = null;
            Remove(item);
            return new MatchResultDeliveryEvent { Kind = MatchResultDeliveryEventKind.StateFailed, Item = item, TransportFailure = true };
        }
        return null;
    }

    public void BeginDrain()
    {
        if (DrainRequested)
            return;
        DrainRequested = true;
        drainStartedAt = clock.RealtimeSeconds;
        handledSinceDrain = false;
    }

    /// <summary>Vrai tant que le drain doit retenir l'arrêt.</summary>
    public bool ShouldDelayQuit()
    {
        if (!DrainRequested)
            return false;
        double elapsed = DrainElapsedSeconds;
        if (HasPending)
        {
            if (elapsed < PendingDrainMaximumSeconds)
                return true;
            DrainTimedOut = true;
            return false;
        }
        return !handledSinceDrain && elapsed < EmptyDrainGraceSeconds;
    }

    private MatchResultDeliveryEvent Expire(MatchResultDeliveryItem item, MatchResultExpirationReason reason)
    {
        Remove(item);
        return new MatchResultDeliveryEvent { Kind = MatchResultDeliveryEventKind.Expired, Item = item, ExpirationReason = reason };
    }

    private void Remove(MatchResultDeliveryItem item)
    {
        state.Items.Remove(item);
        if (DrainRequested)
            handledSinceDrain = true;
    }
}
