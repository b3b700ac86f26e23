using System;
using UnityEngine;
using SOLVEDEX.Net.Skeleton;

/// <summary>
/// Demande explicite de conduire les effets de temps par le serveur.
/// La variable doit être armée des deux côtés. Valeur absente, vide ou autre : démarrage client inchangé.
/// </summary>
public static class OnlineServerTimeEffects
{
    // Nom volontairement stable pour les lanceurs de test ; sa valeur accepte "1" ou "true".
    public const string TimeEffectsEnvironment = "SOLVEDEX_NET_SERVER_TIME_EFFECTS";

    /// <summary>
    /// The variable is read once per process; later changes to the environment are ignored.
    /// </summary>
    private static bool environmentResolved;
    private static bool environmentRequested;

    private static bool EnvironmentOverride
    {
        get
        {
            if (!environmentResolved)
            {
                environmentResolved = true;
                // The resolved flag is set before reading, so even a failed read is never retried.
                environmentRequested = ResolveRequested();
            }
            return environmentRequested;
        }
    }

    /// <summary>
    /// Lecture effective de la demande : demande du match OU variable d'environnement.
    /// </summary>
    public static bool TimeEffectsRequested
    {
        // Either the match request or the environment flag is enough; the environment cannot
        // switch off a match request.
        get { return OnlineFrozenTimeEffects.Requested || EnvironmentOverride; }
    }

    public static bool ServerSourcedFreezeEnabled
    {
        // Clients never source the freeze even when requested; only the server does.
        get { return TimeEffectsRequested && NetMode.IsServer; }
    }

    private static bool ResolveRequested()
    {
        string raw;
        try
        {
            raw = Environment.GetEnvironmentVariable(TimeEffectsEnvironment);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_TIME_EFFECTS_IGNORED reason=environment-unreadable type="
                + exception.GetType().Name);
            return false;
        }

        if (!OnlineServerTimeEffectsRequestPolicy.IsEnabledRequest(raw))
        {
            // An empty or missing value is the normal off state and is not logged.
            if (!string.IsNullOrEmpty(raw))
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_TIME_EFFECTS_IGNORED reason=value-unusable received=["
                    + raw + "] expected=1|true");
            return false;
        }

        Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_SERVER_TIME_EFFECTS_ARMED source="
            + TimeEffectsEnvironment + " role=" + (NetMode.IsServer ? "server" : "client")
            + " scope=development-only note=must-be-armed-on-both-sides");
        return true;
    }
}
