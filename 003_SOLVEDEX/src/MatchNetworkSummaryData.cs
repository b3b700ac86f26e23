using System;
using System.Collections.Generic;

/// <summary>
/// Le résumé réseau d'une partie hébergée, côté serveur : l'image de la partie (durée, joueurs,
/// trames, décrochages), le contexte du serveur, et une ligne par siège connecté tirée de sa
/// télémétrie.
/// </summary>
public sealed class MatchNetworkSummaryData
{
    public sealed class PeerSummary
    {
        public int Seat;
        public double DurationSeconds;
        public long RttSamples;
        public double SmoothedRttMilliseconds;
        public double RttVariationMilliseconds;
        public double ArrivalJitterMilliseconds;
        public long SnapshotsObserved;
        public long SnapshotsLost;
        public long SnapshotsReordered;
        public long CommandBackpressureDrops;
        public long SnapshotBackpressureDrops;
        public long UnderrunEpisodes;
        public double RttMsP95;
    }

    public string MatchId;
    public string EndReason;
    public DateTimeOffset FinishedAt;
    public double DurationSeconds;
    public int Humans;
    public int Bots;
    public long Frames;
    public long FrameUsP95;
    public long FrameUsMax;
    public long Stalls;
    public long SnapshotSamplesDropped;
    public long ReliableTransitionSendDeferrals;
    public string ServerVersion;
    public int ProtocolVersion;
    public string ContentRelease;
    public int VariantId;
    public int SnapshotRateHz;
    public string ServerContinent;
    public string ServerCountry;
    public string ServerCity;
    public List<PeerSummary> Peers = new List<PeerSummary>();

    /// <summary>La ligne d'un siège depuis l'instantané de sa télémétrie.</summary>
    public static PeerSummary FromTelemetry(int seat, in PlayableOnlinePeerTelemetrySnapshot telemetry)
    {
        return new PeerSummary
        {
            Seat = seat,
            DurationSeconds = telemetry.DurationSeconds,
            RttSamples = telemetry.RttSamples,
            SmoothedRttMilliseconds = telemetry.SmoothedRttMilliseconds,
            RttVariationMilliseconds = telemetry.RttVariationMilliseconds,
            ArrivalJitterMilliseconds = telemetry.ArrivalJitterMilliseconds,
            SnapshotsObserved = telemetry.SnapshotsObserved,
            SnapshotsLost = telemetry.SnapshotsLost,
            SnapshotsReordered = telemetry.SnapshotsReordered,
            CommandBackpressureDrops = telemetry.CommandBackpressureDrops,
            SnapshotBackpressureDrops = telemetry.SnapshotBackpressureDrops,
            UnderrunEpisodes = telemetry.UnderrunEpisodes,
            RttMsP95 = telemetry.RttMilliseconds.P95
        };
    }
}
