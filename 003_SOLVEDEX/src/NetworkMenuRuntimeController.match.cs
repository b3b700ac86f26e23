/*
 * Runs the custom lobby. It checks that the installed cast catalog matches the game's characters
 * and gives the menu their names and sprites. It renders the pre-match and rematch lobbies and
 * turns menu edits for cast, hat, score goal, team count, team assignment and ready into lobby
 * client requests. In automation, it drives the local seat through an optional cast-conflict
 * proof, selection, ready and launch. Edit handlers only send a request and echo it locally; the
 * result arrives in the next snapshot that PollLobby reads. In the rematch lobby the configuration
 * is frozen, so edits only re-render, and the ready toggle reaches the runtime only after the
 * submit button has been seen released.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using SOLVEDEX;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Contracts;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using SOLVEDEX.Replays;
using SOLVEDEX.Simulation.Motor;
using Refonte.Hermes;
using I2.Loc;
using Rewired;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

public sealed partial class NetworkMenuRuntimeController
{
    // Salon d'attente pré-match (exigence 10.4.3) : la création reste un
    // Join_Request ordinaire — toutes les preuves d'admission — et le binding
    // catalogue, le verrou instantané et le départ ordonné sont atomiques
    // côté serveur (exigences 7.2-7.4), miroirées par Admission.

    private bool EnsureCustomLobbyCatalog(int slot)
    {
        // Once configured for this lobby, the check is not repeated; CleanupSession clears the
        // flag.
        if (customLobbyCatalogConfigured)
        {
            return true;
        }
        if (cachedGameManager == null)
        {
            cachedGameManager = FindFirstObjectByType<GameManager>();
        }
        HermesCastCatalog catalog =
            SolvedexRegistreDeContenu.Resoudre<HermesCastCatalog>(
                SolvedexRegistreDeContenu.AdresseDuCatalogueDeCast,
                "Refonte/HermesCastCatalog");
        int count = catalog == null || catalog.entries == null ? 0 : catalog.entries.Count;
        // Catalog entries and game characters must match one for one, and the highest index must
        // be valid for a snapshot. An empty or missing catalog fails too.
        if (cachedGameManager == null || cachedGameManager.characters == null
            || cachedGameManager.characters.Length != count
            || !PlayableOnlineCustomGameSnapshot.IsMaximumCastIndexValid(count - 1))
        {
            return false;
        }
        string[] names = new string[count];
        Sprite[] sprites = new Sprite[count];
        for (int casting = 0; casting < names.Length; casting++)
        {
            HermesCastCatalog.Entry entree = catalog.entries[casting];
            Character personnage = cachedGameManager.characters[casting];
            // Every entry needs a display name, a roster prefab path, a character and a shell that
            // describes that character. Any gap fails the lobby.
            if (entree == null || string.IsNullOrWhiteSpace(entree.displayName)
                || string.IsNullOrEmpty(entree.rosterPrefabResourcePath)
                || personnage == null
                || !HermesCastShells.DescribesEntry(catalog, casting, personnage))
            {
                return false;
            }
            names[casting] = entree.displayName;
            sprites[casting] = personnage.lobbySpriteIdle;
        }
        // Only slot 0 gets the settings-owner version of the lobby.
        menu.ConfigureCustomLobby(
            slot == 0,
            names,
            sprites);
        menu.SetCustomLobbyEditsLocked(false);
        customLobbyCatalogConfigured = true;
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_CUSTOM_CATALOG_READY"
            + " cast=" + count
            + " maps=random"
            + " settingsOwnerSlot=0"
            + " localSlot=" + slot
            + " created=" + (NetworkMenuSessionRuntime.IsHost ? 1 : 0));
        return true;
    }

    private bool TryResolveInstalledCastContract(
        out int maximumCastIndex,
        out byte[] catalogFingerprint)
    {
        if (cachedGameManager == null)
        {
            cachedGameManager = FindFirstObjectByType<GameManager>();
        }
        // The contract loader supplies the catalog, its highest cast index and its fingerprint.
        // The game's character count must then equal the entry count.
        if (!HermesCastOnlineContract.TryLoad(
            out HermesCastCatalog catalog,
            out maximumCastIndex,
            out catalogFingerprint))
        {
            return false;
        }
        return cachedGameManager != null
            && cachedGameManager.characters != null
            && cachedGameManager.characters.Length == catalog.entries.Count;
    }

    private static string FormatLobbyRoster(
        PlayableOnlineCustomGameSnapshot snapshot)
    {
        StringBuilder builder = new StringBuilder(72);
        for (int slot = 0; slot < 6; slot++)
        {
            if (slot > 0)
            {
                builder.Append(',');
            }
            // For example, seat 1 with cast 0 and hat 3 and seat 2 empty begin "P1=0/3,P2=empty",
            // continuing through P6.
            builder.Append('P').Append(slot + 1).Append('=');
            if (!snapshot.IsOccupied(slot))
            {
                builder.Append("empty");
            }
            else
            {
                builder.Append(snapshot.GetCastIndex(slot))
                    .Append('/')
                    .Append(snapshot.GetHatIndex(slot));
            }
        }
        return builder.ToString();
    }

    private void DriveLobbyAutomation(
        PlayableOnlineCustomGameSnapshot snapshot, int slot)
    {
        if (automationMode == null || snapshot == null || lobbyClient == null)
        {
            return;
        }
        // Automation never applies a custom configuration to a Matchmade lobby.
        if (snapshot.Matchmade)
        {
            // Aucune émulation ne plaque une config Custom sur un Matchmade.
            return;
        }
        // While the conflict proof runs, normal selection, ready and launch wait.
        if (!DriveCastConflictProof(snapshot, slot))
        {
            return;
        }
        // The first revision that shows this seat ready is kept, so no launch is ordered on that
        // same roster.
        if (snapshot.IsReady(slot))
        {
            if (!automationReadyObserved)
            {
                automationReadyObservedRevision = snapshot.Revision;
            }
            automationReadyObserved = true;
        }
        else if (automationReadySubmitted
                 && snapshot.Revision > automationReadySubmissionRevision)
        {
            // Un lock portant sur l'ancienne config est rejeté (ReadyRejected :
            // config_mutation_after_lock) : re-preuve sur le snapshot autoritaire,
            // jamais d'envois aveugles en rafale.
            automationReadyObserved = false;
            automationReadySubmitted = false;
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_READY_REARMED"
                + " slot=" + slot
                + " submittedRevision=" + automationReadySubmissionRevision
                + " authoritativeRevision=" + snapshot.Revision);
        }

        // Without a requested cast, the seat picks the cast equal to its slot number.
        int castIndex = requestedCastIndex >= 0 ? requestedCastIndex : slot;
        // Selection is sent at most once, and only when the snapshot differs from the wanted cast
        // and hat.
        if (!automationSelectionSubmitted)
        {
            if (snapshot.GetCastIndex(slot) != castIndex
                || snapshot.GetHatIndex(slot) != requestedHatIndex)
            {
                if (!lobbyClient.UpdateSelection(castIndex, requestedHatIndex))
                {
                    QueueFailure("automation-selection-rejected");
                    return;
                }
                automationSelectionSubmitted = true;
            }
        }
        // Only seat 0 posts settings, once, and only when the goal differs from the snapshot.
        if (slot == 0
            && automationScoreGoalRequested && !automationSettingsSubmitted
            && snapshot.ScoreGoal != requestedScoreGoal)
        {
            // Réglages partagés atomiques : MapId/ScoreGoal postés ensemble,
            // l'index de carte reste celui du snapshot.
            if (!lobbyClient.UpdateHostSettings(snapshot.MapId, requestedScoreGoal))
            {
                QueueFailure("automation-settings-rejected");
                return;
            }
            automationSettingsSubmitted = true;
        }

        // Ready is sent once the snapshot shows the selection, no other occupied seat holds the
        // same cast, and, for seat 0, the requested goal.
        bool selectionConfirmed =
            snapshot.GetCastIndex(slot) == castIndex
            && snapshot.GetHatIndex(slot) == requestedHatIndex;
        bool castConfirmed = IsCastUniqueAmongOccupiedSeats(
            snapshot, slot, castIndex);
        bool settingsConfirmed = slot != 0
                                 || !automationScoreGoalRequested
                                 || snapshot.ScoreGoal == requestedScoreGoal;
        if (!automationReadySubmitted && selectionConfirmed && castConfirmed
            && settingsConfirmed)
        {
            if (!lobbyClient.SetReady(true))
            {
                QueueFailure("automation-ready-rejected");
                return;
            }
            automationReadySubmitted = true;
            // The revision is kept, so a later non-ready snapshot can re-arm the ready.
            automationReadySubmissionRevision = snapshot.Revision;
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_CUSTOM_READY slot=" + slot
                + " cast=" + castIndex + " hat=" + requestedHatIndex
                + " mapId=" + snapshot.MapId
                + " scoreGoal=" + snapshot.ScoreGoal);
        }

        // The launch is ordered at most once per revision, whatever RequestMatchLaunch returns,
        // and never on the roster that first shows this seat ready: that Ready has launched it.
        if (automationReadySubmitted
            && snapshot.Revision > automationReadyObservedRevision
            && automationLaunchOrderedRevision != snapshot.Revision
            && OnlineLobbyLaunchPolicy.CanOrderLaunch(slot, snapshot))
        {
            automationLaunchOrderedRevision = snapshot.Revision;
            if (lobbyClient.RequestMatchLaunch())
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_LAUNCH_ORDERED"
                    + " slot=" + slot
                    + " revision=" + snapshot.Revision
                    + " readyMask=" + snapshot.ReadyMask
                    + " occupiedMask=" + snapshot.OccupiedMask);
            }
        }
    }

    /// <summary>
    /// Preuve de conflit de casting : un siège choisit l'index déjà tenu par un
    /// autre siège prêt, se déclare prêt, et attend le rejet serveur avant de
    /// reprendre sa sélection normale.
    /// </summary>
    private bool DriveCastConflictProof(
        PlayableOnlineCustomGameSnapshot snapshot, int slot)
    {
        // Without a conflict cast, or once the proof is done, normal automation proceeds.
        if (automationConflictCastIndex < 0 || automationConflictProofComplete)
        {
            return true;
        }
        if (!automationConflictSelectionSubmitted)
        {
            // The conflict needs another seat that is already ready on the conflict cast. Until
            // one exists, nothing is sent.
            automationConflictOtherSlot = FindReadyOtherSlotWithCast(
                snapshot, slot, automationConflictCastIndex);
            if (automationConflictOtherSlot < 0)
            {
                // L'autre siège doit d'abord s'établir : pas d'envoi aveugle
                // avant de connaître l'index qu'il tient.
                return false;
            }
            if (!lobbyClient.UpdateSelection(
                automationConflictCastIndex, requestedHatIndex))
            {
                QueueFailure(
                    "automation-conflict-selection-rejected-locally");
                return false;
            }
            automationConflictSelectionSubmitted = true;
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] NET_MENU_AUTOMATION_CONFLICT_SELECTION"
                + " slot=" + slot
                + " cast=" + automationConflictCastIndex
                + " otherSlot=" + automationConflictOtherSlot);
            return false;
        }
        // The other seat must still be occupied, or the proof waits.
        if (automationConflictOtherSlot < 0
            || automationConflictOtherSlot >= 6
            || !snapshot.IsOccupied(automationConflictOtherSlot))
        {
            return false;
        }
        // Both seats must show the same cast in the snapshot before the ready is attempted.
        bool converged =
            snapshot.GetCastIndex(slot) == automationConflictCastIndex
            && snapshot.GetCastIndex(automationConflictOtherSlot)
                == automationConflictCastIndex;
        if (!converged)
        {
            return false;
        }
        if (!automationConflictSelectionObserved)
        {
            automationConflictSelectionObserved = true;
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] NET_MENU_AUTOMATION_CONFLICT_OBSERVED"
                + " slot=" + slot
                + " cast=" + automationConflictCastIndex
                + " revision=" + snapshot.Revision
                + " readyMask=" + snapshot.ReadyMask);
        }
        // The ready on the conflicting cast is sent once, and its revision is kept.
        if (!automationConflictReadySubmitted)
        {
            if (!lobbyClient.SetReady(true))
            {
                QueueFailure("automation-conflict-ready-rejected-locally");
                return false;
            }
            automationConflictReadySubmitted = true;
            automationConflictReadySubmissionRevision = snapshot.Revision;
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] NET_MENU_AUTOMATION_CONFLICT_READY"
                + " slot=" + slot
                + " cast=" + automationConflictCastIndex
                + " revision=" + snapshot.Revision);
            return false;
        }
        // Waits for a revision later than the one the ready was sent on, so the verdict reflects
        // that ready.
        if (snapshot.Revision <= automationConflictReadySubmissionRevision)
        {
            return false;
        }
        if (snapshot.IsReady(slot))
        {
            // Un prêt sur un index déjà tenu ne doit jamais être accepté.
            QueueFailure("automation-conflict-ready-was-accepted");
            return false;
        }
        // Any seat still ready means the rejection has not settled yet.
        if (snapshot.ReadyMask != 0)
        {
            // Attendre que le ReadyMask retombe avant la correction de secours.
            return false;
        }

        // Rejet confirmé : retour au repos puis prêt licite via la correction qui suit.
        automationConflictProofComplete = true;
        // Clearing these flags lets DriveLobbyAutomation send the normal selection and ready
        // again.
        automationSelectionSubmitted = false;
        automationReadySubmitted = false;
        automationReadyObserved = false;
        UnityEngine.Debug.Log(
            "[SOLVEDEXNet] NET_MENU_AUTOMATION_CONFLICT_REJECTED"
            + " slot=" + slot
            + " cast=" + automationConflictCastIndex
            + " revision=" + snapshot.Revision
            + " readyMask=" + snapshot.ReadyMask
            + " recoveryCast=" + requestedCastIndex);
        return true;
    }

    /// <summary>
    /// Unicité UX (DR-4) : calculée localement pour griser les choix en conflit,
    /// sans jamais figurer dans un paquet — les collisions prêtes restent traitées
    /// par la session gelée après le verrou.
    /// </summary>
    private static bool IsCastUniqueAmongOccupiedSeats(
        PlayableOnlineCustomGameSnapshot snapshot, int localSlot, int castIndex)
    {
        // For example, local slot 1 asking for cast 2 while slot 0 holds cast 2 returns false. A
        // cast stored on an empty seat is ignored.
        for (int otherSlot = 0; otherSlot < 6;
            otherSlot++)
        {
            if (otherSlot != localSlot && snapshot.IsOccupied(otherSlot)
                && snapshot.GetCastIndex(otherSlot) == castIndex)
            {
                return false;
            }
        }
        return true;
    }

    private static int FindReadyOtherSlotWithCast(
        PlayableOnlineCustomGameSnapshot snapshot, int localSlot, int castIndex)
    {
        for (int otherSlot = 0; otherSlot < 6;
            otherSlot++)
        {
            // Returns the lowest matching slot, or -1.
            if (otherSlot != localSlot && snapshot.IsOccupied(otherSlot)
                && snapshot.IsReady(otherSlot)
                && snapshot.GetCastIndex(otherSlot) == castIndex)
            {
                return otherSlot;
            }
        }
        return -1;
    }

    private void PollRuntimeLobby()
    {
        PlayableOnlineRuntime runtime = PlayableOnlineRuntime.Instance;
        // Only a running runtime in the Playing phase can show the rematch lobby.
        if (runtime == null
            || NetworkMenuSessionRuntime.Phase != NetworkMenuSessionRuntime.SessionPhase.Playing)
        {
            return;
        }
        // Leaving the rematch lobby disarms input every frame. The ready-sent flag resets only if
        // the lobby had been shown.
        if (!runtime.InRematchLobby)
        {
            if (runtimeLobbyVisible)
            {
                runtimeLobbyVisible = false;
                runtimeRematchReadySubmitted = false;
            }
            runtimeRematchReadyInputArmed = false;
            return;
        }

        PlayableOnlineCustomGameSnapshot snapshot = runtime.CustomGame;
        int slot = runtime.LocalSlot;
        // A rematch lobby must carry a frozen snapshot and a local slot inside its actor count,
        // and the catalog must match. Anything else fails the session.
        if (snapshot == null || !snapshot.IsFrozen || slot < 0
            || slot >= snapshot.ActorCount || !EnsureCustomLobbyCatalog(slot))
        {
            QueueFailure("rematch-lobby-config-invalid");
            return;
        }

        if (automationMode == null)
        {
            // L'écran de fin de match masque le salon tant qu'il le retient
            // (VC-7, bascule 483).
            PlayableOnlineMatchBootstrap.ReleaseOnlineMatchEndScreenIfTimedOut();
            if (PlayableOnlineMatchBootstrap.OnlineMatchEndScreenHoldsLobby)
            {
                return;
            }
        }

        // On the first frame shown, edits are locked, the lobby is shown, the menu is pushed if no
        // presenter takes it, and a screenshot is captured for the cycle.
        if (!runtimeLobbyVisible)
        {
            runtimeRematchReadyInputArmed = false;
            runtimeLobbyVisible = true;
            // For example, a total of 3 with 2 remaining gives cycle 2. Outside automation, the
            // cycle is 0.
            runtimeRematchCycle = automationMode != null && automationRematchTotal > 0
                ? automationRematchTotal - automationRematchesRemaining + 1
                : 0;
            menu.SetCustomLobbyEditsLocked(true);
            string runtimeStatus = automationMode != null
                ? "Rematch — configuration conservée — preuve cycle "
                    + runtimeRematchCycle + "/" + automationRematchTotal
                : "Rematch — configuration conservée — en attente de tous les joueurs";
            menu.ShowLobby(
                runtimeStatus,
                slot,
                sessionCode);
            if (!OnlineSessionPresentation.TryPresentRematchLobby(slot, sessionCode)
                && manager.GetCurrentMenu() != menu)
            {
                manager.PushMenu(menu, true);
            }
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_REMATCH_LOBBY_SHOWN slot=" + slot
                + " mapId=" + snapshot.MapId + " actors=" + snapshot.ActorCount
                + " cycle=" + runtimeRematchCycle + " total=" + automationRematchTotal);
            // Chaque cycle d'automation a sa propre preuve visuelle ordonnée :
            // sans cela, « cycle 2 décrit » repose sur un message de statut seul.
            CaptureMenu((NetworkMenuSessionRuntime.IsHost ? "host" : "join")
                + "-rematch-lobby-slot" + slot + "-cycle"
                + runtimeRematchCycle + ".png");
        }
        string status = automationMode != null
            ? "Rematch — configuration conservée — preuve cycle "
                + runtimeRematchCycle + "/" + automationRematchTotal
            : "Rematch — configuration conservée — en attente de tous les joueurs";
        // Re-rendered every frame from the frozen snapshot, the runtime's rematch ready mask and
        // its bot mask.
        menu.UpdateCustomLobby(
            slot,
            snapshot.GetCastIndex(slot),
            snapshot.GetHatIndex(slot),
            snapshot.MapId,
            snapshot.ScoreGoal,
            runtime.RematchReadyMask,
            runtime.BotControlledMask,
            snapshot.TeamCount,
            snapshot,
            status,
            sessionCode,
            false);
        // The input is armed here before any automation step, though automation itself never needs
        // it.
        ObserveRuntimeRematchReadyInputRelease();
        // Automation sends one rematch ready per shown lobby, counting down the remaining
        // rematches.
        if (automationMode != null && automationRematchesRemaining > 0
            && !runtimeRematchReadySubmitted)
        {
            if (!runtime.ClientSetRematchReady(true))
            {
                QueueFailure("automation-rematch-ready-rejected");
                return;
            }
            automationRematchesRemaining--;
            runtimeRematchReadySubmitted = true;
            UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_AUTOMATION_REMATCH_READY slot="
                + slot + " remaining=" + automationRematchesRemaining);
        }
    }

    private void ObserveRuntimeRematchReadyInputRelease()
    {
        // Only non-automated play with the lobby visible and not yet armed needs the check.
        if (automationMode != null || runtimeRematchReadyInputArmed
            || !runtimeLobbyVisible)
        {
            return;
        }
        // Arms only on a frame with no submit held, so a submit still held when the lobby appears
        // does not toggle ready.
        if (IsAnyUiSubmitHeld())
        {
            return;
        }
        runtimeRematchReadyInputArmed = true;
        UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_REMATCH_READY_INPUT_ARMED");
    }

    private static bool IsAnyUiSubmitHeld()
    {
        // Before Rewired is ready, no button counts as held.
        if (!ReInput.isReady)
        {
            return false;
        }
        IList<Rewired.Player> players = ReInput.players.AllPlayers;
        for (int i = 0; i < players.Count; i++)
        {
            Rewired.Player player = players[i];
            if (player == null || !player.isPlaying)
            {
                continue;
            }
            if (player.GetButton("UISubmit"))
            {
                return true;
            }
        }
        return false;
    }

    private void OnCastRequested(int castIndex)
    {
        // Outside a seated lobby, the edit is refused. If the rematch lobby is visible, this logs
        // and re-renders the frozen configuration.
        if (lobbyClient == null || lastLobbySnapshot == null || lobbyClient.LocalSlot < 0)
        {
            RefreshRuntimeLobbyAfterRejectedEdit("cast");
            return;
        }
        if (!editStateInitialized)
        {
            return;
        }
        editCastIndex = castIndex;
        // The pending flag is what UpdateSelection returned, so a refused request shows the
        // snapshot value instead of the edit.
        selectionMutationPending = lobbyClient.UpdateSelection(
            editCastIndex, editHatIndex);
        RenderLobbyEditEcho();
    }

    private void OnHatDirectionRequested(int direction)
    {
        if (lobbyClient == null || lastLobbySnapshot == null
            || cachedGameManager == null || lobbyClient.LocalSlot < 0
            || (direction != -1 && direction != 1))
        {
            RefreshRuntimeLobbyAfterRejectedEdit("hat");
            return;
        }
        if (!editStateInitialized)
        {
            return;
        }
        int casting = editCastIndex;
        // An edit cast outside the character array is ignored silently.
        if (casting < 0 || casting >= cachedGameManager.characters.Length)
        {
            return;
        }
        Character character = cachedGameManager.characters[casting];
        HatType current = (HatType)editHatIndex;
        // Steps to the previous or next hat unlocked for that character type, starting from the
        // current edit hat.
        HatType hat = direction < 0
            ? cachedGameManager.GetPreviousUnlockedHatForCharacter(
                character.characterType, current)
            : cachedGameManager.GetNextUnlockedHatForCharacter(
                character.characterType, current);
        editHatIndex = (int)hat;
        selectionMutationPending = lobbyClient.UpdateSelection(
            casting, editHatIndex);
        RenderLobbyEditEcho();
    }

    private void OnScoreGoalDirectionRequested(int direction)
    {
        // Only seat 0 may change settings, and only one step up or down at a time.
        if (lobbyClient == null || lastLobbySnapshot == null
            || lobbyClient.LocalSlot != 0
            || (direction != -1 && direction != 1))
        {
            RefreshRuntimeLobbyAfterRejectedEdit("score-goal");
            return;
        }
        if (!editStateInitialized)
        {
            return;
        }
        // Wraps within 1..30: 30 plus 1 gives 1, and 1 minus 1 gives 30.
        int value = editScoreGoal + direction;
        if (value < 1)
        {
            value = 30;
        }
        else if (value > 30)
        {
            value = 1;
        }
        editScoreGoal = value;
        settingsMutationPending = lobbyClient.UpdateHostSettings(
            editMapId, editScoreGoal);
        RenderLobbyEditEcho();
    }

    private void OnTeamCountDirectionRequested(int direction)
    {
        if (lobbyClient == null || lastLobbySnapshot == null
            || lobbyClient.LocalSlot != 0
            || (direction != -1 && direction != 1))
        {
            RefreshRuntimeLobbyAfterRejectedEdit("team-count");
            return;
        }
        // Up cycles 0 → 2 → 3 → 0, and down cycles 0 → 3 → 2 → 0. For example, 3 with +1 gives 0.
        int current = lastLobbySnapshot.TeamCount;
        int next;
        if (direction > 0)
        {
            next = current == 0 ? 2
                : (current < 3
                    ? current + 1 : 0);
        }
        else
        {
            next = current == 0
                ? 3
                : (current > 2
                    ? current - 1 : 0);
        }
        // Réglage d'hôte à part entière (exigence 6.6) : la revalidation
        // autoritaire repousse toute décision d'équipes en vol.
        if (!lobbyClient.UpdateHostTeamCount(next))
        {
            RefreshRuntimeLobbyAfterRejectedEdit("team-count");
        }
    }

    private void OnTeamAssignmentDirectionRequested(int direction)
    {
        if (lobbyClient == null || lastLobbySnapshot == null
            || lobbyClient.LocalSlot < 0 || lastLobbySnapshot.TeamCount < 2
            || (direction != -1 && direction != 1))
        {
            RefreshRuntimeLobbyAfterRejectedEdit("team-assignment");
            return;
        }
        // Wraps within 1..TeamCount. With 3 teams, team 3 plus 1 gives 1, and team 1 minus 1 gives
        // 3.
        int current = lastLobbySnapshot.GetTeamAssignment(lobbyClient.LocalSlot);
        int next = current + direction;
        if (next < 1)
        {
            next = lastLobbySnapshot.TeamCount;
        }
        else if (next > lastLobbySnapshot.TeamCount)
        {
            next = 1;
        }
        // No local echo is kept; a refused request re-renders only when the rematch lobby is
        // visible.
        if (!lobbyClient.UpdateTeamAssignment(next))
        {
            RefreshRuntimeLobbyAfterRejectedEdit("team-assignment");
        }
    }

    private void RenderLobbyEditEcho()
    {
        // Nothing to echo before the first snapshot seeds the edit state.
        if (lobbyClient == null || lastLobbySnapshot == null || !editStateInitialized)
        {
            return;
        }
        int slot = lobbyClient.LocalSlot;
        if (slot < 0 || slot >= 6)
        {
            return;
        }
        menu.UpdateCustomLobby(
            slot,
            selectionMutationPending ? editCastIndex : lastLobbySnapshot.GetCastIndex(slot),
            selectionMutationPending ? editHatIndex : lastLobbySnapshot.GetHatIndex(slot),
            settingsMutationPending ? editMapId : lastLobbySnapshot.MapId,
            settingsMutationPending ? editScoreGoal : lastLobbySnapshot.ScoreGoal,
            lastLobbySnapshot.ReadyMask,
            0,
            lastLobbySnapshot.TeamCount,
            lastLobbySnapshot,
            lobbyClient.Status,
            sessionCode,
            selectionMutationPending);
    }

    private void OnReadyToggleRequested()
    {
        // The pre-match lobby takes priority, and the rematch path applies only without a seated
        // lobby client.
        if (lobbyClient != null && lastLobbySnapshot != null && lobbyClient.LocalSlot >= 0)
        {
            int slot = lobbyClient.LocalSlot;
            // Quand le lancement peut être ordonné, le bouton lance ; sinon il
            // bascule l'état prêt du siège local.
            if (OnlineLobbyLaunchPolicy.CanOrderLaunch(slot, lastLobbySnapshot))
            {
                lobbyClient.RequestMatchLaunch();
            }
            else
            {
                lobbyClient.SetReady(!lastLobbySnapshot.IsReady(slot));
            }
            return;
        }
        PlayableOnlineRuntime runtime = PlayableOnlineRuntime.Instance;
        if (runtime != null && runtime.InRematchLobby && runtime.LocalSlot >= 0)
        {
            // The rematch toggle is ignored unless the lobby is visible, input is armed, the end
            // screen has released it, and the network menu is current with navigation enabled.
            if (!runtimeLobbyVisible || !runtimeRematchReadyInputArmed
                || PlayableOnlineMatchBootstrap.OnlineMatchEndScreenHoldsLobby
                || manager == null || menu == null
                || manager.GetCurrentMenu() != menu || manager.eventSystem == null
                || !manager.eventSystem.sendNavigationEvents)
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] NET_MENU_REMATCH_READY_INPUT_IGNORED slot="
                    + runtime.LocalSlot + " lobbyVisible="
                    + (runtimeLobbyVisible ? 1 : 0) + " inputArmed="
                    + (runtimeRematchReadyInputArmed ? 1 : 0));
                return;
            }
            // For example, slot 2 with mask 0b000100 is ready, so the toggle sends false.
            bool wasReady = (runtime.RematchReadyMask
                & (1 << runtime.LocalSlot)) != 0;
            runtime.ClientSetRematchReady(!wasReady);
        }
    }

    private void RefreshRuntimeLobbyAfterRejectedEdit(string operation)
    {
        // Only the visible rematch lobby is re-rendered, so its frozen values replace any
        // attempted edit on screen.
        if (runtimeLobbyVisible)
        {
            UnityEngine.Debug.Log(
                "[SOLVEDEXNet] NET_MENU_REMATCH_EDIT_IGNORED operation=" + operation
                + " configFrozen=1");
            PollRuntimeLobby();
        }
    }
}
