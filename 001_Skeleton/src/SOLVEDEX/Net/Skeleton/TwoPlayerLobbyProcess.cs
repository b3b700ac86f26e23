/*
 * Runs the custom-lobby departure, which delivers seat appearances between the last decided
 * agreement and the match-start. DemarrerLeDepartDuSalon starts an appearance retrieval only when
 * the hosted attestation environment is armed and a request can be built. LeDepartDuSalonEstPret
 * is then polled until it returns true. On each call it advances the retrieval, publishes the
 * result once into the frozen snapshot, and retries per-seat delivery until every eligible peer is
 * done or the deadline passes. Progress lives in the DepartDuSalon flags and in per-peer seat
 * bitmasks, so repeated calls resume where the last one stopped.
 */
using System;
using System.Globalization;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Networking.Transport;

namespace SOLVEDEX.Net.Skeleton
{
    internal static partial class TwoPlayerLobbyProcess
    {
        internal const byte CurrentProtocolVersion = 35;
        internal const int CustomGameMessageLength = 23;
        internal const int CustomGameTeamMessageLength = 30;
        internal const byte UnselectedCastWireValue = 255;
        internal const byte CustomWireValue = 0;
        internal const byte MatchmadeWireValue = 1;
        private static Func<bool> runServerLoopPumpForTests;
        /// <summary>
        /// Length of the delivery window that opens at publication. Publishing at 42.3 s sets a
        /// deadline of 43.3 s, after which the match-start goes ahead even if seats are still
        /// undelivered.
        /// </summary>
        internal const double LivraisonDesApparencesDuSalonSecondes = 1.0;
        private const int SuccessExitCode = 0;
        private const int FailureExitCode = 70;
        private const int ConnectTimeoutMilliseconds = 45000;
        private const int HandshakeTimeoutMilliseconds = 3000;
        internal const int PeerTimeoutMilliseconds = 3000;
        private const int ScenarioTimeoutMilliseconds = 75000;
        private const int PlayableScenarioTimeoutMilliseconds = 600000;
        private const int HeartbeatIntervalMilliseconds = 250;
        private const int NormalPostMatchHeartbeats = 4;
        private const int HeldPostMatchHeartbeats = 24;
        internal const int RejectionLingerMilliseconds = 500;
        private const int CloseLingerMilliseconds = 250;
        private const int RejectedConnectionCapacity = 8;
        private const string BehaviorEnvironment = "SOLVEDEX_NET_SKELETON_BEHAVIOR";
        private const double MatchmadeStartGraceSeconds = 2.0;
        // ---------------------------------------------------------------
        // Depart du salon personnalise. Livraison SEPAREE des apparences
        // entre le dernier accord tranche et le match-start ; une
        // livraison close (echeance ou salve payload refusee) passe au
        // match-start, sans jamais ajourner le match.
        // ---------------------------------------------------------------
        private static Func<int, int> customGameSendForTests;
        private const int LeaderCrownHatIndex = 1;
        private static bool expectedLobbySeatsResolved;
        private static int expectedLobbySeats;
        private static Func<int, int> matchStartSendForTests;
        private static ISeatAppearanceTransportV27 appearanceTransportForTests;
        private static ITransportDeSondeHttpsV27 sondeHttpsTransportForTests;
        private static Func<int, int, int> seatAppearanceSendForTests;
        private static Func<int, int, int> seatRewardsSendForTests;
        private static Func<int, int, int> seatWheelSendForTests;
        private const double NomsCadenceDeRetentativeSecondes = 0.05;
        private static Func<int, int> seatNamesSendForTests;
        private static Func<int, int, int> seatLoadoutSendForTests;
        private static MatchTuningV28 matchTuningForTests;

