using System;
using System.Collections;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, SOLVEDEX.CreationDerivatives.IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// True when the device file's identifier may still open the account: no snapshot yet, the
        /// login handle not read, or a handle still equal to "username". Any other handle means the
        /// identifier was replaced.
        /// </summary>
        private static bool IdentifiantDuFichierOuvreEncore(UI2BackendSnapshot instantane)
        {
            return instantane == null || !instantane.PoigneeDeConnexionLue
                || string.Equals(instantane.PoigneeDeConnexion, "username", StringComparison.Ordinal);
        }

        public bool CompteDAppareilSansAutreMoyen
        {
            get
            {
                var fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
                // Without automatic login, or when the session is not the device account's,
                // another way back is not needed, so the answer is false.
                if (!fichier.ConnexionAutomatique || !SessionDuCompteDAppareil(fichier)) return false;
                return !LireLesMoyens(fichier).AutreQueLAppareil;
            }
        }

        /// <summary>
        /// Le fichier d'appareil n'est reconcilie qu'avec le compte prouve par
        /// le serveur dont la session est en memoire.
        /// </summary>
        private void ReconcilierLeFichierDAppareil(UI2BackendSnapshot instantane)
        {
            // The file is only reconciled against an account the server has proven with a live
            // access token in memory; a snapshot not yet loaded leaves it untouched.
            if (instantane == null || !instantane.AccountLoaded || !IdentifiantServeurValide(instantane.AccountId)
                || string.IsNullOrEmpty(accessToken)) return;
            var fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
            // A file that was never recorded has nothing to align or confirm.
            if (!fichier.Enregistre) return;
            // Une session ouverte par le fichier lui-meme peut realigner le
            // compte du fichier sur celui que le serveur a prouve.
            if (origineDeLaSession == OrigineDeSession.FichierDAppareil
                && !string.Equals(fichier.CompteServeur, instantane.AccountId, StringComparison.Ordinal))
            {
                string raisonAlignement;
                // The file is read again only when the alignment was written, so the checks below
                // see the stored account and not the stale copy.
                if (UI2CompteAppareil.TryRetenirLeCompteDuFichierDAppareil(instantane.AccountId, out raisonAlignement))
                {
                    fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
                }
            }
            // Past this point the file and the proven account must match; otherwise nothing in the
            // file is touched.
            if (!string.Equals(fichier.CompteServeur, instantane.AccountId, StringComparison.Ordinal)) return;
            // Seule une session ouverte par un mot de passe tape confirme un
            // mot deja change dans le fichier.
            if (origineDeLaSession == OrigineDeSession.MotDePasseTape
                && fichier.MotDePasse == UI2CompteAppareil.MotDePasseDuFichier.DejaChange)
            {
                string raisonCorroboration;
                // The file is read again after a recorded confirmation so that the automatic-login
                // check below sees the new state.
                if (UI2CompteAppareil.TryConfirmerLeMotDePasseDuFichier(
                    "connexion-par-mot-de-passe-tape", out raisonCorroboration))
                {
                    fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
                }
            }
            // All three conditions are needed: a handle that was never read is not treated as
            // replaced, and the "username" handle means the file's identifier still applies.
            if (fichier.ConnexionAutomatique
                && instantane.CredentialsLues
                && instantane.PoigneeDeConnexionLue
                && !string.Equals(instantane.PoigneeDeConnexion, "username", StringComparison.Ordinal))
            {
                // L'identifiant a ete remplace : la session courante est
                // persistee et, seulement alors, le fichier est rendu caduc.
                if (PersisterLaSessionDuCompteDAppareil(instantane.AccountId))
                {
                    string raisonFin;
                    // The outcome is ignored: a file that cannot be made obsolete stays, and the
                    // session was already persisted.
                    UI2CompteAppareil.TryRendreLeFichierCaduc("identifiant-remplace", out raisonFin);
                }
                // The logged consequence comes from RefreshNonPersiste, so it also reports the
                // case where persistence failed and the file was kept.
                UnityEngine.Debug.Log("[BBBUI2] UI2_COMPTE_APPAREIL poignee="
                    + (string.IsNullOrEmpty(instantane.PoigneeDeConnexion) ? "aucune" : instantane.PoigneeDeConnexion)
                    + " consequence=" + (RefreshNonPersiste
                        ? "session-non-persistee-fichier-garde" : "session-persistee-fichier-caduc"));
            }
        }

        /// <summary>
        /// Fichier et serveur ne divergent pas partout : lire l'un ne donne
        /// pas le droit de toucher l'autre.
        /// </summary>
        private static bool RefusDesIdentifiantsDuFichier(HttpResult auth)
        {
            // 401 invalid_credentials est le seul refus propre de la connexion
            // par l'appareil : l'ecran de connexion reprend la main et le
            // fichier est garde pour une nouvelle tentative.
            if (auth == null || auth.ErreurDeTransport)
                return false;
            // Any other status or failure code, such as 5xx, 429 or another 401 reason, is not
            // treated as a credential refusal, so the file is not called rejected because of a
            // passing server error.
            if (auth.Status != 401 || !string.Equals(auth.Failure, "invalid_credentials", StringComparison.Ordinal))
                return false;
            UnityEngine.Debug.LogWarning(
                "[BBBUI2] UI2_BACKEND_AUTH status=identifiants-d-appareil-refuses"
                + " consequence=l-ecran-de-connexion-reprend-la-main"
                + " fichier=garde-il-sera-retente");
            return true;
        }

        /// <summary>
        /// Refus definitif du refresh : 401 auth_session_invalid, ou 422 dont
        /// le corps de validation nomme refresh_token.
        /// </summary>
        private static bool RefusDefinitifDuRefresh(HttpResult reponse)
        {
            // A transport error or a missing response is never definitive, so a network outage
            // cannot invalidate the refresh.
            if (reponse == null || reponse.ErreurDeTransport) return false;
            if (reponse.Status == 401)
                return string.Equals(reponse.Failure, "auth_session_invalid", StringComparison.Ordinal);
            // A 422 without the validation body naming refresh_token is not definitive. For
            // example, a 422 whose detail names another field keeps the refresh token.
            return reponse.Status == 422 && CorpsDeValidationDuJeton(reponse.Body);
        }

        /// <summary>Un 422 n'est definitif que si le corps de validation
        /// contient "detail", "loc" et nomme le champ refresh_token.</summary>
        private static bool CorpsDeValidationDuJeton(string corps)
        {
            // This is a plain substring search, not a JSON parse: all three quoted keys must
            // appear somewhere in the body.
            return !string.IsNullOrEmpty(corps)
                && corps.IndexOf("\"detail\"", StringComparison.Ordinal) >= 0
                && corps.IndexOf("\"loc\"", StringComparison.Ordinal) >= 0
                && corps.IndexOf("\"refresh_token\"", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Rend persistante la session en memoire pour le compte donne. Echoue
        /// sans refresh, sans identifiant serveur valide, ou si le refresh n'a
        /// pas pu etre persiste.
        /// </summary>
        private bool PersisterLaSessionDuCompteDAppareil(string compte)
        {
            if (string.IsNullOrEmpty(refreshToken) || !IdentifiantServeurValide(compte))
            {
                return false;
            }
            // The account and type are set before the write, so the persisted refresh is tied to
            // the proven account.
            sessionAccountId = compte;
            sessionAccountType = "full";
            sessionPersistante = true;
            PersisterLeRefresh();
            // Un refresh qui n'a pas pu etre ecrit laisse la session en memoire seulement.
            if (RefreshNonPersiste)
            {
                // The flag is rolled back so the session is not reported as persistent when only
                // the in-memory copy exists.
                sessionPersistante = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// La sentinelle designe "la preuve vient de l'appareil" et ne laisse
        /// jamais voir le mot du fichier. Sans preuve disponible, la valeur
        /// devient nulle et rien n'est envoye.
        /// </summary>
        private string PreuveAEnvoyer(string motDePasse, out bool parLAppareil)
        {
            // Only this exact sentinel, compared ordinally, asks for the device proof; any other
            // value is sent as typed.
            parLAppareil = string.Equals(motDePasse, "\u0001bbb-preuve-par-l-appareil", StringComparison.Ordinal);
            if (!parLAppareil) return motDePasse;
            // While a change is in doubt, the file's password may no longer be the server's, so it
            // is not sent at all.
            if (ChangementDeMotDePasseEnDoute)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_COMPTE_APPAREIL preuve-d-appareil=suspendue"
                    + " cause=changement-de-mot-de-passe-en-doute consequence=aucune-preuve-envoyee");
                return null;
            }
            string mot, raison;
            if (UI2CompteAppareil.TryPreuveDuFichierDAppareil(CompteCourant(), out mot, out raison))
            {
                return mot;
            }
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_COMPTE_APPAREIL preuve-d-appareil=indisponible"
                + " cause=" + raison + " consequence=aucune-preuve-envoyee");
            return null;
        }

        /// <summary>
        /// Une preuve d'appareil refusee ne vaut que si elle a ete envoyee.
        /// Un refus 401 reauthentication_required apres envoi note dans le
        /// fichier que le mot a deja change.
        /// </summary>
        private void PerimerSiLaPreuveDAppareilEstRefusee(bool parLAppareil, bool preuveEnvoyee, HttpResult reponse)
        {
            // The file is only marked when a device proof was really sent and the server answered;
            // a transport failure proves nothing.
            if (!parLAppareil || !preuveEnvoyee || reponse == null || reponse.ErreurDeTransport) return;
            if (reponse.Status != 401
                || !string.Equals(reponse.Failure, "reauthentication_required", StringComparison.Ordinal))
            {
                return;
            }
            // Une session encore vivante est persistee avant de noter le fichier.
            if (!SessionRompue && !string.IsNullOrEmpty(accessToken))
            {
                // The live session is persisted first so that marking the file as already changed
                // does not leave the player with no way back.
                PersisterLaSessionDuCompteDAppareil(CompteCourant());
            }
            string raison;
            // The outcome is ignored; a failure to record leaves the file as it was.
            UI2CompteAppareil.TryNoterUnMotDePasseDejaChange("preuve-refusee", out raison);
        }

        /// <summary>
        /// Choisit un mot de passe pour le compte courant, prouve par le
        /// fichier d'appareil. Une issue inconnue laisse le mot en doute et
        /// declenche sa verification par connexion.
        /// </summary>
        public void ChoisirUnMotDePasse(string nouveauMotDePasse, Action<UI2Auth.Resultat> fini)
        {
            StartCoroutine(EnFile(ChoixDuMotDePasseRoutine(nouveauMotDePasse, fini)));
        }

        private IEnumerator ChoixDuMotDePasseRoutine(string nouveauMotDePasse, Action<UI2Auth.Resultat> fini)
        {
            if (!PretAEnvoyer(fini)) yield break;
            // Choosing a password needs a live bearer session. A broken session is refused locally
            // without a request.
            if (string.IsNullOrEmpty(accessToken) || SessionRompue)
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, "no-session"), "choix-du-mot-de-passe");
                yield break;
            }
            // A second change is refused while the first one's outcome is unknown, because only
            // one password in doubt is kept in memory.
            if (ChangementDeMotDePasseEnDoute)
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.MotDePasseEnDoute, 0, "change-in-doubt"), "choix-du-mot-de-passe");
                yield break;
            }
            // Politique locale du nouveau mot de passe.
            UI2Auth.Motif politique = UI2Auth.JugerUnNouveauMotDePasse(nouveauMotDePasse);
            // The local policy is checked before any proof or persistence work, so a rejected
            // password leaves the file and session untouched.
            if (politique != UI2Auth.Motif.Ok)
            {
                Rendre(fini, UI2Auth.Resultat.Refus(politique, 0, "local-policy"), "choix-du-mot-de-passe");
                yield break;
            }
            string compte = CompteCourant();
            // This is a cheap availability check. The actual proof is read only after the session
            // is persisted.
            if (!UI2CompteAppareil.PreuveDuFichierDisponible(compte))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.PreuveDAppareilIndisponible, 0,
                    "device-proof-unavailable"), "choix-du-mot-de-passe");
                yield break;
            }

            // La session courante doit etre persistee avant la requete.
            if (!PersisterLaSessionDuCompteDAppareil(compte))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.DeconnexionIncomplete, 0, "session-not-persisted"), "choix-du-mot-de-passe");
                yield break;
            }

            string preuve, raison;
            if (!UI2CompteAppareil.TryPreuveDuFichierDAppareil(compte, out preuve, out raison))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.PreuveDAppareilIndisponible, 0,
                    "device-proof-unavailable:" + raison), "choix-du-mot-de-passe");
                yield break;
            }
            string nouveau = nouveauMotDePasse;
            // The file's password is sent as the current password; the player never types it.
            string corps = JsonUtility.ToJson(new ChoixDuMotDePasseRequest { new_password = nouveau, password = preuve });
            // The proof and the body are dropped as soon as they are no longer needed, so the
            // secret is not kept in these locals.
            preuve = null;
            HttpResult reponse = null;
            yield return Send("POST", "/auth/password", corps, accessToken, r => reponse = r);
            corps = null;
            ChoixDuMotDePasseReponse succes;
            // Success requires a 2xx answer with a body that parses and has password_set true. A
            // 2xx without it is treated as an unknown outcome below.
            if (reponse != null && reponse.Success && TryParse(reponse, out succes) && succes.password_set)
            {
                yield return NoterLeMotDePasseChoisi("mot-de-passe-choisi");
                Rendre(fini, UI2Auth.Resultat.Ok(), "choix-du-mot-de-passe");
                yield break;
            }
            // This call runs before the 401 check below so that a refused device proof marks the
            // file before the result is returned.
            PerimerSiLaPreuveDAppareilEstRefusee(true, true, reponse);
            if (reponse != null && !reponse.ErreurDeTransport
                && reponse.Status == 401
                && string.Equals(reponse.Failure, "reauthentication_required", StringComparison.Ordinal))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.PreuveDAppareilIndisponible, 0, reponse.Failure), "choix-du-mot-de-passe");
                yield break;
            }
            // A real refusal is returned as is. Only an unknown outcome keeps the new password in
            // memory for a later login check.
            if (IssueDuChoixInconnue(reponse))
            {
                // L'issue est inconnue : le nouveau mot reste seulement en
                // memoire vive, le temps de la verification par connexion.
                motDePasseEnDoute = nouveauMotDePasse;
                // The account is kept with the password in doubt so that the check's session
                // notice is tagged with the account that made the change.
                compteDuDoute = compte;
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_COMPTE_APPAREIL mot-de-passe=issue-inconnue"
                    + " statut=" + (reponse == null ? 0L : reponse.Status).ToString(CultureInfo.InvariantCulture)
                    + " consequence=verification-par-connexion");
                yield return LeverLeDouteRoutine(fini, "choix-du-mot-de-passe");
                yield break;
            }
            Rendre(fini, Refus(reponse, GenreDeGeste.Connexion), "choix-du-mot-de-passe");
        }

        /// <summary>
        /// L'issue est inconnue sans reponse, sur erreur de transport, statut
        /// nul, 408, 5xx, ou un 2xx qui n'a pas confirme le changement. Les
        /// autres reponses, dont 401 reauthentication_required, sont de vrais
        /// refus.
        /// </summary>
        private static bool IssueDuChoixInconnue(HttpResult reponse)
        {
            // A missing response, a transport error, or status zero or below means the request may
            // have reached the server.
            if (reponse == null || reponse.ErreurDeTransport || reponse.Status <= 0)
            {
                return true;
            }
            // A timeout, a 5xx answer, or a 2xx without confirmation leaves the change possibly
            // applied. For example, a 503 or a 200 with password_set false are both unknown.
            return reponse.Status == 408 || reponse.Status >= 500
                || (reponse.Status >= 200 && reponse.Status < 300);
        }

        /// <summary>
        /// Le mot vient d'etre choisi : le fichier le consigne, puis le compte
        /// est rafraichi.
        /// </summary>
        private IEnumerator NoterLeMotDePasseChoisi(string cause)
        {
            string raison;
            // A failure to record is only logged; the account refresh below still runs.
            if (!UI2CompteAppareil.TryNoterLeMotDePasseChoisi(cause, out raison))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_COMPTE_APPAREIL mot-de-passe=choisi"
                    + " fichier=non-note cause=" + raison);
            }
            yield return RafraichirLeCompte();
            UnityEngine.Debug.Log("[BBBUI2] UI2_COMPTE_APPAREIL mot-de-passe=choisi"
                + " cause=" + cause + " consequence=compte-ordinaire-session-persistee");
        }

        /// <summary>
        /// Un doute se leve en se connectant avec le mot en doute. Le compte
        /// vient du fichier, pas de l'affichage.
        /// </summary>
        public void VerifierLeMotDePasseEnDoute(Action<UI2Auth.Resultat> fini)
        {
            StartCoroutine(EnFile(VerifierLeMotDePasseEnDouteRoutine(fini)));
        }

        private IEnumerator VerifierLeMotDePasseEnDouteRoutine(Action<UI2Auth.Resultat> fini)
        {
            if (!PretAEnvoyer(fini)) yield break;
            // When there is nothing in doubt, this returns an error and does not try to log in, so
            // the current session is not disturbed.
            if (!ChangementDeMotDePasseEnDoute)
            {
                // Rien a lever ne doit fermer la session courante.
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.Inattendu, 0, CodeAucunDoute), "verification-du-mot-de-passe");
                yield break;
            }
            yield return LeverLeDouteRoutine(fini, "verification-du-mot-de-passe");
        }

        private IEnumerator LeverLeDouteRoutine(Action<UI2Auth.Resultat> fini, string geste)
        {
            var fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
            // An empty identifier in the file also makes the check impossible, because the login
            // is done on the file's identifier and not the displayed one.
            if (string.IsNullOrEmpty(motDePasseEnDoute) || fichier.Identifiant.Length == 0)
            {
                // Le mot n'est jamais persiste : sans lui, il n'y a rien a
                // verifier.
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.MotDePasseEnDoute, 0, "doubt-unverifiable"), geste);
                yield break;
            }

            string corps = JsonUtility.ToJson(new LoginRequest { identifier = fichier.Identifiant, password = motDePasseEnDoute });
            HttpResult reponse = null;
            // No bearer token is sent; this is a separate login used only to test the password in
            // doubt.
            yield return Send("POST", "/auth/login", corps, null, r => reponse = r);
            corps = null;
            SessionResponse session;
            if (TryParse(reponse, out session) && SessionValide(session))
            {
                UI2SuppressionAnnulee.NoterUneSessionRecue(session.deletion_request_cancelled,
                    "compte-appareil/verification-du-doute", compteDuDoute);
                // A successful login proves the new password was applied, so the doubt is cleared
                // before anything else.
                OublierLeMotDePasseEnDoute();
                // Cette session de verification n'est pas adoptee : elle est
                // fermee tout de suite.
                var acces = session.access_token;
                session = null;
                // The check's token is copied out and the session object dropped, so only the
                // logout keeps it. The current session is not replaced.
                yield return FermerLaSessionDeVerification(acces);
                acces = null;
                yield return NoterLeMotDePasseChoisi("doute-leve-applique");
                Rendre(fini, UI2Auth.Resultat.Ok(), geste);
                yield break;
            }
            // Only 401 invalid_credentials proves the change was not applied; other answers keep
            // the doubt.
            if (reponse != null && !reponse.ErreurDeTransport && reponse.Status == 401
                && string.Equals(reponse.Failure, "invalid_credentials", StringComparison.Ordinal))
            {
                // Le mot en doute n'ouvre pas le compte : le changement n'a
                // donc jamais eu lieu.
                OublierLeMotDePasseEnDoute();
                UnityEngine.Debug.Log("[BBBUI2] UI2_COMPTE_APPAREIL mot-de-passe=non-applique"
                    + " consequence=l-appareil-prouve-toujours");
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.MotDePasseNonEnregistre, 0, reponse.Failure), geste);
                yield break;
            }
            // Reseau coupe, serveur en erreur, ou refus non definitif : le
            // doute demeure et la session n'est pas touchee.
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_COMPTE_APPAREIL mot-de-passe=toujours-en-doute"
                + " statut=" + (reponse == null ? 0L : reponse.Status).ToString(CultureInfo.InvariantCulture)
                + " consequence=preuve-suspendue-deconnexion-refusee");
            // The server's Retry-After is passed on so the caller can space out the next check;
            // with no response it is zero.
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.MotDePasseEnDoute,
                reponse == null ? 0 : reponse.RetryAfter,
                FailureOf(reponse, "verification-sans-reponse")), geste);
        }

        /// <summary>
        /// Ferme une session de verification. Un 401 vaut fermeture ; tout
        /// autre echec est seulement journalise, la session expirera.
        /// </summary>
        private IEnumerator FermerLaSessionDeVerification(string acces)
        {
            if (string.IsNullOrEmpty(acces)) yield break;
            HttpResult reponse = null;
            yield return Send("POST", "/auth/logout", "{}", acces, r => reponse = r);
            // A 401 means the token is already invalid, so it counts as closed. With no response,
            // the check's session is left to expire.
            if (reponse == null || (!reponse.Success && reponse.Status != 401))
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_COMPTE_APPAREIL session-de-verification=non-fermee"
                    + " statut=" + (reponse == null ? 0L : reponse.Status).ToString(CultureInfo.InvariantCulture)
                    + " consequence=elle-expirera");
            }
        }

        /// <summary>
        /// Confirme le mot de passe du fichier par une connexion avec la
        /// saisie du joueur, sur l'identifiant du fichier.
        /// </summary>
        public void ConfirmerLeMotDePasse(string saisie, Action<UI2Auth.Resultat> fini)
        {
            StartCoroutine(EnFile(ConfirmationDuMotDePasseRoutine(saisie, fini)));
        }

        private IEnumerator ConfirmationDuMotDePasseRoutine(string saisie, Action<UI2Auth.Resultat> fini)
        {
            if (!PretAEnvoyer(fini)) yield break;
            var fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
            // This is refused when there is nothing to confirm or no file identifier, since the
            // login is made on the file's identifier.
            if (!MotDePasseAConfirmer || fichier.Identifiant.Length == 0)
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.Inattendu, 0, "nothing-to-confirm"), "confirmation-du-mot-de-passe");
                yield break;
            }
            // An empty input is refused locally without a request.
            if (string.IsNullOrEmpty(saisie))
            {
                Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.IdentifiantsRefuses, 0, "empty"), "confirmation-du-mot-de-passe");
                yield break;
            }
            string corps = JsonUtility.ToJson(new LoginRequest { identifier = fichier.Identifiant, password = saisie });
            HttpResult reponse = null;
            yield return Send("POST", "/auth/login", corps, null, r => reponse = r);
            corps = null;
            SessionResponse session;
            if (TryParse(reponse, out session) && SessionValide(session))
            {
                UI2SuppressionAnnulee.NoterUneSessionRecue(session.deletion_request_cancelled,
                    "compte-appareil/confirmation", CompteCourant());
                var acces = session.access_token;
                session = null;
                // The login only proves the password. Its session is closed and the current
                // session is kept.
                yield return FermerLaSessionDeVerification(acces);
                acces = null;
                string raison;
                // The account is refreshed only after the confirmation is written, so the
                // refreshed means include the confirmed password.
                if (!UI2CompteAppareil.TryConfirmerLeMotDePasseDuFichier("confirme-par-connexion", out raison))
                {
                    Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.Inattendu, 0,
                        "confirmation-not-recorded:" + raison), "confirmation-du-mot-de-passe");
                    yield break;
                }
                UnityEngine.Debug.Log("[BBBUI2] UI2_COMPTE_APPAREIL mot-de-passe=confirme"
                    + " consequence=moyen-de-revenir-connu");
                yield return RafraichirLeCompte();
                Rendre(fini, UI2Auth.Resultat.Ok(), "confirmation-du-mot-de-passe");
                yield break;
            }
            Rendre(fini, Refus(reponse, GenreDeGeste.Connexion), "confirmation-du-mot-de-passe");
        }

        /// <summary>
        /// Decide si le compte d'appareil peut se deconnecter : refus tant
        /// qu'un changement de mot est en doute ou qu'aucun autre moyen de
        /// revenir n'est connu ; sinon le fichier est rendu caduc.
        /// </summary>
        private System.Collections.IEnumerator DeciderLaDeconnexionDuCompteDAppareil(Action<UI2Auth.Resultat> verdict)
        {
            // This check comes before any file read: while the password is in doubt, the file may
            // be the only way back.
            if (ChangementDeMotDePasseEnDoute)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_COMPTE_APPAREIL deconnexion=refusee"
                    + " cause=changement-de-mot-de-passe-en-doute"
                    + " consequence=rien-n-est-touche-le-joueur-reste-connecte");
                verdict.Invoke(UI2Auth.Resultat.Refus(UI2Auth.Motif.DeconnexionSansAutreMoyen, 0, CodeDeconnexionEnDoute));
                yield break;
            }
            var fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
            // Sans session du compte d'appareil, rien ne retient la deconnexion.
            if (!SessionDuCompteDAppareil(fichier)) { verdict.Invoke(UI2Auth.Resultat.Ok()); yield break; }
            // Credentials pas encore lues : le compte est rafraichi avant de juger.
            var instantane = UI2Stubs.BackendSnapshot;
            if (instantane == null || !instantane.CredentialsLues)
            {
                // Without a base URL no refresh is possible, and the means are judged on what is
                // already known.
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    yield return RafraichirLeCompte();
                    // The file is read again because the refresh may have reconciled it.
                    fichier = UI2CompteAppareil.LireLEtatDuFichierDAppareil();
                }
            }
            var moyens = LireLesMoyens(fichier);
            if (!moyens.AutreQueLAppareil)
            {
                UnityEngine.Debug.Log("[BBBUI2] UI2_COMPTE_APPAREIL deconnexion=refusee"
                    + " cause=aucun-autre-moyen-connu"
                    + " fichier=" + fichier.MotDePasse.ToString()
                    + " credentials=" + (moyens.Lus ? "lues" : "inconnues")
                    + " consequence=rien-n-est-touche-le-joueur-reste-connecte");
                // Lecture impossible ET aucun fichier : rien n'est conclu.
                if (!moyens.Lus && !fichier.ConnexionAutomatique)
                {
                    verdict.Invoke(UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, "credentials-unknown"));
                    yield break;
                }
                // The code names the only known way back: the file alone, a file password that has
                // already changed and needs confirming, or no known way back.
                verdict.Invoke(UI2Auth.Resultat.Refus(UI2Auth.Motif.DeconnexionSansAutreMoyen, 0,
                    fichier.ConnexionAutomatique ? CodeDeconnexionFichierSeul
                    : fichier.MotDePasse == UI2CompteAppareil.MotDePasseDuFichier.DejaChange ? CodeDeconnexionAConfirmer
                    : CodeDeconnexionSansMoyenConnu));
                yield break;
            }
            bool connexionAutomatique = fichier.ConnexionAutomatique;
            // Un fichier qui se connecte encore tout seul doit etre rendu
            // caduc pour que la deconnexion soit complete.
            string raison;
            // A failure to make the file obsolete blocks logout only when the file still logs in
            // on its own; otherwise the logout goes ahead.
            if (!UI2CompteAppareil.TryRendreLeFichierCaduc("deconnexion", out raison)
                && connexionAutomatique)
            {
                verdict.Invoke(UI2Auth.Resultat.Refus(UI2Auth.Motif.DeconnexionIncomplete, 0,
                    "device-file:" + raison));
                yield break;
            }
            verdict.Invoke(UI2Auth.Resultat.Ok());
        }

        /// <summary>
        /// Requetes GET /me/combat-guide de cet ecran ; resultat
        /// publie via <see cref="UI2ConseilsCombat"/>.
        /// </summary>
        public bool LireLesConseilsCombat(string compte, int generation, int requete)
        {
            // False means nothing was queued, and the caller gets no RecevoirLecture for this
            // request.
            if (!isActiveAndEnabled || !SessionVivante) return false;
            StartCoroutine(EnFile(LireLesConseilsCombatRoutine(compte, generation, requete)));
            return true;
        }

        private IEnumerator LireLesConseilsCombatRoutine(string compte, int generation, int requete)
        {
            // A request that is no longer current still gets a failed reading, so the caller is
            // never left waiting.
            if (!PeutEnvoyerLesConseilsCombat(compte, generation, requete, false))
            {
                UI2ConseilsCombat.RecevoirLecture(compte, generation, requete, false, 0, null);
                yield break;
            }
            HttpResult reponse = null;
            yield return Get("/me/combat-guide", r => reponse = r);
            UI2ConseilsCombat.RecevoirLecture(compte, generation, requete,
                reponse != null && reponse.Success,
                reponse != null ? reponse.Status : 0,
                reponse != null ? reponse.Body : null);
        }

        public bool EcrireLesConseilsCombat(string compte, int generation, int requete, string action, string geste, bool activation)
        {
            if (!isActiveAndEnabled || !SessionVivante) return false;
            string corps = UI2ConseilsCombat.Corps(action, geste, activation);
            // A null body from Corps means the arguments were refused; nothing is queued.
            if (corps == null) return false;
            StartCoroutine(EnFile(EcrireLesConseilsCombatRoutine(compte, generation, requete, corps)));
            return true;
        }

        private IEnumerator EcrireLesConseilsCombatRoutine(string compte, int generation, int requete, string corps)
        {
            if (!PeutEnvoyerLesConseilsCombat(compte, generation, requete, true))
            {
                UI2ConseilsCombat.RenoncerALEcriture(compte, generation, requete);
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", "/me/combat-guide", corps, null,
                r => reponse = r, null);
            // When RecevoirEcriture returns false, the write is not followed by a re-read.
            if (!UI2ConseilsCombat.RecevoirEcriture(compte, generation, requete,
                reponse != null && reponse.Success,
                reponse != null ? reponse.Status : 0,
                reponse != null ? reponse.Body : null)) yield break;
            // L'etat ecrit n'est publie qu'apres une relecture aupres du
            // serveur, si la requete est toujours courante.
            if (!PeutEnvoyerLesConseilsCombat(compte, generation, requete, true))
            {
                UI2ConseilsCombat.RenoncerALEcriture(compte, generation, requete);
                yield break;
            }
            reponse = null;
            yield return Get("/me/combat-guide", r => reponse = r);
            UI2ConseilsCombat.RecevoirReconciliation(compte, generation, requete,
                reponse != null && reponse.Success,
                reponse != null ? reponse.Status : 0,
                reponse != null ? reponse.Body : null);
        }

        private bool PeutEnvoyerLesConseilsCombat(string compte, int generation, int requete, bool ecriture)
        {
            // La requete doit etre courante, la session vivante, et le compte
            // de la session en memoire, s'il est connu, doit etre celui-ci.
            return UI2ConseilsCombat.RequeteCourante(compte, generation, requete, ecriture)
                && SessionVivante
                && (string.IsNullOrEmpty(compteDeLaSessionEnMemoire)
                    || compteDeLaSessionEnMemoire == compte);
        }

        private static UI2Creation.Reponse VerdictDe(HttpResult reponse, string quoi)
        {
            // A transport failure is marked retryable so the caller keeps the idempotency key.
            if (reponse == null || reponse.ErreurDeTransport)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_CREATIONS " + quoi + " status=transport consequence=clef-conservee");
                return UI2Creation.Reponse.Echouee(reponse != null ? reponse.Failure : "network-error", true);
            }
            if (reponse.Success)
            {
                UI2CreationContrat.Instantane instantane;
                string erreur;
                // A 2xx whose body fails the strict contract read is a non-retryable failure, not
                // a success.
                if (!UI2CreationContrat.LireInstantane(reponse.Body, out instantane, out erreur))
                {
                    UI2LectureStricte.Journaliser(quoi, erreur);
                    return UI2Creation.Reponse.Echouee("dto:" + erreur, false);
                }
                return UI2Creation.Reponse.Aboutie(instantane);
            }
            // A missing failure code becomes empty so the log and the verdict never hold null.
            string refus = reponse.Failure ?? string.Empty;
            var verdict = new UI2Creation.Reponse
            {
                succes = false,
                transport = false,
                statut = reponse.Status,
                refus = refus,
                attenteSecondes = reponse.RetryAfter,
                introuvable = reponse.Status == 404,
                conflit = reponse.Status == 409
            };
            UnityEngine.Debug.LogWarning("[BBBUI2] UI2_CREATIONS " + quoi
                + " status=" + reponse.Status.ToString(CultureInfo.InvariantCulture)
                + " raison=" + (refus.Length > 0 ? refus : "(sans code)"));
            return verdict;
        }

        private static void Rendre(Action<UI2Creation.Reponse> fini, UI2Creation.Reponse verdict)
        {
            if (fini != null) fini(verdict);
        }

        public bool TryResoudreUneRouteDeLecture(string route, out string absolue, out string refus)
        {
            absolue = string.Empty;
            refus = string.Empty;
            if (string.IsNullOrEmpty(baseUrl))
            {
                refus = "base-absente";
                return false;
            }
            if (!UI2Loadout.GrammaireDeRouteRelativeConforme(route))
            {
                refus = "route-hors-grammaire";
                return false;
            }
            return TryResoudreLaRouteDuPaquet(baseUrl, route, out absolue, out refus);
        }

        public void SignerUneLecture(UnityWebRequest requete)
        {
            if (requete == null) return;
            if (!string.IsNullOrEmpty(accessToken))
            {
                requete.SetRequestHeader("Authorization", "Bearer " + accessToken);
            }
            if (!string.IsNullOrEmpty(deviceId))
            {
                requete.SetRequestHeader("X-SOLVEDEX-Device-ID", deviceId);
            }
            SolvedexCibleDuClient.Poser(requete);
            PoserLesCapacitesDeCreation(requete);
            // Redirects are turned off so the bearer token and device headers are never sent to
            // another address.
            requete.redirectLimit = 0;
        }

        internal void PoserLesCapacitesDeCreation(UnityWebRequest requete)
        {
            if (requete == null || string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(requete.url)) return;
            string racine = baseUrl.TrimEnd('/');
            // Capability headers are added only to requests under the client's own base URL.
            if (!requete.url.StartsWith(racine, StringComparison.Ordinal)) return;
            string capacites = UI2CreationContrat.CapacitesAAnnoncer(requete.method, requete.url.Substring(racine.Length), null);
            if (capacites != null)
            {
                requete.SetRequestHeader("X-SOLVEDEX-Creation-Features", capacites);
            }
        }

        /// <summary>Corps de l'admission. Le genre et l'emplacement viennent
        /// du sujet et de la categorie ; le palier est envoye sous sa forme
        /// lettre.</summary>
        private static string CorpsDAdmission(
            UI2Creation.Sujet sujet, string categorie, UI2Creation.Palier palier,
            string voeu, string nomPrive)
        {
            // Creature uses the first kind word; every other subject uses the second.
            var genre = sujet == UI2Creation.Sujet.Creature ? UI2CreationContrat.MotsDeGenre[0] : UI2CreationContrat.MotsDeGenre[1];
            // Une creature n'a pas d'emplacement : il est ecrit null, pas omis.
            string emplacement;
            // A creature has no slot, so it is written as JSON null and not left out.
            if (sujet == UI2Creation.Sujet.Creature)
                emplacement = "null";
            else
            {
                var place = UI2CreationContrat.EmplacementDeLaCategorie(categorie);
                // Emplacement.Aucun falls back to the first slot word. Any other value indexes the
                // table by its enum number.
                emplacement = "\"" + (place == UI2CreationContrat.Emplacement.Aucun
                    ? UI2CreationContrat.MotsDEmplacement[0]
                    : UI2CreationContrat.MotsDEmplacement[(int)place]) + "\"";
            }
            var corps = new StringBuilder(256);
            corps.Append("{\"kind\":\"").Append(genre).Append('"');
            corps.Append(",\"slot\":").Append(emplacement);
            corps.Append(",\"token_tier\":\"").Append(UI2Creation.Lettre(palier)).Append('"');
            corps.Append(",\"prompt\":").Append(Citer(voeu));
            // reserved_name est toujours emis : null sans nom prive.
            corps.Append(",\"reserved_name\":");
            // A null or empty private name is sent as JSON null.
            if (string.IsNullOrEmpty(nomPrive)) corps.Append("null");
            else corps.Append(Citer(nomPrive));
            corps.Append('}');
            return corps.ToString();
        }

        /// <summary>Cite une valeur en chaine JSON, caractere par caractere ;
        /// les caracteres de controle sont echappes en \uXXXX.</summary>
        private static string Citer(string valeur)
        {
            // A null value is quoted as an empty string, "".
            string source = valeur ?? string.Empty;
            var resultat = new StringBuilder(source.Length + 2);
            resultat.Append('"');
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                switch (c)
                {
                    case '"': resultat.Append("\\\""); break;
                    case '\\': resultat.Append("\\\\"); break;
                    case '\n': resultat.Append("\\n"); break;
                    case '\r': resultat.Append("\\r"); break;
                    case '\t': resultat.Append("\\t"); break;
                    default:
                        if (c < 0x20) resultat.Append("\\u").Append(((int)c).ToString("x4"));
                        else resultat.Append(c);
                        break;
                }
            }
            resultat.Append('"');
            return resultat.ToString();
        }

        private static string CorpsDeSelection(string candidatId, int revisionAttendue)
        {
            // ToString() uses the current culture here. For an int it gives plain digits except
            // where a culture changes the negative sign.
            return "{\"candidate_id\":" + Citer(candidatId)
                + ",\"expected_revision\":" + revisionAttendue.ToString() + "}";
        }

        /// <summary>Corps portant seulement la revision attendue.</summary>
        private static string CorpsDeRevision(int revisionAttendue)
        {
            return "{\"expected_revision\":" + revisionAttendue.ToString() + "}";
        }

        /// <summary>Corps du renommage : nom prive et revision attendue.</summary>
        private static string CorpsDeRenommage(string nomPrive, int revisionAttendue)
        {
            return "{\"private_name\":" + Citer(nomPrive)
                + ",\"expected_revision\":" + revisionAttendue.ToString() + "}";
        }

        /// <summary>Admission d'une creation. La clef est transmise telle
        /// quelle au serveur ; un echec est rendu explicitement.</summary>
        public void AdmettreUneCreation(
            string clef, UI2Creation.Sujet sujet, string categorie, UI2Creation.Palier palier,
            string voeu, string nomPrive, Action<UI2Creation.Reponse> fini)
        {
            StartCoroutine(EnFile(AdmissionRoutine(clef, sujet, categorie, palier, voeu, nomPrive, fini)));
        }

        private IEnumerator AdmissionRoutine(
            string clef, UI2Creation.Sujet sujet, string categorie, UI2Creation.Palier palier,
            string voeu, string nomPrive, Action<UI2Creation.Reponse> fini)
        {
            // A missing session is marked retryable, so the caller keeps the key for a later
            // admission.
            if (!SessionVivante)
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("session-absente", true));
                yield break;
            }
            HttpResult reponse = null;
            // The key goes to the server unchanged, so a retry with the same key can be matched to
            // the first try.
            yield return SendAvecRotation("POST", "/creations/v1",
                CorpsDAdmission(sujet, categorie, palier, voeu, nomPrive), clef,
                r => reponse = r, null);
            Rendre(fini, VerdictDe(reponse, "admission"));
        }

        public void RerollerUneCreation(string clef, string creationId, int revisionAttendue, Action<UI2Creation.Reponse> fini)
        {
            StartCoroutine(EnFile(MutationRoutine("reroll", "POST",
                UI2CreationContrat.RouteDuReroll(creationId),
                CorpsDeRevision(revisionAttendue), clef, creationId, fini)));
        }
    }
}
