/// <summary>
/// Le résumé réseau d'un match vu du client : qui, où, comment il a fini, puis les mesures du
/// match (RTT, instantanés, accusés d'entrée, coussin, cadence, images), et, quand le match en
/// porte, les corrections autoritaires et l'écho local. Envoyé en télémétrie match_network.
/// </summary>
public sealed class PlayableOnlineClientNetworkSummary
{
    // Identité du match et du poste.
    public string HostedMatchId;
    public int Seat;
    public string Platform;
    public string NetworkType;
    public string EndReason;
    public string ShellVersion;
    public string ContentRelease;
    public int ProtocolVersion;
    public int VariantId;
    public int Players;
    public int SnapshotRateHz;
    public double DurationSeconds;

    // Mesures : les durées en millisecondes, les comptes en unités.
    public int RttSamples;
    public double RttMsP50;
    public double RttMsP95;
    public double RttMsMax;
    public double RttVarMs;
    public int SnapshotsReceived;
    public int SnapshotsLost;
    public int SnapshotsReordered;
    public double JitterMsP95;
    public int InputAckSamples;
    public double InputAckMsP50;
    public double InputAckMsP95;
    public double InputAckMsMax;
    public int InputPoseSamples;
    public double InputPoseMsP50;
    public double InputPoseMsP95;
    public double InputPoseMsMax;
    public int InputPoseTimeouts;
    public int UnderrunCount;
    public double UnderrunMs;
    public double UnderrunMsP95;
    public double CushionMsP50;
    public double CushionMsP95;
    public double CushionMsMax;
    public double CushionEffMsP50;
    public double CushionEffMsP95;
    public double CushionEffMsMax;
    public double CushionIntervalsP50;
    public double CushionIntervalsP95;
    public double CushionIntervalsMax;
    public double CushionFloorSeconds;
    public double CushionAboveSeconds;
    public int HitchResetsLocal;
    public int HitchResetsServer;
    public double SnapshotBytesPerSecondP50;
    public double SnapshotBytesPerSecondP95;
    public double SnapshotBytesPerSecondMax;
    public int Frames;
    public double FrameMsP50;
    public double FrameMsP95;
    public double FrameMsP99;
    public double FrameMsMax;
    public int CadenceMinHz;
    public int CadenceDrops;
    public int RedundancyMax;
    public int ContaminatedSnapshots;
    public int NetworkChanges;
    public double Cadence60Seconds;
    public double Cadence40Seconds;
    public double Cadence30Seconds;
    public double Cadence20Seconds;

    // Corrections autoritaires, quand le résumé en porte.
    public bool HasCorrections;
    public int CorrectionsRetained;
    public int CorrectionsAdopted;
    public int CorrectionsTeleport;

    // Écho local, quand le résumé en porte.
    public bool HasEcho;
    public double EchoShare;
    public int EchoExits;
    public double EchoAckGapMean;
    public double EchoAckGapMax;
    public double EchoSeamGapMean;
    public double EchoSeamGapMax;
}
