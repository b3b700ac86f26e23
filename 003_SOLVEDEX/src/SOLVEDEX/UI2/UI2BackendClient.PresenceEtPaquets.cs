/*
 * Runs this client's social and package gestures as Unity coroutines: context presence, context
 * roster, public profiles, character package downloads, match closure and room chat. Each public
 * entry point starts a routine through EnFile, or through EnFileDesPaquets for packages, and
 * answers through a callback, usually with a UI2VerdictSocial. A routine checks the access token
 * and any needed capability before sending a request, parses the body with
 * UI2BackendContractParser, and stores the result in static UI2 state before reporting. A package
 * download reserves cache room, first tries the studio roster's public storage with a sha256
 * check, and otherwise falls back to the authenticated route, capped at 64 MiB with bounded 401
 * retries, before installing off the main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using SOLVEDEX.Online;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.UI2
{
    public sealed partial class UI2BackendClient : MonoBehaviour, UI2Paiement.ITransport, UI2ParcoursDePaiement.ITransport, UI2Paiement.ITransportDesFactures, SOLVEDEX.CreationDerivatives.IContexteDesDerives
    {
        /// <summary>
        /// Logs the gesture and its outcome, then records telemetry, then calls the callback if
        /// there is one. The server code is appended only to a failure that carries a non-empty
        /// code, so a success logs just "resultat=ok".
        /// </summary>
        private static void Rendre(Action<UI2Auth.Resultat> fini, UI2Auth.Resultat resultat, string geste)
        {
            Debug.Log("[BBBUI2] UI2_AUTH_GESTE geste=" + geste
                + " resultat=" + (resultat.Reussi ? "ok" : resultat.motif.ToString())
                + (resultat.Reussi || string.IsNullOrEmpty(resultat.CodeServeur) ? string.Empty
                    : " code=" + resultat.CodeServeur));
            UI2TelemetrieAccroches.GesteDAuthentification(geste, resultat.Reussi,
                resultat.CodeServeur, false);
            if (fini != null) fini(resultat);
        }
        public void PoserLaPresenceDeContexte(string codeDuSalon, string characterId,
            Action<UI2VerdictSocial> fini)
        {
            // The session generation is read now, when the call is made, so the queued routine can
            // tell whether the session changed while it waited.
            StartCoroutine(EnFile(PresenceDuSalonCourantRoutine(codeDuSalon, characterId, UI2Stubs.GenerationDeSession, fini)));
        }

        private IEnumerator PresenceDuSalonCourantRoutine(string codeDuSalon,
            string characterId, int generation, Action<UI2VerdictSocial> fini)
        {
            // Three guards must all hold: the generation is unchanged since queueing, the room
            // code equals the runtime lobby code (ordinal, case-sensitive), and the session is in
            // the Lobby phase. Any mismatch refuses with "geste-sans-salon" and sends nothing.
            if (generation != UI2Stubs.GenerationDeSession
                || !string.Equals(codeDuSalon, UI2Stubs.CodeDeLobbyRuntime, StringComparison.Ordinal)
                || NetworkMenuSessionRuntime.Phase
                    != NetworkMenuSessionRuntime.SessionPhase.Lobby)
            {
                Rendre(fini, UI2VerdictSocial.Refus("geste-sans-salon", false));
                yield break;
            }
            // The presence announcement is yielded inline, so this routine ends only when that
            // announcement has finished.
            yield return AnnoncerLaPresenceDeContexte(codeDuSalon, characterId, fini);
        }

        public void LireLeRosterDeContexte(Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(RosterDeContexteRoutine(fini)));
        }

        private IEnumerator RosterDeContexteRoutine(Action<UI2VerdictSocial> fini)
        {
            // Without a token or the "loadout_sharing" capability, the gesture is refused at once,
            // with the second Refus argument set to false and no request sent.
            if (string.IsNullOrEmpty(accessToken)
                || !UI2Capabilities.IsAvailable("loadout_sharing"))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", false));
                yield break;
            }
            HttpResult reponse = null;
            yield return SendAvecRotation("GET", "/contexts/roster", null, null, v => reponse = v);
            // A null result or a transport error gives "backend_unreachable". An HTTP failure uses
            // the service error code read from the body and falls back to "backend_unreachable"
            // when none can be read. Both cases pass true to Refus.
            if (reponse == null || reponse.ErreurDeTransport || !reponse.Success)
            {
                Rendre(fini, UI2VerdictSocial.Refus(
                    reponse == null || reponse.ErreurDeTransport
                        ? "backend_unreachable"
                        : SolvedexOnlineServicePrimitives.ReadServiceError(reponse.Body)
                          ?? "backend_unreachable", true));
                yield break;
            }
            List<UI2RosterDeContexte.Membre> sieges;
            string refus;
            // When the body does not parse, the verdict carries the parser's own refusal reason.
            if (!UI2BackendContractParser.ParseRosterDeContexte(reponse.Body, out sieges, out refus))
            {
                Rendre(fini, UI2VerdictSocial.Refus(refus, true));
                yield break;
            }
            // The arguments are evaluated before Poser runs, so SignatureDesSieges is computed
            // from the seats held before this update. The timestamp is real time since startup.
            UI2RosterDeContexte.Poser(sieges, Time.realtimeSinceStartupAsDouble,
                UI2RosterDeContexte.SignatureDesSieges());
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void LireLeProfilPublic(string solvedexId, Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(ProfilPublicRoutine(solvedexId, fini)));
        }

        private IEnumerator ProfilPublicRoutine(string solvedexId, Action<UI2VerdictSocial> fini)
        {
            // A null or whitespace-only id trims to empty and is refused with the same verdict as
            // a missing token.
            string compte = (solvedexId ?? string.Empty).Trim();
            if (compte.Length == 0 || string.IsNullOrEmpty(accessToken)
                || !UI2Capabilities.IsAvailable("loadout_sharing"))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", false));
                yield break;
            }
            HttpResult reponse = null;
            // The id is escaped into the path. For example, "a b/c" becomes
            // "/profiles/a%20b%2Fc/characters", so it cannot add path segments.
            yield return SendAvecRotation("GET", "/profiles/" + Uri.EscapeDataString(compte)
                + "/characters", null, null, v => reponse = v);
            // Unlike the roster, this path does not read the error body: every failed response
            // becomes a "backend_unreachable" refusal with true.
            if (reponse == null || reponse.ErreurDeTransport || !reponse.Success)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            string idLu;
            string nom;
            string ontPartageEncore;
            bool marqueDEntreprise;
            string refus;
            if (!UI2BackendContractParser.ParseProfilPublic(reponse.Body, out idLu, out nom,
                out ontPartageEncore, out marqueDEntreprise, out refus))
            {
                Rendre(fini, UI2VerdictSocial.Refus(refus, true));
                yield break;
            }
            // The profile in the response must have exactly the requested id. On a mismatch, the
            // loadouts cached under the returned id are forgotten and the gesture is refused, so
            // the response is never applied to the requested account.
            if (!string.Equals(idLu, compte, StringComparison.Ordinal))
            {
                UI2LoadoutsDAutrui.Oublier(idLu);
                Rendre(fini, UI2VerdictSocial.Refus("profil-identite-inattendue", false));
                yield break;
            }
            // The enterprise mark is recorded under the requested account, and only after the
            // identity check has passed.
            UI2Inspect.NoterLaMarque(compte, marqueDEntreprise);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        public void TelechargerLePaquetDePersonnage(UI2Loadout.PersonnageGenere personnage, Action<UI2VerdictSocial> fini)
        {
            // Package gestures use their own queue, separate from EnFile, so one download at a
            // time runs, independent of the other backend gestures.
            StartCoroutine(EnFileDesPaquets(PaquetDePersonnageRoutine(personnage, fini)));
        }

        // Les gestes de paquet se succèdent sans jamais se croiser. Un
        // clic continu ne sollicite donc jamais deux réceptions et un
        // seul cache temporaire actif.
        private IEnumerator EnFileDesPaquets(IEnumerator geste)
        {
            while (paquetEnCours) yield return null;
            // The flag is set right after the wait loop. Coroutines run on the main thread, so no
            // other gesture can set it between the check and this line. The finally clears it when
            // the wrapped gesture ends, which releases the next waiting gesture.
            paquetEnCours = true;
            try { yield return geste; }
            finally { paquetEnCours = false; }
        }

        private IEnumerator PaquetDePersonnageRoutine(UI2Loadout.PersonnageGenere personnage, Action<UI2VerdictSocial> fini)
        {
            // An invalid character, a missing token or a missing base URL is noted as a temporary
            // refusal for this package. The verdict passes false to Refus.
            if (!personnage.Valide || string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(baseUrl))
            {
                UI2PaquetsDePersonnage.NoterUnRefusTemporaire(personnage.characterId, personnage.packageSha256,
                    "paquet-sans-transport");
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", false));
                yield break;
            }
            // Un retour aux menus l'interrompt ; une demande postérieure
            // repart alors d'une source neuve, terminée ou repliée.
            if (UI2PaquetsDePersonnage.DoitCeder(personnage.characterId))
            {
                // The yield check is also made before any file or cache work, so a gesture queued
                // behind a return to the menus stops here and is noted as an interruption.
                UI2PaquetsDePersonnage.NoterUneInterruption(personnage.characterId, personnage.packageSha256);
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }

            // Tout passe par un dossier de réception unique, nommé par jeton
            // hexadécimal : jamais un nom saisi, jamais un chemin d'archive
            // ou identifiant brut en fragment.
            var racine = UI2PaquetsDePersonnage.Racine;
            // The receive folder takes its name from the first 12 hex characters of a fresh GUID,
            // for example ".telechargement-3f2a9c01b7de", and the archive is the same path plus
            // ".zip". Both are removed in the finally below.
            var reception = Path.Combine(racine, ".telechargement-" + Guid.NewGuid().ToString("N").Substring(0, 12));
            var archive = reception + ".zip";
            // If the cache root cannot be created, the refusal carries the exception type name,
            // for example "paquet-cache-inaccessible:UnauthorizedAccessException". No reservation
            // exists yet, so there is nothing else to release.
            try { Directory.CreateDirectory(racine); }
            catch (Exception e)
            {
                var refusLocal = "paquet-cache-inaccessible:" + e.GetType().Name;
                UI2PaquetsDePersonnage.NoterLeRefus(personnage.characterId,
                    personnage.packageSha256, refusLocal);
                Rendre(fini, UI2VerdictSocial.Refus(refusLocal, false));
                yield break;
            }

            // La route vient de l'envelope signée : elle est jointe à la
            // base de connexion et doit rester dans son origine et son
            // application.
            string cible;
            string refusOrigine;
            // The route is validated before any cache room is reserved. A rejection logs the URL
            // only in masked form and records the reason as a permanent refusal.
            if (!TryResoudreLaRouteDuPaquet(baseUrl, personnage.packageUrl, out cible, out refusOrigine))
            {
                Debug.LogWarning("[BBBUI2] UI2_LOADOUT_PAQUET_ORIGINE_REFUSEE"
                    + " id=" + personnage.characterId
                    + " url=" + UI2Loadout.MasquerUneUrl(personnage.packageUrl)
                    + " raison=" + refusOrigine);
                UI2PaquetsDePersonnage.NoterLeRefus(personnage.characterId, personnage.packageSha256, refusOrigine);
                Rendre(fini, UI2VerdictSocial.Refus(refusOrigine, false));
                yield break;
            }
            // When no receive slot is available, the cache's reason is recorded as a temporary
            // refusal. Once a slot is obtained, it is also held in reservationDuCache until the
            // finally releases it.
            var reservation = UI2CachePaquetsBorne.ReserverReception(out var refusCache);
            if (reservation == null)
            {
                UI2PaquetsDePersonnage.NoterUnRefusTemporaire(personnage.characterId,
                    personnage.packageSha256, refusCache);
                Rendre(fini, UI2VerdictSocial.Refus(refusCache, true));
                yield break;
            }
            // From here on, every exit path, including yield break and nested installs, goes
            // through the finally, which deletes the temporary files and disposes the reservation.
            reservationDuCache = reservation;
            try
            {
                string urlSignee;
                string shaAutoritairePersonnage;
                long plafondSignePersonnage;
                SolvedexTelechargementBorne.PolitiqueDeSchema schema;
                // The roster path is tried only when the studio roster lists a file for this
                // character and sha. It downloads from the signed URL with at most 2 attempts, a
                // first wait of 1.5 s, and an expected length equal to the signed cap.
                if (SolvedexRosterDeStudio.TryFichier(personnage.characterId,
                    personnage.packageSha256, out urlSignee, out shaAutoritairePersonnage,
                    out plafondSignePersonnage, out schema))
                {
                    // Le paquet se reçoit sur le stockage public, reprises
                    // bornées, et le sha256 autoritaire est vérifié sur les
                    // octets reçus.
                    var interrompuParLeRoster = false;
                    SolvedexTelechargementBorne.Resultat recuDuRoster = null;
                    var idDuRoster = personnage.characterId;
                    yield return SolvedexTelechargementBorne.RecevoirAvecReprises(
                        new SolvedexTelechargementBorne.Demande
                        {
                            UrlAbsolue = urlSignee, Destination = archive,
                            PlafondOctets = plafondSignePersonnage,
                            LongueurAttendue = plafondSignePersonnage,
                            InactiviteSecondes = ContentUpdateService.InactiviteDUnFichierSecondes,
                            Schema = schema,
                        },
                        essaisMax: 2, attenteInitialeSecondes: 1.5f,
                        progres: octets =>
                            UI2PaquetsDePersonnage.NoterLaProgression(idDuRoster, octets),
                        abandonDemande: () =>
                        {
                            // The abort callback is polled during the transfer. The flag separates
                            // an interruption from a transport failure, because both end the
                            // transfer without a successful result.
                            if (UI2PaquetsDePersonnage.DoitCeder(idDuRoster))
                            {
                                interrompuParLeRoster = true; return true;
                            }
                            return false;
                        },
                        fini: resultat => recuDuRoster = resultat);
                    // An interruption deletes the partial archive and is reported as a temporary
                    // refusal, without marking the roster storage as failed.
                    if (interrompuParLeRoster)
                    {
                        NettoyerLeFichier(archive);
                        UI2PaquetsDePersonnage.NoterUneInterruption(personnage.characterId, personnage.packageSha256);
                        Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                        yield break;
                    }
                    var shaDuRoster = false;
                    if (recuDuRoster != null && recuDuRoster.Reussi)
                    {
                        var archiveRecue = archive;
                        // The archive path is copied into a local variable and hashed on the
                        // thread pool while the coroutine yields each frame. A faulted task counts
                        // as a mismatch. The comparison ignores case, so upper- and lower-case hex
                        // digests both match.
                        var hachage = Task.Run(() =>
                            VerifiedContentStore.ComputeSha256(archiveRecue));
                        while (!hachage.IsCompleted) yield return null;
                        shaDuRoster = hachage.Status == TaskStatus.RanToCompletion
                            && string.Equals(hachage.Result, shaAutoritairePersonnage,
                                StringComparison.OrdinalIgnoreCase);
                    }
                    if (shaDuRoster)
                    {
                        Debug.Log("[BBBUI2] UI2_PAQUET_PERSONNAGE_ROSTER"
                            + " id=" + personnage.characterId
                            + " octets=" + plafondSignePersonnage
                            + " source=stockage-public");
                        // On a verified hash, the package is installed with depuisLeRoster true,
                        // and the authenticated route is never contacted.
                        yield return InstallerLePaquetRecu(personnage, racine, archive, reception, true, fini);
                        yield break;
                    }
                    // After a roster failure, a missing result or a retryable transport failure is
                    // recorded as a storage outage for the cache root. A final failure or a hash
                    // mismatch is recorded against this sha. Execution then falls through to the
                    // authenticated route below.
                    NettoyerLeFichier(archive);
                    if (recuDuRoster == null
                        || (!recuDuRoster.Reussi && recuDuRoster.Retentable))
                        SolvedexRosterDeStudio.NoterUnePanneDuStockage(racine,
                            "transport:" + (recuDuRoster != null
                                ? recuDuRoster.Echec : "-"));
                    else SolvedexRosterDeStudio.NoterUnEchec(personnage.packageSha256,
                        recuDuRoster.Reussi ? "empreinte-du-fichier-differente"
                            : "reception:" + recuDuRoster.Echec);
                    UI2PrechauffageDeStudio.NoterUnRepliSurLaRouteAvecCompte(
                        personnage.characterId);
                }
                // State for the route download loop. rotationFaite and rejeuSurAccesRemplaceFait
                // each allow one retry after a 401, so at most three requests are sent.
                long statut = 0;
                var transport = false;
                bool recepetionDepassee = false;
                ulong octetsReçus = 0;
                var rotationFaite = false;
                string motifDeTransfert = null; var retryAfterDuPaquet = 0;
                var rejeuSurAccesRemplaceFait = false;
                bool interrompuHorsDesMenus = false;
                while (true) // une seule rotation, jamais un second refus 401
                {
                // These are reset at the start of each attempt, so an overflow or a transfer
                // reason from an earlier 401 attempt does not carry into the retry.
                recepetionDepassee = false;
                motifDeTransfert = null;
                // The token is captured before sending, so a 401 can be judged against the token
                // actually sent, even if accessToken changes while the request is in flight.
                var accesEnvoye = accessToken;
                using (var requete = new UnityWebRequest(cible, "GET"))
                {
                    // LA RÉCEPTION EST BORNÉE DE BOUT EN BOUT.
                    var receptionBornee = new SolvedexReceptionFichierBornee(archive, 67108864);
                    requete.downloadHandler = receptionBornee;
                    // This break leaves the while loop, not just the using block: the request is
                    // disposed, and the download is treated as a transport failure.
                    if (receptionBornee.EcritureEchouee) { transport = true; break; }
                    // Redirects are not followed, so a 3xx reply ends with a non-2xx status and is
                    // refused below instead of reaching another host.
                    requete.redirectLimit = 0;
                    requete.SetRequestHeader("Authorization", "Bearer " + accesEnvoye);
                    if (!string.IsNullOrEmpty(deviceId))
                        requete.SetRequestHeader("X-SOLVEDEX-Device-ID", deviceId);
                    SolvedexCibleDuClient.Poser(requete);
                    PoserLesCapacitesDeCreation(requete);
                    // Reader headers are added only when the roster recognises the route as one
                    // that reads them.
                    if (SolvedexRosterDeStudio.LaRouteLitLeLecteur(personnage.packageUrl))
                        SolvedexRosterDeStudio.PoserLesEnTetesDuLecteur(requete);
                    SolvedexTransfertSurveille.Issue issue = null;
                    var suivie = requete;
                    var idDuSuivi = personnage.characterId;
                    // The content length is not known in advance (-1), so the cap is enforced by
                    // the handler, by the announced header and by the downloaded byte count.
                    yield return SolvedexTransfertSurveille.Envoyer(requete,
                        tailleConnue: -1L,
                        plafondDeReception: 67108864,
                        abandonDemande: () =>
                        {
                            // Les octets retirés par ce foyer vont dans la pastille :
                            // l'état correspond au paquet de CE personnage, jamais
                            // cumulé avec un autre fichier du dossier.
                            UI2PaquetsDePersonnage.NoterLaProgression(
                                idDuSuivi, (long)suivie.downloadedBytes);
                            // A return to the menus aborts the transfer and sets its own flag, so
                            // it is reported as an interruption rather than as a failure.
                            if (UI2PaquetsDePersonnage.DoitCeder(idDuSuivi))
                            { interrompuHorsDesMenus = true; return true; }
                            // For example, a "Content-Length: 70000000" header exceeds 67108864
                            // and aborts at once. Without the header, the abort happens as soon as
                            // downloadedBytes passes the cap.
                            if (!recepetionDepassee)
                            {
                                // Borne secondaire légère : Content-Length annoncé
                                // hors plafond est recoupé à l'instant, sans
                                // attendre la fin du corps.
                                var longueurAnnoncee = suivie.GetResponseHeader("Content-Length");
                                long longueur;
                                if (!string.IsNullOrEmpty(longueurAnnoncee)
                                    && long.TryParse(longueurAnnoncee, NumberStyles.Integer,
                                        CultureInfo.InvariantCulture, out longueur)
                                    && longueur > 67108864)
                                    recepetionDepassee = true;
                                else if (suivie.downloadedBytes > 67108864)
                                    recepetionDepassee = true;
                            }
                            return recepetionDepassee; // recoupe immédiat : pas de 64 Mio à charge
                        },
                        fini: v => issue = v);
                    // A non-null reason means the watchdog ended the transfer. It is logged here
                    // and later treated as a transport failure.
                    motifDeTransfert = SolvedexTransfertSurveille.Motif(issue);
                    if (motifDeTransfert != null)
                        Debug.LogWarning("[BBBUI2] UI2_LOADOUT_PAQUET_TRANSFERT"
                            + " id=" + personnage.characterId
                            + " motif=" + motifDeTransfert + " "
                            + SolvedexTransfertSurveille.Decrire(issue));
                    octetsReçus = requete.downloadedBytes;
                    // The handler's own overflow flag is combined with the callback's, so either
                    // way of exceeding the cap is caught.
                    recepetionDepassee = recepetionDepassee || receptionBornee.Depassee;
                    statut = requete.responseCode;
                    // Contrat de défense : 503 capacity-saturated et 429 rate-limited
                    // annoncent un repli borné.
                    retryAfterDuPaquet = (statut == 429 || statut == 503)
                        ? LireRetryAfter(requete) : 0;
                    // A transport failure is a write failure in the handler, a connection or
                    // data-processing error, or no HTTP status at all (0 or less).
                    transport = receptionBornee.EcritureEchouee
                        || requete.result == UnityWebRequest.Result.ConnectionError
                        || requete.result == UnityWebRequest.Result.DataProcessingError
                        || statut <= 0;
                }
                // A 401 is retried only when the transfer was neither interrupted nor oversized.
                if (!interrompuHorsDesMenus && !recepetionDepassee && statut == 401)
                {
                    var sourceQuiARefuse = accesEnvoye;
                    // This separates a 401 aimed at a token that has already been replaced from
                    // one aimed at the current token. Each case has its own one-time retry flag.
                    var accesRempalceAuRefus = SolvedexOnlineSessionAuthority.UnRefusVisUnAccesRemplace(
                        sourceQuiARefuse, accessToken);
                    if (accesRempalceAuRefus ? !rejeuSurAccesRemplaceFait : !rotationFaite)
                    {
                        if (accesRempalceAuRefus) rejeuSurAccesRemplaceFait = true;
                        else rotationFaite = true;
                        // The partial archive is deleted before the refresh, so the next attempt
                        // starts from an empty file.
                        NettoyerLeFichier(archive);
                        var rotationDuPaquet = false;
                        yield return RafraichirApresUnRefus(
                            sourceQuiARefuse, "UI2_PAQUET_PERSONNAGE",
                            p => rotationDuPaquet = p);
                        // The loop restarts only if the refresh reported success and a token
                        // exists. Otherwise it breaks with status 401, which the status check
                        // below refuses.
                        if (rotationDuPaquet && !string.IsNullOrEmpty(accessToken)) continue;
                    }
                }
                break;
                }
                // The checks run in a fixed order: interruption, then size, then transport or
                // status. An interrupted oversized transfer is therefore reported as an
                // interruption.
                if (interrompuHorsDesMenus)
                {
                    NettoyerLeFichier(archive);
                    UI2PaquetsDePersonnage.NoterUneInterruption(personnage.characterId, personnage.packageSha256);
                    Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                    yield break;
                }
                // The byte count is checked as well as the flag, so an overflow missed by both the
                // callback and the handler is still refused.
                if (recepetionDepassee || octetsReçus > 67108864UL)
                {
                    NettoyerLeFichier(archive);
                    Debug.LogWarning("[BBBUI2] UI2_LOADOUT_PAQUET_REFUSE"
                        + " id=" + personnage.characterId
                        + " raison=paquet-trop-gros-en-reception"
                        + " octets=" + octetsReçus + " plafond=" + 67108864);
                    UI2PaquetsDePersonnage.NoterLeRefus(personnage.characterId, personnage.packageSha256,
                        "paquet-trop-gros-en-reception");
                    Rendre(fini, UI2VerdictSocial.Refus("paquet-trop-gros-en-reception", false));
                    yield break;
                }
                // Any watchdog reason, transport error or status outside 200–299 ends here after
                // deleting the archive.
                if (transport || motifDeTransfert != null || statut < 200 || statut >= 300)
                {
                    NettoyerLeFichier(archive);
                    // The failure text comes first from the watchdog reason, then
                    // "backend_unreachable" for a transport error, else the status, for example
                    // "paquet-refuse:404".
                    var echec = motifDeTransfert
                        ?? (transport ? "backend_unreachable" : "paquet-refuse:" + statut);
                    // A watchdog reason is counted as a transport error when deciding whether the
                    // refusal is temporary.
                    if (motifDeTransfert != null) transport = true;
                    // RefusTemporaire decides from the transport flag and the status. Temporary
                    // refusals also carry the Retry-After seconds read earlier.
                    var repli = UI2PaquetsDePersonnage.RefusTemporaire(transport, statut);
                    if (repli)
                    {
                        UI2PaquetsDePersonnage.NoterUnRefusTemporaire(personnage.characterId,
                            personnage.packageSha256, echec, retryAfterDuPaquet);
                    }
                    else
                    {
                        UI2PaquetsDePersonnage.NoterLeRefus(personnage.characterId, personnage.packageSha256,
                            echec);
                    }
                    Rendre(fini, UI2VerdictSocial.Refus(echec, repli));
                    yield break;
                }
                // A 2xx reply with no overflow is installed with depuisLeRoster false.
                yield return InstallerLePaquetRecu(personnage, racine, archive, reception, false, fini);
            }
            finally
            {
                // The finally runs on every exit. Deleting files the install step already removed
                // is harmless, because the cleanup helpers check for existence and ignore errors.
                NettoyerLeFichier(archive);
                NettoyerLeDossier(reception);
                reservation.Dispose();
                // The field is cleared only while it still refers to this reservation, so a
                // different reservation stored there is left in place.
                if (ReferenceEquals(reservationDuCache, reservation)) reservationDuCache = null;
            }
        }

        // Décompactage et lecture des octets interviennent hors du fil
        // principal. Le rappel applique seulement un verdict et redevient sur
        // le fil Unity pour exposer l'état au foyer.
        private IEnumerator InstallerLePaquetRecu(UI2Loadout.PersonnageGenere personnage,
            string racine, string archive, string reception, bool depuisLeRoster, Action<UI2VerdictSocial> fini)
        {
            // An empty failure text means no error so far. dossier stays empty unless the install
            // returns a folder.
            var echec = string.Empty;
            var echecTemporaire = false;
            var dossier = string.Empty;
            // Copies locales : jamais de capture d'instance dans le travail
            // hors fil.
            var empreinteAttendue = personnage.packageSha256;
            var identifiantDuPaquet = personnage.characterId;
            // The install runs on the thread pool. Only local strings are passed to it, and the
            // coroutine polls for completion each frame.
            var travail = Task.Run(() => UI2PaquetsDePersonnage.InstallerLArchiveRecue(
                racine, archive, reception, empreinteAttendue, identifiantDuPaquet));
            while (!travail.IsCompleted) yield return null;
            // A task that completed but returned null falls to the failure branch without an
            // exception.
            if (travail.Status == TaskStatus.RanToCompletion && travail.Result != null)
            {
                dossier = travail.Result.dossier ?? string.Empty;
                Debug.Log("[BBBUI2] UI2_PAQUET_PERSONNAGE_INSTALLE"
                    + " id=" + identifiantDuPaquet
                    + " travailMs=" + travail.Result.millisecondes.ToString("0", CultureInfo.InvariantCulture)
                    + " fil=hors-principal pompe=libre");
            }
            else
            {
                // A faulted task is reduced to its base exception. A cancelled task has none and
                // uses an OperationCanceledException in its place.
                var erreur = travail.Exception != null
                    ? travail.Exception.GetBaseException() : new OperationCanceledException("installation-annulee");
                // File-system contention (IOException or UnauthorizedAccessException) counts as
                // temporary: "paquet-cache-occupe". Any other exception is permanent, for example
                // "paquet-invalide:InvalidDataException".
                echecTemporaire = erreur is IOException || erreur is UnauthorizedAccessException;
                echec = echecTemporaire ? "paquet-cache-occupe" : "paquet-invalide:" + erreur.GetType().Name;
            }
            // The temporary archive and receive folder are removed whether or not the install
            // succeeded.
            NettoyerLeFichier(archive);
            NettoyerLeDossier(reception);
            // A failure is either an error text or a completed install that returned no folder.
            if (echec.Length > 0 || string.IsNullOrEmpty(dossier))
            {
                // An install failure for a roster-sourced package is recorded against its sha in
                // the roster and is always treated as temporary for this character.
                if (depuisLeRoster)
                {
                    SolvedexRosterDeStudio.NoterUnEchec(personnage.packageSha256,
                        "installation:" + echec);
                    // Le contenu reçu signé n'a juste pas lu en ce lieu :
                    // jamais une accusation d'intégrité ni un abandon du
                    // personnage portés au verdict signé commun.
                    echecTemporaire = true;
                }
                if (echecTemporaire)
                {
                    UI2PaquetsDePersonnage.NoterUnRefusTemporaire(personnage.characterId,
                        personnage.packageSha256, echec);
                }
                else
                {
                    // A permanent refusal with no error text is recorded as "paquet-non-installe".
                    UI2PaquetsDePersonnage.NoterLeRefus(personnage.characterId, personnage.packageSha256,
                        echec.Length > 0 ? echec : "paquet-non-installe");
                }
                // Le refus est un verdict typé : l'utilisateur le lit,
                // personne ne constate de panne réseau inexistante.
                Rendre(fini, UI2VerdictSocial.Refus(
                    echecTemporaire ? echec : "paquet-invalide", echecTemporaire));
                yield break;
            }
            // Only a non-empty folder reaches this line, and it is recorded as this package's
            // installed location.
            UI2PaquetsDePersonnage.NoterLArrivee(personnage.characterId, personnage.packageSha256, dossier);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        // Borne dure de la route servie par l'autorité : elle vient d'un
        // envelope signé et doit rester dans l'application du Backend.
        // La concaténation au texte absolu valide préserve le chemin de base
        // et refuse toute échappée.
        public static bool TryResoudreLaRouteDuPaquet(string racine, string route,
            out string absolue, out string refus)
        {
            // Both outputs start empty, so every false return leaves absolue empty.
            absolue = string.Empty; refus = string.Empty;
            Uri basePresentation;
            if (!Uri.TryCreate(racine, UriKind.Absolute, out basePresentation))
            { refus = "paquet-base-invalide"; return false; }
            Uri destination;
            if (!Uri.TryCreate(racine + route, UriKind.Absolute, out destination))
            { refus = "paquet-url-invalide"; return false; }
            // Scheme and host are compared without case, and the port must match exactly,
            // including a default port implied by the scheme.
            if (!string.Equals(destination.Scheme, basePresentation.Scheme, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(destination.Host, basePresentation.Host, StringComparison.OrdinalIgnoreCase)
                || destination.Port != basePresentation.Port)
            { refus = "paquet-origine-etrangere"; return false; }
            // L'application préserve son chemin : une route servie par le
            // domaine nu hors du préfixe de base ne peut rien échapper.
            var prefixe = basePresentation.AbsolutePath.TrimEnd('/');
            if (prefixe.Length > 0
                && !destination.AbsolutePath.StartsWith(prefixe + "/", StringComparison.Ordinal))
            { refus = "paquet-hors-application"; return false; }
            // Ni requête, ni fragment, ni identité en URL : jamais de
            // déplacement d'un jeton ou d'une identité lisible.
            if (!string.IsNullOrEmpty(destination.Query)
                || !string.IsNullOrEmpty(destination.Fragment)
                || !string.IsNullOrEmpty(destination.UserInfo))
            { refus = "paquet-url-hors-contrat"; return false; }
            // The normalised, escaped absolute form is what gets requested.
            absolue = destination.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// Best-effort deletion: a missing file or any exception is ignored, so the cleanup can run
        /// from finally blocks without throwing.
        /// </summary>
        private static void NettoyerLeFichier(string chemin)
        {
            try { if (File.Exists(chemin)) File.Delete(chemin); } catch (Exception) { }
        }

        /// <summary>
        /// Recursive, best-effort folder removal. Errors are swallowed for the same reason.
        /// </summary>
        private static void NettoyerLeDossier(string chemin)
        {
            try { if (Directory.Exists(chemin)) Directory.Delete(chemin, true); }
            catch (Exception) { }
        }


        // Route de lecture de la fermeture d'un match. Aucun secret ni jeton
        // n'y apparaît ; le matchId est un identifiant d'objet métier.
        public static string RouteDeLaFermeture(string matchId) =>
            "/matches/" + Uri.EscapeDataString(matchId ?? string.Empty) + "/closure";

        // Le rappel transmet la raison quand une fermeture explicite a été
        // lue ; (false, "") sinon. Un jeton absent répond aussitôt sans
        // verdict.
        public void LireLaFermetureDuMatch(string matchId, Action<bool, string> fini)
        {
            // The match closure request goes through the general EnFile queue, not the package
            // queue.
            StartCoroutine(EnFile(FermetureDuMatchRoutine(matchId, fini)));
        }

        private IEnumerator FermetureDuMatchRoutine(string matchId, Action<bool, string> fini)
        {
            // The trimmed id is used both to build the route and as the id the response must
            // match.
            string id = (matchId ?? string.Empty).Trim();
            if (id.Length == 0 || string.IsNullOrEmpty(accessToken))
            {
                RendreLaFermeture(fini, false, string.Empty);
                yield break;
            }
            HttpResult reponse = null;
            // Unlike the social gestures, this read uses Get rather than SendAvecRotation.
            yield return Get(RouteDeLaFermeture(id), v => reponse = v);
            if (reponse == null || reponse.ErreurDeTransport || !reponse.Success)
            {
                RendreLaFermeture(fini, false, string.Empty);
                yield break;
            }
            string raison;
            // A body that cannot be read or that names another match gives the same (false, "")
            // answer as a failed request.
            if (!LireLaFermeture(reponse.Body, id, out raison))
            {
                RendreLaFermeture(fini, false, string.Empty);
                yield break;
            }
            RendreLaFermeture(fini, true, raison);
        }

        // Corps attendu : seuls match_id et reason sont lus. match_id doit
        // égaler la demande — une réponse pour un autre match est ignorée.
        // JSON illisible : repli identique.
        internal static bool LireLaFermeture(string corps, string matchIdAttendu, out string raison)
        {
            raison = string.Empty;
            // JsonUtility throws on malformed JSON. That case is caught and treated like an empty
            // body.
            if (string.IsNullOrEmpty(corps)) return false;
            FermetureDuMatchWire fermeture;
            try { fermeture = JsonUtility.FromJson<FermetureDuMatchWire>(corps); }
            catch (Exception) { return false; }
            // Both ids are trimmed and compared ordinally. For example, " m1 " matches "m1", but
            // "M1" does not.
            if (fermeture == null
                || !string.Equals((fermeture.match_id ?? string.Empty).Trim(),
                    (matchIdAttendu ?? string.Empty).Trim(), StringComparison.Ordinal))
                return false;
            // The reason is trimmed and can be empty even when the function returns true.
            raison = (fermeture.reason ?? string.Empty).Trim();
            return true;
        }

        private static void RendreLaFermeture(Action<bool, string> fini, bool repondu, string raison)
        {
            // Exceptions thrown by the callback are caught and logged by type name only, so they
            // never escape into the coroutine.
            if (fini == null) return;
            try { fini(repondu, raison); }
            catch (Exception e)
            {
                Debug.LogWarning("[BBBUI2] UI2_FERMETURE_DU_MATCH rappel=echec type="
                    + e.GetType().Name);
            }
        }

        // La sortie est notée localement d'abord ; le serveur n'est prévenu
        // que si une présence vivait et qu'un jeton existe.
        public void QuitterLaPresenceDeContexte(Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(SortieDeContexteRoutine(fini)));
        }

        private IEnumerator SortieDeContexteRoutine(Action<UI2VerdictSocial> fini)
        {
            // Presence is read before the exit is noted, so whether to contact the server depends
            // on the state before the local exit.
            bool vivante = UI2PresenceDeContexte.Vivante;
            UI2PresenceDeContexte.NoterLaSortie();
            // The local exit is always recorded. With no live presence or no token, the gesture
            // succeeds without any request.
            if (!vivante || string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Succes());
                yield break;
            }
            HttpResult reponse = null;
            // A failed leave request gives a refusal with false. The local exit noted above is
            // kept.
            yield return SendAvecRotation("POST", "/contexts/presence/leave", "{}", null, v => reponse = v);
            Rendre(fini, reponse != null && reponse.Success
                ? UI2VerdictSocial.Succes()
                : UI2VerdictSocial.Refus("backend_unreachable", false));
        }

        // Lecture incrémentale du chat de salon depuis le curseur courant.
        public void InterrogerLeChatDeSalon(Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(ChatPollRoutine(fini)));
        }

        private IEnumerator ChatPollRoutine(Action<UI2VerdictSocial> fini)
        {
            string room = UI2ChatSalon.Room;
            // The capability and the room must both be valid. The refusal reason comes from the
            // capability's resolver even when only the room is invalid.
            if (!UI2Capabilities.IsAvailable(UI2ChatSalon.CapabiliteDeLaRoom)
                || !UI2ChatSalon.RoomValide(room))
            {
                Rendre(fini, UI2VerdictSocial.Refus(
                    UI2Capabilities.ResolveReasonCode(UI2ChatSalon.CapabiliteDeLaRoom), false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            HttpResult reponse = null;
            // The cursor generation is captured before the request and handed to NoterLePoll with
            // the page, tying the page to the generation it was requested under.
            int generation = UI2ChatSalon.GenerationDuCurseur;
            // The request reads up to 50 messages from the current cursor.
            yield return Get(UI2ChatSalon.RouteDesMessages(room, UI2ChatSalon.Curseur, 50),
                v => reponse = v);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                // A non-success HTTP reply is mapped by VerdictDeRefusDeChat rather than treated
                // as a network failure.
                Rendre(fini, VerdictDeRefusDeChat(reponse));
                yield break;
            }
            List<UI2ChatSalon.Message> messages;
            string curseurSuivant;
            bool partiel;
            float delaiSecondes;
            bool historiqueVide;
            string salonLu;
            string refus;
            if (!UI2BackendContractParser.ParseChatPage(reponse.Body, out messages, out curseurSuivant,
                out partiel, out delaiSecondes, out historiqueVide, out salonLu, out refus))
            {
                Rendre(fini, UI2VerdictSocial.Refus(refus, true));
                yield break;
            }
            // The next cursor, the partial flag, the delay and the empty-history flag are all
            // stored together with the messages.
            UI2ChatSalon.NoterLePoll(messages, curseurSuivant, partiel, delaiSecondes,
                historiqueVide, salonLu, generation);
            Rendre(fini, UI2VerdictSocial.Succes());
        }

        // Acquittement du lot affiché, jusqu'au curseur courant.
        public void AcquitterLeChatDeSalon(Action<UI2VerdictSocial> fini)
        {
            StartCoroutine(EnFile(ChatReadRoutine(fini)));
        }

        private IEnumerator ChatReadRoutine(Action<UI2VerdictSocial> fini)
        {
            string room = UI2ChatSalon.Room;
            // The room and cursor are captured once. With no cursor there is nothing to
            // acknowledge, so the gesture is refused before any token check.
            string curseur = UI2ChatSalon.Curseur;
            if (!UI2Capabilities.IsAvailable(UI2ChatSalon.CapabiliteDeLaRoom)
                || !UI2ChatSalon.RoomValide(room) || string.IsNullOrEmpty(curseur))
            {
                Rendre(fini, UI2VerdictSocial.Refus("acquittement-sans-curseur", false));
                yield break;
            }
            if (string.IsNullOrEmpty(accessToken))
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            // The body carries only the captured cursor, serialised by JsonUtility.
            string corps = JsonUtility.ToJson(new ChatReadRequest { cursor = curseur });
            HttpResult reponse = null;
            yield return SendAvecRotation("POST", UI2ChatSalon.RouteDeLecture(room), corps, null,
                v => reponse = v);
            if (reponse == null || reponse.ErreurDeTransport)
            {
                Rendre(fini, UI2VerdictSocial.Refus("backend_unreachable", true));
                yield break;
            }
            if (!reponse.Success)
            {
                Rendre(fini, VerdictDeRefusDeChat(reponse));
                yield break;
            }
            bool acquitte;
            string refus;
            if (!UI2BackendContractParser.ParseChatRead(reponse.Body, out acquitte, out refus))
            {
                Rendre(fini, UI2VerdictSocial.Refus(refus, true));
                yield break;
            }
            // The server's acknowledged flag is recorded as returned, whether it is true or false.
            UI2ChatSalon.NoterLAcquittement(acquitte);
            Rendre(fini, UI2VerdictSocial.Succes());
        }
    }
}
