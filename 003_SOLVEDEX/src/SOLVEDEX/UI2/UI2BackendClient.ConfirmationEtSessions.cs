/*
 * Runs the client's sign-in flows: confirming emailed codes, password login, guest sessions and
 * logout, with the mapping of failed HTTP replies to UI refusals. A code confirmation enters
 * through ConfirmationDeCodeRoutine or ConfirmationDeCodeAvecPorteur and ends in
 * ConfirmationDeCodeAvecDefi. That routine validates its inputs and builds a JSON body, may first
 * fetch a side guest session for a sign-up holder, and posts to the route of the flow. It retries
 * once after renewing the session, checks the success shape, records the attempt on the holder and
 * then applies the flow's effect. All routines share the client's tokens, account fields, sanction
 * flags, deviceId and baseUrl, and report back through Rendre with a gesture label.
 */
using System;
using System.Collections;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX.UI2;

public sealed partial class UI2BackendClient : MonoBehaviour, SOLVEDEX.CreationDerivatives.IContexteDesDerives, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures
{
    private static bool CorpsDeLaConfirmation(UI2Auth.Parcours parcours, string adresse, string code, string nouveauMotDePasse, UI2PorteurDeLiaison porteur, out string corps)
    {
        corps = string.Empty;
        string propre = (adresse ?? string.Empty).Trim();
        switch (UI2Auth.FormeDeLaConfirmation(parcours))
        {
            case UI2Auth.FormeDeConfirmation.CodeSeul:
                corps = JsonUtility.ToJson(new CodeCourrierRequest { code = code });
                return true;
            case UI2Auth.FormeDeConfirmation.AdresseCode:
                if (propre.Length == 0)
                {
                    return false;
                }

                corps = JsonUtility.ToJson(new ConfirmationDeConnexionParCodeRequest { email = propre, code = code });
                return true;
            case UI2Auth.FormeDeConfirmation.AdresseCodeNouveauMotDePasse:
                if (propre.Length == 0 || string.IsNullOrEmpty(nouveauMotDePasse))
                {
                    return false;
                }

                corps = JsonUtility.ToJson(new ConfirmationDeResetRequest { email = propre, code = code, new_password = nouveauMotDePasse });
                return true;
            case UI2Auth.FormeDeConfirmation.AdresseCodeMotDePasseEtCession:
                // For the cession form the email and password come from the holder, not from the
                // adresse argument, and the holder must be alive with a non-empty address.
                if (porteur == null || !porteur.Vivant || porteur.Adresse.Length == 0)
                {
                    return false;
                }

                corps = JsonUtility.ToJson(new ConfirmationDeLiaisonRequest { email = porteur.Adresse, code = code, password = porteur.MotDePasse, release_unverified_holder = porteur.CessionDemandee });
                return true;
            // Forms not handled here give false, which the caller reports as an EmailInvalide
            // refusal naming the flow.
            default:
                return false;
        }
    }

    /// <summary>
    /// Confirmation with no holder and no challenge; it only delegates.
    /// </summary>
    private IEnumerator ConfirmationDeCodeRoutine(UI2Auth.Parcours parcours, string adresse, string code, string nouveauMotDePasse, Action<UI2Auth.Resultat> fini)
    {
        yield return ConfirmationDeCodeAvecPorteur(parcours, adresse, code, nouveauMotDePasse, null, fini);
    }

    /// <summary>
    /// Adds a holder but no challenge.
    /// </summary>
    private IEnumerator ConfirmationDeCodeAvecPorteur(UI2Auth.Parcours parcours, string adresse, string code, string nouveauMotDePasse, UI2PorteurDeLiaison porteur, Action<UI2Auth.Resultat> fini)
    {
        yield return ConfirmationDeCodeAvecDefi(parcours, adresse, code, nouveauMotDePasse, porteur, null, fini);
    }