        // Point de depart du salon. Un run NON arme
        // (HostedAttestationEnvironment inactif) ou un salon sans
        // demande d'apparence ne lance aucune recuperation ; le
        // depart du match n'en depend jamais.
        private static TwoPlayerLobbyProcess.DepartDuSalon DemarrerLeDepartDuSalon(
            PlayableOnlineCustomGameSnapshot gel,
            PlayableOnlineParticipantRoster participants,
            int lancement,
            double maintenant)
        {
            SOLVEDEX.Net.Attestation.HostedAttestationEnvironment environnement =
                SOLVEDEX.Net.Attestation.HostedAttestationEnvironment.Current;
            // A null return makes LeDepartDuSalonEstPret report ready at once, so an unarmed run
            // goes straight to the match-start.
            if (environnement == null || !environnement.IsArmed)
            {
                return null;
            }
            string inertie;
            string sieges;
            // Depuis reports two things through out values: the reason no request was built
            // (inertie) and the seats it dropped from the request (sieges).
            CustomSeatAppearanceDemandeV29 demande =
                CustomSeatAppearanceDemandeV29.Depuis(
                    environnement.HostedMatchId,
                    lancement,
                    gel,
                    participants,
                    OnlineCastCatalogSlugs.Current,
                    out inertie,
                    out sieges);
            // Dropped seats only cause a warning; the departure continues and those seats end up
            // without a piece.
            if (sieges != null)
            {
                UnityEngine.Debug.LogWarning("[SOLVEDEXNet] "
                    + "SALON_APPARENCES_SIEGES_LAISSES"
                    + " sieges=" + sieges
                    + " raison=cast-ou-compte-hors-forme"
                    + " consequence=siege-sans-piece");
            }
            // With no request there is nothing to fetch, and the null return lets the match start
            // without waiting.
            if (demande == null)
            {
                UnityEngine.Debug.Log(
                    "[SOLVEDEXNet] SALON_APPARENCES_INERTES raison=" + inertie);
                return null;
            }
            SeatAppearanceSalonRecuperationV29 recuperation =
                SeatAppearanceSalonRecuperationV29.Demarrer(
                    demande,
                    environnement,
                    maintenant,
                    appearanceTransportForTests);
            return new TwoPlayerLobbyProcess.DepartDuSalon
            {
                Recuperation = recuperation,
            };
        }

        // Le depart attend que la recuperation soit tranchee. Une
        // livraison CLOSE laisse passer le match-start : le signe ne
        // bloque jamais le match. Les retentatives restent bornees par
        // LivraisonDesApparencesDuSalonSecondes.
        private static bool LeDepartDuSalonEstPret(
            SOLVEDEX.Net.Transport.UtpDriverOwner owner,
            TwoPlayerLobbyProcess.ServerPeer[] peers,
            TwoPlayerLobbyProcess.ServerCustomGameState customGame,
            TwoPlayerLobbyProcess.DepartDuSalon depart,
            ref PlayableOnlineCustomGameSnapshot gel,
            double maintenant)
        {
            // A departure that was never started has nothing to wait for.
            if (depart == null)
            {
                return true;
            }
            SeatAppearanceSalonRecuperationV29 recuperation =
                depart.Recuperation;
            // Publie makes publication happen exactly once, on the first poll after the retrieval
            // is decided. The delivery deadline is measured from that moment, not from the start
            // of the retrieval.
            if (!depart.Publie)
            {
                recuperation.Avancer(maintenant);
                if (!recuperation.Tranchee)
                {
                    return false;
                }
                depart.Publie = true;
                // gel is passed by ref so the caller receives the snapshot with any hats the
                // publication filled in and its new revision.
                gel = PublierLesApparencesDuSalon(
                    owner, peers, customGame, gel, recuperation);
                depart.EcheanceDeLivraison =
                    maintenant + LivraisonDesApparencesDuSalonSecondes;
            }
            // Once delivery is closed, or when the retrieval ended in any state other than Servie,
            // there is nothing to deliver, so the departure is ready.
            if (depart.LivraisonClose
                || recuperation.Etat != EtatDeRecuperationV27.Servie)
            {
                return true;
            }
            // Delivery is retried on every poll. The per-peer bitmasks make each retry skip seats
            // and parts that were already sent.
            bool completeLaLivraison = LivrerLesApparencesDuSalon(owner, peers);
            // An incomplete delivery keeps the departure waiting only until the deadline. Past it,
            // the code falls through and closes delivery.
            if (!completeLaLivraison && maintenant < depart.EcheanceDeLivraison)
            {
                return false;
            }
            // Delivery is now closed whether it completed or timed out, and later polls return
            // true at the earlier check.
            depart.LivraisonClose = true;
            if (!completeLaLivraison)
            {
                UnityEngine.Debug.LogWarning("[SOLVEDEXNet] "
                    + "SALON_APPARENCES_LIVRAISON_ECHUE"
                    + " echeance=" + SeatAppearanceRecuperationV27.Secondes(
                        LivraisonDesApparencesDuSalonSecondes) + "s"
                    + " action=match-start-sans-les-apparences-restantes");
            }
            return true;
        }

