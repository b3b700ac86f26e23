using System;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

/// <summary>
/// Sortie unique du processus serveur dédié : la raison de fermeture est signalée une fois, le
/// crochet de dernier recours (le point de contrôle du journal de match) passe, puis le processus
/// quitte avec son code. Un second appel ne fait rien.
/// </summary>
public static class PlayableOnlineDedicatedServerExit
{
    private static Action<int, string> bestEffortBeforeQuit;
    private static bool quitting;

    public static bool IsQuitting => quitting;

    /// <summary>null retire le crochet.</summary>
    public static void ConfigureBestEffortBeforeQuit(Action<int, string> hook)
    {
        bestEffortBeforeQuit = hook;
    }

    /// <summary>Une sortie sans raison nommée est signalée comme ServerCloseReasonCodes.ForUnnamedExit la nomme.</summary>
    public static void Quit(int exitCode, string marker)
    {
        Quit(exitCode, marker, ServerCloseReasonCodes.ForUnnamedExit(exitCode));
    }

    public static void Quit(int exitCode, string marker, ServerCloseReason reason)
    {
        if (quitting)
            return;
        quitting = true;
        ServerCloseReasonReporter.ReportOnce(reason);
        Action<int, string> hook = bestEffortBeforeQuit;
        bestEffortBeforeQuit = null;
        if (hook != null)
        {
            // Best effort only: a failing hook never keeps the process alive.
            try { hook(exitCode, marker); }
            catch (Exception exception)
            {
                Debug.LogWarning("[SOLVEDEXNet] PLAYABLE_DEDICATED_SERVER_EXIT_HOOK_FAILED type=" + exception.GetType().Name);
            }
        }
        Debug.Log("[SOLVEDEXNet] PLAYABLE_DEDICATED_SERVER_EXIT code=" + exitCode
            + " marker=" + marker
            + " reason=" + reason);
        Application.Quit(exitCode);
    }
}
