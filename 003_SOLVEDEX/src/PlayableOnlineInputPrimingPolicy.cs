using System;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Simulation.Motor;

/// <summary>
/// Service de l'input moteur côté serveur (SOLVEDEX_NET_INPUT_PRIMING). Non défini : Base (historique). Un pair
/// qui prédit (bit 0 de ses capacités, soi exact) est servi en historique avec un amorçage de 2.
/// </summary>
public static class PlayableOnlineInputPrimingPolicy
{
    private const uint PredictingClientCapability = 1u;

    public static bool TryResolve(string value, out PlayableOnlineInputServing serving)
    {
        serving = PlayableOnlineInputServing.Base;
        if (value == null)
            return true;
        string token = value.Trim();
        if (string.Equals(token, LogToken(PlayableOnlineInputServing.Historique), StringComparison.OrdinalIgnoreCase))
        {
            serving = PlayableOnlineInputServing.Historique;
            return true;
        }
        if (string.Equals(token, LogToken(PlayableOnlineInputServing.AmorcageUn), StringComparison.OrdinalIgnoreCase))
        {
            serving = PlayableOnlineInputServing.AmorcageUn;
            return true;
        }
        if (string.Equals(token, LogToken(PlayableOnlineInputServing.Fraicheur), StringComparison.OrdinalIgnoreCase))
        {
            serving = PlayableOnlineInputServing.Fraicheur;
            return true;
        }
        return false;
    }

    public static string LogToken(PlayableOnlineInputServing serving)
    {
        switch (serving)
        {
            case PlayableOnlineInputServing.Historique: return "historique";
            case PlayableOnlineInputServing.AmorcageUn: return "amorcage1";
            case PlayableOnlineInputServing.Fraicheur: return "fraicheur";
            case PlayableOnlineInputServing.RejectAll: return "refus";
            default: return "inconnu";
        }
    }

    public static int PrimingDepth(PlayableOnlineInputServing serving)
    {
        switch (serving)
        {
            case PlayableOnlineInputServing.Historique: return 2;
            case PlayableOnlineInputServing.AmorcageUn: return 1;
            default: return 0;
        }
    }

    /// <summary>
    /// La fraîcheur impose la décrue rapide et l'historique garde sa file (fenêtre longue);
    /// sinon la décrue demandée s'applique.
    /// </summary>
    public static PlayerMotorInputDrainMode DrainMode(PlayableOnlineInputServing serving, PlayerMotorInputDrainMode requested)
    {
        if (serving == PlayableOnlineInputServing.Fraicheur)
            return PlayerMotorInputDrainMode.Bounded1;
        if (serving == PlayableOnlineInputServing.Historique && requested == PlayerMotorInputDrainMode.Bounded1)
            return PlayerMotorInputDrainMode.Windowed;
        return requested;
    }

    /// <summary>Un pair non salué est traité comme ne prédisant pas.</summary>
    public static PlayableOnlineInputServing ForPeer(PlayableOnlineInputServing serving, bool capabilitiesReceived, uint capabilities)
    {
        if (serving == PlayableOnlineInputServing.RejectAll)
            return serving;
        return capabilitiesReceived && (capabilities & PredictingClientCapability) != 0u
            ? PlayableOnlineInputServing.Historique
            : serving;
    }
}
