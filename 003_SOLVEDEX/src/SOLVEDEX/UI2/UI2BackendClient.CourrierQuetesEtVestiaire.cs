/*
 * Talks to the game server for the mailbox, season-pass tier claims, quest claims, cosmetic equip
 * and unequip, the wardrobe read and player blocking. Each public method only starts a coroutine
 * wrapped in EnFile, and the result comes back through the caller's callback. Each routine checks
 * its inputs and the session, sends one request (or one per item for mail reads), and turns any
 * failure into a refusal verdict with a retryable flag. On success it checks the response body
 * against what was asked. It then rereads the affected server data into the shared
 * UI2Stubs.BackendSnapshot and republishes it with AppliquerInstantaneBackend before calling back.
 * All routines read the shared accessToken, and all reread paths write into the same snapshot
 * object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using SOLVEDEX.CreationDerivatives;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        // Battement du courrier : on lit le résumé, et on ne relit la liste
        // que si les compteurs servis ont changé.
        private System.Collections.IEnumerator BattementDuCourrierRoutine(Action<UI2VerdictSocial> fini)
        {
            // A closed mailbox capability is checked before anything else, so no request is sent.
            // Its refusal code comes from UI2Capabilities and is marked non-retryable, unlike the
            // offline refusals below.
            if (!UI2CourrierEnDirect.CapaciteOuverte)
            {
                Rendre(fini, UI2VerdictSocial.Refus(UI2Capabilities.ResolveReasonCode("social_mailbox"), false));
                yield break;
            }

            // Both a published snapshot and a token are required: the snapshot is the baseline the
            // fresh counters are compared against. Without either, the routine returns a retryable
            // offline refusal.
            if (UI2Stubs.BackendSnapshot == null || string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("mailbox_claim_offline", true));
                yield break;
            }

            // Starts null, so a Get that never delivers a value still reaches
            // VerdictDuCourrierRefuse as a missing result, which it maps to the offline refusal.
            HttpResult reponse = null;
            yield return Get(RouteResumeCourrier, value => reponse = value);
            if (!ResultatValide(reponse))
            {
                UI2VerdictSocial refus = VerdictDuCourrierRefuse(reponse);
                // With no response at all, status 0 is logged, so a network cut can be told apart
                // from a real server status in the log.
                UI2CourrierEnDirect.Journaliser(
                    "resume=refus statut=" + (reponse != null ? reponse.Status : 0L).ToString()
                    + " cause=" + FailureOf(reponse, "network-error")
                    + " retry_after=" + refus.RetryAfter);
                Rendre(fini, refus);
                yield break;
            }

            // The summary is parsed into a throwaway snapshot, not the published one. The old
            // counters stay intact for the comparison, and a parse failure leaves published state
            // untouched.
            var lu = new UI2BackendSnapshot();
            string raison;
            if (!UI2BackendContractParser.ParseMailboxSummary(reponse.Body, lu, out raison))
            {
                UI2CourrierEnDirect.Journaliser("resume=illisible raison=" + raison + " consequence=aucune-relecture");
                // The parser's reason string becomes the refusal code, and it is marked retryable.
                Rendre(fini, UI2VerdictSocial.Refus(raison, true));
                yield break;
            }

            UI2BackendSnapshot connu = UI2Stubs.BackendSnapshot;
            // Compares total, unread and unclaimed against the known snapshot. Only when they
            // differ is the full list reread, which keeps a steady mailbox down to one small
            // request per beat.
            bool aChange = UI2CourrierEnDirect.LeResumeAChange(connu, lu.MailboxTotal, lu.MailboxUnread, lu.MailboxUnclaimed);
            if (!aChange)
            {
                // Rien ne bouge côté serveur : on ne refait pas la liste.
                Rendre(fini, UI2VerdictSocial.Succes());
                yield break;
            }

            // Counters are shown as total/unread/unclaimed. "(jamais-servi)" stands in when the
            // known snapshot has never loaded a summary; for example a known 5/2/1 and a fresh
            // 6/3/1 log as avant=5/2/1 apres=6/3/1.
            UI2CourrierEnDirect.Journaliser(
                "resume=change avant=" + (connu != null && connu.MailboxSummaryLoaded ? connu.MailboxTotal + "/" + connu.MailboxUnread + "/" + connu.MailboxUnclaimed : "(jamais-servi)")
                + " apres=" + lu.MailboxTotal + "/" + lu.MailboxUnread + "/" + lu.MailboxUnclaimed
                + " consequence=relecture");

            // Only the retry delay from the reread is kept; its ok flag is not read here. A
            // positive delay gives a delayed refusal, and any other outcome gives the "relu"
            // success status.
            int delai = 0;
            yield return RelireLeCourrierSelon(false, true, (bool ok, int retryAfter) => delai = retryAfter);
            Rendre(fini, delai > 0
                ? UI2VerdictSocial.RefusAvecDelai("mailbox_claim_offline", delai)
                : UI2VerdictSocial.SuccesAvecStatut("relu"));
        }

        /// <summary>
        /// Forces a full mailbox reread regardless of the summary counters. The verdict is
        /// delivered to fini when the queued routine ends.
        /// </summary>
        public void RelireLeCourrier(Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(RelectureDuCourrierRoutine(fini)));
        }

        /// <summary>
        /// Uses the same two guards as the heartbeat, but always rereads. Success here depends on
        /// the ok flag the reread reports.
        /// </summary>
        private System.Collections.IEnumerator RelectureDuCourrierRoutine(Action<UI2VerdictSocial> fini)
        {
            if (!UI2CourrierEnDirect.CapaciteOuverte)
            {
                Rendre(fini, UI2VerdictSocial.Refus(UI2Capabilities.ResolveReasonCode("social_mailbox"), false));
                yield break;
            }

            if (UI2Stubs.BackendSnapshot == null || string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("mailbox_claim_offline", true));
                yield break;
            }

            bool relue = false;
            int delai = 0;
            // The callback is what carries the outcome out of the reread. Without it, relue stays
            // false and delai stays 0, which ends in the plain retryable refusal below.
            yield return RelireLeCourrierSelon(false, false, (bool ok, int retryAfter) => { relue = ok; delai = retryAfter; });
            if (relue)
            {
                Rendre(fini, UI2VerdictSocial.SuccesAvecStatut("relu"));
                yield break;
            }

            // A server-requested wait is passed on as a delayed refusal; anything else is a
            // generic retryable offline refusal.
            Rendre(fini, delai > 0
                ? UI2VerdictSocial.RefusAvecDelai("mailbox_claim_offline", delai)
                : UI2VerdictSocial.Refus("mailbox_claim_offline", true));
        }

        /// <summary>
        /// The IDs are copied, so the batch keeps its own list even if the caller's list changes
        /// later. A null list becomes an empty batch, which sends nothing and ends in a retryable
        /// refusal because no item was marked.
        /// </summary>
        public void MarquerLeCourrierLu(IList<string> identifiants, Action<UI2VerdictSocial> fini)
        {
            var lot = identifiants != null ? new List<string>(identifiants) : new List<string>();
            StartCoroutine(EnFile(LectureDuCourrierRoutine(lot, fini)));
        }

        // POST .../read posé item par item ; le lot se termine par une
        // relecture du courrier dès qu'un item a bougé côté serveur.
        private System.Collections.IEnumerator LectureDuCourrierRoutine(List<string> lot, Action<UI2VerdictSocial> fini)
        {
            if (!UI2CourrierEnDirect.CapaciteOuverte)
            {
                Rendre(fini, UI2VerdictSocial.Refus(UI2Capabilities.ResolveReasonCode("social_mailbox"), false));
                yield break;
            }

            // Unlike the two mailbox routines above, only a token is required here; a missing
            // snapshot does not stop the batch.
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("mailbox_claim_offline", true));
                yield break;
            }

            int marques = 0;
            bool relire = false;
            int delai = 0;
            for (int i = 0; i < lot.Count; i++)
            {
                // Null, empty and whitespace-only IDs are skipped but still counted in lot.Count.
                // For example ["a", " ", null] with "a" accepted logs marques=1/3.
                string identifiant = (lot[i] ?? string.Empty).Trim();
                if (identifiant.Length == 0) continue;

                // The ID is escaped so that any reserved character stays inside its own path
                // segment.
                string chemin = "/me/mailbox/" + Uri.EscapeDataString(identifiant) + SuffixeLectureCourrier;
                HttpResult reponse = null;
                yield return SendAvecRotation("POST", chemin, null, null, value => reponse = value);
                // A transport cut ends the whole batch at once, with no reread even if earlier
                // items were already marked, and returns a retryable offline refusal.
                if (reponse == null || reponse.ErreurDeTransport)
                {
                    UI2CourrierEnDirect.Journaliser("lecture=coupure item=" + identifiant + " marques=" + marques + " consequence=lot-arrete");
                    Rendre(fini, UI2VerdictSocial.Refus("mailbox_claim_offline", true));
                    yield break;
                }

                // Every accepted item asks for one reread at the end of the batch, not one per
                // item.
                if (reponse.Success)
                {
                    marques++;
                    relire = true;
                    continue;
                }

                // A Retry-After stops the loop and the remaining items are not sent. A reread
                // still runs if earlier items succeeded, but the verdict becomes a delayed refusal
                // whatever was marked.
                if (reponse.RetryAfter > 0)
                {
                    // Le serveur demande d'attendre : on rend le lot.
                    delai = reponse.RetryAfter;
                    UI2CourrierEnDirect.Journaliser("lecture=refus statut=" + reponse.Status + " retry_after=" + delai + " consequence=lot-rendu");
                    break;
                }

                // 404 : l'item a quitté la boîte — la relecture le confirme.
                if (reponse.Status == 404L) relire = true;
                // Any other refusal is only logged, and the batch moves on to the next item.
                UI2CourrierEnDirect.Journaliser("lecture=refus item=" + identifiant + " statut=" + reponse.Status + " cause=" + FailureOf(reponse, "refus"));
            }

            // At most one reread per batch, and its result is not used for the verdict (null
            // callback).
            if (relire) yield return RelireLeCourrierSelon(false, false, null);
            UI2CourrierEnDirect.Journaliser(
                "lecture=fin marques=" + marques + "/" + lot.Count + " relu=" + (relire ? "1" : "0"));
            // A server delay takes priority over marked items. For example two accepted items
            // followed by a 429 with Retry-After 30 still return a refusal with delay 30.
            if (delai > 0) { Rendre(fini, UI2VerdictSocial.RefusAvecDelai("mailbox_claim_offline", delai)); yield break; }
            // At least one accepted item means success. For example three IDs where two succeed
            // and one gets 404 give success; if all three get 404, the mailbox is reread but the
            // verdict is a retryable refusal.
            Rendre(fini, marques > 0 ? UI2VerdictSocial.Succes() : UI2VerdictSocial.Refus("mailbox_claim_offline", true));
        }

        /// <summary>
        /// Maps a failed summary response to a verdict. A missing response or transport error
        /// becomes offline, a positive Retry-After becomes a delayed refusal, and otherwise the
        /// server's failure code is used, with the offline code as fallback; all are retryable.
        /// </summary>
        private static UI2VerdictSocial VerdictDuCourrierRefuse(HttpResult reponse)
        {
            if (reponse == null || reponse.ErreurDeTransport) return UI2VerdictSocial.Refus("mailbox_claim_offline", true);
            if (reponse.RetryAfter > 0) return UI2VerdictSocial.RefusAvecDelai("mailbox_claim_offline", reponse.RetryAfter);
            return UI2VerdictSocial.Refus(FailureOf(reponse, "mailbox_claim_offline"), true);
        }

        /// <summary>
        /// POST /me/pass/claim/{tier}, idempotent. L'octroi vient du serveur et
        /// seulement de lui : la saison est relue après un succès.
        /// </summary>
        public void ReclamerUnPalier(int palier, string clefIdempotence, Action<UI2Progression.VerdictDePalier> fini)
        {
            StartCoroutine(EnFile(ReclamationDePalierRoutine(palier, clefIdempotence, fini)));
        }

        private System.Collections.IEnumerator ReclamationDePalierRoutine(
            int palier, string clefIdempotence, Action<UI2Progression.VerdictDePalier> fini)
        {
            // A tier below 1 or a missing key sends nothing and returns a non-retryable unknown
            // refusal, since without an identity the gesture cannot be claimed or replayed.
            if (palier < 1 || string.IsNullOrEmpty(clefIdempotence))
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR palier=" + palier
                    + " raison=geste-sans-identite consequence=aucune-reclamation");
                RendreLePalier(fini, UI2Progression.VerdictDePalier.Refus("pass_refus_inconnu", false));
                yield break;
            }

            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLePalier(fini, UI2Progression.VerdictDePalier.Refus("pass_hors_ligne", true));
                yield break;
            }

            // The tier is formatted in invariant culture so the path digits never depend on the
            // device locale.
            string chemin = RouteClaimDePalier
                + palier.ToString(CultureInfo.InvariantCulture);
            // The key goes both in the JSON body and to SendAvecRotation, along with the season
            // the client currently knows, SaisonServieId.
            string corps = JsonUtility.ToJson(new ClaimDePalierRequest
            {
                idempotency_key = clefIdempotence,
                season_id = UI2Progression.SaisonServieId,
            });

            HttpResult reponse = null;
            yield return SendAvecRotation("POST", chemin, corps, clefIdempotence, value => reponse = value);

            // After a transport failure the outcome on the server is unknown. The routine returns
            // a retryable offline refusal and leaves the season as it is.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR palier=" + palier
                    + " raison=transport consequence=aucun-verdict (rejeu SUR)");
                RendreLePalier(fini, UI2Progression.VerdictDePalier.Refus("pass_hors_ligne", true));
                yield break;
            }

            if (!reponse.Success)
            {
                // On a 401, RefusDeJetonEnPanne decides between offline and session-expired; both
                // are retryable and no season reread happens.
                if (reponse.Status == 401L)
                {
                    Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR palier=" + palier
                        + " raison=" + RaisonDuJournalDuRefusDeJeton + " consequence=aucun-octroi");
                    RendreLePalier(fini, UI2Progression.VerdictDePalier.Refus(
                        RefusDeJetonEnPanne ? "pass_hors_ligne" : "pass_session_expiree", true));
                    yield break;
                }

                string statut;
                string raisonCorps;
                // The return value of ParseRefusBoutique is not checked. Whatever statut and
                // raisonCorps it leaves are combined with the HTTP status by RaisonDuRefusDeClaim
                // to pick the reason.
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out statut, out raisonCorps);

                string raison = UI2Progression.RaisonDuRefusDeClaim(reponse.Status, statut, raisonCorps);
                Debug.Log("[BBBUI2] UI2_PASSE_SERVEUR palier=" + palier + " statut=" + reponse.Status
                    + " raison=" + raison);
                // Only these two reasons trigger a season reread, because they mean the client's
                // copy disagrees with the server. All other refusals are returned as they are.
                if (string.Equals(raison, "already_claimed", StringComparison.Ordinal)
                    || string.Equals(raison, "tier_locked", StringComparison.Ordinal))
                {
                    // Le serveur dit déjà réclamé / pas éligible : on reprend
                    // SA version de la saison.
                    yield return RelireLaSaison();
                }

                // Refusals that come from a server verdict are non-retryable, unlike the transport
                // and 401 cases.
                RendreLePalier(fini, UI2Progression.VerdictDePalier.Refus(raison, false));
                yield break;
            }

            string ecart = null;
            ReclamationDePalierReponse rendue;
            // Checks run in order and the first mismatch wins. For example a request for tier 3
            // answered with tier 4 records "palier-decale servi=4", and the later checks are
            // skipped.
            if (!TryParseCorps(reponse.Body, out rendue)) ecart = "corps-illisible";
            else if (rendue.tier != palier) ecart = "palier-decale servi=" + rendue.tier;
            else if (string.IsNullOrWhiteSpace(rendue.season_id)) ecart = "saison-sans-identite";
            else if (!MotDePisteConnu(rendue.free_track)) ecart = "free_track-inconnu valeur="
                + (string.IsNullOrEmpty(rendue.free_track) ? "(vide)" : rendue.free_track);

            // On this path the season is not reread, unlike the quest and cosmetic mismatch paths.
            if (ecart != null)
            {
                // Une réponse qui ne correspond pas à la demande est un refus
                // honnête.
                Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR palier=" + palier + " statut=" + reponse.Status
                    + " raison=" + ecart + " consequence=refus-honnete");
                RendreLePalier(fini, UI2Progression.VerdictDePalier.Refus("pass_refus_inconnu", false));
                yield break;
            }

            // L'octroi est acquis : la saison est relue, le serveur est la
            // seule vérité.
            yield return RelireLaSaison();
            Debug.Log("[BBBUI2] UI2_PASSE_SERVEUR palier=" + palier
                + " free=" + rendue.free_track + " premium=" + rendue.premium_track
                + " idempotent_replay=" + (rendue.idempotent_replay ? 1 : 0).ToString()
                + " resultat=RECLAME");
            // The verdict is sent only after the season reread, so listeners see the refreshed
            // snapshot. The tracks and the replay flag come from the server's body, not from the
            // request.
            RendreLePalier(fini, UI2Progression.VerdictDePalier.Succes(
                rendue.free_track, rendue.premium_track, rendue.idempotent_replay));
        }

        // POST /me/quests/{id}/claim : le serveur est le seul juge de
        // l'éligibilité et de l'acquis.
        public void ReclamerUneQuete(string questId, Action<UI2Progression.VerdictDeDefi> fini)
        {
            // The verdict reaches fini after the queued claim routine ends.
            StartCoroutine(EnFile(ReclamationDeQueteRoutine(questId, fini)));
        }

        private System.Collections.IEnumerator ReclamationDeQueteRoutine(
            string questId, Action<UI2Progression.VerdictDeDefi> fini)
        {
            // Whitespace-only IDs are rejected here, and the ID is trimmed below, so " q1 " and
            // "q1" reach the server the same way.
            if (string.IsNullOrWhiteSpace(questId))
            {
                Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR raison=geste-sans-identite consequence=aucune-reclamation");
                RendreLeDefi(fini, UI2Progression.VerdictDeDefi.Refus("quete_refus_inconnu", false));
                yield break;
            }

            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLeDefi(fini, UI2Progression.VerdictDeDefi.Refus("quete_hors_ligne", true));
                yield break;
            }

            string clef = questId.Trim();
            // The trimmed ID is escaped into the path and is also the value the response's
            // quest_id must equal.
            string chemin = "/me/quests/" + Uri.EscapeDataString(clef) + SuffixeReclamationCourrier;

            HttpResult reponse = null;
            // Unlike the pass claim, no body and no idempotency key are sent.
            yield return SendAvecRotation("POST", chemin, null, null, value => reponse = value);

            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR defi=" + clef
                    + " raison=transport consequence=aucun-verdict (rejeu SUR)");
                RendreLeDefi(fini, UI2Progression.VerdictDeDefi.Refus("quete_hors_ligne", true));
                yield break;
            }

            if (!reponse.Success)
            {
                // A 401 follows the same rule as the pass claim: RefusDeJetonEnPanne picks offline
                // or session-expired, both retryable.
                if (reponse.Status == 401L)
                {
                    Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR defi=" + clef
                        + " raison=" + RaisonDuJournalDuRefusDeJeton + " consequence=aucun-octroi");
                    RendreLeDefi(fini, UI2Progression.VerdictDeDefi.Refus(
                        RefusDeJetonEnPanne ? "quete_hors_ligne" : "quete_session_expiree", true));
                    yield break;
                }

                string statut;
                string raisonCorps;
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out statut, out raisonCorps);

                // RaisonDuRefusDeQuete turns the status and parsed body into the reason string
                // tested just below.
                string raison = UI2Progression.RaisonDuRefusDeQuete(reponse.Status, statut, raisonCorps);
                Debug.Log("[BBBUI2] UI2_DEFI_SERVEUR defi=" + clef + " statut=" + reponse.Status
                    + " raison=" + raison);
                // Only these two reasons reread the quests; every server refusal is returned as
                // non-retryable.
                if (string.Equals(raison, "already_claimed", StringComparison.Ordinal)
                    || string.Equals(raison, "quete_non_reclamable", StringComparison.Ordinal))
                {
                    // Le serveur dit déjà acquittée, ou plus éligible : on
                    // reprend SA version au lieu d'un instantané périmé.
                    yield return RelireLesQuetes();
                }

                RendreLeDefi(fini, UI2Progression.VerdictDeDefi.Refus(raison, false));
                yield break;
            }

            string ecart = null;
            ReclamationDeQueteReponse rendue;
            // The returned quest_id is trimmed and compared ordinally with the requested ID, then
            // the period must be present. The first failing check names the mismatch.
            if (!TryParseCorps(reponse.Body, out rendue)) ecart = "corps-illisible";
            else if (!string.Equals((rendue.quest_id ?? string.Empty).Trim(), clef, StringComparison.Ordinal))
                ecart = "quete-decalee servi=" + (string.IsNullOrEmpty(rendue.quest_id) ? "(vide)" : rendue.quest_id);
            else if (string.IsNullOrWhiteSpace(rendue.period_key)) ecart = "periode-sans-identite";

            if (ecart != null)
            {
                // Ni octroyé ni refusé au sens honnête : on relit ce que le
                // serveur garde, et le geste est un refus honnête.
                Debug.LogWarning("[BBBUI2] UI2_DEFI_SERVEUR defi=" + clef + " statut=" + reponse.Status
                    + " raison=" + ecart + " consequence=refus-honnete");
                // Unlike the pass path, a mismatched response still rereads the quests so the UI
                // shows what the server actually holds.
                yield return RelireLesQuetes();
                RendreLeDefi(fini, UI2Progression.VerdictDeDefi.Refus("quete_refus_inconnu", false));
                yield break;
            }

            // Le solde se lit sur l'instantané republié, pas sur l'xp décrite.
            int xp = rendue.rewards != null ? Mathf.Max(0, rendue.rewards.xp) : 0;
            yield return RelireLesQuetes();
            Debug.Log("[BBBUI2] UI2_DEFI_SERVEUR defi=" + clef + " periode=" + rendue.period_key
                + " xp-decrit=" + xp + " resultat=ACQUITTE (le solde se lit sur l'instantane republie)");
            // The xp in the verdict is the amount the body describes, clamped at 0 (a null rewards
            // block or xp of -5 both give 0). It is reported after the quests are reread.
            RendreLeDefi(fini, UI2Progression.VerdictDeDefi.Succes(clef, rendue.period_key, xp));
        }

        /// <summary>
        /// Relecture des quêtes, du portefeuille, de la progression et de la
        /// saison, puis republication de l'instantané.
        /// </summary>
        private System.Collections.IEnumerator RelireLesQuetes()
        {
            // With no snapshot there is nothing to fill or publish, so callers still deliver their
            // verdict with the old state.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null) yield break;

            // All four reads write into the same snapshot object in this order, and it is
            // published once at the end, so listeners never see quests refreshed without the
            // wallet, progression and season.
            yield return LireQuetes(snapshot);
            yield return LireWallet(snapshot);
            yield return LireProgression(snapshot);
            yield return LireSaison(snapshot);

            UI2Stubs.AppliquerInstantaneBackend(snapshot);
        }

        /// <summary>
        /// A null callback is allowed; the verdict is then dropped.
        /// </summary>
        private static void RendreLeDefi(Action<UI2Progression.VerdictDeDefi> fini, UI2Progression.VerdictDeDefi verdict)
        {
            if (fini != null) fini(verdict);
        }

        /// <summary>
        /// The value is trimmed, null becomes empty, and it must match an entry of
        /// MotsDePisteDeClaim exactly and case-sensitively.
        /// </summary>
        private static bool MotDePisteConnu(string mot)
        {
            string valeur = (mot ?? string.Empty).Trim();
            for (int i = 0; i < MotsDePisteDeClaim.Length; i++)
            {
                if (string.Equals(MotsDePisteDeClaim[i], valeur, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// POST /me/cosmetics/{id}/equip : le cosmétique est posé sur le slot de
        /// la créature ; la vitrine est relue après la réponse.
        /// </summary>
        public void EquiperUnCosmetique(string creature, string emplacement, string cosmetiqueId,
            string clefIdempotence, Action<UI2Cosmetiques.VerdictDEquipement> fini)
        {
            // The verdict reaches fini after the queued equip routine ends.
            StartCoroutine(EnFile(EquipementRoutine(creature, emplacement, cosmetiqueId, clefIdempotence, fini)));
        }

        private System.Collections.IEnumerator EquipementRoutine(
            string creature, string emplacement, string cosmetiqueId, string clefIdempotence,
            Action<UI2Cosmetiques.VerdictDEquipement> fini)
        {
            // Every input is trimmed and null becomes empty, so a missing or whitespace-only value
            // fails the identity check below.
            string bete = (creature ?? string.Empty).Trim();
            string slot = (emplacement ?? string.Empty).Trim();
            string objet = (cosmetiqueId ?? string.Empty).Trim();
            string clef = (clefIdempotence ?? string.Empty).Trim();

            if (bete.Length == 0 || slot.Length == 0 || objet.Length == 0 || clef.Length == 0)
            {
                // Mot formats each value for the log, so empty fields still show up clearly.
                Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + Mot(bete) + " slot=" + Mot(slot)
                    + " objet=" + Mot(objet) + " clef=" + Mot(clef)
                    + " raison=geste-sans-identite consequence=aucun-equipement");
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus("cosmetique_refus_inconnu", false));
                yield break;
            }

            if (string.IsNullOrEmpty(accessToken))
            {
                // A missing token is a retryable offline refusal, and nothing is sent.
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus("cosmetique_hors_ligne", true));
                yield break;
            }

            // The cosmetic ID goes in the escaped path; the creature, slot and key go in the JSON
            // body, and the key is also passed to SendAvecRotation.
            string chemin = "/me/cosmetics/" + Uri.EscapeDataString(objet) + "/equip";
            string corps = JsonUtility.ToJson(new EquipementRequest
            {
                creature_id = bete,
                slot = slot,
                idempotency_key = clef,
            });

            HttpResult reponse = null;
            yield return SendAvecRotation("POST", chemin, corps, clef, value => reponse = value);

            // On a transport failure nothing is reread and the refusal is retryable.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot + " objet=" + objet
                    + " raison=transport consequence=aucun-equipement (rejeu SUR)");
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus("cosmetique_hors_ligne", true));
                yield break;
            }

            if (!reponse.Success)
            {
                if (reponse.Status == 401L)
                {
                    Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot
                        + " raison=" + RaisonDuJournalDuRefusDeJeton + " consequence=aucun-equipement");
                    RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus(
                        RefusDeJetonEnPanne ? "cosmetique_hors_ligne" : "cosmetique_session_expiree", true));
                    yield break;
                }

                string statut;
                string raisonCorps;
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out statut, out raisonCorps);
                // Equip and unequip share RaisonDuRefusEquipement to turn the status and body into
                // a reason.
                string raison = UI2Cosmetiques.RaisonDuRefusDEquipement(reponse.Status, statut, raisonCorps);
                Debug.Log("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot + " objet=" + objet
                    + " statut=" + reponse.Status + " raison=" + raison);

                // Le serveur dit non possédé ou expiré : on reprend SA version
                // des tiroirs au lieu d'un instantané périmé.
                if (string.Equals(raison, "cosmetique_non_possede", StringComparison.Ordinal)
                    || string.Equals(raison, "cosmetique_expire", StringComparison.Ordinal))
                {
                    // Only these two reasons reread the cosmetics, and only for this creature.
                    yield return RelireLesCosmetiques(bete);
                }
                // Le serveur dit que l'article est retiré du catalogue : on
                // demande une relecture du contenu retiré.
                if (string.Equals(raison, "item_retired", StringComparison.Ordinal))
                {
                    // A retired item does not reread the cosmetics; it only asks for a content
                    // reload, tagged with where the request came from.
                    UI2ContenuRetire.DemanderUneRelecture("refus:equipement");
                }

                // Among server refusals, only a 429 is marked retryable.
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus(raison, reponse.Status == 429L));
                yield break;
            }

            string ecart = null;
            EquipementReponse rendue;
            // The body must echo the requested cosmetic and slot (trimmed, ordinal) and carry an
            // equip_id and a valid equipped_at. The first failing check is logged through Mot.
            if (!TryParseCorps(reponse.Body, out rendue)) ecart = "corps-illisible";
            else if (!string.Equals((rendue.cosmetic_id ?? string.Empty).Trim(), objet, StringComparison.Ordinal))
                ecart = "objet-decale servi=" + Mot(rendue.cosmetic_id);
            else if (!string.Equals((rendue.slot ?? string.Empty).Trim(), slot, StringComparison.Ordinal))
                ecart = "emplacement-decale servi=" + Mot(rendue.slot);
            else if (string.IsNullOrWhiteSpace(rendue.equip_id)) ecart = "ligne-sans-identite";
            else if (!UI2BackendContractParser.HorodatageValide(rendue.equipped_at))
                ecart = "horodatage-invalide servi=" + Mot(rendue.equipped_at);

            if (ecart != null)
            {
                // Le serveur dit une autre vérité que l'identité demandée : on
                // relit et on rend un refus honnête.
                Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot + " objet=" + objet
                    + " statut=" + reponse.Status + " raison=" + ecart + " consequence=refus-honnete");
                yield return RelireLesCosmetiques(bete);
                // After the reread, a mismatch is returned as a non-retryable unknown refusal.
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus("cosmetique_refus_inconnu", false));
                yield break;
            }

            // L'identité serveur est acquise : la vitrine republiée est relue.
            yield return RelireLesCosmetiques(bete);
            Debug.Log("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot + " objet=" + objet
                + " equip_id=" + rendue.equip_id + " idempotent_replay=" + (rendue.idempotent_replay ? 1 : 0).ToString()
                + " resultat=EQUIPE");
            // The verdict uses the requested slot and object, which match the server's values once
            // the checks above pass, plus the server's replay flag.
            RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Succes(slot, objet, rendue.idempotent_replay));
        }

        /// <summary>
        /// Le geste inverse : POST /me/cosmetics/slots/{slot}/unequip vide le
        /// slot de la créature.
        /// </summary>
        public void RetirerUnCosmetique(string creature, string emplacement,
            string clefIdempotence, Action<UI2Cosmetiques.VerdictDEquipement> fini)
        {
            // The verdict reaches fini after the queued unequip routine ends.
            StartCoroutine(EnFile(RetraitRoutine(creature, emplacement, clefIdempotence, fini)));
        }

        private System.Collections.IEnumerator RetraitRoutine(
            string creature, string emplacement, string clefIdempotence,
            Action<UI2Cosmetiques.VerdictDEquipement> fini)
        {
            string bete = (creature ?? string.Empty).Trim();
            string slot = (emplacement ?? string.Empty).Trim();
            string clef = (clefIdempotence ?? string.Empty).Trim();

            // No cosmetic ID is needed to unequip: creature, slot and key identify the gesture.
            if (bete.Length == 0 || slot.Length == 0 || clef.Length == 0)
            {
                Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + Mot(bete) + " slot=" + Mot(slot)
                    + " clef=" + Mot(clef) + " raison=geste-sans-identite consequence=aucun-retrait");
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus("cosmetique_refus_inconnu", false));
                yield break;
            }

            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus("cosmetique_hors_ligne", true));
                yield break;
            }

            // Here the slot, not a cosmetic, is the escaped path segment; the creature and key go
            // in the body.
            string chemin = "/me/cosmetics/slots/" + Uri.EscapeDataString(slot) + "/unequip";
            string corps = JsonUtility.ToJson(new RetraitRequest
            {
                creature_id = bete,
                idempotency_key = clef,
            });

            HttpResult reponse = null;
            yield return SendAvecRotation("POST", chemin, corps, clef, value => reponse = value);

            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot
                    + " raison=transport consequence=aucun-retrait (rejeu SUR)");
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus("cosmetique_hors_ligne", true));
                yield break;
            }

            // Unlike equip, a refusal here rereads nothing and asks for no content reload; only a
            // 429 is retryable.
            if (!reponse.Success)
            {
                if (reponse.Status == 401L)
                {
                    Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot
                        + " raison=" + RaisonDuJournalDuRefusDeJeton + " consequence=aucun-retrait");
                    RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus(
                        RefusDeJetonEnPanne ? "cosmetique_hors_ligne" : "cosmetique_session_expiree", true));
                    yield break;
                }

                string statut;
                string raisonCorps;
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out statut, out raisonCorps);
                string raison = UI2Cosmetiques.RaisonDuRefusDEquipement(reponse.Status, statut, raisonCorps);
                Debug.Log("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot
                    + " statut=" + reponse.Status + " raison=" + raison + " geste=retrait");
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus(raison, reponse.Status == 429L));
                yield break;
            }

            string ecart = null;
            RetraitReponse rendue;
            // The same checks as equip apply, minus the cosmetic ID, and unequipped_at is the
            // timestamp that must be valid.
            if (!TryParseCorps(reponse.Body, out rendue)) ecart = "corps-illisible";
            else if (!string.Equals((rendue.slot ?? string.Empty).Trim(), slot, StringComparison.Ordinal))
                ecart = "emplacement-decale servi=" + Mot(rendue.slot);
            else if (string.IsNullOrWhiteSpace(rendue.equip_id)) ecart = "ligne-sans-identite";
            else if (!UI2BackendContractParser.HorodatageValide(rendue.unequipped_at))
                ecart = "horodatage-invalide servi=" + Mot(rendue.unequipped_at);

            if (ecart != null)
            {
                Debug.LogWarning("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot
                    + " statut=" + reponse.Status + " raison=" + ecart + " consequence=refus-honnete");
                // A mismatch rereads this creature's cosmetics before returning a non-retryable
                // unknown refusal.
                yield return RelireLesCosmetiques(bete);
                RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Refus("cosmetique_refus_inconnu", false));
                yield break;
            }

            yield return RelireLesCosmetiques(bete);
            Debug.Log("[BBBUI2] UI2_COSMETIQUE_SERVEUR creature=" + bete + " slot=" + slot
                + " equip_id=" + rendue.equip_id + " idempotent_replay=" + (rendue.idempotent_replay ? 1 : 0).ToString()
                + " resultat=RETIRE");
            // An empty object ID in a success verdict marks the slot as emptied rather than
            // filled.
            RendreLEquipement(fini, UI2Cosmetiques.VerdictDEquipement.Succes(slot, string.Empty, rendue.idempotent_replay));
        }

        /// <summary>
        /// L'ouverture du vestiaire : une lecture fraîche des cosmétiques de la
        /// créature, dans la même file que les gestes.
        /// </summary>
        public void LireLeVestiaire(string creature, Action<bool, string> fini)
        {
            // fini receives a served flag and a reason that is empty on success.
            StartCoroutine(EnFile(LireLeVestiaireRoutine(creature, fini)));
        }

        private System.Collections.IEnumerator LireLeVestiaireRoutine(string creature, Action<bool, string> fini)
        {
            // Without a live session the read is skipped and the reason is "no-session".
            if (!SessionVivante)
            {
                RendreSelection(fini, false, "no-session");
                yield break;
            }

            // The creature is passed untrimmed, then compared with the snapshot's creature
            // ignoring case.
            yield return RelireLesCosmetiques(creature);
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            // A read only counts as served if the snapshot loaded cosmetics for this creature. For
            // example a null snapshot, or cosmetics still loaded for another creature, give false
            // with "cosmetique_hors_ligne".
            bool servi = snapshot != null && snapshot.CosmeticsLoaded
                && string.Equals(snapshot.CosmeticsCreature, creature, StringComparison.OrdinalIgnoreCase);
            RendreSelection(fini, servi, servi ? string.Empty : "cosmetique_hors_ligne");
        }

        /// <summary>
        /// With no snapshot, nothing is read or published.
        /// </summary>
        private System.Collections.IEnumerator RelireLesCosmetiques(string creature)
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null) yield break;

            yield return LireCosmetiquesEtInventaire(snapshot, creature);
            // The cosmetics and inventory read fills the shared snapshot, which is then published
            // to listeners.
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
        }

        private static void RendreLEquipement(Action<UI2Cosmetiques.VerdictDEquipement> fini, UI2Cosmetiques.VerdictDEquipement verdict)
        {
            if (fini != null) fini(verdict);
        }

        /// <summary>
        /// Starts BlocageRoutine through EnFile with the given ID and display name, like the other
        /// gestures; fini receives its verdict.
        /// </summary>
        public void BloquerLeJoueur(string solvedexId, string displayName, Action<UI2Blocage.VerdictDuGeste> fini)
        {
            StartCoroutine(EnFile(BlocageRoutine(solvedexId, displayName, fini)));
        }
    }
}