    /// <summary>
    /// Checks run from cheapest to costliest: challenge scope, base URL, route, holder, token, code
    /// format, password policy, then body. Each failed check reports through Rendre and stops
    /// before anything is sent.
    /// </summary>
    private IEnumerator ConfirmationDeCodeAvecDefi(UI2Auth.Parcours parcours, string adresse, string code, string nouveauMotDePasse, UI2PorteurDeLiaison porteur, UI2Auth.DefiDeCodePublic defi, Action<UI2Auth.Resultat> fini)
    {
        // A challenge issued for another flow or another address is refused here, before any
        // network call.
        if (defi != null && !defi.EstPour(parcours, adresse))
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.Inattendu, 0, "defi-de-code-hors-parcours"), "confirmation-de-code");
            yield break;
        }

        // An empty route makes RouteConnue report HorsLigne and stop.
        string route = RouteDuParcours(parcours, true);
        if (!PretAEnvoyer(fini) || !RouteConnue(route, parcours, fini, "confirmation-de-code") || !PorteurValable(parcours, porteur, fini, "confirmation-de-code"))
        {
            yield break;
        }

        // Public flows send no bearer. The others need either the holder's side token or
        // accessToken. A side session may still be fetched further down, so only the non-side case
        // needs accessToken to exist now.
        bool jetonRequis = !UI2Auth.ParcoursPublic(parcours);
        bool lateral = SessionLaterale(parcours, porteur);
        if (jetonRequis && !lateral && string.IsNullOrEmpty(accessToken))
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, "no-session"), "confirmation-de-code");
            yield break;
        }

        // The code is normalized to the length the flow expects. The normalized value, not the raw
        // input, goes into the body and the attempt key.
        if (!UI2Auth.NormaliserLeCode(code, UI2Auth.LongueurDuParcours(parcours), out var propre))
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.CodeRefuse, 0, "code-mal-forme"), "confirmation-de-code");
            yield break;
        }

        // A nonzero verdict from JugerUnNouveauMotDePasse rejects the password. The cession form
        // also checks the holder's password. The reason is MotDePasseAvecRetourALaLigne when
        // either password holds a line break, else MotDePasseTropFaible.
        if (((UI2Auth.ConfirmationExigeUnMotDePasse(parcours) && UI2Auth.JugerUnNouveauMotDePasse(nouveauMotDePasse) != 0) || (UI2Auth.FormeDeLaConfirmation(parcours) == UI2Auth.FormeDeConfirmation.AdresseCodeMotDePasseEtCession && porteur != null && UI2Auth.JugerUnNouveauMotDePasse(porteur.MotDePasse) != 0))) {
            var multilignes = UI2Auth.ContientUnRetourALaLigne(nouveauMotDePasse) || (porteur != null && UI2Auth.ContientUnRetourALaLigne(porteur.MotDePasse));
            Rendre(fini, UI2Auth.Resultat.Refus(multilignes ? UI2Auth.Motif.MotDePasseAvecRetourALaLigne : UI2Auth.Motif.MotDePasseTropFaible, 0, "mot-de-passe-hors-politique"), "confirmation-de-code");
            yield break;
        }

        if (!CorpsDeLaConfirmation(parcours, adresse, propre, nouveauMotDePasse, porteur, out string corps))
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.EmailInvalide, 0, "corps-incomplet-parcours-" + parcours), "confirmation-de-code");
            yield break;
        }

        // A non-empty challenge value replaces the body built above. Forgotten-password sends the
        // reset form with the new password and every other flow sends the login form.
        if (defi != null && !string.IsNullOrEmpty(defi.Valeur))
        {
            corps = parcours == UI2Auth.Parcours.MotDePasseOublie
                ? JsonUtility.ToJson(new ConfirmationDeResetAvecDefiRequest { email = adresse.Trim(), code = propre, new_password = nouveauMotDePasse, challenge = defi.Valeur })
                : JsonUtility.ToJson(new ConfirmationDeConnexionAvecDefiRequest { email = adresse.Trim(), code = propre, challenge = defi.Valeur });
        }

        // An attempt key is only taken from the holder when the flow demands one. Otherwise null
        // is passed to Send, and TenirLaTentative later does nothing.
        var clef = UI2Auth.ConfirmationExigeUneClef(parcours) && porteur != null ? porteur.ClefPourLaTentative(propre) : null;

        // lateral is only true with a holder, so porteur is non-null here. The side session is
        // fetched once, before the first send, and a failure there is returned as is.
        if (jetonRequis && lateral && !porteur.PorteUneSessionLaterale)
        {
            UI2Auth.Resultat obtention = UI2Auth.Resultat.Ok();
            yield return ObtenirLaSessionLaterale(porteur, valeur => obtention = valeur);
            if (!obtention.Reussi)
            {
                Rendre(fini, obtention, "confirmation-de-code session=laterale");
                yield break;
            }
        }

        HttpResult reponse = null;
        // The bearer is kept so a renewal can refresh against the exact token the server refused.
        var porteurEnvoye = Porteur(jetonRequis, lateral, porteur);
        yield return Send("POST", route, corps, porteurEnvoye, clef, value => reponse = value);

        // At most one retry. After a 401 session refusal on an eligible flow, the session is
        // renewed and the same body and key are sent again, with the bearer read afresh. A second
        // refusal falls through to the failure branch.
        if (DoitReprendreLaSession(parcours, reponse))
        {
            UI2Auth.Resultat reprise = UI2Auth.Resultat.Ok();
            yield return ReprendreLaSession(lateral, porteur, porteurEnvoye, valeur => reprise = valeur);
            if (!reprise.Reussi)
            {
                Rendre(fini, reprise, "confirmation-de-code reprise=echec");
                yield break;
            }

            reponse = null;
            yield return Send("POST", route, corps, Porteur(jetonRequis, lateral, porteur), clef, value => reponse = value);
        }

        // On a failed reply the attempt is suspended when the outcome is unknown (the server may
        // have used the code) and settled otherwise. RefusDeCode then classifies the failure.
        if (reponse == null || !reponse.Success)
        {
            TenirLaTentative(porteur, clef, propre, IssueInconnue(reponse));
            Rendre(fini, RefusDeCode(parcours, reponse), "confirmation-de-code");
            yield break;
        }

        // A success status with an unexpected shape still suspends the attempt, since the server
        // did answer positively.
        if (!ConfirmationConforme(parcours, reponse))
        {
            TenirLaTentative(porteur, clef, propre, true);
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.Inattendu, 0, "forme-de-succes-inattendue-statut-" + reponse.Status), "confirmation-de-code parcours=" + parcours);
            yield break;
        }

        TenirLaTentative(porteur, clef, propre, false);

        // When a code login's challenge died while the request was in flight, the valid session in
        // the reply is not adopted and the call reports abandonment.
        if (parcours == UI2Auth.Parcours.ConnexionParCode && defi != null && !defi.Vivant)
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.Inattendu, 0, "confirmation-de-code-abandonnee"), "confirmation-de-code");
            yield break;
        }

        // The challenge is emptied after use so its value is not sent with a later confirmation.
        if (defi != null)
        {
            defi.Vider();
        }

        switch (UI2Auth.EffetDeLaConfirmation(parcours))
        {
            case UI2Auth.EffetDeConfirmation.OuvreUneSession:
                // ConfirmationConforme already parsed and validated this session, so connectee is
                // filled. The account id is left empty so the published snapshot takes it from the
                // server.
                TryParse<SessionResponse>(reponse, out var connectee);
                UI2SuppressionAnnulee.NoterUneSessionRecue(connectee.deletion_request_cancelled, "modale/auth/email-login/confirm", null);
                sessionAccountId = string.Empty;
                sessionAccountType = "full";
                sessionPersistante = true;
                AdopterLesJetons(connectee.access_token, connectee.refresh_token);
                origineDeLaSession = OrigineDeSession.Autre;
                OublierLeMotDePasseEnDoute();
                yield return TerminerUneOuverture(fini, "full", "connexion-par-code");
                yield break;

            // Flows that update the current account only republish the snapshot with the current
            // account id and type.
            case UI2Auth.EffetDeConfirmation.NourritLaSessionCourante:
                yield return PublierLInstantane(sessionAccountId, sessionAccountType);
                break;

            case UI2Auth.EffetDeConfirmation.RevoqueLesSessions:
                OublierLaSessionRevoquee();
                break;

            case UI2Auth.EffetDeConfirmation.RemplaceLaSession:
                // The linked account replaces the current session. A sanction found while adopting
                // it is reported instead of success, and the replay flag is only logged.
                TryParse<LinkResponse>(reponse, out var relie);
                yield return AdopterLaSessionDeLiaison(relie.account_id, relie.account_type, relie.session, "liaison/auth/link/email/confirm");

                if (CompteSanctionne)
                {
                    Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.CompteSanctionne, 0, CodeDeSanction), "liaison");
                    yield break;
                }

                Rendre(fini, UI2Auth.Resultat.Ok(), "confirmation-de-code parcours=" + parcours + " replay=" + relie.idempotent_replay);
                yield break;
        }

        Rendre(fini, UI2Auth.Resultat.Ok(), "confirmation-de-code parcours=" + parcours);
    }

    /// <summary>
    /// Flows that need no holder pass. The others need a live holder, and a missing one is reported
    /// as HorsLigne.
    /// </summary>
    private static bool PorteurValable(UI2Auth.Parcours parcours, UI2PorteurDeLiaison porteur, Action<UI2Auth.Resultat> fini, string geste)
    {
        if (!UI2Auth.ParcoursExigeUnPorteur(parcours) || porteur != null && porteur.Vivant)
        {
            return true;
        }

        Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, "porteur-absent-parcours-" + parcours), geste);
        return false;
    }

    /// <summary>
    /// A side session only applies to a sign-up holder on a flow that requires a holder.
    /// </summary>
    private static bool SessionLaterale(UI2Auth.Parcours parcours, UI2PorteurDeLiaison porteur)
    {
        return porteur != null && porteur.Inscription && UI2Auth.ParcoursExigeUnPorteur(parcours);
    }

    /// <summary>
    /// Null when no bearer is needed, the holder's side token for side sessions, accessToken
    /// otherwise.
    /// </summary>
    private string Porteur(bool jetonRequis, bool lateral, UI2PorteurDeLiaison porteur) => jetonRequis ? lateral ? porteur.JetonLateral : accessToken : null;

    /// <summary>
    /// Only a 401 whose failure text UI2Auth classes as a session refusal, on a flow allowed to
    /// resume, triggers a renewal.
    /// </summary>
    private static bool DoitReprendreLaSession(UI2Auth.Parcours parcours, HttpResult reponse)
    {
        return reponse != null && !reponse.Success && reponse.Status == 401L && UI2Auth.EstUnRefusDeSession(reponse.Failure) && UI2Auth.ReprendLaSessionSurUnRefusDeSocle(parcours);
    }

    /// <summary>
    /// Side sessions are dropped and fetched again. Otherwise the refresh token is used if present,
    /// and without one obtenu stays false. A failed renewal reads ServeurInjoignable while
    /// SessionVivante still holds, else SessionExpiree.
    /// </summary>
    private IEnumerator ReprendreLaSession(bool lateral, UI2PorteurDeLiaison porteur, string porteurRefuse, Action<UI2Auth.Resultat> rendu)
    {
        if (lateral)
        {
            porteur.OublierLaSessionLaterale();
            yield return ObtenirLaSessionLaterale(porteur, rendu);
            yield break;
        }

        bool obtenu = false;
        if (!string.IsNullOrEmpty(refreshToken))
        {
            yield return RafraichirApresUnRefus(porteurRefuse, "(liaison)", valeur => obtenu = valeur);
        }

        rendu(obtenu
            ? UI2Auth.Resultat.Ok()
            : SessionVivante
                ? UI2Auth.Resultat.Refus(UI2Auth.Motif.ServeurInjoignable, 0, "refresh-en-panne")
                : UI2Auth.Resultat.Refus(UI2Auth.Motif.SessionExpiree, 0, "auth_session_invalid"));
    }

    /// <summary>
    /// Same guest exchange as InviteRoutine, but the token is only stored on the holder: the
    /// client's tokens, account fields and snapshot are left alone. The guest record is still
    /// persisted, and deviceId is only filled when empty.
    /// </summary>
    private IEnumerator ObtenirLaSessionLaterale(UI2PorteurDeLiaison porteur, Action<UI2Auth.Resultat> rendu)
    {
        if (!UI2CompteAppareil.PreparerLeGesteInvite(out var idMarche) || !UI2CompteAppareil.TryLoadOrCreateGuestIdentity(out var id, out var jeton, out idMarche))
        {
            rendu(UI2Auth.Resultat.Refus(MotifDeLIdentite(idMarche), 0, idMarche));
            yield break;
        }

        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = id;
        }

        HttpResult reponse = null;
        // With no stored device token, "{}" asks the server to create a guest. Otherwise the token
        // reconnects the existing guest, which is why refusals are classified as creation or
        // reconnection.
        var corps = string.IsNullOrEmpty(jeton) ? "{}" : JsonUtility.ToJson(new GuestRequest { device_token = jeton });
        yield return Send("POST", "/auth/guest", corps, null, value => reponse = value);

        if (!TryParse<GuestSessionResponse>(reponse, out var session) || !SessionValide(session))
        {
            bool creation = string.IsNullOrEmpty(jeton);
            rendu(creation ? Refus(reponse, true) : RefusDeReconnexion(reponse));
            yield break;
        }

        UI2SuppressionAnnulee.NoterUneSessionRecue(session.deletion_request_cancelled, "s-enregistrer/session-laterale", session.account_id);

        if (!UI2CompteAppareil.TryRecordGuestSession(session.account_id, session.device_token, out var cause))
        {
            Debug.LogWarning($"[BBBUI2] UI2_BACKEND_AUTH session=laterale persistence=failed cause={cause}");
        }

        porteur.PoserLaSessionLaterale(session.access_token);
        Debug.Log($"[BBBUI2] UI2_BACKEND_AUTH session=laterale etat=obtenue creation={(string.IsNullOrEmpty(jeton) ? 1 : 0)} consequence=ni-adoptee-ni-publiee");
        rendu(UI2Auth.Resultat.Ok());
    }

    /// <summary>
    /// Says whether the server may have acted. Null, transport errors and non-positive statuses are
    /// unknown, and statuses below 500 are known refusals. For 5xx, "email_service_unavailable"
    /// counts as known, so 503 with that text gives false and any other 5xx gives true.
    /// </summary>
    private static bool IssueInconnue(HttpResult reponse)
    {
        if (reponse == null || reponse.ErreurDeTransport || reponse.Status <= 0)
        {
            return true;
        }

        if (reponse.Status < 500)
        {
            return false;
        }

        return !string.Equals(reponse.Failure, "email_service_unavailable", StringComparison.Ordinal);
    }

    /// <summary>
    /// Without a holder or a key there is no attempt to track. Unknown outcomes suspend the attempt
    /// with its code, and known ones settle it.
    /// </summary>
    private static void TenirLaTentative(UI2PorteurDeLiaison porteur, string clef, string code, bool issueInconnue)
    {
        if (porteur == null || string.IsNullOrEmpty(clef))
        {
            return;
        }

        if (issueInconnue)
        {
            porteur.SuspendreLaTentative(clef, code);
        }
        else
        {
            porteur.SolderLaTentative();
        }
    }

    /// <summary>
    /// aChange and deDejaCeCompte are computed before the account fields are overwritten. A failure
    /// to forget the device guest session is only logged. A changed account republishes the
    /// snapshot, the same account only refreshes, and sanction handling runs last.
    /// </summary>
    private IEnumerator AdopterLaSessionDeLiaison(string compte, string typeDeCompte, SessionResponse session, string geste)
    {
        bool aChange = !string.Equals(sessionAccountId, compte, StringComparison.Ordinal) ||
                       !string.Equals(sessionAccountType, typeDeCompte, StringComparison.Ordinal);
        bool deDejaCeCompte = string.Equals(CompteCourant(), compte, StringComparison.Ordinal);

        if (!UI2CompteAppareil.OublierLaSession(out var cause))
        {
            Debug.LogWarning($"[BBBUI2] UI2_BACKEND_AUTH {geste}=oubli-invite-incomplet cause={cause}");
        }

        UI2SuppressionAnnulee.NoterUneSessionRecue(session.deletion_request_cancelled, geste, compte);

        sessionAccountId = compte;
        sessionAccountType = typeDeCompte;
        sessionPersistante = true;
        AdopterLesJetons(session.access_token, session.refresh_token, deDejaCeCompte, false, compte);

        if (aChange)
        {
            yield return PublierLInstantane(compte, typeDeCompte);
        }
        else
        {
            yield return RafraichirLeCompte();
        }

        yield return TraiterUneSanctionEventuelle(geste);
    }

    /// <summary>
    /// Accepted only for status 202 with a body whose accepted field parses as true.
    /// </summary>
    private static bool DemandeAcceptee(HttpResult reponse)
    {
        return reponse is { Status: 202L } && TryParse<DemandeDeCodeReponse>(reponse, out var demande) && demande.accepted;
    }

    /// <summary>
    /// Each flow has its own success shape: 200 with a verified account for address verification,
    /// 204 for forgotten-password, 200 with a valid session for code login and for linking. A null
    /// reply is never conformant, and other flows go to UI2Auth.NonDeclare with false.
    /// </summary>
    private static bool ConfirmationConforme(UI2Auth.Parcours parcours, HttpResult reponse)
    {
        if (reponse == null)
        {
            return false;
        }

        switch (parcours)
        {
            case UI2Auth.Parcours.VerificationAdresse:
                return reponse.Status == 200 && TryParse<VerificationConfirmeeReponse>(reponse, out var verifiee) && !string.IsNullOrEmpty(verifiee.account_id) && verifiee.email_verified;
            case UI2Auth.Parcours.MotDePasseOublie:
                return reponse.Status == 204;
            case UI2Auth.Parcours.ConnexionParCode:
                return reponse.Status == 200 && TryParse<SessionResponse>(reponse, out var session) && SessionValide(session);
            case UI2Auth.Parcours.LiaisonAdresse:
                // A link must return a valid server id, account type "full" and a valid embedded
                // session.
                return reponse.Status == 200 && TryParse<LinkResponse>(reponse, out var liee) && IdentifiantServeurValide(liee.account_id) && string.Equals(liee.account_type, "full", StringComparison.Ordinal) && SessionValide(liee.session);
            default:
                return UI2Auth.NonDeclare(nameof(ConfirmationConforme), parcours, false);
        }
    }

    private static bool ConfirmationNourritLaSessionCourante(UI2Auth.Parcours parcours) => UI2Auth.EffetDeLaConfirmation(parcours) == UI2Auth.EffetDeConfirmation.NourritLaSessionCourante;

    private static bool ConfirmationRevoqueLesSessions(UI2Auth.Parcours parcours) => UI2Auth.EffetDeLaConfirmation(parcours) == UI2Auth.EffetDeConfirmation.RevoqueLesSessions;

    /// <summary>
    /// Wipes the local session after a revoking confirmation. Tokens, refresh backoff, origin,
    /// sanction and account fields are cleared and the account session file is deleted. The file
    /// result is logged, not returned.
    /// </summary>
    private void OublierLaSessionRevoquee()
    {
        accessToken = null;
        refreshToken = null;
        porteDuRafraichissement.OublierLeRecul();

        SolvedexOnlineSessionAuthority.Revoquer("session-revoquee");
        FrontiereDeConnexion("session-revoquee");
        origineDeLaSession = OrigineDeSession.Aucune;
        OublierLeMotDePasseEnDoute();

        TypeDeCompte = string.Empty;
        CompteSanctionne = false;
        CodeDeSanction = string.Empty;
        sessionPersistante = false;
        sessionAccountId = string.Empty;
        sessionAccountType = string.Empty;
        RefreshNonPersiste = false;

        var jeton = UI2CompteAppareil.OublierLaSessionDeCompte(out var cause);
        UI2Stubs.AppliquerEchecBackend(SansSessionRaison);
        UI2Auth.SignalerUnChangement();
        Debug.Log($"[BBBUI2] UI2_BACKEND_AUTH geste=reset-confirme session=effacee-localement fichier={(jeton ? "supprime" : "ECHEC:" + cause)} consequence=le-titre-ne-peut-plus-lire-une-session-revoquee");
    }

    private static bool RouteConnue(string route, UI2Auth.Parcours parcours, Action<UI2Auth.Resultat> fini, string geste)
    {
        if (!string.IsNullOrEmpty(route))
        {
            return true;
        }

        Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, "route-absente-parcours-" + parcours), geste);
        return false;
    }

    /// <summary>
    /// A null reply counts as a transport failure with status 0. Device reachability and the
    /// Retry-After value go along to the flow-specific interpreter.
    /// </summary>
    private static UI2Auth.Resultat RefusDeCode(UI2Auth.Parcours parcours, HttpResult reponse)
    {
        long statut = reponse == null ? 0 : reponse.Status;
        string corps = reponse == null ? string.Empty : reponse.Failure;
        bool transport = reponse == null || reponse.ErreurDeTransport;
        bool lan = Application.internetReachability != NetworkReachability.NotReachable;
        return UI2Auth.Resultat.Refus(UI2Auth.InterpreterUnCode(parcours, statut, corps, transport, lan), reponse == null ? 0 : reponse.RetryAfter, corps);
    }

    /// <summary>
    /// The identifier is trimmed but the password is sent as typed. A valid session is adopted as a
    /// persistent full account whose origin is a typed password.
    /// </summary>
    private IEnumerator ConnexionRoutine(string identifiant, string motDePasse, Action<UI2Auth.Resultat> fini)
    {
        if (!PretAEnvoyer(fini))
        {
            yield break;
        }

        HttpResult reponse = null;
        var corps = JsonUtility.ToJson(new LoginRequest { identifier = (identifiant ?? string.Empty).Trim(), password = motDePasse });
        yield return Send("POST", "/auth/login", corps, null, value => reponse = value);

        if (!TryParse<SessionResponse>(reponse, out var session) || !SessionValide(session))
        {
            Rendre(fini, Refus(reponse, false), "connexion");
            yield break;
        }

        UI2SuppressionAnnulee.NoterUneSessionRecue(session.deletion_request_cancelled, "modale/auth/login", null);

        sessionAccountId = string.Empty;
        sessionAccountType = "full";
        sessionPersistante = true;
        AdopterLesJetons(session.access_token, session.refresh_token);

        origineDeLaSession = OrigineDeSession.MotDePasseTape;
        OublierLeMotDePasseEnDoute();

        yield return TerminerUneOuverture(fini, "full", "connexion");
    }

    /// <summary>
    /// Only the identity failure "identite-en-repli-tenue" maps to IdentiteMiseDeCoteImpossible;
    /// any other failure text gives HorsLigne.
    /// </summary>
    private static UI2Auth.Motif MotifDeLIdentite(string echec) => echec == "identite-en-repli-tenue" ? UI2Auth.Motif.IdentiteMiseDeCoteImpossible : UI2Auth.Motif.HorsLigne;

    /// <summary>
    /// Guest sign-in: the identity is prepared and loaded or created, then exchanged for a guest
    /// session. That session is adopted as non-persistent, recorded on the device, then published
    /// with the server's account id and type.
    /// </summary>
    private IEnumerator InviteRoutine(Action<UI2Auth.Resultat> fini)
    {
        if (!PretAEnvoyer(fini))
        {
            yield break;
        }

        if (!UI2CompteAppareil.PreparerLeGesteInvite(out var idMarche) || !UI2CompteAppareil.TryLoadOrCreateGuestIdentity(out var id, out var jeton, out idMarche))
        {
            Rendre(fini, UI2Auth.Resultat.Refus(MotifDeLIdentite(idMarche), 0, idMarche), "invite");
            yield break;
        }

        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = id;
        }

        HttpResult reponse = null;
        var corps = string.IsNullOrEmpty(jeton) ? "{}" : JsonUtility.ToJson(new GuestRequest { device_token = jeton });
        yield return Send("POST", "/auth/guest", corps, null, value => reponse = value);

        if (!TryParse<GuestSessionResponse>(reponse, out var session) || !SessionValide(session))
        {
            bool creation = string.IsNullOrEmpty(jeton);
            Rendre(fini, creation ? Refus(reponse, true) : RefusDeReconnexion(reponse), "invite creation=" + (creation ? 1 : 0));
            yield break;
        }

        UI2SuppressionAnnulee.NoterUneSessionRecue(session.deletion_request_cancelled, "geste/auth/guest", session.account_id);

        sessionPersistante = false;
        AdopterLesJetons(session.access_token, session.refresh_token, false, false, session.account_id);
        OublierLeMotDePasseEnDoute();

        // Failing to record the guest session is only logged; the session stays adopted for this
        // run.
        if (!UI2CompteAppareil.TryRecordGuestSession(session.account_id, session.device_token, out var cause))
        {
            Debug.LogWarning($"[BBBUI2] UI2_BACKEND_AUTH persistence=failed cause={cause}");
        }

        yield return PublierLInstantane(session.account_id, session.account_type);
        // A sanction is checked after publishing, and a sanctioned account is refused even though
        // the exchange worked.
        yield return TraiterUneSanctionEventuelle("invite");

        if (CompteSanctionne)
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.CompteSanctionne, 0, CodeDeSanction), "invite");
            yield break;
        }

        Rendre(fini, UI2Auth.Resultat.Ok(), "invite");
    }

    /// <summary>
    /// The device-account decision runs first and can block logout. The server is only asked when a
    /// token and base URL exist, and local state is cleared whatever it answers.
    /// </summary>
    private IEnumerator DeconnexionRoutine(Action<UI2Auth.Resultat> fini)
    {
        UI2Auth.Resultat decision = UI2Auth.Resultat.Ok();
        yield return DeciderLaDeconnexionDuCompteDAppareil(valeur => decision = valeur);
        if (!decision.Reussi)
        {
            Rendre(fini, decision, "deconnexion");
            yield break;
        }

        bool serveurConsulte = false;
        var consenti = false;
        if (!string.IsNullOrEmpty(accessToken) && !string.IsNullOrEmpty(baseUrl))
        {
            serveurConsulte = true;
            HttpResult reponse = null;
            yield return Send("POST", "/auth/logout", "{}", accessToken, value => reponse = value);
            // A 401 counts as consent, since the server no longer holds that session.
            consenti = reponse is { Success: true } || reponse is { Status: 401L };
            Debug.Log($"[BBBUI2] UI2_BACKEND_AUTH geste=deconnexion statut={(reponse == null ? 0L : reponse.Status)}");
        }

        accessToken = null;
        refreshToken = null;
        porteDuRafraichissement.OublierLeRecul();

        SolvedexOnlineSessionAuthority.Revoquer("deconnexion");
        FrontiereDeConnexion("deconnexion");
        origineDeLaSession = OrigineDeSession.Aucune;
        OublierLeMotDePasseEnDoute();

        TypeDeCompte = string.Empty;
        CompteSanctionne = false;
        CodeDeSanction = string.Empty;
        sessionPersistante = false;
        sessionAccountId = string.Empty;
        sessionAccountType = string.Empty;
        RefreshNonPersiste = false;
        var jeton = UI2CompteAppareil.OublierLaSession(out var cause);

        UI2Stubs.PurgerLeSocialSiLIdentiteChange(string.Empty);
        UI2Stubs.AppliquerEchecBackend(SansSessionRaison);
        UI2Auth.SignalerUnChangement();

        // A failed local wipe is reported before a missing server consent, so it takes precedence.
        if (!jeton)
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.DeconnexionIncomplete, 0, cause), "deconnexion");
            yield break;
        }

        if (serveurConsulte && !consenti)
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.DeconnexionSansServeur, 0, "logout-sans-reponse"), "deconnexion");
            yield break;
        }

        Rendre(fini, UI2Auth.Resultat.Ok(), "deconnexion");
    }

    /// <summary>
    /// Publishes with an empty account id and lets the snapshot carry the expected type, then
    /// handles any sanction. An unpersisted refresh token is only logged and the result is still
    /// Ok.
    /// </summary>
    private IEnumerator TerminerUneOuverture(Action<UI2Auth.Resultat> fini, string typeAttendu, string geste)
    {
        yield return PublierLInstantane(string.Empty, typeAttendu);
        yield return TraiterUneSanctionEventuelle(geste);

        if (CompteSanctionne)
        {
            Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.CompteSanctionne, 0, CodeDeSanction), geste);
            yield break;
        }

        if (RefreshNonPersiste)
        {
            Debug.LogWarning($"[BBBUI2] UI2_BACKEND_AUTH persistence=failed geste={geste} consequence=la-session-ne-survivra-pas-au-redemarrage");
        }

        Rendre(fini, UI2Auth.Resultat.Ok(), geste);
    }

    /// <summary>
    /// Closes a sanctioned session locally. The code is saved and both the flag and the code are
    /// set again after SansSession, so callers that test CompteSanctionne afterwards still see the
    /// sanction.
    /// </summary>
    private IEnumerator TraiterUneSanctionEventuelle(string geste)
    {
        if (!CompteSanctionne)
        {
            yield break;
        }

        Debug.LogWarning($"[BBBUI2] UI2_BACKEND_AUTH geste={geste} refus=compte-sanctionne code={CodeDeSanction} consequence=session-fermee-localement");
        UI2CompteAppareil.OublierLaSessionDeCompte(out _);

        var code = CodeDeSanction;
        yield return SansSession();
        CompteSanctionne = true;
        CodeDeSanction = code;
    }

    /// <summary>
    /// baseUrl is resolved on first use and stored in the field through the out argument. When
    /// resolution fails, the resolver's cause is reported, or "backend-not-configured" if it gave
    /// none.
    /// </summary>
    private bool PretAEnvoyer(Action<UI2Auth.Resultat> fini)
    {
        if (!string.IsNullOrEmpty(baseUrl))
        {
            return true;
        }

        if (TryResolveBaseUrl(out baseUrl, out _, out var cause))
        {
            return true;
        }

        Rendre(fini, UI2Auth.Resultat.Refus(UI2Auth.Motif.HorsLigne, 0, string.IsNullOrEmpty(cause) ? "backend-not-configured" : cause), "pre-envoi");
        return false;
    }

    private static UI2Auth.Resultat Refus(HttpResult reponse, bool creation) => Refus(reponse, creation ? GenreDeGeste.Creation : GenreDeGeste.Connexion);

    private static UI2Auth.Resultat RefusDeReconnexion(HttpResult reponse) => Refus(reponse, GenreDeGeste.ReconnexionInvitee);

    /// <summary>
    /// The gesture kind picks the interpreter. Creation and guest reconnection have their own
    /// readings of the same status, body, transport and reachability inputs, and plain login uses
    /// the general one.
    /// </summary>
    private static UI2Auth.Resultat Refus(HttpResult reponse, GenreDeGeste genre)
    {
        long statut = reponse == null ? 0 : reponse.Status;
        string corps = reponse == null ? string.Empty : reponse.Failure;
        bool transport = reponse == null || reponse.ErreurDeTransport;
        bool lan = Application.internetReachability != NetworkReachability.NotReachable;
        var motif = genre switch
        {
            GenreDeGeste.Creation => UI2Auth.InterpreterUneCreation(statut, corps, transport, lan),
            GenreDeGeste.ReconnexionInvitee => UI2Auth.InterpreterUneReconnexion(statut, corps, transport, lan),
            _ => UI2Auth.Interpreter(statut, corps, transport, lan),
        };
        return UI2Auth.Resultat.Refus(motif, reponse == null ? 0 : reponse.RetryAfter, corps);
    }
}
