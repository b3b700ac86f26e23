/// <summary>
/// La présentation du dash du joueur local : un dash demandé démarre tout de suite (une seule fois
/// par tick d'input), puis l'instantané reprend la main une fois l'input acquitté. Un dash déjà
/// montré localement et fini n'est pas rejoué quand l'instantané le montre encore.
/// </summary>
public sealed class PlayableOnlineDashPresentationGate
{
    public struct Result
    {
        public bool dashing;
        public uint causalInputTick;
        public bool suppressedReplay;
    }

    private uint begunInputTick;
    private bool localDashEnded;
    private bool replaySuppressionReported;

    /// <summary>Un dash local tient la présentation jusqu'à son acquittement.</summary>
    public bool OverrideActive { get; private set; }

    public bool PresentationDashing { get; private set; }

    public Result Begin(uint inputTick)
    {
        if (inputTick != 0u && inputTick == begunInputTick)
            return new Result { dashing = PresentationDashing, causalInputTick = inputTick };
        begunInputTick = inputTick;
        localDashEnded = false;
        replaySuppressionReported = false;
        OverrideActive = true;
        PresentationDashing = true;
        return new Result { dashing = true, causalInputTick = inputTick };
    }

    /// <summary>La prédiction possède le moteur : son état de dash est montré tel quel.</summary>
    public Result ObservePredicted(bool dashing)
    {
        if (!dashing && PresentationDashing)
            localDashEnded = true;
        PresentationDashing = dashing;
        if (!dashing)
            OverrideActive = false;
        return new Result { dashing = dashing, causalInputTick = begunInputTick };
    }

    public Result ObserveBuffered(uint acknowledgedInputTick, bool snapshotDashing, bool interrupted, bool deadlineExpired, bool preservePredicted)
    {
        var result = new Result { causalInputTick = begunInputTick };
        bool acknowledged = begunInputTick != 0u && acknowledgedInputTick != 0u
            && unchecked((int)(acknowledgedInputTick - begunInputTick)) >= 0;
        if (interrupted || deadlineExpired)
        {
            OverrideActive = false;
            PresentationDashing = false;
            result.dashing = false;
            return result;
        }
        if (preservePredicted)
        {
            result.dashing = PresentationDashing;
            return result;
        }
        if (OverrideActive && !acknowledged)
        {
            result.dashing = PresentationDashing;
            return result;
        }
        OverrideActive = false;
        if (snapshotDashing && localDashEnded && acknowledged)
        {
            // The snapshot still shows the dash already played here: it is not started again.
            result.dashing = false;
            result.suppressedReplay = !replaySuppressionReported;
            replaySuppressionReported = true;
            PresentationDashing = false;
            return result;
        }
        if (!snapshotDashing)
            localDashEnded = false;
        PresentationDashing = snapshotDashing;
        result.dashing = snapshotDashing;
        return result;
    }

    public void Reset()
    {
        begunInputTick = 0u;
        localDashEnded = false;
        replaySuppressionReported = false;
        OverrideActive = false;
        PresentationDashing = false;
    }
}
