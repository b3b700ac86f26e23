/// <summary>Issue de NetInputSink.ApplyCommand pour une commande.</summary>
public struct NetInputCommandApplyResult
{
    public NetInputCommandApplyDisposition Disposition;
    public uint LastAppliedInputTick;
    public int CausalEdgesAdmitted;

    public bool Admitted => Disposition == NetInputCommandApplyDisposition.Admitted;
}
