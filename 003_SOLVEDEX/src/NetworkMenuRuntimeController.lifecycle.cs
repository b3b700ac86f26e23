/*
 * Reads the lobby client every frame from Update and turns its state into menu screens, ending in
 * the playable handoff. A poll first diverts a rejoin attempt, then records seat and state
 * changes, queues a failure when the client has failed, ends an orphaned lobby, and configures the
 * cast catalog. After that it pushes the host's time-effects choice once, re-renders when the
 * snapshot changes, and feeds the automation. Local edits stay on screen until a snapshot carries
 * the same values. Once the client reports match ready, handoffStarted stops further polling, and
 * the client is destroyed after the runtime and bootstrap start.
 */
using System;
using System.Diagnostics;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.Simulation.Motor;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

public sealed partial class NetworkMenuRuntimeController
{
    /// <summary>
    /// Noms de siège venus de l'admission : la couronne de chaque compte signé.
    /// Idempotent ; sans effet hors client. Renvoie le nombre de noms remis.
    /// </summary>
    private static int RemettreLesNomsDesSieges(InteractiveLobbyClient client)
    {
        // A null client retains no names and returns 0.
        if (client == null)
        {
            return 0;
        }
        int remis = 0;
        // Walks all six seats, counting a seat only when TryRetainSignedSeatName keeps its name.
        for (int siege = 0; siege < 6; ++siege)
        {
            if (!OnlineSessionPresentation.TryRetainSignedSeatName(
                siege, client.NomDuSiege(siege)))
            {
                continue;
            }
            remis += 1;
        }
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_SEAT_NAMES_RETAINED slot="
            + client.LocalSlot
            + " remis=" + remis
            + " regime=" + (client.CustomGame == null
                ? "inconnu"
                : (client.CustomGame.Matchmade ? "matchmade" : "personnalise")));
        return remis;
    }

    /// <summary>
    /// Propage au salon le réglage d'effets temporels de l'hôte, une fois, dès que
    /// son client a reçu le premier snapshot valide (le propriétaire siège à
    /// l'index 0). Ce transfert est local au lobby.
    /// </summary>
    private void MaybePushHostTimeEffects(
        int slot, PlayableOnlineCustomGameSnapshot snapshot)
    {
        // Only slot 0 acts, and only once per lobby. BeginLobbyClient and CleanupSession reset the
        // marker to -1.
        if (slot != 0 || automaticTimeEffectsPushedForSlot == slot)
        {
            return;
        }
        if (snapshot.Matchmade)
        {
            // L'hôte d'un Matchmade n'a jamais la couronne (§23.3.8) : aucun
            // réglage local n'est imposé au salon.
            automaticTimeEffectsPushedForSlot = slot;
            return;
        }
        // A joiner seated at slot 0 inherited the creator's room, so it keeps the snapshot's
        // setting and sends nothing.
        if (!NetworkMenuSessionRuntime.IsHost)
        {
            // Rejoignant : la salle gardée est celle du créateur — son réglage est déjà
            // dans le snapshot et l'interrupteur local reste en retrait (cadre 463.6).
            automaticTimeEffectsPushedForSlot = slot;
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_TIME_EFFECTS_KEPT slot=" + slot
                + " cause=couronne-heritee regle=celle-du-createur"
                + " revision=" + snapshot.Revision);
            return;
        }
        bool desired = OnlineTimeEffects.LocalOptionEnabled;
        // When the local option already matches the snapshot, the slot is marked and nothing is
        // sent.
        if (desired == snapshot.TimeEffectsRequested)
        {
            // Concordant dès l'admission : rien à envoyer.
            automaticTimeEffectsPushedForSlot = slot;
            return;
        }
        // A refused update leaves the slot unmarked, so the next poll tries again.
        if (lobbyClient.UpdateHostTimeEffects(desired))
        {
            automaticTimeEffectsPushedForSlot = slot;
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_TIME_EFFECTS_PUSHED slot=" + slot
                + " requested=" + (desired ? 1 : 0)
                + " previous=" + (snapshot.TimeEffectsRequested ? 1 : 0)
                + " revision=" + snapshot.Revision);
        }
    }

    private void PollLobby()
    {
        // A rejoin attempt is polled separately, so its snapshots never reach the lobby UI.
        if (rejoinAttemptActive)
        {
            // Une tentative de rejoint, pas un lobby : aucun snapshot ne doit
            // atteindre l'interface de salon.
            PollRejoinLobby();
            return;
        }
        // After the handoff has started, the client is being destroyed and is not read again.
        if (lobbyClient == null || handoffStarted)
        {
            return;
        }
        InteractiveLobbyClientState state = lobbyClient.State;
        int slot = lobbyClient.LocalSlot;
        PlayableOnlineCustomGameSnapshot lobby = lobbyClient.CustomGame;
        // A seat seen once stays recorded, even if the slot later returns to -1.
        if (slot >= 0)
        {
            lobbySeatEverAssigned = true;
        }
        if (state != lastLobbyState || slot != lastLobbySlot)
        {
            lastLobbyState = state;
            lastLobbySlot = slot;
            // The first seated change for an online creator swaps its host status screen for the
            // lobby view. Every later change only updates the lobby.
            if (onlineHostAwaitingLobby && slot >= 0)
            {
                onlineHostAwaitingLobby = false;
                menu.ShowLobby(lobbyClient.Status, slot, sessionCode);
            }
            else
            {
                menu.UpdateLobby(lobbyClient.Status, slot, sessionCode);
            }
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_LOBBY status=" + state + " slot=" + slot
                + " ready=" + (lobby != null && slot >= 0 && lobby.IsReady(slot) ? "true" : "false")
                + " code=" + sessionCode);
        }

        if (state == InteractiveLobbyClientState.Failed)
        {
            // Un refus d'admission arrive codé protocol-error : le message
            // d'admission connu le nomme alors.
            string presented = PresentableLobbyFailureReason(
                lobbyClient.FailureReason, pendingLobbyAdmissionFailure);
            // The scraped admission reason is used up with this failure, whichever reason was
            // chosen.
            pendingLobbyAdmissionFailure = null;
            QueueFailure(string.IsNullOrEmpty(presented) ? "lobby-failed" : presented);
            return;
        }

        if (slot >= 0 && lobby != null)
        {
            // The watcher records the current occupancy and its peak. A peak above two seats gives
            // the "others left" message; otherwise the host is reported gone.
            if (LobbyOccupancyWatcher.ShouldEndOrphanedLobby(
                NetworkMenuSessionRuntime.IsHost,
                lobbyOccupancy.ObserveOccupancy(lobby.OccupiedMask)))
            {
                // Le pic d'occupation distingue « les autres sont partis » de
                // « l'hôte est parti ».
                CompleteSessionWithNotice(
                    "lobby-left-alone-slot-" + slot,
                    OnlineUserMessages.Texte(lobbyOccupancy.PeakOccupiedSlots > 2
                            ? "net_lobby_autres_partis"
                            : "net_lobby_hote_parti",
                        CurrentMessageLanguageCode()));
                return;
            }
            // Automation checkpoint for online-join, set on the first poll with a seat and a
            // snapshot.
            if (!automationOnlineSlotAssigned
                && string.Equals(automationMode, "online-join", StringComparison.Ordinal))
            {
                automationOnlineSlotAssigned = true;
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_CHECKPOINT mode=online-join step=slot-assigned slot="
                    + slot);
            }
            // The cast catalog is configured once per lobby, on the first seated snapshot. If it
            // does not match, the session fails.
            if (!EnsureCustomLobbyCatalog(slot))
            {
                QueueFailure("custom-lobby-catalog-invalid");
                return;
            }
            MaybePushHostTimeEffects(slot, lobby);
            // A new snapshot reference counts as a change even when its revision and ready mask
            // are unchanged.
            if (lobby.Revision != lastLobbyRevision || lobby.ReadyMask != lastLobbyReadyMask
                || !ReferenceEquals(lobby, lastLobbySnapshot))
            {
                // Edit copies are seeded from the first snapshot only.
                if (!editStateInitialized)
                {
                    editCastIndex = lobby.GetCastIndex(slot);
                    editHatIndex = lobby.GetHatIndex(slot);
                    editMapId = lobby.MapId;
                    editScoreGoal = lobby.ScoreGoal;
                    editStateInitialized = true;
                }
                // A pending selection clears once the snapshot carries the submitted cast and hat.
                // Until then, the edit values stay on screen.
                if (selectionMutationPending
                    && lobby.GetCastIndex(slot) == editCastIndex
                    && lobby.GetHatIndex(slot) == editHatIndex)
                {
                    selectionMutationPending = false;
                }
                if (!selectionMutationPending)
                {
                    editCastIndex = lobby.GetCastIndex(slot);
                    editHatIndex = lobby.GetHatIndex(slot);
                }
                // Settings follow the same rule with map id and score goal.
                if (settingsMutationPending
                    && lobby.MapId == editMapId
                    && lobby.ScoreGoal == editScoreGoal)
                {
                    settingsMutationPending = false;
                }
                if (!settingsMutationPending)
                {
                    editMapId = lobby.MapId;
                    editScoreGoal = lobby.ScoreGoal;
                }

                lastLobbyRevision = lobby.Revision;
                lastLobbyReadyMask = lobby.ReadyMask;
                lastLobbySnapshot = lobby;
                // Pending fields show the local edit, and everything else shows the snapshot. The
                // bot mask is always 0 before the match.
                menu.UpdateCustomLobby(
                    slot,
                    selectionMutationPending ? editCastIndex : lobby.GetCastIndex(slot),
                    selectionMutationPending ? editHatIndex : lobby.GetHatIndex(slot),
                    settingsMutationPending ? editMapId : lobby.MapId,
                    settingsMutationPending ? editScoreGoal : lobby.ScoreGoal,
                    lobby.ReadyMask,
                    0,
                    lobby.TeamCount,
                    lobby,
                    lobbyClient.Status,
                    sessionCode,
                    selectionMutationPending);
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_CUSTOM_RENDER revision="
                    + lobby.Revision + " slot=" + slot
                    + " mapId=" + lobby.MapId
                    + " scoreGoal=" + lobby.ScoreGoal
                    + " roster=" + FormatLobbyRoster(lobby)
                    + " readyMask=" + lobby.ReadyMask
                    + " occupiedMask=" + lobby.OccupiedMask);
            }
            DriveLobbyAutomation(lobby, slot);
            // One capture per lobby, taken when every occupied seat is ready.
            if (lobby.ReadyMask == lobby.OccupiedMask && !lobbyCaptureRequested)
            {
                lobbyCaptureRequested = true;
                CaptureMenu((NetworkMenuSessionRuntime.IsHost ? "host" : "join")
                    + "-lobby-slot" + slot + ".png");
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_VIEW view=Lobby kind=Custom"
                    + " slot=" + slot + " actors=" + lobby.ActorCount
                    + " readyMask=" + lobby.ReadyMask);
            }
        }

        if (!lobbyClient.IsMatchReady)
        {
            return;
        }
        // Set before the runtime starts, so later polls skip this client even if the start fails.
        handoffStarted = true;
        // Idempotent : les noms sont déjà en place depuis l'admission.
        RemettreLesNomsDesSieges(lobbyClient);
        NetworkMenuSessionRuntime.MarkMatchReady();
        // The bootstrap starts only if the runtime took the pending handoff. Either failure queues
        // playable-handoff-start-failed.
        if (!(PlayableOnlineRuntime.StartFromPendingHandoff() && PlayableOnlineMatchBootstrap.StartForActiveSession()))
        {
            QueueFailure("playable-handoff-start-failed");
            return;
        }
        // A Matchmade route reaches MatchStartRecu here, and from then on cleanup no longer treats
        // it as in flight.
        PoserLaPhaseMatchmade(MatchmadeJoinPhase.MatchStartRecu, string.Empty);
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_HANDOFF_STARTED slot=" + slot + " host="
            + (NetworkMenuSessionRuntime.IsHost ? 1 : 0)
            + " configRevision=" + (lobby == null ? 0U : lobby.Revision));
        // The client is destroyed and cleared after the handoff, so MatchmadePresentation and
        // MatchmadeLocalSlot fall back to their empty values.
        Destroy(lobbyClient);
        lobbyClient = null;
    }
}
