/*
 * Handles shutdown, the narrow gateway used by the rejoin coordinator, and the local server
 * process. A rejoin attempt creates its own lobby client flagged by rejoinAttemptActive, which
 * PollLobby diverts to PollRejoinLobby. On admission, that poll starts the playable handoff; on
 * failure, it reports to the coordinator. The coordinator then ends the session through
 * EndSessionAfterRejoin. The local server is launched as a batch-mode copy of the running
 * executable and stopped by kill and wait, with a one-second retry from Update if it does not exit
 * within 1.5 s.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Bootstrap;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

public sealed partial class NetworkMenuRuntimeController
{
    private void OnApplicationQuit()
    {
        // Both flags are set before cleanup, so failures and notices raised during it are ignored
        // and OnDestroy skips its device and settings restores.
        applicationQuitting = true;
        shuttingDown = true;
        CleanupSession("application-quit", true, false);
    }

    private void OnDestroy()
    {
        shuttingDown = true;
        // Every handler subscribed in Initialize is removed, so a destroyed controller no longer
        // receives menu events.
        if (menu != null)
        {
            menu.RootShown -= OnNetworkRootShown;
            menu.HostRequested -= OnHostRequested;
            menu.JoinRequested -= OnJoinRequested;
            menu.OnlineHostRequested -= OnOnlineHostRequested;
            menu.OnlineJoinRequested -= OnOnlineJoinRequested;
            menu.CancelRequested -= OnCancelRequested;
            menu.CastRequested -= OnCastRequested;
            menu.HatDirectionRequested -= OnHatDirectionRequested;
            menu.ScoreGoalDirectionRequested -= OnScoreGoalDirectionRequested;
            menu.TeamCountDirectionRequested -= OnTeamCountDirectionRequested;
            menu.TeamAssignmentDirectionRequested -= OnTeamAssignmentDirectionRequested;
            menu.ReadyToggleRequested -= OnReadyToggleRequested;
        }
        NetworkMenuSessionRuntime.FailureReported -= OnSessionFailureReported;
        Application.logMessageReceived -= ObserveLobbyFailureLog;
        // Destroy repeats the end request and server stop. Each does nothing once the match has
        // been taken and the process cleared.
        RequestOwnedOnlineMatchEnd("controller-destroy");
        StopOwnedServer("controller-destroy");
        // While quitting, the automation gamepad and input settings are left as they are.
        if (!applicationQuitting && automationGamepad != null && automationGamepad.added)
        {
            InputSystem.RemoveDevice(automationGamepad);
        }
        automationGamepad = null;
        if (!applicationQuitting && automationBackgroundOverride)
        {
            InputSystem.settings.backgroundBehavior = automationPreviousBackgroundBehavior;
            Application.runInBackground = automationPreviousRunInBackground;
        }
        automationBackgroundOverride = false;
    }

    // ---- Rejoint en ligne (RS-REJOIN-2) — appelé par le coordinateur de rejoint ----
    // Le coordinateur n'a que cette porte : il ne touche jamais aux composants de
    // la pile d'origine (lobbyClient, hostServer, etc.), imposés privés.

    internal SolvedexOnlineServiceClient OnlineService { get { return onlineService; } }

    internal OnlineHostCreateAbandon.Etat CreateAbandonState { get { return createAbandon.Dernier; } }

    internal int CreateAbandonCancellations { get { return createAbandon.Annulations; } }

    internal bool CanBeginRejoinFromHome
    {
        get
        {
            // A rejoin from the home screen needs the online service, with no shutdown, session,
            // server, operation or lobby client.
            return onlineService != null && !shuttingDown
                   && !NetworkMenuSessionRuntime.ClientActive && hostServer == null
                   && onlineOperation == null && lobbyClient == null;
        }
    }

    /// <summary>
    /// Même résolution DNS que la route en ligne d'origine, sans sa coroutine
    /// partagée (CR-C-480-2-3) : chaque appelant garde le suivi de sa propre
    /// opération, le menu d'origine n'est jamais entravé par un rejoint.
    /// </summary>
    internal IEnumerator ResolveRejoinEndpoint(string host, Action<string> completed)
    {
        // Returns the same coroutine as the online routes, and the caller runs and tracks it
        // itself.
        return ResolveOnlineIpv4(host, completed);
    }

    /// <summary>
    /// Démarre un client de salon en mode rejoint réservé (RS-REJOIN-2) :
    /// la toute première réplique admet le pair directement — aucun salon
    /// d'attente.
    /// </summary>
    internal bool BeginRejoinLobbyClient(string address, ushort endpointPort,
        string joinTicket, JoinEphemeralKey joinKey,
        IdentiteDuServeurDePartie serverIdentity, int expectedSlot, int expectedActorCount)
    {
        // The key is disposed on every refusal, so the coordinator never has to.
        if (shuttingDown || !NetworkMenuSessionRuntime.ClientActive
            || lobbyClient != null || PlayableOnlineRuntime.Instance != null)
        {
            if (joinKey != null)
            {
                joinKey.Dispose();
            }
            UnityEngine.Debug.LogWarning(
                "[SOLVEDEXNet] NET_MENU_REJOIN_ATTEMPT_REFUSED reason=etat-en-conflit phase="
                + NetworkMenuSessionRuntime.Phase + " lobby=" + (lobbyClient != null ? 1 : 0)
                + " runtime=" + (PlayableOnlineRuntime.Instance != null ? 1 : 0));
            return false;
        }

        int maximumCastIndex;
        byte[] catalogFingerprint;
        if (!TryResolveInstalledCastContract(
            out maximumCastIndex,
            out catalogFingerprint))
        {
            if (joinKey != null)
            {
                joinKey.Dispose();
            }
            UnityEngine.Debug.LogWarning("[SOLVEDEXNet] NET_MENU_REJOIN_ATTEMPT_REFUSED"
                + " reason=catalogue-installe-invalide");
            return false;
        }

        // Unlike BeginLobbyClient, a null ticket leaves any published ticket in place.
        if (joinTicket != null)
        {
            PlayableOnlineNetworkSummaryContext.PublishJoinTicket(joinTicket);
        }
        lobbyClient = gameObject.AddComponent<InteractiveLobbyClient>();
        pendingLobbyAdmissionFailure = null;
        handoffStarted = false;
        // This flag makes PollLobby hand the client to PollRejoinLobby instead of the lobby UI.
        rejoinAttemptActive = true;
        lastLobbyState = (InteractiveLobbyClientState)(-1);
        lastLobbySlot = -2;
        lobbyClient.BeginRejoin(address, endpointPort, ResolveClientTransport(),
            joinTicket, joinKey, serverIdentity, maximumCastIndex,
            catalogFingerprint, expectedSlot, expectedActorCount);
        return true;
    }

    /// <summary>
    /// Nettoie un client de rejoint arrêté côté coordinateur (abandon, hôte
    /// disparu).
    /// </summary>
    internal void CancelRejoinLobbyClient()
    {
        // Called outside an attempt, this does nothing.
        if (!rejoinAttemptActive)
        {
            return;
        }
        rejoinAttemptActive = false;
        if (lobbyClient != null)
        {
            lobbyClient.Cancel();
            Destroy(lobbyClient);
            lobbyClient = null;
        }
        DisposePendingClientHandoff();
    }

    /// <summary>
    /// Sondage d'une tentative de rejoint (pas PollLobby : une tentative n'a pas
    /// sa place dans le salon d'origine). Le coordinateur n'est averti de
    /// l'admission qu'une fois le handoff réellement engagé.
    /// </summary>
    private void PollRejoinLobby()
    {
        if (lobbyClient == null)
        {
            // A client that disappeared ends the attempt flag without reporting anything.
            rejoinAttemptActive = false;
            return;
        }
        // Refus pendant qu'un rejoint tente de passer : terminal aussi côté
        // coordinateur (bascule 481.B).
        if (lobbyClient.State == InteractiveLobbyClientState.Failed)
        {
            // The reason, typed refusal and whether the rejoin acceptance was seen are read before
            // the client is destroyed.
            string reason = lobbyClient.FailureReason;
            JoinAdmissionReason refusal = lobbyClient.AdmissionRefusal; // snapshot typé avant Destroy
            bool accepted = lobbyClient.RejoinAcceptedSeen;
            rejoinAttemptActive = false;
            Destroy(lobbyClient);
            lobbyClient = null;
            pendingLobbyAdmissionFailure = null;
            DisposePendingClientHandoff();
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_REJOIN_ATTEMPT_FAILED reason="
                + (string.IsNullOrEmpty(reason) ? "inconnue" : reason)
                + " refusal=" + (refusal == JoinAdmissionReason.None ? "aucun"
                    : JoinAdmissionReasonCode.Describe(refusal))
                + " billetConsomme=" + (accepted ? 1 : 0));
            if (rejoinCoordinator != null)
            {
                rejoinCoordinator.OnAttemptFailed(reason, refusal, accepted);
            }
            return;
        }
        if (!lobbyClient.IsMatchReady)
        {
            return;
        }
        rejoinAttemptActive = false;
        // The handoff proceeds only while the session is still Reconnecting.
        if (NetworkMenuSessionRuntime.Phase != NetworkMenuSessionRuntime.SessionPhase.Reconnecting)
        {
            // La session a disparu pendant l'admission : aucun handoff ne doit
            // démarrer.
            Destroy(lobbyClient);
            lobbyClient = null;
            DisposePendingClientHandoff();
            return;
        }
        handoffStarted = true;
        int slot = lobbyClient.LocalSlot;
        if (rejoinCoordinator != null)
        {
            // The coordinator hears of the admission before the handoff starts.
            rejoinCoordinator.OnAttemptAdmitted();
        }
        // Noms de siège venus du salon : le WELCOME d'admission (jointure 526).
        RemettreLesNomsDesSieges(lobbyClient);
        NetworkMenuSessionRuntime.MarkMatchReady();
        bool runtimeStarted = PlayableOnlineRuntime.StartFromPendingHandoff();
        bool bootstrapStarted = runtimeStarted && PlayableOnlineMatchBootstrap.StartForActiveSession();
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_REJOIN_HANDOFF_STARTED slot=" + slot
            + " runtime=" + (runtimeStarted ? 1 : 0)
            + " bootstrap=" + (bootstrapStarted ? 1 : 0));
        Destroy(lobbyClient);
        lobbyClient = null;
        // If the runtime or bootstrap failed while the session sits in MatchStarting, the failure
        // is reported to the session runtime, which passes it to QueueFailure through
        // FailureReported.
        if (!bootstrapStarted && NetworkMenuSessionRuntime.Phase
            == NetworkMenuSessionRuntime.SessionPhase.MatchStarting)
        {
            NetworkMenuSessionRuntime.ReportFailure("rejoin-handoff-start-failed");
        }
    }

    /// <summary>
    /// Démonte la session interrompue avant un rejoint (VC-03 : un seul client
    /// réseau à la fois). Libère les composants de lobby et de handoff sans
    /// toucher au serveur local.
    /// </summary>
    internal void TearDownLostSessionForRejoin(string reason)
    {
        // Clears pending failure state and destroys the lobby, handoff, runtime and bootstrap. The
        // owned server, owned match and client session are kept for the rejoin.
        pendingFailure = null;
        pendingLobbyAdmissionFailure = null;
        handoffStarted = false;
        runtimeLobbyVisible = false;
        runtimeRematchReadySubmitted = false;
        runtimeRematchReadyInputArmed = false;
        if (lobbyClient != null)
        {
            lobbyClient.Cancel();
            Destroy(lobbyClient);
            lobbyClient = null;
        }
        rejoinAttemptActive = false;
        DisposePendingClientHandoff();
        if (PlayableOnlineMatchBootstrap.Instance != null)
        {
            Destroy(PlayableOnlineMatchBootstrap.Instance.gameObject);
        }
        if (PlayableOnlineRuntime.Instance != null)
        {
            Destroy(PlayableOnlineRuntime.Instance.gameObject);
        }
        // true makes a loaded level scene alone enough to quit the match.
        QuitLocalMatch(true);
        UnityEngine.Debug.LogWarning("[SOLVEDEXNet] NET_MENU_REJOIN_TEARDOWN reason="
            + OnlineRejoinClientPolicy.ExtractLossToken(reason) + " phase="
            + NetworkMenuSessionRuntime.Phase
            + " matchHeberge=garde serveurLocal=garde session=gardee");
    }

    /// <summary>
    /// Fin de session décidée par le coordinateur de rejoint (incapable ou
    /// abandonné). Les refus d'admission passent par HandleFailure ; les autres
    /// issues nettoient la session directement.
    /// </summary>
    internal void EndSessionAfterRejoin(OnlineRejoinOutcome outcome,
        OnlineRejoinDecision decision, string serviceError,
        int expectedProtocolVersion)
    {
        // For example, a null cause gives rejoin-<label>-inconnue, where the label comes from
        // OnlineRejoinSession.Label.
        string cause = string.IsNullOrEmpty(decision.Cause) ? "inconnue" : decision.Cause;
        string motif = "rejoin-" + OnlineRejoinSession.Label(outcome) + "-" + cause;
        // The owned match is dropped before any cleanup, so a later CleanupSession finds no end
        // request to send.
        DropOwnedOnlineMatchWithoutEnd(motif);
        CancelRejoinLobbyClient();
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_REJOIN_SESSION_END outcome="
            + OnlineRejoinSession.Label(outcome) + " " + decision);
        if (outcome == OnlineRejoinOutcome.VersionMismatch)
        {
            // The two admission refusals go through HandleFailure, which runs its own cleanup and
            // shows the matching message.
            if (string.Equals(cause, "version-refusee",
                    StringComparison.Ordinal))
            {
                // Refus d'ADMISSION = protocole incompatible (bascule 481.B).
                HandleFailure("version-rejected");
                return;
            }
            if (string.Equals(cause,
                    "catalogue-refuse",
                    StringComparison.Ordinal))
            {
                // Même dispatch que l'admission initiale (VR-CSM-7.3) : le
                // message « contenu incompatible » remplace le vide de panne.
                HandleFailure("catalog-fingerprint-mismatch");
                return;
            }
            // Other version mismatches quit the match and clean up first, then prefer a
            // stale-shell presentation over the version error.
            QuitLocalMatch(true);
            CleanupSession(motif, true, false);
            IOnlineSessionPresenter mismatchPresenter =
                OnlineSessionPresentation.Presenter;
            if (mismatchPresenter != null
                && !string.IsNullOrEmpty(serviceError)
                && mismatchPresenter.PresentStaleShell(serviceError,
                    expectedProtocolVersion))
            {
                // L'annonce porte « mise à jour requise », jamais « version
                // réseau incompatible » (VR-CSM-7).
                UnityEngine.Debug.LogWarning(
                    "[SOLVEDEXOnline] ONLINE_REJOIN_UPDATE_REFUSAL code="
                    + serviceError
                    + " consequence=porte-de-mise-a-jour");
                return;
            }
            HandleFailure("version-rejected");
            return;
        }
        if (outcome == OnlineRejoinOutcome.NoLongerParticipating)
        {
            // Départ légitime du joueur (siège quitté, match terminé) : annonce
            // calme.
            QuitLocalMatch(true);
            CompleteSessionWithNotice(motif, RejoinTerminalUserMessage(cause));
            return;
        }
        // Any other outcome ends the session with no announcement.
        QuitLocalMatch(true);
        CleanupSession(motif, true, false);
    }

    /// <summary>
    /// Jette l'ownership sans aucun appel HTTP de fin de partie : le match
    /// continue pour les autres.
    /// </summary>
    private void DropOwnedOnlineMatchWithoutEnd(string reason,
        string cause = "retour-en-partie match=continue-pour-les-autres")
    {
        // Nothing is logged without an owned match.
        SolvedexOnlineMatchEndRequest ownedMatch;
        if (!ownedOnlineMatch.TryTakeEndRequest(out ownedMatch))
        {
            return;
        }
        UnityEngine.Debug.Log(
            "[SOLVEDEXOnline] ONLINE_MATCH_END_SKIPPED reason=" + reason
            + " matchId=" + ownedMatch.MatchId
            + " cause=" + cause);
    }

    private static string RejoinTerminalUserMessage(string cause)
    {
        return OnlineUserMessages.Texte(
            RejoinTerminalMessageKey(cause), CurrentMessageLanguageCode());
    }

    private static string RejoinTerminalMessageKey(string cause)
    {
        // Exact causes and prefixes are tested in order. Any cause starting with compte- gets the
        // account key, and an unknown cause gets the generic key.
        string value = cause ?? string.Empty;
        if (value == "match-termine"
            || value.StartsWith("rejoin-waiting-closed", StringComparison.Ordinal))
        {
            return "net_retour_termine";
        }
        if (value == "siege-quitte" || value.StartsWith("voluntary-departure", StringComparison.Ordinal))
        {
            return "net_retour_quitte";
        }
        if (value == "pas-participant")
        {
            return "net_retour_pas_participant";
        }
        if (value.StartsWith("retour-non-supporte", StringComparison.Ordinal))
        {
            // Hôte sans capacité de retour : la partie vit, mais ce retour-là non.
            return "net_retour_non_supporte";
        }
        if (value.StartsWith("compte-", StringComparison.Ordinal))
        {
            return "net_retour_compte";
        }
        if (value.StartsWith("validation-epuisee:", StringComparison.Ordinal))
        {
            return "net_retour_validation_epuisee";
        }
        if (value.StartsWith("sans-backend-injoignable:", StringComparison.Ordinal))
        {
            return "net_retour_serveur_muet";
        }
        return "net_retour_impossible";
    }

    private Process StartHostServer(string logPath, ushort listenPort)
    {
        // The server runs as the same executable as the game, taken from the first process
        // argument.
        string executable = SolvedexArgumentsDuProcessus.Lire()[0];
        ProcessStartInfo startInfo = new ProcessStartInfo();
        startInfo.FileName = executable;
        startInfo.UseShellExecute = false;
        // No window is shown, and output goes to the log file given on the command line.
        startInfo.CreateNoWindow = true;
        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
        // Always bind every IPv4 interface. A selected LAN address can disappear while
        // the Internet still resolves, leaving the menu host alive but unreachable.
        startInfo.Arguments = "-batchmode -nographics -logFile " + QuoteArgument(logPath)
            + " -solvedex-net-role server"
            + " -solvedex-net-environment development"
            + " -solvedex-net-address 0.0.0.0"
            + " -solvedex-net-port " + listenPort.ToString(CultureInfo.InvariantCulture)
            + " -solvedex-net-skeleton -solvedex-net-playable"
            + (NetMode.VerboseNetworkLogging ? " -solvedex-net-verbose" : string.Empty)
            + (ResolveClientTransport() == TransportKind.WebSocket ? " -solvedex-net-ws-listen" : string.Empty);
        // A null process becomes an exception, which OnHostRequested logs and queues as
        // host-server-start-failed.
        Process process = Process.Start(startInfo);
        if (process == null)
        {
            throw new InvalidOperationException("Process.Start returned null.");
        }
        return process;
    }

    private static TransportKind ResolveClientTransport()
    {
        ProcessBootstrapDecision bootstrap = NetBootstrap.Decision;
        // Falls back to the platform client default when there is no bootstrap decision or config.
        // StartHostServer uses the same answer to add the WebSocket listen flag.
        return bootstrap == null || bootstrap.Config == null
            ? TransportSelection.PlatformClientDefault
            : bootstrap.Config.TransportKind;
    }

    private void StopOwnedServer(string reason)
    {
        // Nothing to stop without a child server.
        if (hostServer == null)
        {
            return;
        }
        Process process = hostServer;
        int pid = -1;
        try
        {
            pid = process.Id;
            // An already exited process is released without a kill.
            if (!process.HasExited)
            {
                // Waiting is intentional: prove deterministic removal before a retry.
                process.Kill();
                // Kills, then waits up to 1.5 s. If the process still runs, a retry is scheduled
                // and hostServer is kept.
                if (!process.WaitForExit(1500))
                {
                    ScheduleOwnedServerStopRetry(reason, pid, "wait-timeout");
                    return;
                }
            }
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_HOST_SERVER_STOP pid=" + pid
                + " reason=" + reason + " exited=1");
            // The handle is released and retry state cleared only after the exit is confirmed.
            process.Dispose();
            hostServer = null;
            hostServerStopReason = null;
            nextHostServerStopRetryAt = 0f;
        }
        catch (Exception exception)
        {
            // Any exception, for example from Kill, also keeps the process and schedules a retry.
            ScheduleOwnedServerStopRetry(
                reason,
                pid,
                exception.GetType().Name + "-" + exception.Message);
        }
    }

    private void ScheduleOwnedServerStopRetry(string reason, int pid, string detail)
    {
        hostServerStopReason = string.IsNullOrEmpty(reason) ? "unspecified" : reason;
        // The next attempt may start one real-time second from now.
        nextHostServerStopRetryAt = Time.realtimeSinceStartup + 1f;
        UnityEngine.Debug.LogWarning("[SOLVEDEXNet] NET_MENU_HOST_SERVER_STOP_RETRY pid="
            + pid + " reason=" + hostServerStopReason + " detail=" + detail);
    }

    private void RetryOwnedServerStop()
    {
        // Retries are skipped during shutdown, when quit and destroy call StopOwnedServer
        // directly.
        if (hostServer == null || hostServerStopReason == null || shuttingDown
            || Time.realtimeSinceStartup < nextHostServerStopRetryAt)
        {
            return;
        }
        StopOwnedServer(hostServerStopReason);
    }
}
