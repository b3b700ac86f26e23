/*
 * Turns UI2 requests about creations, gallery visibility, studio creatures, derived packages, bot
 * training and party and social reads into backend HTTP calls, then hands each caller a typed
 * verdict. Most public entry points wrap a private coroutine in EnFile and start it. Each
 * coroutine checks SessionVivante, sends through SendAvecRotation or Get, captures the HttpResult
 * in a local through a delegate, and converts it before calling back. Two fields,
 * lectureDesCreaturesDeStudioEnVol and relectureDesCreaturesDeStudioNotee, allow only one studio
 * creature read at a time. The lecturesSociales dictionary holds per-route social read state tied
 * to the session generation. Derived packages go through EnFileDesPaquets and
 * CreationDerivativesTransport.Acquerir, with this instance serving as the IContexteDesDerives.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using SOLVEDEX.CreationDerivatives;

namespace SOLVEDEX.UI2
{
    /// Pont exclusif UI2 vers le backend existant.
    public sealed partial class UI2BackendClient : MonoBehaviour,
        SOLVEDEX.CreationDerivatives.IContexteDesDerives,
        UI2Paiement.ITransport,
        UI2ParcoursDePaiement.ITransport,
        UI2Paiement.ITransportDesFactures
    {
        /// <summary>
        /// Set by LireLesCreaturesDeStudio before its request and cleared in its finally block, so
        /// callers can see whether a studio creature read is under way.
        /// </summary>
        public bool LectureDesCreaturesDeStudioEnVol { get { return lectureDesCreaturesDeStudioEnVol; } }

        /// <summary>
        /// Sends the candidate id and the expected revision to the selection route. The clef goes
        /// to SendAvecRotation untouched, and MutationRoutine validates creationId before anything
        /// is sent.
        /// </summary>
        public void ElireUnCandidat(string clef, string creationId, string candidatId, int revisionAttendue,
            Action<UI2Creation.Reponse> fini)
        {
            StartCoroutine(EnFile(MutationRoutine("election", "POST",
                UI2CreationContrat.RouteDeLaSelection(creationId),
                CorpsDeSelection(candidatId, revisionAttendue), clef, creationId, fini)));
        }

        /// <summary>
        /// Cancelling sends only the expected revision, built by CorpsDeRevision, and gets the same
        /// session check, id check and verdict as the other mutations.
        /// </summary>
        public void AbandonnerUneCreation(string clef, string creationId, int revisionAttendue,
            Action<UI2Creation.Reponse> fini)
        {
            StartCoroutine(EnFile(MutationRoutine("annulation", "POST",
                UI2CreationContrat.RouteDeLAnnulation(creationId),
                CorpsDeRevision(revisionAttendue), clef, creationId, fini)));
        }

        /// <summary>
        /// Builds the JSON by string concatenation, and a null hash becomes an empty string before
        /// Citer sees it. For example, revision 3 with hash "ab" gives
        /// {"expected_revision":3,"package_hash":} followed by Citer("ab").
        /// </summary>
        private static string CorpsDAccord(int revisionAttendue, string empreinteDuPaquet)
        {
            return "{" + "\"expected_revision\":" + revisionAttendue.ToString() + ","
                + "\"package_hash\":" + Citer(empreinteDuPaquet ?? string.Empty) + "}";
        }

        /// <summary>
        /// Acceptance is the one creation mutation whose body carries the package hash as well as
        /// the expected revision.
        /// </summary>
        public void AccepterUneCreation(string clef, string creationId, int revisionAttendue,
            string empreinteDuPaquet, Action<UI2Creation.Reponse> fini)
        {
            StartCoroutine(EnFile(MutationRoutine("accord", "POST",
                UI2CreationContrat.RouteDeLAccord(creationId),
                CorpsDAccord(revisionAttendue, empreinteDuPaquet), clef, creationId, fini)));
        }

        /// <summary>
        /// Declining reuses the revision-only body that cancellation also sends.
        /// </summary>
        public void DeclinerUneCreation(string clef, string creationId, int revisionAttendue,
            Action<UI2Creation.Reponse> fini)
        {
            StartCoroutine(EnFile(MutationRoutine("refus-de-l-accord", "POST",
                UI2CreationContrat.RouteDuRefusDeLAccord(creationId),
                CorpsDeRevision(revisionAttendue), clef, creationId, fini)));
        }

        /// <summary>
        /// The private name and the revision are both encoded by CorpsDeRenommage; the id check
        /// still happens in MutationRoutine.
        /// </summary>
        public void RenommerUneCreation(string clef, string creationId, string nomPrive, int revisionAttendue,
            Action<UI2Creation.Reponse> fini)
        {
            StartCoroutine(EnFile(MutationRoutine("renommage", "POST",
                UI2CreationContrat.RouteDuNomPrive(creationId),
                CorpsDeRenommage(nomPrive, revisionAttendue), clef, creationId, fini)));
        }

        /// Publication et retrait sont les deux seules ecritures de la galerie.
        public void PublierUneCreation(string clef, string contenuId, bool publique,
            Action<UI2Creation.Reponse> fini)
        {
            // Publication skips MutationRoutine: it sends no body and no clef, and it checks the
            // content id through UI2Galerie's route builder instead of
            // IdentifiantDeCreationValide.
            StartCoroutine(EnFile(PublicationRoutine(clef, contenuId, publique, fini)));
        }

        private IEnumerator PublicationRoutine(string clef, string contenuId, bool publique,
            Action<UI2Creation.Reponse> fini)
        {
            // quoi only labels the log lines; the HTTP method itself comes from
            // MethodeDePublication(publique).
            string quoi = publique ? "publication" : "retrait";
            if (!SessionVivante)
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("session-absente", true));
                yield break;
            }
            string route = UI2Galerie.RouteDePublication(contenuId);
            // An empty route means RouteDePublication rejected contenuId, so nothing is sent. The
            // second flag here is false, while the missing-session case passes true.
            if (route.Length == 0)
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("contenu-hors-forme", false));
                yield break;
            }
            // Stays null unless SendAvecRotation calls the delegate, and VerdictDUnGeste reads
            // null as a transport failure with code "network-error".
            HttpResult reponse = null;
            yield return SendAvecRotation(UI2Galerie.MethodeDePublication(publique), route, null, null,
                delegate(HttpResult valeur) { reponse = valeur; });
            Rendre(fini, VerdictDUnGeste(reponse, quoi));
        }

        /// <summary>
        /// A null result or a transport error becomes Echouee with the failure code or
        /// "network-error". A success keeps only the status. Any other result becomes a refusal
        /// carrying the code, RetryAfter and introuvable for 404, with conflit set false. For
        /// example, a 404 with no code gives refus "", introuvable true, and a log line reading
        /// "raison=(sans code)".
        /// </summary>
        private static UI2Creation.Reponse VerdictDUnGeste(HttpResult reponse, string quoi)
        {
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Debug.LogWarning("[BBBUI2] UI2_CREATIONS " + quoi + " status=transport consequence=visibilite-non-posee");
                return UI2Creation.Reponse.Echouee(reponse != null ? reponse.Failure : "network-error", true);
            }
            if (reponse.Success) return new UI2Creation.Reponse { succes = true, statut = reponse.Status };
            string code = reponse.Failure ?? string.Empty;
            Debug.LogWarning("[BBBUI2] UI2_CREATIONS " + quoi + " status=" + reponse.Status
                + " raison=" + (code.Length > 0 ? code : "(sans code)"));
            return new UI2Creation.Reponse
            {
                succes = false, transport = false, statut = reponse.Status,
                refus = code, attenteSecondes = reponse.RetryAfter,
                introuvable = reponse.Status == 404, conflit = false
            };
        }

        /// <summary>
        /// Shared by the five creation mutations. It checks the session and then the creation id,
        /// sends method, route, body and clef, and lets VerdictDe build the reply passed to fini.
        /// </summary>
        private IEnumerator MutationRoutine(string quoi, string methode, string route, string corps,
            string clef, string creationId, Action<UI2Creation.Reponse> fini)
        {
            if (!SessionVivante)
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("session-absente", true));
                yield break;
            }
            // A malformed id never reaches the network; the caller gets "identifiant-hors-forme"
            // at once.
            if (!UI2CreationContrat.IdentifiantDeCreationValide(creationId))
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("identifiant-hors-forme", false));
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation(methode, route, corps, clef,
                delegate(HttpResult valeur) { reponse = valeur; });
            Rendre(fini, VerdictDe(reponse, quoi));
        }

        public void RelireUneCreation(string creationId, Action<UI2Creation.Reponse> fini)
        {
            // Reading one creation uses the creation-id route, so LectureRoutine also validates
            // the id.
            StartCoroutine(EnFile(LectureRoutine("relecture", UI2CreationContrat.RouteDe(creationId),
                creationId, fini)));
        }

        public void RelireParRequete(string clef, Action<UI2Creation.Reponse> fini)
        {
            // Passes string.Empty as creationId so LectureRoutine skips the id check; the clef
            // only shapes the route.
            StartCoroutine(EnFile(LectureRoutine("par-requete",
                UI2CreationContrat.RouteParRequete(clef), string.Empty, fini)));
        }

        private IEnumerator LectureRoutine(string quoi, string route, string creationId,
            Action<UI2Creation.Reponse> fini)
        {
            if (!SessionVivante)
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("session-absente", true));
                yield break;
            }
            // Length is read directly, so callers looking up by key pass string.Empty rather than
            // null, as RelireParRequete does.
            if (creationId.Length > 0 && !UI2CreationContrat.IdentifiantDeCreationValide(creationId))
            {
                Rendre(fini, UI2Creation.Reponse.Echouee("identifiant-hors-forme", false));
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation("GET", route, null, null,
                delegate(HttpResult valeur) { reponse = valeur; });
            Rendre(fini, VerdictDe(reponse, quoi));
        }

        public void LireLesDroitsDeCreation(Action<UI2CreationContrat.Droits> fini)
        {
            StartCoroutine(EnFile(DroitsDeCreationRoutine(fini)));
        }

        /// <summary>
        /// The caller gets default(Droits) in three cases: no session, a failed request, or a body
        /// LireLesDroits cannot parse. A default value therefore stands for capabilities that were
        /// not served.
        /// </summary>
        private IEnumerator DroitsDeCreationRoutine(Action<UI2CreationContrat.Droits> fini)
        {
            if (!SessionVivante)
            {
                if (fini != null) fini(default(UI2CreationContrat.Droits));
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation("GET", "/me/capabilities", null, null,
                delegate(HttpResult valeur) { reponse = valeur; });
            UI2CreationContrat.Droits droits;
            if (reponse == null || !reponse.Success || !UI2CreationContrat.LireLesDroits(reponse.Body, out droits))
            {
                Debug.Log("[BBBUI2] UI2_CREATIONS droits non servis status="
                    + (reponse != null ? reponse.Status.ToString() : "transport"));
                if (fini != null) fini(default(UI2CreationContrat.Droits));
                yield break;
            }
            if (fini != null) fini(droits);
        }

        public void RelireLePortefeuilleApresUneCreation(string cause)
        {
            // Does nothing without a live session; cause is used only in the log line.
            if (!SessionVivante) return;
            Debug.Log("[BBBUI2] UI2_CREATIONS relecture du portefeuille cause=" + cause);
            StartCoroutine(EnFile(RelireLePortefeuille()));
        }

        // --- Mes creations actives: un client et une route dediees a la liste.

        public void ListerMesCreations(string curseur, Action<UI2Creation.ReponseDeListe> fini)
        {
            // Paging goes through curseur inside RouteDeMesCreations; the active list below uses a
            // fixed route, and both share ListeSurLaRoute.
            StartCoroutine(EnFile(ListeRoutine(curseur, fini)));
        }

        public void ListerMesCreationsActives(Action<UI2Creation.ReponseDeListe> fini)
        {
            StartCoroutine(EnFile(ListeSurLaRoute(UI2CreationContrat.RouteDesActifs, fini)));
        }

        /// Le volume de la file et la mesure des formes; un echec rend (false, 0, null).
        public void LireLaFileDesCreations(Action<bool, int, Dictionary<string, int>> fini)
        {
            // The caller's fini is handed to FileRoutine, which decides which of its outcomes to
            // report.
            StartCoroutine(EnFile(FileRoutine(fini)));
        }

        /// <summary>
        /// Reports (false, 0, null) for no session, a transport error, a failed status or a body
        /// LireLaFile rejects. Otherwise it reports true with the parsed volume and shape counts.
        /// </summary>
        private IEnumerator FileRoutine(Action<bool, int, Dictionary<string, int>> fini)
        {
            if (!SessionVivante)
            {
                if (fini != null) fini(false, 0, null);
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation("GET", UI2CreationContrat.RouteDeLaFile, null, null,
                delegate(HttpResult valeur) { reponse = valeur; });
            // The request is still sent when fini is null; the result is simply dropped.
            if (fini == null) yield break;
            int volume;
            Dictionary<string, int> mesureDesFormes;
            if (reponse == null || reponse.ErreurDeTransport || !reponse.Success
                || !UI2CreationContrat.LireLaFile(reponse.Body, out volume, out mesureDesFormes))
            {
                fini(false, 0, null);
                yield break;
            }
            fini(true, volume, mesureDesFormes);
        }

        private IEnumerator ListeRoutine(string curseur, Action<UI2Creation.ReponseDeListe> fini)
        {
            // Contains no yield, so it builds the route immediately and returns ListeSurLaRoute's
            // enumerator as it is.
            return ListeSurLaRoute(UI2CreationContrat.RouteDeMesCreations(curseur), fini);
        }

        /// <summary>
        /// No session and transport errors set transport true, with "session-absente", the failure
        /// code or "network-error". A failed status sets only refus, using the code or "". A body
        /// LirePage rejects gives refus "dto:" plus ecart and is logged through UI2LectureStricte.
        /// Anything else succeeds with the page.
        /// </summary>
        private IEnumerator ListeSurLaRoute(string route, Action<UI2Creation.ReponseDeListe> fini)
        {
            if (!SessionVivante)
            {
                if (fini != null) fini(new UI2Creation.ReponseDeListe { transport = true, refus = "session-absente" });
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation("GET", route, null, null,
                delegate(HttpResult valeur) { reponse = valeur; });
            if (fini == null) yield break;
            if (reponse == null || reponse.ErreurDeTransport)
            {
                fini(new UI2Creation.ReponseDeListe { transport = true, refus = reponse != null ? reponse.Failure : "network-error" });
                yield break;
            }
            if (!reponse.Success)
            {
                Debug.LogWarning("[BBBUI2] UI2_CREATIONS liste status=" + reponse.Status
                    + " raison=" + (reponse.Failure ?? "(sans code)"));
                fini(new UI2Creation.ReponseDeListe { refus = reponse.Failure ?? string.Empty });
                yield break;
            }
            UI2CreationContrat.Page page;
            string ecart;
            // The "dto:" prefix added below keeps local parse gaps apart from server refusal
            // codes.
            if (!UI2CreationContrat.LirePage(reponse.Body, out page, out ecart))
            {
                UI2LectureStricte.Journaliser("liste", ecart);
                fini(new UI2Creation.ReponseDeListe { refus = "dto:" + ecart });
                yield break;
            }
            fini(new UI2Creation.ReponseDeListe { succes = true, page = page });
        }

        // --- Creatures du studio: un seul vol; une revision annoncee pendant le vol relance une lecture.

        public bool RelireLesCreaturesDeStudio(string raison)
        {
            // Returns false only when there is no session or the component is inactive. A true
            // result means a read was started or one already in flight covers this request.
            if (!SessionVivante || !isActiveAndEnabled) return false;
            // No second request is started while one is in flight. Only the exact reason
            // "revision-annoncee" asks for a follow-up read; any other reason is absorbed by the
            // current read.
            if (lectureDesCreaturesDeStudioEnVol)
            {
                if (string.Equals(raison, "revision-annoncee", StringComparison.Ordinal))
                    relectureDesCreaturesDeStudioNotee = true;
                return true;
            }
            // The source label becomes "relecture:" followed by the reason, or
            // "relecture:(aucune)" when the reason is null.
            StartCoroutine(LireLesCreaturesDeStudio("relecture:" + (raison ?? "(aucune)")));
            return true;
        }

        private void ReprendreLesCreaturesDeStudioSiDu()
        {
            // Resumes only when UI2CreaturesDeStudio has armed a resumption and DoitReprendre
            // agrees. The source records the current EchecsDeSuite count.
            if (!UI2CreaturesDeStudio.RepriseArmee || !RepriseDesCreaturesDeStudioDue()) return;
            StartCoroutine(LireLesCreaturesDeStudio("reprise:" + UI2CreaturesDeStudio.EchecsDeSuite.ToString()));
        }

        private bool RepriseDesCreaturesDeStudioDue()
        {
            return UI2CreaturesDeStudio.DoitReprendre(new UI2CreaturesDeStudio.ContexteDeReprise
            {
                sessionVivante = SessionVivante && isActiveAndEnabled,
                lectureEnVol = lectureDesCreaturesDeStudioEnVol,
                partieEnCours = UI2MiseAJour.EstUnePhaseDePartie(NetworkMenuSessionRuntime.Phase)
            });
        }

        private IEnumerator LireLesCreaturesDeStudio(string source)
        {
            // Checked again here because both RelireLesCreaturesDeStudio and the resumption path
            // start this coroutine; a duplicate start only logs and exits.
            if (lectureDesCreaturesDeStudioEnVol)
            {
                Debug.Log("[BBBUI2] UI2_CREATURES_DE_STUDIO source=" + (source ?? "(inconnue)")
                    + " lecture=couverte-par-le-vol-en-cours");
                yield break;
            }
            // Set before the first yield, so any start within the same frame already sees the
            // flag.
            lectureDesCreaturesDeStudioEnVol = true;
            UI2CreaturesDeStudio.NoterUneTentative();
            try
            {
                HttpResult resultat = null;
                yield return Get(AvecLaCoquille("/studio/creatures"),
                    delegate(HttpResult valeur) { resultat = valeur; });
                // A missing result is reported as failure with status 0, a null body and a
                // RetryAfter of 0.
                UI2CreaturesDeStudio.Recevoir(resultat != null && resultat.Success,
                    resultat != null ? resultat.Status : 0L,
                    resultat != null ? resultat.Body : null, source,
                    resultat != null ? resultat.RetryAfter : 0);
            }
            finally
            {
                // Cleared in finally so the flag is released whether the body completes or throws.
                lectureDesCreaturesDeStudioEnVol = false;
                if (relectureDesCreaturesDeStudioNotee)
                {
                    // The pending follow-up is consumed once and only started if the component is
                    // still active and the session still live; otherwise it is dropped. For
                    // example, an announced revision during a read leads to exactly one more read,
                    // with source "relecture:demande-pendant-le-vol".
                    relectureDesCreaturesDeStudioNotee = false;
                    if (isActiveAndEnabled && SessionVivante)
                        StartCoroutine(LireLesCreaturesDeStudio("relecture:demande-pendant-le-vol"));
                }
            }
        }

        // --- Contexte des derives.

        string IContexteDesDerives.BaseUrl { get { return baseUrl; } }

        string IContexteDesDerives.Jeton { get { return accessToken; } }

        void IContexteDesDerives.PoserLesEnTetes(UnityWebRequest requete, string chemin)
        {
            // Header order: the device id only when it is non-empty, then the client target, then
            // reader headers only for routes that read the reader, then creation capabilities, and
            // last the per-path policy fed with CoquilleAnnoncee.
            if (!string.IsNullOrEmpty(deviceId)) requete.SetRequestHeader("X-SOLVEDEX-Device-ID", deviceId);
            SolvedexCibleDuClient.Poser(requete);
            if (SolvedexRosterDeStudio.LaRouteLitLeLecteur(chemin)) SolvedexRosterDeStudio.PoserLesEnTetesDuLecteur(requete);
            PoserLesCapacitesDeCreation(requete);
            CreationDerivativesPolitique.PoserSiBesoin(requete, chemin, CoquilleAnnoncee);
        }

        /// <summary>
        /// Forwards the refused token and path to RafraichirApresUnRefus, so the derivative
        /// transport can refresh through this client's session.
        /// </summary>
        IEnumerator IContexteDesDerives.Rafraichir(string jetonRefuse, string chemin, Action<bool> fini)
        {
            return RafraichirApresUnRefus(jetonRefuse, chemin, fini);
        }

        public void AcquerirLeDeriveDePersonnage(UI2Loadout.PersonnageGenere personnage)
        {
            // Derived package work is wrapped by EnFileDesPaquets rather than EnFile.
            StartCoroutine(EnFileDesPaquets(DeriveDePersonnageRoutine(personnage)));
        }

        /// <summary>
        /// Every exit records an outcome. It is EnAttente "derive-sans-transport" for an invalid
        /// character or a missing token or base URL, Interrompu "cede" when DoitCeder holds, and
        /// Refuse "derive-route-hors-contrat" when no route exists. Otherwise the transport's issue
        /// is recorded, which is still null if Acquerir never called back.
        /// </summary>
        private IEnumerator DeriveDePersonnageRoutine(UI2Loadout.PersonnageGenere personnage)
        {
            string id = personnage.characterId;
            if (!personnage.Valide || string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(baseUrl))
            {
                UI2PaquetsDePersonnage.NoterLIssueDuDerive(personnage, new IssueDeDerive
                    { Etat = IssueDeDerive.Statut.EnAttente, Code = "derive-sans-transport" });
                yield break;
            }
            // Checked once before starting here; the Ceder lambda in the demand lets the transport
            // check again during the transfer.
            if (UI2PaquetsDePersonnage.DoitCeder(id))
            {
                UI2PaquetsDePersonnage.NoterLIssueDuDerive(personnage, new IssueDeDerive
                    { Etat = IssueDeDerive.Statut.Interrompu, Code = "cede" });
                yield break;
            }
            DemandeDeDerive demande = DemandeDuCorps(personnage, CompteCourant());
            if (demande == null)
            {
                UI2PaquetsDePersonnage.NoterLIssueDuDerive(personnage, new IssueDeDerive
                    { Etat = IssueDeDerive.Statut.Refuse, Code = "derive-route-hors-contrat" });
                yield break;
            }
            IssueDeDerive issue = null;
            yield return CreationDerivativesTransport.Acquerir(this, demande,
                delegate(IssueDeDerive valeur) { issue = valeur; });
            UI2PaquetsDePersonnage.NoterLIssueDuDerive(personnage, issue);
        }

        public void AcquerirLeDeriveDeCosmetique(UI2ContenuDescripteur descripteur)
        {
            StartCoroutine(EnFileDesPaquets(DeriveDeCosmetiqueRoutine(descripteur)));
        }

        private IEnumerator DeriveDeCosmetiqueRoutine(UI2ContenuDescripteur descripteur)
        {
            // Unlike the character path, there is no yield check before starting, and the demand
            // carries no Ceder or Progression.
            if (!descripteur.Valide || string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(baseUrl))
            {
                UI2PaquetsDeCosmetique.NoterLIssueDuDerive(descripteur, new IssueDeDerive
                    { Etat = IssueDeDerive.Statut.EnAttente, Code = "derive-sans-transport" });
                yield break;
            }
            DemandeDeDerive demande = DemandeDeLaPiece(descripteur, CompteCourant());
            if (demande == null)
            {
                UI2PaquetsDeCosmetique.NoterLIssueDuDerive(descripteur, new IssueDeDerive
                    { Etat = IssueDeDerive.Statut.Refuse, Code = "derive-route-hors-contrat" });
                yield break;
            }
            IssueDeDerive issue = null;
            yield return CreationDerivativesTransport.Acquerir(this, demande,
                delegate(IssueDeDerive valeur) { issue = valeur; });
            UI2PaquetsDeCosmetique.NoterLIssueDuDerive(descripteur, issue);
        }

        /// <summary>
        /// Returns null when RouteDuDescripteur gives no route for kind "creature". The lambdas
        /// capture id, so the yield, progress and gate checks are run per character at transfer
        /// time.
        /// </summary>
        public static DemandeDeDerive DemandeDuCorps(UI2Loadout.PersonnageGenere personnage, string compte)
        {
            string id = personnage.characterId;
            string route = CreationDerivativeDescripteur.RouteDuDescripteur("creature", id, personnage.packageUrl);
            if (route == null) return null;
            return new DemandeDeDerive
            {
                Sorte = "creature",
                Id = id,
                RouteDuDescripteur = route,
                EmpreinteProjetee = personnage.packageSha256,
                Ceder = () => UI2PaquetsDePersonnage.DoitCeder(id),
                Progression = octets => UI2PaquetsDePersonnage.NoterLaProgression(id, octets),
                Compte = compte,
                PorteDuTelechargement = () => UI2PaquetsDePersonnage.PorteDuPrechargement(id)
            };
        }

        public string CompteDesDerives { get { return CompteCourant(); } }

        /// <summary>
        /// The cosmetic demand sets only the download gate, which asks UI2GabaritsDeCreations about
        /// the public piece.
        /// </summary>
        public static DemandeDeDerive DemandeDeLaPiece(UI2ContenuDescripteur descripteur, string compte)
        {
            string id = descripteur.id;
            string route = CreationDerivativeDescripteur.RouteDuDescripteur("cosmetic", id, descripteur.packageUrl);
            if (route == null) return null;
            return new DemandeDeDerive
            {
                Sorte = "cosmetic",
                Id = id,
                RouteDuDescripteur = route,
                EmpreinteProjetee = descripteur.packageSha256,
                Compte = compte,
                PorteDuTelechargement = () => UI2GabaritsDeCreations.PorteDeLaPiecePublique(id)
            };
        }

        // --- Entrainement des bots.

        private IEnumerator LireLEntrainementDesBots(UI2BackendSnapshot snapshot)
        {
            // An account id is used only when the snapshot has loaded its account; otherwise the
            // empty string fails CompteValide and nothing is sent.
            string compte = snapshot != null && snapshot.AccountLoaded ? snapshot.AccountId : string.Empty;
            if (!UI2EntrainementDesBots.CompteValide(compte) || string.IsNullOrEmpty(accessToken)) yield break;
            // Waits for the coffre first, though AttendreLeCoffre can give up after its time limit
            // and let the read go on regardless.
            yield return AttendreLeCoffre("hydratation");
            string corps = UI2EntrainementDesBots.CorpsDeReaffirmation(compte);
            // When CorpsDeReaffirmation yields a body, the state is re-sent with PUT as
            // "reaffirm"; otherwise it is only read with GET as "lecture".
            string source = corps != null ? "reaffirm" : "lecture";
            HttpResult resultat = null;
            if (corps != null)
            {
                yield return SendAvecRotation("PUT", "/me/bot-training", corps, null,
                    delegate(HttpResult valeur) { resultat = valeur; });
            }
            else
            {
                yield return Get("/me/bot-training", delegate(HttpResult valeur) { resultat = valeur; });
            }
            // A missing result reaches Recevoir as failure with status 0 and a null body.
            UI2EntrainementDesBots.Recevoir(compte, source, resultat != null && resultat.Success,
                resultat != null ? resultat.Status : 0L, resultat != null ? resultat.Body : null);
        }

        public bool EcrireLEntrainementDesBots(string compte, string corps, string source)
        {
            // Returns false without queuing anything when the component is inactive or there is no
            // session.
            if (!isActiveAndEnabled || !SessionVivante) return false;
            StartCoroutine(EnFile(EcrireLEntrainementDesBotsRoutine(compte, corps, source)));
            return true;
        }

        private IEnumerator EcrireLEntrainementDesBotsRoutine(string compte, string corps, string source)
        {
            // The account must equal UI2EntrainementDesBots.CompteCourant and, when an in-memory
            // session account is held, that account as well. For example, with an empty in-memory
            // account, current "A" and compte "A", the write goes ahead.
            bool memeCompte = string.Equals(UI2EntrainementDesBots.CompteCourant, compte, StringComparison.Ordinal)
                && (compteDeLaSessionEnMemoire.Length == 0
                    || string.Equals(compteDeLaSessionEnMemoire, compte, StringComparison.Ordinal));
            if (string.IsNullOrEmpty(accessToken) || !memeCompte)
            {
                // A mismatch or a missing token ends the write through RenoncerALEcriture without
                // any request.
                UI2EntrainementDesBots.RenoncerALEcriture(source);
                yield break;
            }
            yield return AttendreLeCoffre("ecriture");
            HttpResult resultat = null;
            yield return SendAvecRotation("PUT", "/me/bot-training", corps, null,
                delegate(HttpResult valeur) { resultat = valeur; });
            // Recevoir's result decides whether the written state is read back; false stops here.
            if (!UI2EntrainementDesBots.Recevoir(compte, source, resultat != null && resultat.Success,
                resultat != null ? resultat.Status : 0L, resultat != null ? resultat.Body : null))
                yield break;
            HttpResult relue = null;
            // The read-back happens only if the account is still current and a token remains after
            // the PUT. Otherwise RecevoirLaRelecture receives a failure with status 0 and a null
            // body.
            if (string.Equals(UI2EntrainementDesBots.CompteCourant, compte, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(accessToken))
            {
                yield return Get("/me/bot-training", delegate(HttpResult valeur) { relue = valeur; });
            }
            UI2EntrainementDesBots.RecevoirLaRelecture(compte, relue != null && relue.Success,
                relue != null ? relue.Status : 0L, relue != null ? relue.Body : null);
        }

        /// <summary>
        /// Polls PreparerLeCoffre once per frame until it succeeds or BorneDuCoffreSecondes of real
        /// time pass. On timeout it logs and returns normally, so the caller goes on without the
        /// coffre.
        /// </summary>
        private static IEnumerator AttendreLeCoffre(string pour)
        {
            if (UI2EntrainementDesBots.PreparerLeCoffre()) yield break;
            float limite = Time.realtimeSinceStartup + BorneDuCoffreSecondes;
            while (!UI2EntrainementDesBots.PreparerLeCoffre())
            {
                if (Time.realtimeSinceStartup > limite)
                {
                    Debug.LogWarning("[BBBUI2] UI2_ENTRAINEMENT_BOTS coffre=pas-pret pour=" + pour
                        + " consequence=sans-copie");
                    yield break;
                }
                yield return null;
            }
        }

        private static void FrontiereDeConnexion(string motif)
        {
            // Drops any pending reaffirmation, with motif passed along.
            UI2EntrainementDesBots.OublierLaReaffirmation(motif);
        }

        // --- Lectures sociales: une lecture en vol par route et par generation de session.

        private void LireSocial(string route, Func<Action<UI2VerdictSocial>, IEnumerator> routine,
            Action<UI2VerdictSocial> fini)
        {
            // An entry from an earlier session generation is replaced whole, discarding its wait
            // window, callbacks and flags.
            int generation = UI2Stubs.GenerationDeSession;
            LectureSociale lecture;
            if (!lecturesSociales.TryGetValue(route, out lecture) || lecture.generation != generation)
            {
                lecture = new LectureSociale { generation = generation, route = route };
                lecturesSociales[route] = lecture;
            }
            // During the wait window the caller is refused at once with the stored reason and the
            // remaining seconds rounded up. For example, now 100.0 and pasAvant 102.3 give 3
            // seconds.
            if (Time.realtimeSinceStartupAsDouble < lecture.pasAvant)
            {
                Rendre(fini, UI2VerdictSocial.RefusAvecDelai(lecture.raison,
                    (int)Math.Ceiling(lecture.pasAvant - Time.realtimeSinceStartupAsDouble)));
                return;
            }
            // The callback is queued before the in-flight check, so a late caller joins the
            // current read's answer.
            if (fini != null) lecture.rappels.Add(fini);
            if (lecture.enVol)
            {
                // No second coroutine is started; a follow-up is only marked for when the current
                // read ends.
                lecture.relire = true;
                return;
            }
            lecture.enVol = true;
            StartCoroutine(EnFile(LireSocialRoutine(lecture, routine)));
        }

        private IEnumerator LireSocialRoutine(LectureSociale lecture,
            Func<Action<UI2VerdictSocial>, IEnumerator> routine)
        {
            // rendu makes fin act once, whether the routine calls it or the finally block does.
            bool rendu = false;
            Action<UI2VerdictSocial> fin = delegate(UI2VerdictSocial verdict)
            {
                if (rendu) return;
                rendu = true;
                lecture.enVol = false;
                // A verdict that arrives after the session generation changed is replaced by an
                // "account_required" refusal for every waiting callback.
                if (lecture.generation != UI2Stubs.GenerationDeSession)
                    verdict = UI2VerdictSocial.Refus("account_required", false);
                // The next wait window is now plus RetryAfter, clamped at zero, so a verdict
                // without a delay opens no window.
                lecture.pasAvant = Time.realtimeSinceStartupAsDouble + Math.Max(0, verdict.RetryAfter);
                lecture.raison = verdict.Raison;
                // Copied and cleared before the callbacks run, so a callback that calls LireSocial
                // again lands in a fresh list.
                Action<UI2VerdictSocial>[] rappels = lecture.rappels.ToArray();
                lecture.rappels.Clear();
                foreach (Action<UI2VerdictSocial> rappel in rappels) Rendre(rappel, verdict);
                if (lecture.relire && lecture.generation == UI2Stubs.GenerationDeSession)
                {
                    lecture.relire = false;
                    // The follow-up read is not run here; UI2SocialEnDirect is asked for a channel
                    // named from the route, and any unlisted route maps to "amis".
                    UI2SocialEnDirect.Demander(
                        lecture.route == "/me/party" ? "escouade"
                        : lecture.route == "/me/party/invitations" ? "escouade-invitations"
                        : lecture.route == "/me/invitations" ? "invitations"
                        : lecture.route == "/me/friends" ? "amis-presence"
                        : "amis");
                }
            };
            try
            {
                // If the generation has already changed, the finally block sends
                // "backend_unreachable", which fin then turns into "account_required".
                if (lecture.generation != UI2Stubs.GenerationDeSession) yield break;
                yield return routine(fin);
            }
            finally
            {
                // A routine that ends without answering still releases all callers, with a
                // retryable "backend_unreachable".
                if (!rendu) fin(UI2VerdictSocial.Refus("backend_unreachable", true));
            }
        }

        // --- Escouade.

        private void DemanderEscouade(string methode, string route, string cible, string clef,
            Action<UI2VerdictSocial> fini)
        {
            // Wraps the callback with a telemetry witness; party writes skip LireSocial, so every
            // call sends its own request.
            fini = UI2TelemetrieAccroches.TemoinSocial(UI2TelemetrieAccroches.ActionDEscouade(methode, route), fini);
            StartCoroutine(EnFile(RequeteEscouade(methode, route, cible, clef, fini)));
        }

        public void LireEscouade(Action<UI2VerdictSocial> fini)
        {
            // Party reads are merged per route by LireSocial; writes go through DemanderEscouade
            // instead.
            LireSocial("/me/party", retour => RequeteEscouade("GET", "/me/party", null, null, retour), fini);
        }

        public void LireInvitationsEscouade(Action<UI2VerdictSocial> fini)
        {
            LireSocial("/me/party/invitations",
                retour => RequeteEscouade("GET", "/me/party/invitations", null, null, retour), fini);
        }

        public void InviterDansEscouade(string cible, Action<UI2VerdictSocial> fini)
        {
            // Passes a null clef, leaving the send key to CommencerEnvoi.
            InviterDansEscouade(cible, null, fini);
        }

        public void InviterDansEscouade(string cible, string clef, Action<UI2VerdictSocial> fini)
        {
            string clefDEnvoi;
            UI2VerdictSocial refus;
            // CommencerEnvoi may refuse locally and supply the refusal; when it accepts,
            // clefDEnvoi becomes the request's clef.
            if (!UI2Escouade.CommencerEnvoi(cible, clef, Time.realtimeSinceStartupAsDouble, out clefDEnvoi, out refus))
            {
                Rendre(fini, refus);
                return;
            }
            int generation = UI2Stubs.GenerationDeSession;
            DemanderEscouade("POST", "/me/party/invitations", cible, clefDEnvoi, delegate(UI2VerdictSocial verdict)
            {
                // A verdict from an earlier session generation is dropped and fini is never
                // called.
                if (generation != UI2Stubs.GenerationDeSession) return;
                UI2Escouade.FinirEnvoi(cible, verdict, Time.realtimeSinceStartupAsDouble);
                Rendre(fini, verdict);
            });
        }

        public void AccepterInvitationEscouade(string id, Action<UI2VerdictSocial> fini)
        {
            RepondreInvitationEscouade(id, true, fini);
        }

        public void IgnorerInvitationEscouade(string id, Action<UI2VerdictSocial> fini)
        {
            RepondreInvitationEscouade(id, false, fini);
        }

        private void RepondreInvitationEscouade(string id, bool accepter, Action<UI2VerdictSocial> fini)
        {
            // Returns without calling fini when CommencerReponse declines the id.
            if (!UI2Escouade.CommencerReponse(id)) return;
            int generation = UI2Stubs.GenerationDeSession;
            // The id is URL-escaped and the route ends in /accept or /dismiss.
            DemanderEscouade("POST", "/me/party/invitations/" + Uri.EscapeDataString(id)
                + (accepter ? "/accept" : "/dismiss"), null, null, delegate(UI2VerdictSocial verdict)
            {
                if (generation != UI2Stubs.GenerationDeSession) return;
                UI2Escouade.FinirReponse(id);
                Rendre(fini, verdict);
            });
        }

        public void QuitterEscouade(Action<UI2VerdictSocial> fini)
        {
            // The voluntary departure is noted before the request and undone only on a failure
            // that is not retryable.
            UI2Escouade.NoterLeDepartVolontaire();
            int generation = UI2Stubs.GenerationDeSession;
            DemanderEscouade("DELETE", "/me/party", null, null, delegate(UI2VerdictSocial verdict)
            {
                if (generation != UI2Stubs.GenerationDeSession) return;
                if (!verdict.Reussi && !verdict.Retentable) UI2Escouade.AnnulerLeDepartVolontaire();
                Rendre(fini, verdict);
            });
        }

        public void ExpulserDeEscouade(string id, Action<UI2VerdictSocial> fini)
        {
            // A kick has no generation check; the caller's callback gets the verdict through the
            // telemetry wrapper alone.
            DemanderEscouade("DELETE", "/me/party/members/" + Uri.EscapeDataString(id), null, null, fini);
        }
    }
}