        // Vide les sieges du gel dont le peer est parti pendant le
        // depart.
        private static void ViderLesSiegesPartisPendantLeDepart(
            TwoPlayerLobbyProcess.ServerCustomGameState customGame,
            TwoPlayerLobbyProcess.ServerPeer[] peers,
            byte siegesDuGel)
        {
            // restes starts as the mask of seats in the frozen snapshot, and each peer still
            // holding a slot clears its bit. For example, with snapshot seats 0b000111 and peers
            // at slots 0 and 2, the result is 0b000010, so only seat 1 is cleared.
            int restes = siegesDuGel;
            for (int i = 0; peers != null && i < peers.Length; i++)
            {
                TwoPlayerLobbyProcess.ServerPeer partenaire = peers[i];
                if (partenaire != null && partenaire.Slot >= 0)
                {
                    restes &= ~(1 << partenaire.Slot);
                }
            }
            // The cleared-seats message is logged only when ClearSlots returns true.
            if (restes != 0 && customGame.ClearSlots(restes))
            {
                UnityEngine.Debug.Log("[SOLVEDEXNet] "
                    + "SKELETON_LAUNCH_ABANDONED_SEATS_CLEARED"
                    + " slotMask=" + restes.ToString(CultureInfo.InvariantCulture)
                    + " cause=partis-pendant-le-depart");
            }
        }

        // Publication des apparences du salon : sans verification
        // servie, les publications sont videes et le match continue
        // sans cosmetique ; sinon les loadouts et apparences sont
        // publies et les chapeaux manquants du gel sont completes.
        private static PlayableOnlineCustomGameSnapshot PublierLesApparencesDuSalon(
            SOLVEDEX.Net.Transport.UtpDriverOwner owner,
            TwoPlayerLobbyProcess.ServerPeer[] peers,
            TwoPlayerLobbyProcess.ServerCustomGameState customGame,
            PlayableOnlineCustomGameSnapshot gel,
            SeatAppearanceSalonRecuperationV29 recuperation)
        {
            // The duration is formatted before branching because both the fallback log and the
            // served log report it, in whole milliseconds.
            string duree = (recuperation.DureeSecondes * 1000.0).ToString(
                "0", CultureInfo.InvariantCulture);
            // An inert retrieval leaves the snapshot and all three publications exactly as they
            // were.
            if (recuperation.Etat == EtatDeRecuperationV27.Inerte)
            {
                return gel;
            }
            // A failed retrieval, or a served one with no verification, publishes null to
            // loadouts, appearances and rewards alike. Stale cosmetics are cleared and the match
            // keeps its snapshot.
            if (recuperation.Etat != EtatDeRecuperationV27.Servie
                || recuperation.Verification == null)
            {
                OnlineMatchmadeLoadouts.PublishFromCustomLaunch(null);
                OnlineSeatApparences.PublierDepuisLeBackend(null);
                OnlineSeatRecompenses.PublierDepuisLeBackend(null, null);
                UnityEngine.Debug.unityLogger.Log(
                    SeatAppearanceSalonRecuperationV29.NiveauDuRepli(
                        recuperation.Statut,
                        recuperation.Motif),
                    "[SOLVEDEXNet] SALON_APPARENCES_REPLI"
                    + " motif=" + (recuperation.Motif ?? "(aucun)")
                    + " statut=" + recuperation.Statut.ToString(
                        CultureInfo.InvariantCulture)
                    + " dureeMs=" + duree
                    + " consequence=salon-sans-cosmetique-match-conserve");
                return gel;
            }
            SeatAppearanceVerificationV27 verification =
                recuperation.Verification;
            // Six entries, indexed by seat, all starting as Absent. A seat with no verified
            // appearance stays Absent, and its refusal reason is logged when one exists.
            MatchmadeSeatLoadoutV26[] loadouts =
                new MatchmadeSeatLoadoutV26[6];
            int i;
            for (i = 0; i < loadouts.Length; i++)
            {
                loadouts[i] = MatchmadeSeatLoadoutV26.Absent;
                SeatAppearanceV27 apparence = verification.Apparences[i];
                if (apparence == null)
                {
                    if (verification.Refus[i] != null)
                    {
                        UnityEngine.Debug.LogWarning("[SOLVEDEXNet] "
                            + "SALON_APPARENCES_SIEGE_REFUSE"
                            + " seat=" + i.ToString()
                            + " raison=" + verification.Refus[i]
                            + " consequence=siege-sans-piece");
                    }
                    continue;
                }
                string degrade;
                // A degraded view is still used as the seat's loadout; the reason is only logged.
                loadouts[i] = apparence.VueV26(out degrade);
                if (degrade != null)
                {
                    UnityEngine.Debug.LogWarning("[SOLVEDEXNet] "
                        + "SALON_APPARENCES_VUE_DEGRADEE"
                        + " seat=" + i.ToString()
                        + " raison=" + degrade);
                }
            }
            OnlineMatchmadeLoadouts.PublishFromCustomLaunch(loadouts);
            OnlineSeatApparences.PublierDepuisLeBackend(
                verification.Apparences);
            OnlineSeatRecompenses.PublierDepuisLeBackend(
                verification.Apparences,
                verification.Recompenses);
            OnlineSeatRecompenses.JournaliserLaPublication("server");
            // Un siege servi sans chapeau choisi recoit le chapeau
            // resolu depuis son loadout.
            int[] hats = new int[6];
            bool gelCorrige = false;
            for (int j = 0; j < hats.Length; j++)
            {
                hats[j] = gel.GetHatIndex(j);
            }
            for (int j = 0; j < hats.Length; j++)
            {
                // Only seats that are both served and occupied in the snapshot are considered for
                // a hat.
                if (!loadouts[j].Servi || !gel.IsOccupied(j))
                {
                    continue;
                }
                string origineDuChapeau;
                int chapeauResolu = OnlineMatchmadeLoadouts.ResolveGameplayHatIndex(
                    loadouts[j], out origineDuChapeau);
                // A resolved hat replaces only an index of 0 in the snapshot, and only when the
                // resolved value is non-zero. A hat already chosen in the lobby wins over the
                // loadout.
                if (hats[j] == 0 && chapeauResolu != 0)
                {
                    hats[j] = chapeauResolu;
                    // Le serveur aligne aussi sa copie pour que les
                    // snapshots gardent la meme autorite.
                    customGame.SetSelection(
                        j, gel.GetCastIndex(j), chapeauResolu);
                    gelCorrige = true;
                    UnityEngine.Debug.Log("[SOLVEDEXNet] "
                        + "SALON_SEAT_HAT"
                        + " seat=" + j.ToString()
                        + " hat=" + chapeauResolu.ToString()
                        + " hatSource=" + origineDuChapeau
                        + " origine=apparence-salon");
                }
                else
                {
                    UnityEngine.Debug.Log("[SOLVEDEXNet] "
                        + "SALON_SEAT_HAT"
                        + " seat=" + j.ToString()
                        + " hat=" + hats[j].ToString()
                        + " hatSource="
                        + (hats[j] == 0 ? origineDuChapeau : "choix-du-salon"));
                }
            }
            if (gelCorrige)
            {
                // The lobby revision is advanced until it is strictly above the snapshot's. For
                // example, a lobby at 5 and a snapshot at 7 advance to 8, so peers receive the
                // corrected snapshot as a newer revision.
                do
                {
                    customGame.AdvanceRevision();
                }
                while (customGame.Revision <= gel.Revision);
                // AvecLesChapeaux returns a new snapshot, and the local gel is replaced before the
                // broadcast and the return.
                gel = gel.AvecLesChapeaux(customGame.Revision, hats);
                // Le gel repart aux peers avec la revision du salon
                // corrigee.
                BroadcastRoster(owner, peers, gel, "apparences-salon", null);
            }
            UnityEngine.Debug.Log("[SOLVEDEXNet] SALON_APPARENCES_SERVIES"
                + " verifiees=" + verification.Verifiees.ToString(
                    CultureInfo.InvariantCulture)
                + "/" + recuperation.Demande.Count.ToString(
                    CultureInfo.InvariantCulture)
                + " dureeMs=" + duree
                + " revision=" + gel.Revision.ToString(
                    CultureInfo.InvariantCulture));
            return gel;
        }

