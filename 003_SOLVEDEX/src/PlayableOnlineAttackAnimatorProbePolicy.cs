using System;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

/// <summary>
/// Sonde de l'animateur d'attaque (SOLVEDEX_NET_ANIM_PROBE) : une demande d'attaque est créditée
/// quand l'animateur entre dans l'état de sa famille (variante 1 AttackRight, 2 AttackLeft,
/// 3 AttackDisarm), à la frame suivante ou plus tard, ou manquée à son échéance.
/// </summary>
public static class PlayableOnlineAttackAnimatorProbePolicy
{
    public const float DeadlineSeconds = 0.75f;

    private static readonly int AttackRightHash = Animator.StringToHash("AttackRight");
    private static readonly int AttackLeftHash = Animator.StringToHash("AttackLeft");
    private static readonly int AttackDisarmHash = Animator.StringToHash("AttackDisarm");

    public static bool IsEnabled(string value)
    {
        if (string.IsNullOrEmpty(value))
            return false;
        string token = value.Trim();
        return token == "1"
            || string.Equals(token, "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(token, "on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Un bit par variante dont l'état courant ou suivant de l'animateur est l'état.</summary>
    public static int AttackFamilyMask(int currentStateHash, int nextStateHash)
    {
        int mask = 0;
        if (currentStateHash == AttackRightHash || nextStateHash == AttackRightHash) mask |= 1;
        if (currentStateHash == AttackLeftHash || nextStateHash == AttackLeftHash) mask |= 2;
        if (currentStateHash == AttackDisarmHash || nextStateHash == AttackDisarmHash) mask |= 4;
        return mask;
    }

    /// <summary>
    /// Une entrée de famille crédite une demande qui l'a précédée, une seule fois : l'entrée est
    /// plus récente que la demande et pas encore créditée.
    /// </summary>
    public static bool CanCreditFamilyEntry(bool entryObserved, int requestedFrame, int observationFrame,
        uint entryEpochAtRequest, uint entryEpoch, uint creditedEpoch)
    {
        return entryObserved && observationFrame >= requestedFrame && entryEpoch != 0u
            && entryEpoch > entryEpochAtRequest && entryEpoch != creditedEpoch;
    }

    /// <summary>Faux tant que la demande n'est ni créditée ni échue.</summary>
    public static bool TryResolveObservation(int requestedFrame, float requestedRealtime, int deadlineFrame,
        int frame, float realtime, bool selectsEntry,
        ref PlayableOnlineAttackAnimatorProbeOutcome outcome, ref int frames)
    {
        if (selectsEntry)
        {
            frames = frame - requestedFrame;
            outcome = frames <= 1
                ? PlayableOnlineAttackAnimatorProbeOutcome.CommittedNextFrame
                : PlayableOnlineAttackAnimatorProbeOutcome.CommittedDelayed;
            return true;
        }
        if (frame >= deadlineFrame || realtime - requestedRealtime >= DeadlineSeconds)
        {
            frames = frame - requestedFrame;
            outcome = PlayableOnlineAttackAnimatorProbeOutcome.Missed;
            return true;
        }
        return false;
    }

    public static string OutcomeToken(PlayableOnlineAttackAnimatorProbeOutcome outcome)
    {
        switch (outcome)
        {
            case PlayableOnlineAttackAnimatorProbeOutcome.Pending: return "pending";
            case PlayableOnlineAttackAnimatorProbeOutcome.CommittedNextFrame: return "next-frame";
            case PlayableOnlineAttackAnimatorProbeOutcome.CommittedDelayed: return "delayed";
            case PlayableOnlineAttackAnimatorProbeOutcome.Missed: return "missed";
            case PlayableOnlineAttackAnimatorProbeOutcome.OverflowNoTransition: return "overflow";
            default: return "unknown";
        }
    }

    public static string SourceToken(PlayableOnlineAttackAnimatorProbeSource source)
    {
        switch (source)
        {
            case PlayableOnlineAttackAnimatorProbeSource.Predicted: return "predicted";
            case PlayableOnlineAttackAnimatorProbeSource.EarlyReliable: return "early-reliable";
            case PlayableOnlineAttackAnimatorProbeSource.AuthoritativeDeferred: return "authoritative-deferred";
            case PlayableOnlineAttackAnimatorProbeSource.LocalExactBodyBoundaryDispatch: return "local-exact-body";
            default: return "unknown";
        }
    }

    public static string VerbToken(int variant)
    {
        return variant == 2 ? "AttackLeft" : variant == 3 ? "AttackDisarm" : variant == 1 ? "AttackRight" : "none";
    }

    public static string StateLabel(int stateHash)
    {
        if (stateHash == 0) return "none";
        if (stateHash == AttackRightHash) return "AttackRight";
        if (stateHash == AttackLeftHash) return "AttackLeft";
        if (stateHash == AttackDisarmHash) return "AttackDisarm";
        return "0x" + stateHash.ToString("X8");
    }
}
