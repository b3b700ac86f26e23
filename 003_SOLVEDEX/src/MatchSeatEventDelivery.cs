using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SOLVEDEX.Net.Attestation;

public interface IMatchSeatEventAttempt : IDisposable
{
    bool IsCompleted { get; }
    bool TransportFailure { get; }
    long StatusCode { get; }
    string ResponseBody { get; }
}

public interface IMatchSeatEventTransport
{
    IMatchSeatEventAttempt Begin(byte[] bodyUtf8);
}

public enum MatchSeatEventDeliveryEventKind
{
    None,
    Acknowledged,
    RetryScheduled,
    Terminal
}

public sealed class MatchSeatEventItem
{
    internal MatchSeatEventItem(long sequence, MatchSeatEventKind kind, MatchSeatEventSeat[] seats, byte[] body, DateTimeOffset occurredAt)
    {
        Sequence = sequence;
        Kind = kind;
        Seats = seats;
        SeatMask = MatchSeatEventCanonicalizer.SeatMask(seats);
        Body = body;
        OccurredAt = occurredAt;
    }

    public long Sequence { get; }
    public MatchSeatEventKind Kind { get; }
    public int SeatMask { get; }
    public int Attempts { get; internal set; }
    internal MatchSeatEventSeat[] Seats { get; }
    internal byte[] Body { get; }
    internal DateTimeOffset OccurredAt { get; }
    internal double NextAttemptAtRealtime { get; set; }
}

public sealed class MatchSeatEventDeliveryEvent
{
    public MatchSeatEventDeliveryEventKind Kind;
    public MatchSeatEventItem Item;
    public long StatusCode;
    public bool TransportFailure;
    public string ReasonCode;
}

/// <summary>
/// Lecture de la réponse du backend aux événements de sièges : accusé sur 2xx ou 409 (déjà
/// enregistré), reprise sur panne, 408, 429 ou 5xx, refus définitif sinon. Le code de raison est
/// le champ "error" du corps JSON quand il en porte un.
/// </summary>
public static class MatchSeatEventResponsePolicy
{
    public const int MaximumAttempts = 6;
    private static readonly Regex ErrorField = new Regex("\"error\"\\s*:\\s*\"(?<code>[A-Za-z0-9_.:-]{1,64})\"", RegexOptions.CultureInvariant);

    public static MatchSeatEventDeliveryEventKind Classify(bool transportFailure, long statusCode, int attempts)
    {
        if (!transportFailure && ((statusCode >= 200 && statusCode < 300) || statusCode == 409))
            return MatchSeatEventDeliveryEventKind.Acknowledged;
        if ((transportFailure || statusCode == 408 || statusCode == 429 || statusCode >= 500) && attempts < MaximumAttempts)
            return MatchSeatEventDeliveryEventKind.RetryScheduled;
        return MatchSeatEventDeliveryEventKind.Terminal;
    }

    public static string ReasonCode(string responseBody)
    {
        if (string.IsNullOrEmpty(responseBody))
            return null;
        Match match = ErrorField.Match(responseBody);
        return match.Success ? match.Groups["code"].Value : null;
    }

    /// <summary>L'attente avant l'essai suivant : 1, 2, 4, 8… secondes, au plus 30.</summary>
    public static double Backoff(int attempts)
    {
        return Math.Min(30d, Math.Pow(2d, Math.Max(0, attempts - 1)));
    }
}

/// <summary>
/// Livraison des événements de sièges d'une partie hébergée, dans l'ordre de leur séquence, un
/// envoi à la fois. Un roster figé déjà en file n'est pas remis en file. Chaque corps est signé à
/// la mise en file avec une copie du secret, effacée aussitôt.
/// </summary>
public sealed class MatchSeatEventDeliveryCoordinator
{
    public const int Capacity = 16;

    private readonly string matchId;
    private readonly Func<byte[]> secretProvider;
    private readonly IMatchSeatEventTransport transport;
    private readonly Func<double> realtime;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly List<MatchSeatEventItem> items = new List<MatchSeatEventItem>();
    private IMatchSeatEventAttempt inFlight;
    private long nextSequence = 1;

    public MatchSeatEventDeliveryCoordinator(string matchId, Func<byte[]> secretProvider, IMatchSeatEventTransport transport,
        Func<double> realtime, Func<DateTimeOffset> utcNow)
    {
        this.matchId = matchId;
        this.secretProvider = secretProvider ?? throw new ArgumentNullException("secretProvider");
        this.transport = transport ?? throw new ArgumentNullException("transport");
        this.realtime = realtime ?? throw new ArgumentNullException("realtime");
        this.utcNow = utcNow ?? throw new ArgumentNullException("utcNow");
    }

    public int PendingCount => items.Count;
    public bool HasPending => items.Count > 0;

    public bool TryEnqueue(MatchSeatEventKind kind, MatchSeatEventSeat[] seats, out MatchSeatEventItem pending, out string failure)
    {
        pending = null;
        if (kind == MatchSeatEventKind.RosterFrozen)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Kind == MatchSeatEventKind.RosterFrozen)
                {
                    pending = items[i];
                    failure = "roster-deja-en-file";
                    return false;
                }
            }
        }
        if (items.Count >= Capacity)
        {
            failure = "file-pleine";
            return false;
        }
        if (!MatchSeatEventCanonicalizer.TryValidate(matchId, kind, seats, out failure))
            return false;
        DateTimeOffset occurredAt = utcNow();
        byte[] secret = secretProvider();
        byte[] body;
        try
        {
            body = MatchSeatEventCanonicalizer.CreateBodyUtf8(matchId, nextSequence, kind, seats, occurredAt, secret);
        }
        finally
        {
            if (secret != null)
                Array.Clear(secret, 0, secret.Length);
        }
        pending = new MatchSeatEventItem(nextSequence++, kind, (MatchSeatEventSeat[])seats.Clone(), body, occurredAt)
        {
            NextAttemptAtRealtime = realtime()
        };
        items.Add(pending);
        failure = null;
        return true;
    }

    public MatchSeatEventDeliveryEvent Tick()
    {
        if (items.Count == 0)
            return null;
        MatchSeatEventItem item = items[0];
        if (inFlight != null)
        {
            if (!inFlight.IsCompleted)
                return null;
            var result = new MatchSeatEventDeliveryEvent
            {
                Item = item,
                StatusCode = inFlight.StatusCode,
                TransportFailure = inFlight.TransportFailure,
                ReasonCode = MatchSeatEventResponsePolicy.ReasonCode(inFlight.ResponseBody)
            };
            inFlight.Dispose();
            inFlight = null;
            result.Kind = MatchSeatEventResponsePolicy.Classify(result.TransportFailure, result.StatusCode, item.Attempts);
            if (result.Kind == MatchSeatEventDeliveryEventKind.RetryScheduled)
                item.NextAttemptAtRealtime = realtime() + MatchSeatEventResponsePolicy.Backoff(item.Attempts);
            else
                items.RemoveAt(0);
            return result;
        }
        if (realtime() < item.NextAttemptAtRealtime)
            return null;
        try
        {
            item.Attempts++;
            inFlight = transport.Begin(item.Body);
        }
        catch (Exception)
        {
            inFlight = null;
            items.RemoveAt(0);
            return new MatchSeatEventDeliveryEvent { Kind = MatchSeatEventDeliveryEventKind.Terminal, Item = item, TransportFailure = true, ReasonCode = "transport-begin" };
        }
        return null;
    }
}
