/*
 * Handles the account-deletion request, a creature's face settings, and the client component's
 * lifecycle and session tokens. SuppressionRoutine runs local checks, then posts to /me/deletion
 * with one idempotency key and retries within fixed limits. RendreLaSuppression is its only exit:
 * it logs the outcome, updates the device's local deletion marker and calls back. Face settings
 * are read from served JSON into the snapshot or written with a PUT followed by a reread. Every
 * public gesture goes through Servir, which runs one gesture at a time and lets priority gestures
 * go ahead of background ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using SOLVEDEX.Net.Skeleton;
using DG.Tweening;
using SOLVEDEX.CreationDerivatives;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour,
        UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures, IContexteDesDerives
    {
        /// <summary>
        /// Coroutine behind a deletion request; clef is the idempotency key sent with every
        /// attempt, so a retried request targets the same server-side demand. Each exit goes
        /// through RendreLaSuppression with the number of requests actually sent.
        /// </summary>
        private IEnumerator SuppressionRoutine(
            string pseudoAffiche,
            string motDePasse,
            string clef,
            Action<UI2SuppressionDeCompte.Resultat> fini)
        {
            // The five checks up to the base URL run before any network call and report envois 0,
            // so the local deletion marker is left untouched.
            if (!UI2SuppressionDeCompte.ClefValide(clef))
            {
                RendreLaSuppression(fini, RefusLocal(UI2SuppressionDeCompte.Issue.ClefInvalide, "clef-invalide"), 0);
                yield break;
            }
            if (string.IsNullOrWhiteSpace(pseudoAffiche))
            {
                RendreLaSuppression(fini, RefusLocal(UI2SuppressionDeCompte.Issue.PseudoInconnu, "pseudo-inconnu"), 0);
                yield break;
            }
            if (!SessionVivante)
            {
                RendreLaSuppression(fini, RefusLocal(UI2SuppressionDeCompte.Issue.SessionAbsente, "session-absente"), 0);
                yield break;
            }
            string corps;
            string preuveAbsente;
            // Proof composition runs before the base URL check, so a full account with an empty
            // password is reported as PreuveManquante even when no backend is configured.
            if (!TryComposerLaDemandeDeSuppression(pseudoAffiche, motDePasse, out corps, out preuveAbsente))
            {
                // Composition locale : aucun envoi n’a eu lieu.
                RendreLaSuppression(fini, RefusLocal(UI2SuppressionDeCompte.Issue.PreuveManquante, preuveAbsente), 0);
                yield break;
            }
            if (!BaseUrlResolue())
            {
                RendreLaSuppression(fini, RefusLocal(UI2SuppressionDeCompte.Issue.NonConfigure, "backend-not-configured"), 0);
                yield break;
            }

            // Marque locale d’intention posée AVANT la première requête. Un échec
            // d’écriture n’empêche pas l’envoi.
            string aEffacer;
            // The marker is set before the first request so an interrupted run still leaves a
            // trace on disk; whether the write succeeded is not checked and the send goes ahead
            // either way.
            UI2CompteAppareil.TryPoserLaMarqueDeSuppressionEnDoute(UI2CompteAppareil.IdentifiantDeSession, out aEffacer);
            // Starts as true when an earlier run with the same key ended on a second transport
            // failure, so a session refusal now is reported as Incertaine rather than as expiry.
            bool enDoute = EstEnDoute(clef);

            // Au plus un rejeu de transport et une rotation de jeton, toujours
            // avec la même clef.
            bool rejeuDeTransportFait = false;
            // These flags bound the loop to at most four sends: original, one transport replay,
            // one replay after a replaced token, and one after a rotation.
            bool rotationFaite = false;
            bool rejeuSurJetonNeufFait = false;
            int envois = 0;
            HttpResult reponse = null;
            while (true)
            {
                reponse = null;
                ++envois;
                // Captures the token actually sent so a later session refusal can be compared
                // against whatever token is current by then.
                string accesEnvoye = accessToken;
                // reponse is reset before each send, so a callback that never fires reads as a
                // transport failure.
                yield return Send("POST", "/me/deletion", corps, accesEnvoye, clef, (res) => reponse = res, 0);

                if (reponse == null || reponse.ErreurDeTransport)
                {
                    // The request may have reached the server, so the outcome is marked doubtful
                    // until a clear answer arrives.
                    enDoute = true;
                    if (!rejeuDeTransportFait)
                    {
                        rejeuDeTransportFait = true;
                        Debug.LogWarning("[BBBUI2] UI2_SUPPRESSION_COMPTE transport=echec consequence=rejeu-unique-meme-clef");
                        continue;
                    }
                    // Second transport failure: the key is kept in the session doubt list and the
                    // caller gets a Transport refusal with status 0.
                    RetenirLeDoute(clef);
                    RendreLaSuppression(fini, UI2SuppressionDeCompte.Resultat.Refus(
                        UI2SuppressionDeCompte.Issue.Transport,
                        0,
                        FailureOf(reponse, "network-error"),
                        0), envois);
                    yield break;
                }
                string code = CodeDeRefusDeSuppression(reponse);
                // Session refusals get their own retries before reaching the caller; every other
                // reply is treated as a definite verdict.
                if (UI2SuppressionDeCompte.EstUnRefusDeSession(reponse.Status, code))
                {
                    // If the rejected token had already been replaced by another refresh, the
                    // request is replayed once with the new token and no rotation is spent.
                    if (!rejeuSurJetonNeufFait && SOLVEDEX.Online.SolvedexOnlineSessionAuthority.UnRefusVisUnAccesRemplace(accesEnvoye, accessToken))
                    {
                        // Le refus visait un jeton déjà remplacé : un seul rejeu,
                        // même clef.
                        rejeuSurJetonNeufFait = true;
                        continue;
                    }
                    // Breaks to the verdict after the loop, which turns a session refusal into
                    // Incertaine, ServeurIndisponible or SessionExpiree.
                    if (rotationFaite || string.IsNullOrEmpty(refreshToken))
                        break;
                    rotationFaite = true;
                    bool rotation = false;
                    yield return RafraichirLeJetonEnSolo("/me/deletion", (r) => rotation = r);
                    if (!rotation)
                        break;
                    // Nouveau jeton d’accès : l’envoi est rejoué avec la même clef.
                    enDoute = false;
                    continue;
                }

                // A non-transport, non-session reply is a clear server answer, so the key leaves
                // the doubt list whether it succeeded or not.
                OublierLeDoute(clef);
                if (reponse.Success)
                {
                    // A 2xx reply can still become ReponseInvalide if the body lacks a valid
                    // request_id or due_at, or its state is not pending.
                    RendreLaSuppression(
                        fini,
                        LireLaDemandeDeSuppression(reponse.Status, reponse.Body),
                        envois);
                    yield break;
                }
                string refuse = CodeDeRefusDeSuppression(reponse);
                RendreLaSuppression(
                    fini,
                    UI2SuppressionDeCompte.Resultat.Refus(
                        UI2SuppressionDeCompte.InterpreterUnRefus(reponse.Status, refuse),
                        reponse.Status,
                        refuse,
                        // Le délai de reprise n’est lu que pour un 429.
                        reponse.Status == 429 ? reponse.RetryAfter : 0),
                    envois);
                yield break;
            }
            // Only reached through a break on a session refusal, so reponse is non-null here.
            OublierLeDoute(clef);
            RendreLaSuppression(fini, enDoute
                // Un envoi resté sans réponse rend la demande incertaine.
                ? UI2SuppressionDeCompte.Resultat.Refus(UI2SuppressionDeCompte.Issue.Incertaine, reponse.Status, CodeDeRefusDeSuppression(reponse), 0)
                : RefusDeJetonEnPanne
                    ? UI2SuppressionDeCompte.Resultat.Refus(UI2SuppressionDeCompte.Issue.ServeurIndisponible, reponse.Status, CodeDeRefusDeSuppression(reponse), 0)
                    : UI2SuppressionDeCompte.Resultat.Refus(UI2SuppressionDeCompte.Issue.SessionExpiree, reponse.Status, CodeDeRefusDeSuppression(reponse), 0), envois);
        }

        /// <summary>Consulte la demande de suppression en attente du compte actif,
        /// dans la file du client.</summary>
        public void ConsulterLaSuppression(Action<UI2SuppressionDeCompte.Resultat> fini)
        {
            StartCoroutine(EnFile(ConsultationDeSuppressionRoutine(fini)));
        }

        /// <summary>Verdict d’une consultation : une demande programmée devient
        /// `Consultee`, un état serveur non programmé devient `AucuneDemande`,
        /// le reste est rendu tel quel.</summary>
        private static UI2SuppressionDeCompte.Resultat LireLaDemandeConsultee(long statut, string corps)
        {
            // Relies on the parser's "etat-" code: a body with valid request_id and due_at but
            // state "cancelled" yields "etat-cancelled" and becomes AucuneDemande. A missing
            // request_id still stays ReponseInvalide.
            UI2SuppressionDeCompte.Resultat lu = LireLaDemandeDeSuppression(statut, corps);
            if (lu.Programmee)
            {
                return UI2SuppressionDeCompte.Resultat.Consultee(
                    statut,
                    lu.identifiantDeDemande,
                    lu.echeanceUtc,
                    lu.joursRestants,
                    lu.recompensesNonReclamees,
                    lu.premiumNonReclame);
            }
            // État serveur non programmé : ce n’est PAS un vice de réponse.
            if (lu.codeServeur != null && lu.codeServeur.StartsWith("etat-", StringComparison.Ordinal))
                return UI2SuppressionDeCompte.Resultat.Refus(
                    UI2SuppressionDeCompte.Issue.AucuneDemande,
                    statut,
                    lu.codeServeur,
                    0);
            return lu;
        }

        /// <summary>Compose le corps JSON du POST selon le type du compte : mot de
        /// passe pour un compte complet, jeton d’appareil pour un invité.</summary>
        private bool TryComposerLaDemandeDeSuppression(
            string pseudoAffiche,
            string motDePasse,
            out string corps,
            out string preuveAbsente)
        {
            corps = null;
            preuveAbsente = string.Empty;
            // Exact ordinal matches; the empty TypeDeCompte set in Awake falls through to
            // "type-de-compte-inconnu".
            if (TypeDeCompte == "full")
            {
                if (string.IsNullOrWhiteSpace(motDePasse))
                {
                    preuveAbsente = "mot-de-passe-absent";
                    return false;
                }
                // JsonUtility serializes the helper's fields by name, so the field names set the
                // JSON keys; confirm carries the displayed pseudo.
                corps = JsonUtility.ToJson(new DemandeDeSuppressionParMotDePasse
                {
                    confirm = pseudoAffiche,
                    password = motDePasse,
                });
                return true;
            }
            if (TypeDeCompte == "guest")
            {
                // Un invité sans jeton d’appareil n’a pas de preuve : pas d’envoi.
                string identifiant;
                string jeton;
                string cause;
                // Loads or creates the guest identity; when it fails, its own cause is passed on,
                // and only an empty cause gets the generic code.
                if (!UI2CompteAppareil.TryLoadOrCreateGuestIdentity(out identifiant, out jeton, out cause)
                    || string.IsNullOrEmpty(jeton))
                {
                    preuveAbsente = string.IsNullOrEmpty(cause) ? "jeton-d-appareil-absent" : cause;
                    return false;
                }
                corps = JsonUtility.ToJson(new DemandeDeSuppressionParAppareil
                {
                    confirm = pseudoAffiche,
                    device_token = jeton,
                });
                return true;
            }
            preuveAbsente = "type-de-compte-inconnu";
            return false;
        }

        /// <summary>Lit la demande depuis le corps de la réponse : un corps sans
        /// `request_id` valide, sans `due_at` lisible ou dans un état autre que
        /// `pending` donne un `ReponseInvalide`.</summary>
        private static UI2SuppressionDeCompte.Resultat LireLaDemandeDeSuppression(long statut, string corps)
        {
            DemandeDeSuppressionWire demande = null;
            try
            {
                // An empty body skips parsing; JsonUtility throws ArgumentException on malformed
                // JSON, caught below so both cases end as "corps-illisible".
                demande = string.IsNullOrEmpty(corps) ? null : JsonUtility.FromJson<DemandeDeSuppressionWire>(corps);
            }
            catch (ArgumentException)
            {
                demande = null;
            }

            string defaut = null;
            DateTime echeance;
            echeance = default;
            // Checks run in order and the first failure becomes the code; a body missing both
            // request_id and due_at reports only request_id.
            if (demande == null)
            {
                defaut = "corps-illisible";
            }
            else if (!IdentifiantDeDemandeValide(demande.request_id))
            {
                defaut = "request_id-absent-ou-invalide";
            }
            else if (!TryLireUneDateUtc(demande.due_at, out echeance))
            {
                defaut = "due_at-absent-ou-invalide";
            }
            else if (!string.Equals(demande.state, "pending", StringComparison.Ordinal))
            {
                defaut = "etat-" + (string.IsNullOrEmpty(demande.state) ? "absent" : demande.state);
            }
            if (defaut != null)
            {
                Debug.LogWarning($"[BBBUI2] UI2_SUPPRESSION_COMPTE resultat=reponse-invalide statut={statut} defaut={defaut}");
                return UI2SuppressionDeCompte.Resultat.Refus(
                    UI2SuppressionDeCompte.Issue.ReponseInvalide,
                    statut,
                    defaut,
                    0);
            }

            // Champ absent : nombre de jours inconnu (-1), et non zéro.
            int joursRestants = UI2BackendContractParser.PorteLaClef(corps, "days_remaining")
                ? Mathf.Max(0, demande.days_remaining)
                : -1;
            // A missing unclaimed_rewards object counts as 0 items and 0 premium, unlike
            // days_remaining, which uses -1 when absent.
            RecompensesNonReclameesWire rec = demande.unclaimed_rewards;
            // request_id is trimmed to match the trimmed form that IdentifiantDeDemandeValide
            // checked.
            return UI2SuppressionDeCompte.Resultat.Succes(
                statut,
                demande.request_id.Trim(),
                echeance,
                joursRestants,
                demande.receipt_email_queued,
                rec != null ? rec.items : 0,
                rec != null ? rec.premium : 0,
                demande.idempotent_replay);
        }

        /// <summary>request_id : 36 caractères, préfixe `adr_`, reste en
        /// hexadécimal minuscule.</summary>
        private static bool IdentifiantDeDemandeValide(string valeur)
        {
            // Surrounding whitespace is tolerated because the length check runs after Trim: "adr_"
            // plus 32 lowercase hex digits makes 36. Any uppercase letter or character past 'f' is
            // rejected.
            if (string.IsNullOrEmpty(valeur))
                return false;
            valeur = valeur.Trim();
            if (valeur.Length != 36 || !valeur.StartsWith("adr_", StringComparison.Ordinal))
                return false;
            for (int i = 4; i < valeur.Length; i++)
            {
                char c = valeur[i];
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
            }
            return true;
        }

        /// <summary>Lit une date exigée, en UTC ; une absence est une anomalie,
        /// pas la valeur zéro.</summary>
        private static bool TryLireUneDateUtc(string iso, out DateTime utc)
        {
            // AssumeUniversal reads a time with no offset as UTC, and AdjustToUniversal converts
            // an explicit offset: 10:00+02:00 becomes 08:00 UTC. SpecifyKind then sets Kind to
            // Utc.
            utc = default;
            if (string.IsNullOrWhiteSpace(iso))
                return false;
            DateTime brut;
            if (!DateTime.TryParse(
                    iso.Trim(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out brut))
                return false;
            utc = DateTime.SpecifyKind(brut, DateTimeKind.Utc);
            return true;
        }

        /// <summary>Code d’échec lisible : le code du corps d’abord, puis le motif
        /// d’échec du client hors erreur réseau.</summary>
        private static string CodeDeRefusDeSuppression(HttpResult reponse)
        {
            // A null reply has no code. For a failed reply without a body code, the client's
            // failure text is used, except "network-error", so transport failures log no code.
            if (reponse == null)
                return string.Empty;
            string serveur = SOLVEDEX.Online.SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body);
            if (!string.IsNullOrEmpty(serveur))
                return serveur;
            if (!reponse.Success && !string.Equals(reponse.Failure, "network-error", StringComparison.Ordinal))
                return reponse.Failure ?? string.Empty;
            return string.Empty;
        }

        /// <summary>Vrai si une URL de base est connue ou peut être résolue.</summary>
        private bool BaseUrlResolue()
        {
            // The out argument writes straight into baseUrl, so a successful resolution is kept
            // and later calls return early.
            if (!string.IsNullOrEmpty(baseUrl))
                return true;
            string ignoree;
            string source;
            return TryResolveBaseUrl(out baseUrl, out ignoree, out source);
        }

        /// <summary>Doute noté en session : un envoi de la clef est resté sans
        /// verdict clair.</summary>
        private bool EstEnDoute(string clef)
        {
            // Doubt lives only in this instance's memory, keyed by idempotency key, and is not
            // persisted.
            return clefsDeSuppressionEnDoute.Contains(clef);
        }

        private void RetenirLeDoute(string clef)
        {
            // Duplicates are ignored; once over ClefsDeSuppressionEnDouteMaximum, entries are
            // removed from index 0 until the count fits.
            if (clefsDeSuppressionEnDoute.Contains(clef))
                return;
            clefsDeSuppressionEnDoute.Add(clef);
            while (clefsDeSuppressionEnDoute.Count > UI2BackendClient.ClefsDeSuppressionEnDouteMaximum)
                clefsDeSuppressionEnDoute.RemoveAt(0);
        }

        private void OublierLeDoute(string clef)
        {
            clefsDeSuppressionEnDoute.Remove(clef);
        }

        /// <summary>Refus composé avant tout envoi.</summary>
        private static UI2SuppressionDeCompte.Resultat RefusLocal(UI2SuppressionDeCompte.Issue issue, string cause)
        {
            // Status 0 means no server reply; RendreLaSuppression leaves statut out of the log
            // when it is 0.
            return UI2SuppressionDeCompte.Resultat.Refus(issue, 0, cause, 0);
        }

        /// <summary>Confirme ou retire la marque locale de suppression selon le
        /// verdict.</summary>
        /// <param name="envois">0 : aucune requête n’a eu lieu, la marque reste
        /// inchangée.</param>
        private void TenirLaMarqueDeSuppression(UI2SuppressionDeCompte.Resultat resultat, int envois)
        {
            // SortDeLaMarque maps the issue to Confirmer, which stores the due date with the
            // marker, or Retirer; any other state leaves the marker as it was.
            if (envois <= 0 || resultat == null)
                return;
            string fail;
            switch (UI2SuppressionDeCompte.SortDeLaMarque(resultat.issue))
            {
                case UI2SuppressionDeCompte.EtatDeMarque.Confirmer:
                    UI2CompteAppareil.TryConfirmerLaMarqueDeSuppression(
                        UI2CompteAppareil.IdentifiantDeSession,
                        resultat.echeanceUtc,
                        out fail);
                    break;
                case UI2SuppressionDeCompte.EtatDeMarque.Retirer:
                    UI2CompteAppareil.OublierLaMarqueDeSuppression(
                        UI2CompteAppareil.IdentifiantDeSession,
                        out fail);
                    break;
            }
        }

        /// <summary>Journal de l’issue, tenue de la marque locale et rendu à
        /// l’appelant.</summary>
        /// <param name="envois">Requêtes effectivement parties (rejeu compris) ;
        /// 0 pour un refus local.</param>
        private void RendreLaSuppression(
            Action<UI2SuppressionDeCompte.Resultat> fini,
            UI2SuppressionDeCompte.Resultat resultat,
            int envois)
        {
            // request_id, due_at and the replay flag are logged only for a programmed demand;
            // due_at uses the round-trip "o" format.
            Debug.Log($"[BBBUI2] UI2_SUPPRESSION_COMPTE resultat={resultat.issue} envois={envois}"
                + (resultat.consultee ? " source=consultation" : string.Empty)
                + (resultat.statut != 0 ? $" statut={resultat.statut}" : string.Empty)
                + (string.IsNullOrEmpty(resultat.codeServeur) ? string.Empty : $" code={resultat.codeServeur}")
                + (resultat.Programmee
                    ? $" request_id={resultat.identifiantDeDemande} due_at={resultat.echeanceUtc.ToString("o", CultureInfo.InvariantCulture)} rejeu={(resultat.rejeuIdempotent ? 1 : 0)}"
                    : string.Empty));
            // The marker is updated before the callback, so the caller already sees the final
            // local state.
            TenirLaMarqueDeSuppression(resultat, envois);
            fini?.Invoke(resultat);
        }

        /// <summary>Route des réglages du visage d’une bête.</summary>
        public static string RouteDesReglagesDuVisage(string creature)
        {
            // The creature id is escaped as one path segment; null gives
            // "/me/creatures//face-settings".
            return "/me/creatures/" + Uri.EscapeDataString(creature ?? string.Empty) + "/face-settings";
        }

        /// <summary>Lit les champs `left_eye`/`right_eye`/`mouth` du JSON servi ;
        /// un JSON illisible donne le visage par défaut.</summary>
        public static void LireLeVisageServi(UI2BackendSnapshot snapshot, string jsonDuChamp)
        {
            // Empty or malformed JSON leaves lu null, which the overload below turns into the
            // default face.
            VisageServiJson lu = null;
            if (!string.IsNullOrEmpty(jsonDuChamp))
            {
                try
                {
                    lu = JsonUtility.FromJson<VisageServiJson>(jsonDuChamp);
                }
                catch (ArgumentException)
                {
                    lu = null;
                }
            }
            LireLeVisageServi(snapshot, lu);
        }

        /// <summary>Lit les trois côtés, ou applique le défaut complet : un côté
        /// absent ou hors contrat refuse le visage entier.</summary>
        private static void LireLeVisageServi(UI2BackendSnapshot snapshot, VisageServiJson servi)
        {
            // The default is written first, so every early return below leaves the snapshot on the
            // default face.
            snapshot.CosmeticFaceSettings = ReglagesDuVisageV30.Defaut;
            // If all three sides are missing, the default is applied without a warning; a partial
            // face is logged as a refusal.
            if (servi == null || (servi.left_eye == null && servi.right_eye == null && servi.mouth == null))
            {
                return;
            }

            // Flat layout of 3 sides × 5 values: side i fills indices i*5 to i*5+4, so the mouth
            // (i = 2) takes 10 to 14.
            int[] plats = new int[15];
            int[][] cotes = { servi.left_eye, servi.right_eye, servi.mouth };
            for (int i = 0; i < cotes.Length; i++)
            {
                int[] valeurs = cotes[i];
                // A side that is null or not exactly 5 long rejects the whole face; the warning
                // names that side from NomsDesElements[i].
                if (valeurs == null || valeurs.Length != 5)
                {
                    Debug.LogWarning(
                        $"[BBBUI2] UI2_VISAGE refus=face_settings_length_invalid:{ReglagesDuVisageV30.NomsDesElements[i]} consequence=visage-par-defaut");
                    return;
                }
                Array.Copy(valeurs, 0, plats, i * 5, 5);
            }

            ReglagesDuVisageV30 reglages = default;
            string raison = null;
            // TryCreate checks the 15 values as a whole; on refusal its reason is logged and the
            // default stays.
            if (!ReglagesDuVisageV30.TryCreate(plats, ref reglages, ref raison))
            {
                Debug.LogWarning($"[BBBUI2] UI2_VISAGE refus={raison} consequence=visage-par-defaut");
                return;
            }
            snapshot.CosmeticFaceSettings = reglages;
        }

        /// <summary>Publie les trois côtés du visage en un envoi, dans la file du
        /// client. Bête vide ou corps vide : refus sans réseau.</summary>
        public void EcrireLeVisage(string creature, string corps, Action<UI2Cosmetiques.VerdictDePlacement> fini)
        {
            // Queued with EnFile, so the write waits for any gesture already running.
            StartCoroutine(EnFile(VisageRoutine(creature, corps, fini)));
        }

        private IEnumerator VisageRoutine(string creature, string corps, Action<UI2Cosmetiques.VerdictDePlacement> fini)
        {
            // The trimmed id is used for the route, the logs and the reread, so " x " and "x"
            // address the same creature.
            string bete = (creature ?? string.Empty).Trim();
            if (bete.Length == 0 || string.IsNullOrEmpty(corps))
            {
                RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus("visage_invalide", false));
                yield break;
            }
            // Without a token no request is sent; the refusal is marked retryable because it is an
            // offline state, not a rejected face.
            if (string.IsNullOrEmpty(accessToken))
            {
                RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus("cosmetique_hors_ligne", true));
                yield break;
            }

            string route = RouteDesReglagesDuVisage(bete);
            HttpResult reponse = null;
            yield return Send("PUT", route, corps, accessToken, (res) => reponse = res);
            // Session expirée : un seul rejeu après rafraîchissement du jeton.
            if (reponse != null && reponse.Status == 401 && !string.IsNullOrEmpty(refreshToken))
            {
                // Only one replay: if the rotation fails, the first 401 stays in reponse and is
                // handled in the 401 branch below.
                bool rotationOk = false;
                yield return RafraichirLeJetonEnSolo(route, (res) => rotationOk = res);
                if (rotationOk)
                {
                    // The replay overwrites reponse; a second 401 gets no further rotation and
                    // goes to the 401 branch.
                    yield return Send("PUT", route, corps, accessToken, (res) => reponse = res);
                }
            }
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning($"[BBBUI2] UI2_VISAGE creature={bete} raison=transport consequence=aucune-ecriture (rejeu SUR : etat complet)");
                // Nothing was confirmed written; resending is harmless because the body carries
                // the full face state.
                RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus("cosmetique_hors_ligne", true));
                yield break;
            }
            if (!reponse.Success)
            {
                if (reponse.Status == 401)
                {
                    // RefusDeJetonEnPanne tells a failing token service, reported as offline,
                    // apart from a truly expired session.
                    RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus(
                        RefusDeJetonEnPanne ? "cosmetique_hors_ligne" : "cosmetique_session_expiree",
                        true));
                    yield break;
                }
                UI2BackendContractParser.ParseRefusBoutique(reponse.Body, out string code, out string detail);
                string raison = UI2Cosmetiques.RaisonDuRefusDuVisage(reponse.Status, code, detail);
                Debug.Log($"[BBBUI2] UI2_VISAGE creature={bete} statut={reponse.Status} raison={raison}");
                // The server code and detail become a display reason; only a 429 is marked
                // retryable.
                RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Refus(raison, reponse.Status == 429));
                yield break;
            }

            // Écrit puis relu depuis le serveur.
            yield return RelireLesCosmetiques(bete);
            // Success is reported only after the cosmetics are reread from the server, so the
            // caller sees served state rather than what was sent.
            Debug.Log($"[BBBUI2] UI2_VISAGE creature={bete} statut={reponse.Status} resultat=ECRIT");
            RendreLePlacement(fini, UI2Cosmetiques.VerdictDePlacement.Succes());
        }

        /// <summary>
        /// A null host yields null; an existing client on the host is reused rather than
        /// duplicated, and the offline banner is added at most once.
        /// </summary>
        public static UI2BackendClient Attach(GameObject host)
        {
            if (host == null)
            {
                return null;
            }
            UI2BackendClient courant = host.GetComponent<UI2BackendClient>();
            // Adding the component runs its Awake, which registers it as Courant and installs the
            // session authority.
            UI2BackendClient client = courant != null ? courant : host.AddComponent<UI2BackendClient>();
            UI2TelemetrieCollecteur.Attach(host);
            UI2TelemetrieAccroches.BrancherLEcouteDesErreurs();
            // Le bandeau hors-ligne est posé APRÈS le client.
            if (host.GetComponent<UI2BandeauHorsLigne>() == null)
            {
                // The banner is added after the client, which already exists at this point.
                host.AddComponent<UI2BandeauHorsLigne>();
            }
            return client;
        }

        /// <summary>
        /// Set by the latest Awake; OnDestroy clears it only when the destroyed instance is still
        /// the current one.
        /// </summary>
        public static UI2BackendClient Courant => courant;

        /// <summary>
        /// A broken session is not live even while a token is still held.
        /// </summary>
        public bool SessionVivante => !SessionRompue && !string.IsNullOrEmpty(accessToken);

        public string BaseUrl => baseUrl ?? string.Empty;
        public string DeviceId => deviceId ?? string.Empty;

        /// <summary>Type de compte de la session (`full`, `guest` ou vide).</summary>
        public string TypeDeCompte { get; private set; }
        public bool CompteSanctionne { get; private set; }
        public string CodeDeSanction { get; private set; }

        /// <summary>Le refresh token de cette session n’a pas pu être enregistré
        /// sur disque.</summary>
        public bool RefreshNonPersiste { get; private set; }

        public bool SessionRompue { get; private set; }

        /// <summary>
        /// The installed provider gives the game transport an empty token while the session is
        /// broken; its refresh delegate uses the same single-flight rotation under the label
        /// "(transport-de-jeu)".
        /// </summary>
        void Awake()
        {
            courant = this;
            TypeDeCompte = string.Empty;
            CodeDeSanction = string.Empty;
            BrancherLaFileCasual();
            // Source unique du jeton d’accès pour le transport du jeu.
            SOLVEDEX.Online.SolvedexOnlineSessionAuthority.Installer(
                () => SessionRompue ? string.Empty : accessToken ?? string.Empty,
                (fini) => RafraichirLeJetonEnSolo("(transport-de-jeu)", fini));
        }

        // ---- File d’attente : un geste à la fois ----
        //
        // Une demande PRIORITAIRE passe avant les demandes de fond en attente.

        IEnumerator EnFile(IEnumerator geste)
        {
            // Background gesture: waits both for the running gesture and for any priority window
            // still open.
            return Servir(geste, prioritaire: false);
        }

        IEnumerator EnFilePrioritaire(IEnumerator geste)
        {
            return Servir(geste, prioritaire: true);
        }

        /// <summary>
        /// Coroutines resume one at a time on the main thread, and the exit from the wait and the
        /// setting of operationEnCours have no yield between them, so only one gesture holds the
        /// slot. The finally block clears the generation and frees the slot.
        /// </summary>
        IEnumerator Servir(IEnumerator geste, bool prioritaire)
        {
            // Génération de session prise AVANT l’attente.
            int generation = UI2Stubs.GenerationDeSession;
            while (operationEnCours
                || (!prioritaire && Time.realtimeSinceStartupAsDouble < prioritaireEnAttenteJusqua))
            {
                // While waiting, a priority gesture pushes the window 0.5 s ahead each frame; at
                // time 10.0 background gestures are held until 10.5. If it stops waiting, they
                // resume half a second later at most.
                if (prioritaire)
                {
                    // Les demandes de fond patientent pendant ce tour.
                    prioritaireEnAttenteJusqua = Time.realtimeSinceStartupAsDouble + 0.5;
                }
                yield return null;
            }
            if (prioritaire)
            {
                // The window closes once the priority gesture takes the slot, letting background
                // gestures queue normally behind it.
                prioritaireEnAttenteJusqua = double.NegativeInfinity;
            }
            operationEnCours = true;
            UI2Stubs.PoserLaGenerationDuGeste(generation);
            try
            {
                yield return geste;
            }
            finally
            {
                UI2Stubs.PoserLaGenerationDuGeste(0);
                operationEnCours = false;
            }
        }

        public bool OperationEnCours => operationEnCours;

        /// <summary>
        /// Installs new tokens; an identity change revokes the game transport's session and crosses
        /// the login boundary before the refresh token is persisted.
        /// </summary>
        private void AdopterLesJetons(string access, string refresh, bool memeCompte = false, bool memeSession = false, string compteDeLaSession = null, string identifiantDuFichier = null)
        {
            // Worked out before accessToken is replaced: with no current token and no flags set,
            // the tokens always count as a new identity.
            bool memeComteQueLaSessionEnMemoire = memeCompte || memeSession || (!string.IsNullOrEmpty(accessToken) && MemeIdentiteQueLaSessionEnMemoire(compteDeLaSession, identifiantDuFichier));
            accessToken = access;
            refreshToken = refresh;
            SessionRompue = false;
            porteDuRafraichissement.OublierLeRecul();
            if (!memeComteQueLaSessionEnMemoire)
            {
                SOLVEDEX.Online.SolvedexOnlineSessionAuthority.Revoquer("nouvelle-session");
                FrontiereDeConnexion("nouvelle-session");
            }
            // Without either flag the stored identity is replaced; with a flag, an empty stored
            // account id is only filled in when the new one is valid.
            if (!memeCompte && !memeSession)
            {
                compteDeLaSessionEnMemoire = IdentifiantServeurValide(compteDeLaSession) ? compteDeLaSession : string.Empty;
                identifiantDuFichierDeLaSession = identifiantDuFichier ?? string.Empty;
            }
            else if (compteDeLaSessionEnMemoire.Length == 0 && IdentifiantServeurValide(compteDeLaSession))
            {
                compteDeLaSessionEnMemoire = compteDeLaSession;
            }
            if (!memeCompte)
                origineDeLaSession = OrigineDeSession.Autre;
            PersisterLeRefresh();
        }

        /// <summary>
        /// Identity matches on a valid server account id, or else on a non-empty file identifier;
        /// two empty values never match.
        /// </summary>
        private bool MemeIdentiteQueLaSessionEnMemoire(string compte, string identifiantDuFichier)
        {
            if (IdentifiantServeurValide(compte) && string.Equals(compte, compteDeLaSessionEnMemoire, StringComparison.Ordinal))
                return true;
            return !string.IsNullOrEmpty(identifiantDuFichier)
                && string.Equals(identifiantDuFichier, identifiantDuFichierDeLaSession, StringComparison.Ordinal);
        }

        /// <summary>
        /// Only persistent sessions with a refresh token are written. On failure the saved session
        /// is quarantined and RefreshNonPersiste exposes it.
        /// </summary>
        private void PersisterLeRefresh()
        {
            if (!sessionPersistante || string.IsNullOrEmpty(refreshToken))
                return;
            if (UI2CompteAppareil.TryEnregistrerLaSession(sessionAccountId, sessionAccountType, refreshToken, out string cause))
            {
                RefreshNonPersiste = false;
            }
            else
            {
                RefreshNonPersiste = true;
                // La session locale est écartée pour ne pas rejouer un refresh périmé.
                UI2CompteAppareil.MettreLaSessionEnQuarantaine("refresh-non-persiste");
                Debug.LogWarning($"[BBBUI2] UI2_BACKEND_AUTH persistence=failed cause={cause} consequence=session-locale-ecartee-pour-ne-pas-rejouer-un-refresh-perime");
            }
        }

        /// <summary>
        /// Clearing Courant and withdrawing the session authority only for the current instance
        /// keeps a stale client from removing a newer one's token source.
        /// </summary>
        protected void OnDestroy()
        {
            if (reservationDuCache != null)
            {
                reservationDuCache.Dispose();
                reservationDuCache = null;
            }
            if (courant == this)
            {
                courant = null;
                SOLVEDEX.Online.SolvedexOnlineSessionAuthority.Retirer();
            }
            FermerLaFileCasual();
            LibererBilletSurvivant();
            DebrancherLaFileCasual();
        }

        /// <summary>
        /// The first load goes through the same queue, so gestures requested early wait until it
        /// finishes.
        /// </summary>
        IEnumerator Start()
        {
            // Démarrage dans la même file que les autres gestes.
            yield return EnFile(Charger());
        }

        /// <summary>Relance la mise en route du backend ; faux si le client est
        /// inactif ou si un geste est en cours.</summary>
        public bool Recharger()
        {
            // Refuses rather than queuing behind a running gesture; false tells the caller nothing
            // was started.
            if (!isActiveAndEnabled || operationEnCours)
            {
                return false;
            }
            Debug.Log("[BBBUI2] UI2_BACKEND_BOOT reprise=demandee");
            StartCoroutine(EnFile(Charger()));
            return true;
        }

        /// <summary>Demande une reprise du démarrage au client courant s’il
        /// existe.</summary>
        public static bool DemanderUneReprise()
        {
            // Reads the static once, so a null Courant simply yields false.
            UI2BackendClient client = courant;
            return client != null && client.Recharger();
        }
    }
}