        // Livraison des apparences aux peers assis, non rejetes, non
        // liberes et dont le match-start n'est pas encore tente.
        // Renvoie vrai quand la livraison est close pour tous.
        private static bool LivrerLesApparencesDuSalon(
            SOLVEDEX.Net.Transport.UtpDriverOwner owner,
            TwoPlayerLobbyProcess.ServerPeer[] peers)
        {
            // close drops to false if any eligible peer is still incomplete. envoye records
            // whether anything was queued, so the send buffer is flushed once after the loop
            // rather than per message.
            bool close = true;
            bool envoye = false;
            for (int i = 0; peers != null && i < peers.Length; i++)
            {
                TwoPlayerLobbyProcess.ServerPeer cible = peers[i];
                // Peers that are unseated, rejected, being released, being disconnected or already
                // sent a match-start are skipped, so they never hold delivery open.
                if (cible == null || cible.Slot < 0
                    || cible.Rejecting || cible.ReleaseRequested
                    || cible.DisconnectScheduled
                    || cible.CustomMatchStartAttempted)
                {
                    continue;
                }
                if (!LivrerLesApparencesDuSalonA(owner, cible, ref envoye))
                {
                    close = false;
                }
            }
            if (envoye && owner != null)
            {
                owner.FlushSend();
            }
            return close;
        }

