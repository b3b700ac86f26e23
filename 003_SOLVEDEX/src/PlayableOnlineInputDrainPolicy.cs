using System;
using SOLVEDEX.Simulation.Motor;

/// <summary>
/// Lecture de SOLVEDEX_NET_INPUT_DRAIN. Non défini : décrue rapide (Bounded1). Une valeur
/// inconnue est refusée et laisse aussi Bounded1.
/// </summary>
public static class PlayableOnlineInputDrainPolicy
{
    public static bool TryResolve(string value, out PlayerMotorInputDrainMode mode)
    {
        mode = PlayerMotorInputDrainMode.Bounded1;
        if (value == null)
            return true;
        string token = value.Trim();
        if (string.Equals(token, "rapide", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(token, "lisse", StringComparison.OrdinalIgnoreCase))
        {
            mode = PlayerMotorInputDrainMode.Windowed;
            return true;
        }
        if (string.Equals(token, "developpement", StringComparison.OrdinalIgnoreCase))
        {
            mode = PlayerMotorInputDrainMode.DevelopmentUnbounded;
            return true;
        }
        return false;
    }

    public static string LogToken(PlayerMotorInputDrainMode mode)
    {
        switch (mode)
        {
            case PlayerMotorInputDrainMode.Bounded1: return "rapide";
            case PlayerMotorInputDrainMode.Windowed: return "lisse";
            case PlayerMotorInputDrainMode.DevelopmentUnbounded: return "developpement";
            default: return "inconnu";
        }
    }
}
