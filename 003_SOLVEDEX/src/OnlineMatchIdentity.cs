using SOLVEDEX.Net.Attestation;
using System;
using UnityEngine;

/// <summary>Current owned-realm match ID for diagnostics ONLY. Not a bootstrap secret, Join token, Mirror room, ACK, or authority field.</summary>
public static class OnlineMatchIdentity
{
    public const string Tag = "ONLINE_MATCH_IDENTITY";
    public static event Action<string> Changed;
    public static string Current { get; private set; } = string.Empty;

    /// <summary>Composes the match ID from the hosted base and the consumed rematch epoch (passed on as epoch+1). Empty when unavailable or the epoch would cross the int ceiling.</summary>
    public static string Compose(string hostedMatchBase, uint consumedRematchEpoch)
    {
        string result;
        // The epoch is passed on as epoch+1. Rejecting values of int.MaxValue and above keeps the
        // cast and the increment from overflowing. For example, epoch 0 composes sequence 1.
        if (consumedRematchEpoch >= int.MaxValue || !HostedMatchIdSequence.TryCompose(hostedMatchBase, (int)consumedRematchEpoch + 1, out result)) return string.Empty;
        return result;
    }

    /// <summary>Recompose and publish the match ID at a legitimate match end.</summary>
    public static void PublishAtMatchEnd(string hostedMatchBase, uint consumedRematchEpoch)
    {
        Set(Compose(hostedMatchBase, consumedRematchEpoch), "fin-de-match epoch=" + consumedRematchEpoch + " base=" + (hostedMatchBase == null ? "<absente>" : "billet"));
    }

    public static void Clear(string reason) { Set(string.Empty, reason); }

    private static void Set(string matchId, string reason)
    {
        Current = matchId ?? string.Empty;
        Debug.Log("[SOLVEDEXNet] " + Tag + " match=" + (Current.Length == 0 ? "<vide>" : Current) + " raison=" + reason);
        // The delegate is copied to a local first, so an unsubscribe between the null check and
        // the invoke cannot null it.
        Action<string> changed = Changed;
        if (changed == null) return;
        try { changed(Current); }
        catch (Exception exception) { Debug.LogWarning("[SOLVEDEXNet] " + Tag + "_SUBSCRIBER_THREW type=" + exception.GetType().Name); }
    }
}