        /// <summary>
        /// Walks the six seats for one peer and returns true once every seat is done or the peer is
        /// dropped. It returns false when a send must be retried on a later poll.
        /// </summary>
        private static bool LivrerLesApparencesDuSalonA(
            SOLVEDEX.Net.Transport.UtpDriverOwner owner,
            TwoPlayerLobbyProcess.ServerPeer peer,
            ref bool envoye)
        {
            for (int siege = 0; siege < 6;
                 siege++)
            {
                // Each seat maps to one bit in the peer's masks; seat 3, for example, is 0b001000.
                byte bit = (byte)(1 << siege);
                // A seat marked in LoadoutSeatsDelivered has finished both its appearance and its
                // rewards for this peer and is skipped.
                if ((peer.LoadoutSeatsDelivered & bit) != 0)
                {
                    continue;
                }
                SeatAppearanceV27 apparence = OnlineSeatApparences.Get(siege);
                if (apparence == null)
                {
                    // Aucun message pour un siege sans apparence.
                    peer.LoadoutSeatsDelivered |= bit;
                    continue;
                }
                // AppearanceSeatsSent stops the appearance from being resent when an earlier
                // attempt sent it but then stopped on the rewards.
                if ((peer.AppearanceSeatsSent & bit) == 0)
                {
                    int taille;
                    LobbySendResult resultat = SendMatchmadeSeatAppearance(
                        owner, peer.Connection, peer.Slot, apparence,
                        false, out taille);
                    // An unreachable peer is released and reported as done, so it does not keep
                    // delivery open until the deadline.
                    if (resultat == LobbySendResult.PeerUnreachable)
                    {
                        ReleaseUnreachablePeer(
                            peer,
                            LobbyMessage.MatchmadeSeatAppearance);
                        return true;
                    }
                    // A refused payload releases the peer and also counts as done. Its remaining
                    // seats are not attempted.
                    if (resultat == LobbySendResult.PayloadRefused)
                    {
                        UnityEngine.Debug.LogError("[SOLVEDEXNet] "
                            + "SALON_APPARENCE_PEER_FAILED"
                            + " slot=" + peer.Slot.ToString()
                            + " seat=" + siege.ToString()
                            + " reason=appearance-payload-refused"
                            + " action=release-du-pair-siege-repris-en-ia");
                        RequestRelease(peer, "appearance-payload-refused", false);
                        return true;
                    }
                    // Any other result leaves the seat's bits unset and returns false, so the same
                    // seat is retried on the next poll.
                    if (resultat != LobbySendResult.Sent)
                    {
                        return false;
                    }
                    peer.AppearanceSeatsSent |= bit;
                    envoye = true;
                    UnityEngine.Debug.Log("[SOLVEDEXNet] NET_APPARENCE side=server"
                        + " origine=salon"
                        + " slot=" + peer.Slot.ToString()
                        + " seat=" + siege.ToString()
                        + " " + apparence
                        + " bytes=" + taille.ToString());
                }
                // Un siege servi sans recompense est un etat complet.
                SeatRewardsV29 recompenses = OnlineSeatRecompenses.Get(siege);
                // Rewards go out in two parts. The visible part is guarded by RewardsSeatsSent, so
                // only the wheel part is retried when it alone failed.
                if (recompenses != null)
                {
                    bool partieInterdite;
                    if ((peer.RewardsSeatsSent & bit) == 0)
                    {
                        if (!EnvoyerUnePartieDesRecompenses(
                            owner, peer, siege, apparence.Revision,
                            recompenses, null,
                            PartieDesRecompensesV29.Visibles, false,
                            out partieInterdite))
                        {
                            // A failed part stops this peer's loop for this call. If the part was
                            // forbidden, the peer counts as done; otherwise it returns false to
                            // retry later.
                            return partieInterdite;
                        }
                        peer.RewardsSeatsSent |= bit;
                        envoye = true;
                    }
                    if (!EnvoyerUnePartieDesRecompenses(
                        owner, peer, siege, apparence.Revision,
                        recompenses, null,
                        PartieDesRecompensesV29.Roue, false,
                        out partieInterdite))
                    {
                        return partieInterdite;
                    }
                    envoye = true;
                }
                // The seat is marked delivered only after its appearance and any reward parts have
                // all succeeded.
                peer.LoadoutSeatsDelivered |= bit;
            }
            return true;
        }
    }
}
