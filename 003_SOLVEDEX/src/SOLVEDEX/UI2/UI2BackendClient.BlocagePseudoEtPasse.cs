/*
 * Runs the client's player-blocking, display-name, premium-pass, onboarding-acknowledgement and
 * auth-code requests as Unity coroutines on the shared UI2BackendClient. Each public entry point
 * wraps a private routine with EnFile and starts it, so the call returns at once and the outcome
 * arrives later through a callback. A routine first checks local conditions such as the capability
 * flag, input shape and the shared accessToken. It then sends one HTTP request and sorts the reply
 * into transport failure, server refusal, unreadable success or real success. Only after a
 * confirmed success does it update local state or reread the shared UI2Stubs.BackendSnapshot, then
 * hand a single verdict to small null-checking helpers.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using SOLVEDEX.Online;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, SOLVEDEX.CreationDerivatives.IContexteDesDerives,
        UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Blocks a player in four stages: a local check by UI2Blocage.JugerLeBlocage, a session
        /// check, a PUT to the player's route, then classification of the reply. The second
        /// argument of Refus marks whether retrying makes sense. It is true for a missing session,
        /// a transport failure and HTTP 429, and false for local refusals and other server
        /// refusals.
        /// </summary>
        private IEnumerator BlocageRoutine(string solvedexId, string displayName, Action<UI2Blocage.VerdictDuGeste> fini)
        {
            // Null becomes empty and spaces are trimmed, so " abc " and "abc" produce the same
            // route and the same local record.
            string cible = (solvedexId ?? string.Empty).Trim();
            // A non-empty return is a refusal reason. No request is sent, and the refusal is
            // marked as not worth retrying.
            string refusPremierEssai = UI2Blocage.JugerLeBlocage(cible);
            if (!string.IsNullOrEmpty(refusPremierEssai))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_BLOCAGE_REFUS_LOCAL cible=" + Mot(cible) +
                                " raison=" + refusPremierEssai);
                RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Refus(refusPremierEssai, false));
                yield break;
            }
            // Without a session no request goes out. This is reported as backend_unreachable with
            // retry allowed, the same as a network failure.
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Refus("backend_unreachable", true));
                yield break;
            }
            string route = UI2Blocage.RouteDe(cible);
            HttpResult reponse = null;
            // The callback stores the result in reponse. If it never runs, reponse stays null and
            // the next check treats that like a transport error.
            yield return SendAvecRotation("PUT", route, null, null, value => reponse = value);
            // After a transport failure the local block list is left untouched, so repeating the
            // gesture cannot leave a half-applied block.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_BLOCAGE_ECHEC cible=" + cible +
                                " raison=transport consequence=aucun-blocage (rejeu SUR)");
                RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                // The service error code comes from the body and is mapped to a UI reason. Only
                // status 429 marks the refusal as retryable.
                string code = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
                string raison = UI2Blocage.RaisonDuRefus(code);
                UnityEngine.Debug.Log("[BBBUI2] UI2_BLOCAGE_REFUSE cible=" + cible +
                                " statut=" + reponse.Status + " code=" + Mot(code) + " raison=" + raison);
                RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Refus(raison, reponse.Status == 429));
                yield break;
            }
            // The local record is written only after the server confirms, so the UI2Blocage.Compte
            // logged next already includes the new entry.
            UI2Blocage.NoterLeBlocage(cible, displayName, DateTime.UtcNow);
            UnityEngine.Debug.Log("[BBBUI2] UI2_BLOCAGE_POSE cible=" + cible +
                            " total=" + UI2Blocage.Compte);
            RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Succes());
        }

        /// <summary>
        /// Returns immediately. The verdict is delivered later through fini by the routine wrapped
        /// with EnFile.
        /// </summary>
        public void DebloquerLeJoueur(string solvedexId, Action<UI2Blocage.VerdictDuGeste> fini)
        {
            StartCoroutine(EnFile(DeblocageRoutine(solvedexId, fini)));
        }

        /// <summary>
        /// Mirrors the blocking routine but gates on the "player_blocks" capability instead of
        /// JugerLeBlocage. It sends DELETE to the same route that blocking uses with PUT.
        /// </summary>
        private IEnumerator DeblocageRoutine(string solvedexId, Action<UI2Blocage.VerdictDuGeste> fini)
        {
            string cible = (solvedexId ?? string.Empty).Trim();
            // A missing capability is refused without retry, using the reason code the capability
            // table resolves.
            if (!UI2Capabilities.IsAvailable("player_blocks"))
            {
                RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Refus(UI2Capabilities.ResolveReasonCode("player_blocks"), false));
                yield break;
            }
            // An empty target gets the same retryable backend_unreachable refusal as a missing
            // session.
            if (cible.Length == 0 || string.IsNullOrEmpty(accessToken))
            {
                RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Refus("backend_unreachable", true));
                yield break;
            }
            string route = UI2Blocage.RouteDe(cible);
            HttpResult reponse = null;
            yield return SendAvecRotation("DELETE", route, null, null, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_BLOCAGE_ECHEC cible=" + cible +
                                " raison=transport consequence=aucun-deblocage (rejeu SUR)");
                RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                string code = SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
                string raison = UI2Blocage.RaisonDuRefus(code);
                UnityEngine.Debug.Log("[BBBUI2] UI2_BLOCAGE_DEBLOCAGE_REFUSE cible=" + cible +
                                " statut=" + reponse.Status + " code=" + Mot(code) + " raison=" + raison);
                RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Refus(raison, reponse.Status == 429));
                yield break;
            }
            // The local entry is removed only after server confirmation. Every failure path above
            // leaves it in place.
            UI2Blocage.NoterLeDeblocage(cible);
            UnityEngine.Debug.Log("[BBBUI2] UI2_BLOCAGE_LEVE cible=" + cible +
                            " total=" + UI2Blocage.Compte);
            RendreLeGesteDeBlocage(fini, UI2Blocage.VerdictDuGeste.Succes());
        }

        public void LireLesBloques(Action<UI2Blocage.VerdictDeLaListe> fini)
        {
            StartCoroutine(EnFile(ListeDesBloquesRoutine(fini)));
        }

        /// <summary>
        /// Loads the block list from GET /me/blocks. Every failure path, including an unreadable
        /// body, returns a Refus rather than an empty success, so a failed load can never appear as
        /// "no blocked players".
        /// </summary>
        private IEnumerator ListeDesBloquesRoutine(Action<UI2Blocage.VerdictDeLaListe> fini)
        {
            if (!UI2Capabilities.IsAvailable("player_blocks"))
            {
                RendreLaListeDeBlocage(fini, UI2Blocage.VerdictDeLaListe.Refus(UI2Capabilities.ResolveReasonCode("player_blocks")));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLaListeDeBlocage(fini, UI2Blocage.VerdictDeLaListe.Refus("backend_unreachable"));
                yield break;
            }
            HttpResult reponse = null;
            yield return Get("/me/blocks", value => reponse = value);
            // Unlike the block gestures, a null result and a non-success status are handled
            // together here. Null maps to backend_unreachable; otherwise the reason is derived
            // from the error code in the body.
            if (reponse == null || !reponse.Success)
            {
                string code = reponse == null ? string.Empty : SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_BLOCAGE_LISTE_ECHEC statut=" + (reponse == null ? "-" : reponse.Status.ToString()) +
                                " code=" + Mot(code) + " consequence=liste-non-chargee (aucun faux vide)");
                RendreLaListeDeBlocage(fini, UI2Blocage.VerdictDeLaListe.Refus(reponse == null ? "backend_unreachable" : UI2Blocage.RaisonDuRefus(code)));
                yield break;
            }
            int refusees;
            string raisonRefus;
            // The parser reports how many entries it rejected and, on failure, a reason that is
            // only logged. The caller gets the generic block_refus_inconnu instead.
            if (!UI2BackendContractParser.ParseBlocages(reponse.Body, out refusees, out raisonRefus))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_BLOCAGE_LISTE_ILLISIBLE raison=" + raisonRefus + " consequence=liste-non-chargee");
                RendreLaListeDeBlocage(fini, UI2Blocage.VerdictDeLaListe.Refus("block_refus_inconnu"));
                yield break;
            }
            UnityEngine.Debug.Log("[BBBUI2] UI2_BLOCAGE_LISTE servies=" + UI2Blocage.Compte + " refusees=" + refusees);
            // The count returned is read from UI2Blocage.Compte after parsing, not taken from the
            // response body directly.
            RendreLaListeDeBlocage(fini, UI2Blocage.VerdictDeLaListe.Succes(UI2Blocage.Compte));
        }

        /// <summary>
        /// Passes the verdict on only when a callback was supplied, so callers may pass null to
        /// fire and forget.
        /// </summary>
        private static void RendreLeGesteDeBlocage(Action<UI2Blocage.VerdictDuGeste> fini, UI2Blocage.VerdictDuGeste verdict)
        {
            if (fini != null) fini(verdict);
        }

        private static void RendreLaListeDeBlocage(Action<UI2Blocage.VerdictDeLaListe> fini, UI2Blocage.VerdictDeLaListe verdict)
        {
            if (fini != null) fini(verdict);
        }

        /// <summary>
        /// Replaces null or empty with "(vide)" so an absent field stays visible in log lines.
        /// </summary>
        private static string Mot(string valeur) { return string.IsNullOrEmpty(valeur) ? "(vide)" : valeur; }

        /*
           Un idempotency-key doit tenir dans l'en-tête HTTP. L'identifiant SOLVEDEX
           est donc normalisé avec FNV-1a 64 bits : stable, court, ASCII et
           sans sel machine. Les clefs locales déjà compactes restent inchangées.
        */
        public static string ClefTransportable(string prefixe, string clefLisible, int plafond)
        {
            // An empty or whitespace-only key yields an empty string rather than a hash of
            // nothing.
            string brut = (clefLisible ?? string.Empty).Trim();
            if (brut.Length == 0) return string.Empty;
            // A key is sent as-is only when it fits within plafond and is all printable ASCII. For
            // example, with plafond 32, "shop-abc" is returned unchanged, while "mon achat" is
            // hashed because it contains a space.
            if (brut.Length <= plafond && AsciiDEnTete(brut)) return brut;
            // The hashed form does not check plafond, so its length is the prefix length plus 17
            // whatever plafond is. A null prefix falls back to "solvedex-ui2".
            return (prefixe ?? "solvedex-ui2") + "-" + Empreinte(brut);
        }

        /// <summary>
        /// Accepts only characters 33 through 126. Space, control characters, DEL and any non-ASCII
        /// character all reject the string. An empty string would pass, but ClefTransportable has
        /// already returned for that case.
        /// </summary>
        private static bool AsciiDEnTete(string valeur)
        {
            for (int i = 0; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (c <= 32 || c > 126) return false;
            }
            return true;
        }

        /// <summary>
        /// The input is hashed as UTF-8 bytes, so accented or other non-ASCII keys give the same
        /// fingerprint on every machine and culture.
        /// </summary>
        private static string Empreinte(string valeur)
        {
            byte[] octets = Encoding.UTF8.GetBytes(valeur);
            // The multiplication is meant to overflow and wrap modulo 2^64. In a checked build
            // context it would throw OverflowException without this block.
            unchecked
            {
                // This is the standard 64-bit FNV-1a starting value. Changing it or the multiplier
                // would change every derived key, so a repeated gesture would no longer match its
                // earlier idempotency key.
                ulong hash = 14695981039346656037UL;
                for (int i = 0; i < octets.Length; i++)
                {
                    // XOR before multiply is the FNV-1a order. Swapping the two steps would give
                    // different fingerprints for the same key.
                    hash ^= octets[i];
                    hash *= 1099511628211UL;
                }
                // Formats the hash as exactly 16 lowercase hex digits, zero-padded, so the output
                // never depends on the culture or on leading zeros. A prefix of "solvedex-ui2"
                // gives a 29-character key.
                return hash.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public void ChangerLePseudo(string nom, string clefIdempotence, Action<UI2Profil.VerdictDeRenommage> fini)
        {
            StartCoroutine(EnFile(PseudoRoutine(nom, clefIdempotence, fini)));
        }

        /// <summary>
        /// Renames the player. It validates input, sends a PATCH carrying an idempotency key,
        /// checks that the success body really confirms the new name, and rereads the account
        /// before reporting.
        /// </summary>
        private IEnumerator PseudoRoutine(string nom, string clefIdempotence, Action<UI2Profil.VerdictDeRenommage> fini)
        {
            string propre = (nom ?? string.Empty).Trim();
            string cle = (clefIdempotence ?? string.Empty).Trim();
            // Both values are trimmed first. The name must be non-empty and the key must be 8 to
            // 128 characters long. A 3-character key such as "abc" is refused locally as not
            // retryable, and nothing is sent.
            if (propre.Length == 0 || cle.Length < 8 || cle.Length > 128)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PROFIL_RENOMME_SERVEUR raison=geste-sans-identite nom=" + Mot(propre) +
                                " clef=" + cle.Length + "car consequence=aucun-renommage");
                RendreLeRenommage(fini, UI2Profil.VerdictDeRenommage.Refus("pseudo_refus_inconnu", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLeRenommage(fini, UI2Profil.VerdictDeRenommage.Refus("pseudo_hors_ligne", true));
                yield break;
            }
            // Only display_name is serialized. The idempotency key travels separately as the
            // fourth argument of SendAvecRotation.
            string body = JsonUtility.ToJson(new PseudoRequest { display_name = propre });
            HttpResult reponse = null;
            // The trimmed key goes with the request, and the reply's idempotent_replay flag is
            // carried into the success verdict.
            yield return SendAvecRotation("PATCH", RouteDuPseudo, body, cle, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PROFIL_RENOMME_SERVEUR nom=" + propre +
                                " raison=transport consequence=aucun-renommage (rejeu SUR)");
                RendreLeRenommage(fini, UI2Profil.VerdictDeRenommage.Refus("pseudo_hors_ligne", true));
                yield break;
            }
            if (!reponse.Success)
            {
                // A 401 is reported as retryable. RefusDeJetonEnPanne chooses between the offline
                // reason and the session-expired reason.
                if (reponse.Status == 401)
                {
                    UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PROFIL_RENOMME_SERVEUR nom=" + propre +
                                    " raison=" + RaisonDuJournalDuRefusDeJeton + " consequence=aucun-renommage");
                    RendreLeRenommage(fini, UI2Profil.VerdictDeRenommage.Refus(RefusDeJetonEnPanne ? "pseudo_hors_ligne" : "pseudo_session_expiree", true));
                    yield break;
                }
                string code; string typeContrat;
                // For other refusals, the status, service code and contract type together decide
                // the reason. The refusal is marked as not retryable.
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out code, out typeContrat);
                string raison = UI2Profil.RaisonDuRefusDePseudo(reponse.Status, code, typeContrat);
                UnityEngine.Debug.Log("[BBBUI2] UI2_PROFIL_RENOMME_SERVEUR nom=" + propre + " statut=" + reponse.Status + " raison=" + raison);
                RendreLeRenommage(fini, UI2Profil.VerdictDeRenommage.Refus(raison, false));
                yield break;
            }
            // A success status alone is not trusted. The body must parse, must echo exactly the
            // requested name (ordinal comparison, so a case change counts as a mismatch) and must
            // carry a valid changed_at. The first failed check becomes the logged reason.
            string contreVerite = null;
            PseudoReponse rendue;
            if (!TryParseCorps(reponse.Body, out rendue))
            {
                contreVerite = "corps-illisible";
            }
            else if (!string.Equals(rendue.display_name ?? string.Empty, propre, StringComparison.Ordinal))
            {
                contreVerite = "pseudo-decale servi=" + Mot(rendue.display_name);
            }
            else if (!UI2BackendContractParser.HorodatageValide(rendue.changed_at))
            {
                contreVerite = "horodatage-invalide servi=" + Mot(rendue.changed_at);
            }
            if (contreVerite != null)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PROFIL_RENOMME_SERVEUR nom=" + propre +
                                " statut=" + reponse.Status + " raison=" + contreVerite + " consequence=refus-honnete");
                // Even when the success body is inconsistent, the account is reread so the
                // displayed name follows the server before the refusal is reported.
                yield return RelireLePseudo();
                RendreLeRenommage(fini, UI2Profil.VerdictDeRenommage.Refus("pseudo_refus_inconnu", false));
                yield break;
            }
            // The snapshot is refreshed before the callback runs, so the caller sees updated
            // profile state when it handles the verdict.
            yield return RelireLePseudo();
            UnityEngine.Debug.Log("[BBBUI2] UI2_PROFIL_RENOMME_SERVEUR nom=" + propre + " idempotent_replay=" + (rendue.idempotent_replay ? 1 : 0) + " resultat=RENOMME");
            RendreLeRenommage(fini, UI2Profil.VerdictDeRenommage.Succes(propre, rendue.idempotent_replay));
        }

        /// <summary>
        /// Does nothing when no backend snapshot exists. Otherwise it fills the snapshot from the
        /// account read and applies it.
        /// </summary>
        private IEnumerator RelireLePseudo()
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null) yield break;
            yield return LireCompte(snapshot);
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
        }

        private static void RendreLeRenommage(Action<UI2Profil.VerdictDeRenommage> fini, UI2Profil.VerdictDeRenommage verdict)
        {
            if (fini != null) fini(verdict);
        }

        internal void AcheterLePassePremium(string clefIdempotence, string saisonServie,
                                            Action<UI2Progression.VerdictDAchatDuPasse> fini)
        {
            // The price is captured once at call time, so the request, success and refusal
            // telemetry all report the same amount.
            double prix = UI2Progression.PrixDuPassePremium;
            UI2TelemetrieAccroches.AchatDemande("season_pass", "premium", prix);
            // Wraps the caller's callback so telemetry records success or the refusal reason
            // before the verdict is forwarded.
            Action<UI2Progression.VerdictDAchatDuPasse> relaye =
                delegate(UI2Progression.VerdictDAchatDuPasse verdict)
            {
                if (verdict.reussi)
                    UI2TelemetrieAccroches.AchatReussi("season_pass", "premium", prix, string.Empty);
                else
                    UI2TelemetrieAccroches.AchatRefuse("season_pass", "premium", verdict.raison);
                if (fini != null) fini(verdict);
            };
            LancerUnAchat(EnFile(AchatDuPasseRoutine(clefIdempotence, saisonServie, relaye)));
        }

        private void LancerUnAchat(IEnumerator geste)
        {
            StartCoroutine(geste);
        }

        /// <summary>
        /// Buys the premium pass. The idempotency key is sent in the JSON body and as the request
        /// key. Some refusal reasons trigger a targeted reread so the UI reflects why the purchase
        /// failed.
        /// </summary>
        private IEnumerator AchatDuPasseRoutine(string clefIdempotence, string saisonServie,
                                                Action<UI2Progression.VerdictDAchatDuPasse> fini)
        {
            // Unlike renaming, the key is neither trimmed nor length-checked here. Only null or
            // empty is refused, and no log line is written.
            if (string.IsNullOrEmpty(clefIdempotence))
            {
                RendreLAchatDuPasse(fini, UI2Progression.VerdictDAchatDuPasse.Refus(
                    "pass_refus_inconnu", false));
                yield break;
            }
            // A whitespace-only season is refused locally. Otherwise the season is trimmed before
            // it goes into the body.
            if (string.IsNullOrWhiteSpace(saisonServie))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR geste=achat raison=saison-sans-identite consequence=aucun-achat");
                RendreLAchatDuPasse(fini, UI2Progression.VerdictDAchatDuPasse.Refus(
                    "pass_refus_inconnu", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLAchatDuPasse(fini, UI2Progression.VerdictDAchatDuPasse.Refus(
                    "pass_hors_ligne", true));
                yield break;
            }

            string body = JsonUtility.ToJson(new AchatDuPasseRequest
            {
                idempotency_key = clefIdempotence,
                season_id = saisonServie.Trim()
            });
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", RouteAchatDuPasse, body,
                clefIdempotence, value => reponse = value);

            if (reponse == null || reponse.ErreurDeTransport)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR geste=achat raison=transport " +
                                "consequence=aucun-verdict (rejeu SUR)");
                RendreLAchatDuPasse(fini, UI2Progression.VerdictDAchatDuPasse.Refus(
                    "pass_hors_ligne", true));
                yield break;
            }
            if (!reponse.Success)
            {
                // A 401 is handled as in renaming: retryable, with RefusDeJetonEnPanne choosing
                // offline or session-expired.
                if (reponse.Status == 401)
                {
                    RendreLAchatDuPasse(fini, UI2Progression.VerdictDAchatDuPasse.Refus(
                        RefusDeJetonEnPanne ? "pass_hors_ligne" : "pass_session_expiree", true));
                    yield break;
                }
                string code; string type;
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out code, out type);
                // A pass-specific mapping of the code wins. Only when it returns null does the
                // general mapping by status, code and type decide.
                string raison = UI2BackendContractParser.RaisonDuPasseParCode(code)
                                ?? UI2Progression.RaisonDuRefusDAchat(reponse.Status, code, type);
                UnityEngine.Debug.Log("[BBBUI2] UI2_PASSE_SERVEUR geste=achat statut=" + reponse.Status + " raison=" + raison);
                // insufficient_funds rereads the wallet, already_owned and season_over reread the
                // season data, and other reasons reread nothing. Every server refusal is reported
                // as not retryable.
                if (string.Equals(raison, "insufficient_funds", StringComparison.Ordinal))
                {
                    yield return RelireLePortefeuille();
                }
                else if (string.Equals(raison, "already_owned", StringComparison.Ordinal)
                    || string.Equals(raison, "season_over", StringComparison.Ordinal))
                {
                    yield return RelireLaSaison();
                }
                RendreLAchatDuPasse(fini, UI2Progression.VerdictDAchatDuPasse.Refus(raison, false));
                yield break;
            }

            AchatDuPasseReponse rendue;
            // A success must name a season with a non-blank id. Otherwise it is refused, and
            // unlike the refusal branch no reread happens.
            if (!TryParseCorps(reponse.Body, out rendue) || rendue.season == null ||
                string.IsNullOrWhiteSpace(rendue.season.id))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PASSE_SERVEUR geste=achat statut=" + reponse.Status
                                + " raison=reponse-sans-saison consequence=refus-honnete");
                RendreLAchatDuPasse(fini, UI2Progression.VerdictDAchatDuPasse.Refus(
                    "pass_refus_inconnu", false));
                yield break;
            }
            yield return RelireLaSaison();
            UnityEngine.Debug.Log("[BBBUI2] UI2_PASSE_SERVEUR geste=achat saison=" + rendue.season.id
                            + " idempotent_replay=" + (rendue.idempotent_replay ? 1 : 0) + " resultat=ACQUIS");
            RendreLAchatDuPasse(fini, UI2Progression.VerdictDAchatDuPasse.Succes(rendue.idempotent_replay));
        }

        /// <summary>
        /// Reads the wallet, the season, then cosmetics and inventory into the same snapshot, and
        /// applies it once at the end, so the UI sees one combined update instead of three partial
        /// ones.
        /// </summary>
        private IEnumerator RelireLaSaison()
        {
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot == null) yield break;
            yield return LireWallet(snapshot);
            yield return LireSaison(snapshot);
            yield return LireCosmetiquesEtInventaire(snapshot);
            UI2Stubs.AppliquerInstantaneBackend(snapshot);
        }

        /// <summary>
        /// Null-safe callback helpers, one per verdict type, each forwarding the verdict only when
        /// a callback exists.
        /// </summary>
        private static void RendreLePalier(Action<UI2Progression.VerdictDePalier> fini, UI2Progression.VerdictDePalier verdict)
        {
            if (fini != null) fini(verdict);
        }

        private static void RendreLAchatDuPasse(Action<UI2Progression.VerdictDAchatDuPasse> fini, UI2Progression.VerdictDAchatDuPasse verdict)
        {
            if (fini != null) fini(verdict);
        }
        private static void RendreLaReclamation(Action<UI2Social.VerdictDeReclamation> fini, UI2Social.VerdictDeReclamation verdict)
        {
            if (fini != null) fini(verdict);
        }

        /// <summary>
        /// Returns false for a null or empty body and for any exception from JsonUtility, with
        /// valeur reset to null. A parse that succeeds does not guarantee fields are filled, which
        /// is why callers check them afterward.
        /// </summary>
        private static bool TryParseCorps<T>(string body, out T valeur) where T : class
        {
            valeur = null;
            if (string.IsNullOrEmpty(body)) return false;
            try { valeur = JsonUtility.FromJson<T>(body); }
            catch (Exception) { valeur = null; }
            return valeur != null;
        }

        public void AcquitterLOnboardingDuJeton(UI2JetonDeCreation.Decision decision, Action<bool> fini)
        {
            StartCoroutine(EnFile(AcquittementOnboardingRoutine(decision, fini)));
        }

        /// <summary>
        /// Reports the onboarding choice and yields only true or false. It sends no idempotency
        /// key, and true requires both a success status and a body that passes
        /// AcquittementConforme.
        /// </summary>
        private IEnumerator AcquittementOnboardingRoutine(UI2JetonDeCreation.Decision decision, Action<bool> fini)
        {
            string mot = UI2JetonDeCreation.MotDeLaDecision(decision);
            // Without a session nothing is sent, and the log notes that the onboarding flag stays
            // armed.
            if (string.IsNullOrEmpty(accessToken))
            {
                UI2JetonDeCreation.Journaliser("acquittement=refuse",
                    "decision=" + mot + " cause=sans-session consequence=drapeau-toujours-arme");
                RendreLAcquittement(fini, false);
                yield break;
            }
            string body = JsonUtility.ToJson(new AcquittementOnboardingRequest { decision = mot });
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", RouteAcquittementOnboarding, body,
                null, value => reponse = value);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                UI2JetonDeCreation.Journaliser("acquittement=sans-verdict",
                    "decision=" + mot + " cause=transport consequence=rejeu-sur");
                RendreLAcquittement(fini, false);
                yield break;
            }
            if (!reponse.Success)
            {
                UI2JetonDeCreation.Journaliser("acquittement=refuse",
                    "decision=" + mot + " statut=" + reponse.Status + " echec=" + reponse.Failure);
                RendreLAcquittement(fini, false);
                yield break;
            }
            if (!AcquittementConforme(reponse))
            {
                UI2JetonDeCreation.Journaliser("acquittement=forme-inattendue",
                    "decision=" + mot + " statut=" + reponse.Status + " consequence=drapeau-toujours-arme");
                RendreLAcquittement(fini, false);
                yield break;
            }
            // The account is reread before reporting true, but only when a snapshot exists.
            // Without one, success is reported without a refresh.
            UI2BackendSnapshot snapshot = UI2Stubs.BackendSnapshot;
            if (snapshot != null)
            {
                yield return LireCompte(snapshot);
                UI2Stubs.AppliquerInstantaneBackend(snapshot);
            }
            UI2JetonDeCreation.Journaliser("acquittement=ok", "decision=" + mot);
            RendreLAcquittement(fini, true);
        }

        /// <summary>
        /// The served decision must be one of the two known decision words, though not necessarily
        /// the one just sent. account_id must be non-empty, and the pending-onboarding flag must be
        /// false.
        /// </summary>
        private static bool AcquittementConforme(HttpResult reponse)
        {
            AcquittementOnboardingReponse rendue;
            if (!TryParse(reponse, out rendue) || rendue == null)
                return false;
            bool decisionServie = string.Equals(rendue.decision, UI2JetonDeCreation.MotDeLaDecision(UI2JetonDeCreation.Decision.CreerMaintenant), StringComparison.Ordinal)
                || string.Equals(rendue.decision, UI2JetonDeCreation.MotDeLaDecision(UI2JetonDeCreation.Decision.PlusTard), StringComparison.Ordinal);
            return decisionServie
                && !string.IsNullOrEmpty(rendue.account_id)
                && rendue.character_creation_onboarding_pending == false;
        }

        private static void RendreLAcquittement(Action<bool> fini, bool acquitte)
        {
            if (fini != null) fini(acquitte);
        }

        private static void RendreLeVerdict(Action<UI2Boutique.VerdictDAchat> fini, UI2Boutique.VerdictDAchat verdict)
        {
            if (fini != null) fini(verdict);
        }

        public void DemanderUnCode(UI2Auth.Parcours parcours, string adresse, Action<UI2Auth.Resultat> fini)
        {
            StartCoroutine(EnFile(DemandeDeCodeRoutine(parcours, adresse, fini)));
        }

        public void ConfirmerUnCode(UI2Auth.Parcours parcours, string adresse, string code,
                                    string nouveauMotDePasse, Action<UI2Auth.Resultat> fini)
        {
            StartCoroutine(EnFile(ConfirmationDeCodeRoutine(parcours, adresse, code, nouveauMotDePasse, fini)));
        }

        /// <summary>
        /// For public flows, confirmation needs the challenge returned by an earlier code request.
        /// Without it the refusal is delivered immediately, before this method returns, and no
        /// coroutine starts.
        /// </summary>
        public void ConfirmerUnCodeAvecDefi(UI2Auth.Parcours parcours, string adresse, string code,
                                    string nouveauMotDePasse, UI2Auth.DefiDeCodePublic defi, Action<UI2Auth.Resultat> fini)
        {
            if (UI2Auth.ParcoursPublic(parcours) && defi == null)
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.Inattendu, 0,
                    "demande-de-code-non-acceptee"), "confirmation-de-code");
                return;
            }
            StartCoroutine(EnFile(ConfirmationDeCodeAvecDefi(parcours, adresse, code, nouveauMotDePasse, null, defi, fini)));
        }

        /// <summary>
        /// Maps each of the four flows to its request or confirm path. Any other value goes to
        /// UI2Auth.NonDeclare with an empty default.
        /// </summary>
        private static string RouteDuParcours(UI2Auth.Parcours parcours, bool confirmation)
        {
            switch (parcours)
            {
                case UI2Auth.Parcours.VerificationAdresse:
                    return confirmation ? "/auth/email-verification/confirm" : "/auth/email-verification/request";
                case UI2Auth.Parcours.MotDePasseOublie:
                    return confirmation ? "/auth/password-reset/confirm" : "/auth/password-reset/request";
                case UI2Auth.Parcours.ConnexionParCode:
                    return confirmation ? "/auth/email-login/confirm" : "/auth/email-login/request";
                case UI2Auth.Parcours.LiaisonAdresse:
                    return confirmation ? "/auth/link/email/confirm" : "/auth/link/email/request";
            }
            return UI2Auth.NonDeclare(nameof(RouteDuParcours), parcours, string.Empty);
        }

        /// <summary>
        /// Flows whose request carries no address send "{}" and succeed. Otherwise a blank address
        /// returns false. Public flows and the rest use different request types, each holding the
        /// trimmed email.
        /// </summary>
        private static bool CorpsDeLaDemande(UI2Auth.Parcours parcours, string adresse, out string corps)
        {
            corps = "{}";
            if (!UI2Auth.DemandePorteLAdresse(parcours)) return true;
            string propre = (adresse ?? string.Empty).Trim();
            if (propre.Length == 0) return false;
            corps = UI2Auth.ParcoursPublic(parcours)
                ? JsonUtility.ToJson(new DemandeDeCodePublicRequest { email = propre })
                : JsonUtility.ToJson(new DemandeDeResetRequest { email = propre });
            return true;
        }

        /// <summary>
        /// The plain request is the carrier-based routine with no porteur.
        /// </summary>
        private IEnumerator DemandeDeCodeRoutine(UI2Auth.Parcours parcours, string adresse,
                                                 Action<UI2Auth.Resultat> fini)
        {
            yield return DemandeDeCodeAvecPorteur(parcours, adresse, null, fini);
        }

        private IEnumerator DemandeDeCodeAvecPorteur(UI2Auth.Parcours parcours, string adresse, UI2PorteurDeLiaison porteur,
                                                     Action<UI2Auth.Resultat> fini)
        {
            string route = RouteDuParcours(parcours, false);
            // The three checks run in order and stop at the first false. They receive fini, so the
            // routine itself ends without calling Rendre.
            if (!PretAEnvoyer(fini) || !RouteConnue(route, parcours, fini, "demande-de-code") ||
                !PorteurValable(parcours, porteur, fini, "demande-de-code"))
                yield break;
            // Non-public flows need a bearer. A lateral session from the porteur can stand in for
            // the main accessToken.
            bool jetonRequis = !UI2Auth.ParcoursPublic(parcours);
            bool lateral = SessionLaterale(parcours, porteur);
            if (jetonRequis && !lateral && string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, "no-session"), "demande-de-code");
                yield break;
            }
            string corps;
            // When a porteur is present, its address replaces the adresse argument.
            if (!CorpsDeLaDemande(parcours, porteur != null ? porteur.Adresse : adresse, out corps))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(
                    UI2Auth.Motif.EmailInvalide, 0, "adresse-absente-parcours-" + parcours), "demande-de-code");
                yield break;
            }
            // A lateral session is obtained first when the porteur lacks one. If that fails, its
            // result is forwarded unchanged.
            if (jetonRequis && lateral && !porteur.PorteUneSessionLaterale)
            {
                UI2Auth.Resultat obtention = UI2Auth.Resultat.Ok();
                yield return ObtenirLaSessionLaterale(porteur, valeur => obtention = valeur);
                if (!obtention.Reussi)
                {
                    Rendre(fini, obtention, "demande-de-code session=laterale");
                    yield break;
                }
            }
            HttpResult reponse = null;
            string porteurEnvoye = Porteur(jetonRequis, lateral, porteur);
            yield return Send("POST", route, corps, porteurEnvoye, value => reponse = value);
            // The session is resumed at most once. The request is then resent with a freshly
            // chosen bearer, because the resumed session may have replaced the one used first.
            if (DoitReprendreLaSession(parcours, reponse))
            {
                UI2Auth.Resultat reprise = UI2Auth.Resultat.Ok();
                yield return ReprendreLaSession(lateral, porteur, porteurEnvoye, valeur => reprise = valeur);
                if (!reprise.Reussi)
                {
                    Rendre(fini, reprise, "demande-de-code reprise=echec");
                    yield break;
                }
                // Cleared so that, if the second send never calls back, the first response is not
                // mistaken for its result.
                reponse = null;
                yield return Send("POST", route, corps, Porteur(jetonRequis, lateral, porteur), value => reponse = value);
            }
            if (reponse == null || !reponse.Success)
            {
                Rendre(fini, RefusDeCode(parcours, reponse), "demande-de-code");
                yield break;
            }
            // A success status still needs the expected body shape. Otherwise the result is an
            // unexpected-shape refusal that carries the status.
            if (!DemandeAcceptee(reponse))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.Inattendu,
                    0, "forme-de-succes-inattendue-statut-" + reponse.Status), "demande-de-code parcours=" + parcours);
                yield break;
            }
            UI2Auth.Resultat accepte = UI2Auth.Resultat.Ok();
            // For public flows, the returned challenge is attached together with the original
            // adresse argument, ready for ConfirmerUnCodeAvecDefi.
            if (UI2Auth.ParcoursPublic(parcours))
            {
                DemandeDeCodeReponse politique;
                TryParse(reponse, out politique);
                accepte.DefiDuDemandeur = new UI2Auth.DefiDeCodePublic(parcours, adresse, politique.challenge);
            }
            Rendre(fini, accepte, "demande-de-code parcours=" + parcours);
        }
    }
}
