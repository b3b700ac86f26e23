using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using SOLVEDEX.CreationDerivatives;
using Refonte.Hermes;
using UnityEngine;
using System;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Les tenues et les montures, des paquets. Deux voies : celle du joueur — un lot
    /// de cache, son sceau comme nom de dossier — ; celle du derive, en mode capable,
    /// le sceau du contenu comme identite et comme filtre.
    /// </summary>
    public static class UI2PaquetsDeCosmetique
    {
        /// <summary>
        /// La capacite que le backend annonce quand il sait donner le contenu d'autrui.
        /// </summary>
        public const string CapabilitePourAutrui = "cross_account_cosmetic_packages";

        /// <summary>
        /// Le transport force de la voie du paquet. <c>null</c> : le relais du backend
        /// courant est employe.
        /// </summary>
        public static Func<UI2ContenuDescripteur, bool> Relais;

        private static bool noteDuDerive;

        /// <summary>Vrai quand le backend annonce la capacite pour autrui.</summary>
        public static bool OuvertPourAutrui =>
            UI2Capabilities.IsAvailable(CapabilitePourAutrui);

        /// <summary>Vrai : cette session est en mode capable.</summary>
        private static bool Capable =>
            SOLVEDEX.CreationDerivatives.CreationDerivativesPolitique.ModeCapable;

        /// <summary>
        /// La voie du joueur, en mode capable : ses notes ne dictent plus rien, le
        /// derive les a remplacees.
        /// </summary>
        private static bool NoteLegacyIgnoree(string pieceId, string note)
        {
            // Outside capable mode, or while a derivative note is being written, legacy notes
            // apply normally.
            if (!Capable || noteDuDerive)
            {
                return false;
            }
            Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE_NOTE_LEGACY_IGNOREE piece=" + Court(pieceId) +
                " note=" + note + " raison=mode-capable");
            return true;
        }

        /// <summary>
        /// Sets the flag that exempts notes from the legacy filter for the duration of the action.
        /// The previous value is restored in finally, so nested calls and exceptions leave the flag
        /// as it was.
        /// </summary>
        private static void EnDerive(Action note)
        {
            bool ancienne = noteDuDerive;
            noteDuDerive = true;
            try
            {
                note();
            }
            finally
            {
                noteDuDerive = ancienne;
            }
        }

        /// <summary>
        /// Rend a l'etat inconnu les suivis de la voie du joueur, pour que le derive
        /// les redemande ; rend leur nombre.
        /// </summary>
        public static int OublierLesSuivisLegacy()
        {
            List<string> oublies = null;
            foreach (KeyValuePair<string, Suivi> paire in parPiece)
            {
                // Only entries with no derivative acquisition and a known state are reset.
                if (paire.Value.derive == null && paire.Value.etat != Etat.Inconnu)
                {
                    (oublies ?? (oublies = new List<string>())).Add(paire.Key);
                }
            }
            if (oublies == null)
            {
                return 0;
            }
            // The keys are collected first and only then modified, because writing to the
            // dictionary while enumerating it would throw.
            foreach (string piece in oublies)
            {
                Suivi suivi = parPiece[piece];
                // The seal is kept, so the next Demander with the same descriptor does not count
                // as a change of content.
                Poser(piece, Etat.Inconnu, suivi.sceau, string.Empty, "mode-capable", false, 0);
            }
            Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE_SUIVIS_LEGACY_OUBLIES n=" + oublies.Count +
                " consequence=redemandes-par-le-derive");
            return oublies.Count;
        }

        /// <summary>
        /// En mode capable, le chemin est un fichier ; sinon, un dossier.
        /// </summary>
        private static bool Present(string chemin)
        {
            if (string.IsNullOrEmpty(chemin))
            {
                return false;
            }
            // In capable mode the stored path points to a file from the derivative; on the legacy
            // path it points to a cache folder.
            return Capable ? File.Exists(chemin) : Directory.Exists(chemin);
        }

        /// <summary>La racine du cache, dans les donnees persistantes du jeu.</summary>
        public static string Racine
        {
            get
            {
                // A forced root, set through ForcerLaRacine, replaces the persistent data path
                // when it is not empty.
                if (racineForcee.Length > 0)
                {
                    return racineForcee;
                }
                return Path.Combine(SOLVEDEX.Online.SolvedexRacineDeDonnees.Racine, DossierDeCache);
            }
        }

        public const string Tag = "UI2_PAQUET_COSMETIQUE";
        public const string DossierDeCache = "cosmetics-cache";

        /// <summary>
        /// Le seuil de reprise apres un refus passager, en secondes.
        /// </summary>
        public static double DelaiDeReprise => 30;

        public static void ForcerLaRacine(string racine)
        {
            racineForcee = racine ?? string.Empty;
        }

        public static UI2PaquetsDeCosmetique.Etat EtatDe(string pieceId)
        {
            Suivi suivi;
            return string.IsNullOrEmpty(pieceId)
                || !parPiece.TryGetValue(pieceId, out suivi)
                ? Etat.Inconnu
                : suivi.etat;
        }

        public static string RaisonDuRefus(string pieceId)
        {
            Suivi suivi;
            return string.IsNullOrEmpty(pieceId)
                || !parPiece.TryGetValue(pieceId, out suivi)
                    ? string.Empty
                    : suivi.raison ?? string.Empty;
        }

        /// <summary>
        /// Vrai quand le refus est passager et qu'une nouvelle tentative peut tenir.
        /// Faux quand le contenu lui-meme est mauvais : le relancer ne changerait rien.
        /// </summary>
        public static bool EstUnRefusTemporaire(string pieceId)
        {
            Suivi suivi;
            return !string.IsNullOrEmpty(pieceId)
                && parPiece.TryGetValue(pieceId, out suivi)
                && suivi.refusTemporaire;
        }

        /// <summary>
        /// Le temps realtime a partir duquel un refus passager sait se reprendre, ou 0
        /// s'il n'y en a pas.
        /// </summary>
        public static double RepriseApres(string pieceId)
        {
            Suivi suivi;
            return string.IsNullOrEmpty(pieceId)
                || !parPiece.TryGetValue(pieceId, out suivi)
                    ? 0
                    : suivi.retenteApres;
        }

        /// <summary>
        /// Le dossier du paquet en main, ou vide : l'etat doit etre <c>Pret</c> et le
        /// dossier encore present.
        /// </summary>
        public static string DossierPret(string pieceId)
        {
            Suivi suivi;
            if (string.IsNullOrEmpty(pieceId)
                || !parPiece.TryGetValue(pieceId, out suivi)
                || suivi.etat != Etat.Pret
                || !Present(suivi.dossier))
            {
                return string.Empty;
            }
            return suivi.dossier;
        }

        /// <summary>
        /// Vrai quand le paquet en main sert <b>ce</b> sceau, dans le cache, maintenant.
        /// </summary>
        public static bool PretPourCeSceau(string pieceId, string sceau)
        {
            Suivi suivi;
            if (string.IsNullOrEmpty(pieceId)
                || !UI2Loadout.ShaValide(sceau)
                || !parPiece.TryGetValue(pieceId, out suivi)
                || suivi.etat != Etat.Pret)
            {
                return false;
            }
            // The seal comparison ignores case because the cache folders are named with the
            // lowercase seal.
            return string.Equals(suivi.sceau, sceau, StringComparison.OrdinalIgnoreCase)
                && DossierPret(pieceId).Length > 0;
        }

        /// <summary>
        /// Demande le contenu d'une piece ; vrai quand une demande est partie. Un
        /// contenu deja present, signale par le cache ou par une arrivee anterieure,
        /// ne repart pas.
        /// </summary>
        public static bool Demander(UI2ContenuDescripteur descripteur)
        {
            if (!descripteur.Valide || descripteur.sorte != UI2ContenuDescripteur.Sorte.Cosmetique)
            {
                return false;
            }

            // The descriptor is stored before any early exit, so RetenterSiNecessaire can replay
            // it later.
            Memoriser(descripteur);
            Suivi suivi;
            string dossier;
            // A different seal for the same piece never matches here, so new content always
            // triggers a fresh request.
            if (parPiece.TryGetValue(descripteur.id, out suivi)
                && suivi.etat != Etat.Inconnu
                && string.Equals(suivi.sceau, descripteur.packageSha256, StringComparison.OrdinalIgnoreCase))
            {
                // An entry with the same seal is requested again only in two cases: it is Ready
                // but its file or folder has disappeared, or it is a refusal whose retry time has
                // passed. Any other known state, including EnCours, blocks a duplicate request.
                bool dossierDisparu = suivi.etat == Etat.Pret && !Present(suivi.dossier);
                bool refusEchu = suivi.etat == Etat.Refuse
                    && suivi.retenteApres > 0
                    && Maintenant() >= suivi.retenteApres;
                if (!dossierDisparu && !refusEchu)
                {
                    return false;
                }
            }

            // The state is set to EnCours without consulting the cache, so in capable mode this
            // method always returns true once it gets past the checks above.
            if (Capable)
            {
                // En mode capable, le cache ne decide pas : c'est le derive qui
                // acquiert le paquet ; on n'en pose que l'etat.
                Poser(descripteur.id, Etat.EnCours, descripteur.packageSha256, string.Empty, string.Empty, false, 0);
                return true;
            }

            dossier = ResoudreLeCache(descripteur.packageSha256);
            // A valid cache hit is recorded as arrived and returns false, because no transport is
            // needed.
            if (dossier.Length > 0)
            {
                NoterLArrivee(descripteur.id, descripteur.packageSha256, dossier);
                return false;
            }

            Poser(descripteur.id, Etat.EnCours, descripteur.packageSha256, string.Empty, string.Empty, false, 0);
            return true;
        }

        /// <summary>
        /// Demande le contenu d'une piece et le fait transporter. Vrai quand le
        /// transport est demarre.
        /// </summary>
        public static bool Acquerir(UI2ContenuDescripteur descripteur)
        {
            return Acquerir(descripteur, true);
        }

        /// <summary>
        /// Comme Acquerir, sans marquer la demande comme faite hors des menus.
        /// </summary>
        public static bool AcquerirPourLesMenus(UI2ContenuDescripteur descripteur)
        {
            return Acquerir(descripteur, false);
        }

        /// <summary>
        /// Vrai quand ce paquet-ci a ete demande hors des menus, et que sa reponse n'est
        /// pas encore rentree.
        /// </summary>
        public static bool DemandeeHorsDesMenus(string pieceId)
        {
            return !string.IsNullOrEmpty(pieceId)
                && demandeesHorsDesMenus.Contains(pieceId)
                && EtatDe(pieceId) == Etat.EnCours;
        }

        /// <summary>
        /// Vrai quand la piece, sous ce sceau, attend encore la fin du delai d'un
        /// refus passager.
        /// </summary>
        public static bool EnRecul(string pieceId, string sceau)
        {
            Suivi suivi;
            return !string.IsNullOrEmpty(pieceId)
                && parPiece.TryGetValue(pieceId, out suivi)
                && suivi.etat == Etat.Refuse
                && suivi.refusTemporaire
                && suivi.retenteApres > 0
                && Maintenant() < suivi.retenteApres
                && string.Equals(suivi.sceau, sceau, StringComparison.OrdinalIgnoreCase);
        }

        private static bool Acquerir(UI2ContenuDescripteur descripteur, bool horsDesMenus)
        {
            bool demandee = Demander(descripteur);
            // The state is checked after Demander, so a piece that was already in flight is also
            // marked. When the request left from the menus, any earlier out-of-menu mark is
            // cleared.
            if (horsDesMenus && EtatDe(descripteur.id) == Etat.EnCours)
            {
                // Seule une demande en cours est marquee : un paquet deja servi par le
                // cache ne laisse pas de marque.
                demandeesHorsDesMenus.Add(descripteur.id);
            }
            else if (demandee)
            {
                demandeesHorsDesMenus.Remove(descripteur.id);
            }
            if (!demandee)
            {
                return false;
            }
            // Precedence: an injected relay wins; otherwise the derivative relay in capable mode,
            // or the production relay. The production relay is null when there is no current
            // backend.
            Func<UI2ContenuDescripteur, bool> relais = Relais
                ?? (Capable ? (Func<UI2ContenuDescripteur, bool>)RelaisDesDerives : RelaisDeProduction);
            if (relais == null)
            {
                // These refusals are written inside EnDerive so that NoteLegacyIgnoree lets them
                // through even in capable mode.
                EnDerive(() => NoterUnRefusTemporaire(descripteur.id, descripteur.packageSha256,
                    "paquet-sans-transport"));
                return false;
            }
            if (!relais(descripteur))
            {
                EnDerive(() => NoterUnRefusTemporaire(descripteur.id, descripteur.packageSha256,
                    "paquet-transport-refuse"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Verifie une archive contre le sceau demande, ecrit le paquet au cache sous
        /// ce sceau, et en note l'etat. <paramref name="dossier"/> et
        /// <paramref name="raison"/> sont les seuls resultats.
        /// </summary>
        public static bool AdmettreLArchive(UI2ContenuDescripteur descripteur, string archive,
            out string dossier, out string raison)
        {
            InstallationDePiece verdict = InstallerHorsFil(Racine, archive, descripteur);
            dossier = verdict.dossier;
            raison = verdict.raison;
            if (verdict.dossier.Length == 0)
            {
                NoterLeRefus(descripteur.id, descripteur.packageSha256, raison, verdict.temporaire);
                return false;
            }
            NoterLArrivee(descripteur.id, verdict.sceau, verdict.dossier);
            return true;
        }

        /// <summary>
        /// La verification et l'installation d'une archive de paquet, sans toucher a
        /// l'etat des pieces : appelable hors du fil principal.
        /// </summary>
        public static InstallationDePiece InstallerHorsFil(string racine,
            string archive, UI2ContenuDescripteur descripteur)
        {
            // The duration is recorded in finally, so it is filled in even when installation
            // throws.
            Stopwatch chrono = Stopwatch.StartNew();
            InstallationDePiece verdict = new InstallationDePiece();
            try
            {
                InstallerHorsFilCore(racine, archive, descripteur, verdict);
            }
            finally
            {
                verdict.millisecondes = chrono.Elapsed.TotalMilliseconds;
            }
            return verdict;
        }

        private static void InstallerHorsFilCore(string racine, string archive,
            UI2ContenuDescripteur descripteur, InstallationDePiece verdict)
        {
            if (!descripteur.Valide
                || descripteur.sorte != UI2ContenuDescripteur.Sorte.Cosmetique)
            {
                verdict.raison = "descripteur-hors-grammaire";
                return;
            }
            // A missing archive or missing root is temporary and can be retried. A bad descriptor
            // or a wrong seal is not.
            if (string.IsNullOrEmpty(archive) || !File.Exists(archive))
            {
                verdict.raison = "archive-absente";
                verdict.temporaire = true;
                return;
            }
            if (string.IsNullOrEmpty(racine))
            {
                verdict.raison = "paquet-cache-inaccessible";
                verdict.temporaire = true;
                return;
            }

            string sha;
            int entrees;
            long octets;
            try
            {
                sha = UI2ArchiveBornee.HacherEtValiderLArchive(archive,
                    UI2ArchiveBornee.Bornes.Paquet, out entrees, out octets);
            }
            catch (Exception erreur)
            {
                verdict.raison = MotifCourt(erreur);
                // Only I/O and access errors are temporary. Any other error in hashing or
                // validation means the content itself is bad.
                verdict.temporaire = erreur is IOException
                    || erreur is UnauthorizedAccessException;
                return;
            }
            // The hash is computed on the archive before anything is extracted, so content with an
            // unexpected seal never reaches the cache.
            if (!string.Equals(sha, descripteur.packageSha256, StringComparison.OrdinalIgnoreCase))
            {
                verdict.raison = "paquet-sceau-different";
                return;
            }

            // Le dossier definitif est le sceau en minuscules. Le depliage se fait a
            // cote puis se deplace d'un seul tenant : on ne voit jamais un dossier a
            // moitie ecrit.
            string caseDarrivee = Path.Combine(racine,
                "reception-" + Guid.NewGuid().ToString("N"));
            try
            {
                UI2ArchiveBornee.ExtraireLArchiveValidee(archive, caseDarrivee,
                    UI2ArchiveBornee.Bornes.Paquet);
                // The unpacked content is validated against the piece and the seal before it is
                // moved into place. A rule refusal is not temporary.
                if (!CosmeticPackageRegle.TryValider(caseDarrivee, null,
                        descripteur.id, sha, out _, out CosmeticPackageRefus refus))
                {
                    verdict.raison = refus.Code.ToString();
                    return;
                }

                string definitif = Path.Combine(racine, sha.ToLowerInvariant());
                // If another installation has already put this seal in place, that folder is kept
                // and reported as the result.
                if (Directory.Exists(definitif))
                {
                    // Le meme sceau est deja installe : la case d'arrivee est abandonnee.
                    Directory.Delete(caseDarrivee, recursive: true);
                }
                else
                {
                    // The root may not exist yet on a first installation, and Directory.Move needs
                    // the parent to be present.
                    Directory.CreateDirectory(racine);
                    Directory.Move(caseDarrivee, definitif);
                }

                verdict.dossier = definitif;
                verdict.sceau = sha;
            }
            catch (Exception erreur)
            {
                verdict.raison = MotifCourt(erreur);
                verdict.temporaire = erreur is IOException || erreur is UnauthorizedAccessException;
            }
            finally
            {
                try
                {
                    // Cleanup runs after a refusal or an error. After a successful move the
                    // staging folder no longer exists. Failures during cleanup are ignored so the
                    // verdict is kept.
                    if (Directory.Exists(caseDarrivee))
                    {
                        Directory.Delete(caseDarrivee, recursive: true);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static Func<UI2ContenuDescripteur, bool> RelaisDesDerives
        {
            get
            {
                if (UI2BackendClient.Courant == null)
                {
                    return null;
                }
                return descripteur =>
                {
                    // The backend is read again when the relay is invoked, because it may have
                    // gone away since the relay was chosen.
                    UI2BackendClient backend = UI2BackendClient.Courant;
                    if (backend == null)
                    {
                        return false;
                    }
                    backend.AcquerirLeDeriveDeCosmetique(descripteur);
                    return true;
                };
            }
        }

        /// <summary>
        /// L'issue du derive. Le sceau doit etre encore celui du descripteur suivi :
        /// une issue arrivee apres un changement de contenu est ignoree.
        /// </summary>
        public static void NoterLIssueDuDerive(UI2ContenuDescripteur descripteur, IssueDeDerive issue)
        {
            string id = descripteur.id;
            string sceau = descripteur.packageSha256;
            Suivi suivi;
            // An outcome for a piece that is no longer tracked, or whose seal has changed, is
            // dropped without touching state.
            if (string.IsNullOrEmpty(id)
                || !parPiece.TryGetValue(id, out suivi)
                || !string.Equals(suivi.sceau, sceau, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE_DERIVE_PERIME piece=" + Court(id) +
                    " sceau=" + UI2Loadout.Prefixe(sceau) + " consequence=issue-ignoree");
                return;
            }
            EnDerive(() =>
            {
                if (issue == null)
                {
                    NoterUnRefusTemporaire(id, sceau, "derive-sans-issue");
                    return;
                }
                switch (issue.Etat)
                {
                    case IssueDeDerive.Statut.Pret:
                        NoterLArrivee(id, sceau, issue.Acquis.Objet, issue.Acquis);
                        break;
                    case IssueDeDerive.Statut.EnAttente:
                        // Refus passager : il se reprend apres le delai annonce, ou le
                        // delai par defaut.
                        NoterUnRefusTemporaire(id, sceau, issue.Code,
                            issue.ReprendreApresSecondes);
                        break;
                    case IssueDeDerive.Statut.Interrompu:
                        // Aucun resultat : l'etat inconnu laisse le paquet se redemander.
                        Poser(id, Etat.Inconnu, sceau, string.Empty, string.Empty, false, 0);
                        break;
                    default:
                        // NoterLeRefus is called first because Poser clears refusDeDroit. Marking
                        // it before this call would lose the flag.
                        NoterLeRefus(id, sceau, issue.Code, false);
                        // Seul un 403 ou un 404 est un refus de droit.
                        if (issue.Http == 403 || issue.Http == 404)
                        {
                            MarquerLeRefusDeDroit(id);
                        }
                        break;
                }
            });
        }

        /// <summary>
        /// Le paquet acquis en mode capable par la voie du derive pour cette piece, ou
        /// <c>null</c>.
        /// </summary>
        public static CreationDerivativesChargeur.Acquis DeriveAcquis(string pieceId)
        {
            Suivi suivi;
            return Capable
                && !string.IsNullOrEmpty(pieceId)
                && parPiece.TryGetValue(pieceId, out suivi)
                && suivi.etat == Etat.Pret
                && Present(suivi.dossier)
                    ? suivi.derive : null;
        }

        private static Func<UI2ContenuDescripteur, bool> RelaisDeProduction
        {
            get
            {
                if (UI2BackendClient.Courant == null)
                {
                    return null;
                }
                return descripteur =>
                {
                    UI2BackendClient backend = UI2BackendClient.Courant;
                    if (backend == null)
                    {
                        return false;
                    }
                    backend.TelechargerLePaquetDeCosmetique(descripteur, null);
                    return true;
                };
            }
        }

        /// <summary>
        /// Le dossier de cache d'un sceau, ou vide. Il est reverifie a chaque appel :
        /// les octets valent ce que vaut le disque, maintenant.
        /// </summary>
        public static string ResoudreLeCache(string sceau)
        {
            if (!UI2Loadout.ShaValide(sceau))
            {
                return string.Empty;
            }
            string dossier = Path.Combine(Racine, sceau.ToLowerInvariant());
            if (!Directory.Exists(dossier))
            {
                return string.Empty;
            }
            try
            {
                // Le meme calcul de sceau que celui de la distribution.
                string recalcule = HermesRuntimeCompilerCore.ComputeDistributionHash(dossier);
                if (string.Equals(recalcule, sceau, StringComparison.OrdinalIgnoreCase))
                {
                    return dossier;
                }
                Debug.LogWarning("[BBBUI2] " + Tag + " cache=invalide sceau=" + UI2Loadout.Prefixe(sceau)
                    + " recalcule=" + UI2Loadout.Prefixe(recalcule) + " consequence=dossier-efface");
                Directory.Delete(dossier, recursive: true);
            }
            catch (Exception erreur)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " cache=illisible sceau=" + UI2Loadout.Prefixe(sceau)
                    + " erreur=" + erreur.GetType().Name);
            }
            return string.Empty;
        }

        /// <summary>
        /// Retire l'etat d'arrivee d'une piece, de sorte que le paquet se redemande au
        /// lieu de repondre Pret depuis un dossier caduc.
        /// </summary>
        public static void OublierLArrivee(string pieceId)
        {
            Suivi suivi;
            if (string.IsNullOrEmpty(pieceId) || !parPiece.TryGetValue(pieceId, out suivi))
            {
                return;
            }
            suivi.etat = Etat.Inconnu;
            suivi.dossier = string.Empty;
            suivi.raison = string.Empty;
            suivi.refusTemporaire = false;
            suivi.retenteApres = 0;
            parPiece[pieceId] = suivi;
            Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE piece=" + Court(pieceId)
                + " etat=inconnu raison=dossier-menteur consequence=se-redemande");
        }

        /// <summary>Le transport a depose le dossier.</summary>
        public static void NoterLArrivee(string pieceId, string sceau, string dossier)
        {
            if (NoteLegacyIgnoree(pieceId, "arrivee"))
            {
                return;
            }
            NoterLArrivee(pieceId, sceau, dossier, null);
        }

        /// <summary>
        /// L'arrivee, avec le paquet acquis par le derive quand il y en a un.
        /// </summary>
        public static void NoterLArrivee(string pieceId, string sceau, string dossier,
            CreationDerivativesChargeur.Acquis derive)
        {
            // Poser clears any previous derivative, so the acquisition is attached only after the
            // state has been set.
            Poser(pieceId, Etat.Pret, sceau, dossier, string.Empty, false, 0);
            Suivi suivi;
            if (derive != null && parPiece.TryGetValue(pieceId, out suivi))
            {
                // The derivative's file validation is cleared on arrival.
                derive.FichierValide = null;
                suivi.derive = derive;
                parPiece[pieceId] = suivi;
            }
            Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE piece=" + Court(pieceId)
                + " etat=pret sceau=" + UI2Loadout.Prefixe(sceau)
                + (derive != null ? " voie=fab-v2" : string.Empty));
        }

        /// <summary>
        /// Distingue un refus passager du transport d'un refus du contenu : le premier
        /// se reprendra plus tard, le second non.
        /// </summary>
        public static void NoterLeRefusHttp(string pieceId, string sceau, string raison, bool transport, long statut)
        {
            // UI2ArchiveBornee decides which transport failures and HTTP statuses are temporary.
            // Those are retried after the delay.
            if (UI2ArchiveBornee.RefusTemporaire(transport, statut))
            {
                NoterUnRefusTemporaire(pieceId, sceau, raison);
            }
            else
            {
                NoterLeRefus(pieceId, sceau, raison, false);
                // Un 403 ou un 404 est un refus de droit, levable en fin de partie.
                if (!transport && EstUnStatutDeDroit(statut))
                {
                    MarquerLeRefusDeDroit(pieceId);
                }
            }
        }

        /// <summary>Vrai pour un 403 ou un 404.</summary>
        public static bool EstUnStatutDeDroit(long statut)
        {
            return statut == 403 || statut == 404;
        }

        private static void MarquerLeRefusDeDroit(string pieceId)
        {
            Suivi suivi;
            if (string.IsNullOrEmpty(pieceId) || !parPiece.TryGetValue(pieceId, out suivi))
            {
                return;
            }
            suivi.refusDeDroit = true;
            parPiece[pieceId] = suivi;
        }

        /// <summary>
        /// Leve les refus de droit : ces pieces reviennent a l'etat inconnu et se
        /// redemanderont. Rend leur nombre.
        /// </summary>
        public static int OublierLesRefusDeDroit(string raison)
        {
            List<string> leves = null;
            foreach (KeyValuePair<string, Suivi> paire in parPiece)
            {
                // Only refusals flagged as rights refusals are cleared. Refusals caused by the
                // content itself stay.
                if (paire.Value.etat == Etat.Refuse && paire.Value.refusDeDroit)
                {
                    (leves ?? (leves = new List<string>())).Add(paire.Key);
                }
            }
            if (leves == null)
            {
                return 0;
            }
            // Entries are reset from the collected list, after enumeration, so the dictionary is
            // never changed while it is being iterated.
            for (int i = 0; i < leves.Count; i++)
            {
                Suivi suivi = parPiece[leves[i]];
                suivi.etat = Etat.Inconnu;
                suivi.dossier = string.Empty;
                suivi.raison = string.Empty;
                suivi.refusTemporaire = false;
                suivi.retenteApres = 0;
                suivi.refusDeDroit = false;
                parPiece[leves[i]] = suivi;
            }
            Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE refusDeDroitOublies=" + leves.Count
                + " raison=" + (raison ?? "(aucune)")
                + " portee=par-match consequence=se-redemandent-au-match-suivant");
            return leves.Count;
        }

        public static void NoterLeRefus(string pieceId, string sceau, string raison, bool temporaire)
        {
            if (NoteLegacyIgnoree(pieceId, "refus:" + raison))
            {
                return;
            }
            // A permanent refusal stores 0 as the retry time. Demander and RetenterSiNecessaire
            // treat 0 as "never retry on its own".
            Poser(pieceId, Etat.Refuse, sceau, string.Empty, raison, temporaire,
                temporaire ? Maintenant() + DelaiDeReprise : 0);
            Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE piece=" + Court(pieceId)
                + " etat=" + (temporaire ? "refuse-temporaire" : "refuse")
                + " raison=" + (raison ?? "(aucune)"));
        }

        /// <summary>
        /// Un refus passager : il se reprend au seuil de <see cref="DelaiDeReprise"/>.
        /// </summary>
        public static void NoterUnRefusTemporaire(string pieceId, string sceau, string raison)
        {
            NoterLeRefus(pieceId, sceau, raison, true);
        }

        /// <summary>
        /// Comme <see cref="NoterUnRefusTemporaire(string,string,string)"/>, avec le
        /// delai annonce, borne entre <see cref="DelaiDeReprise"/> et une heure. Sans
        /// delai, le seuil par defaut.
        /// </summary>
        public static void NoterUnRefusTemporaire(string pieceId, string sceau, string raison,
            int retryAfterSecondes)
        {
            // A zero or negative delay falls back to the default threshold, and the legacy-note
            // check then happens inside NoterLeRefus.
            if (retryAfterSecondes <= 0)
            {
                NoterLeRefus(pieceId, sceau, raison, true);
                return;
            }
            if (NoteLegacyIgnoree(pieceId, "refus-temporaire:" + raison))
            {
                return;
            }
            // The announced delay is clamped to between DelaiDeReprise and 3600 seconds. Example:
            // 5 becomes 30, 120 stays 120, and 7200 becomes 3600.
            double delai = Math.Max(DelaiDeReprise, Math.Min(retryAfterSecondes, 3600));
            Poser(pieceId, Etat.Refuse, sceau, string.Empty, raison, true, Maintenant() + delai);
            Debug.Log("[BBBUI2] UI2_PAQUET_COSMETIQUE piece=" + Court(pieceId)
                + " etat=refuse-temporaire raison=" + (raison ?? "(aucune)")
                + " reprise_dans=" + delai + "s retry_after=" + retryAfterSecondes);
        }

        /// <summary>
        /// Retente une piece dont le refus passager est echu, ou qui n'a pas encore
        /// ete demandee.
        /// </summary>
        public static bool RetenterSiNecessaire(string pieceId)
        {
            Etat etat = EtatDe(pieceId);
            if (etat == Etat.EnCours || etat == Etat.Pret)
            {
                return false;
            }
            if (etat == Etat.Refuse)
            {
                // A refusal with no retry time is final. A temporary one is retried only once the
                // realtime clock reaches its threshold.
                if (RepriseApres(pieceId) <= 0 || Maintenant() < RepriseApres(pieceId))
                {
                    return false;
                }
            }
            Suivi suivi;
            if (!parPiece.TryGetValue(pieceId, out suivi) || !suivi.descripteur.Valide)
            {
                return false;
            }
            return Acquerir(suivi.descripteur);
        }

        /// <summary>
        /// Borne le cache : les plus vieux dossiers partent tant que le quota de
        /// dossiers ou le quota d'octets est depasse ; <paramref name="sceauxEpingles"/>
        /// ne partent jamais. Rend le nombre de dossiers retires.
        /// </summary>
        public static int Ranger(ICollection<string> sceauxEpingles)
        {
            if (!Directory.Exists(Racine))
            {
                return 0;
            }
            List<DirectoryInfo> dossiers = new List<DirectoryInfo>();
            long octets = 0;
            foreach (string chemin in Directory.GetDirectories(Racine))
            {
                DirectoryInfo dossier = new DirectoryInfo(chemin);
                dossiers.Add(dossier);
                octets += PoidsDu(dossier);
            }
            // The oldest write time comes first. NoterLUsage refreshes that time so folders in use
            // move toward the end.
            dossiers.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            int retires = 0;
            // Eviction runs oldest-first by last write time and stops as soon as both the folder
            // count and the byte total are back under the limits. Example: with 12 folders and a
            // folder limit of 10, the loop stops after two deletions if the byte total is already
            // under its limit. Pinned folders are skipped but still count toward the totals.
            for (int i = 0; i < dossiers.Count && (dossiers.Count - retires > UI2PaquetsDePersonnage.PlafondPaquets
                || octets > UI2PaquetsDePersonnage.PlafondOctets); i++)
            {
                string nom = dossiers[i].Name;
                // Pinned seals are compared against folder names without regard to case.
                if (sceauxEpingles != null && Contient(sceauxEpingles, nom))
                {
                    continue;
                }
                // The size is measured again just before deletion, so the running total drops by
                // what the folder weighed at that moment. If the deletion fails, the total and the
                // count are left unchanged.
                long poids = PoidsDu(dossiers[i]);
                try
                {
                    dossiers[i].Delete(recursive: true);
                    octets -= poids;
                    retires++;
                    // Entries that answered Ready from this folder go back to Unknown, so they are
                    // requested again instead of pointing at a deleted folder.
                    OublierLeDossier(nom);
                }
                catch (IOException)
                {
                }
            }
            // A warning is logged only when nothing could be removed and the cache is still over a
            // limit, which happens when every old folder is pinned or every deletion failed.
            if (retires == 0 && (octets > UI2PaquetsDePersonnage.PlafondOctets
                || dossiers.Count > UI2PaquetsDePersonnage.PlafondPaquets))
            {
                Debug.LogWarning("[BBBUI2] " + Tag + " cache=au-dela-des-bornes dossiers=" + dossiers.Count
                    + " octets=" + octets + " consequence=tout-epingle-aucune-eviction");
            }
            return retires;
        }

        /// <summary>
        /// Marque l'usage d'un dossier de contenu : le rangement retire les plus vieux
        /// d'abord, selon l'heure de la derniere ecriture.
        /// </summary>
        public static void NoterLUsage(string dossier)
        {
            if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier))
            {
                return;
            }
            try
            {
                Directory.SetLastWriteTimeUtc(dossier, DateTime.UtcNow);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Pour les tests : oublie les suivis et les racines forcees.</summary>
        public static void ResetForTests()
        {
            parPiece.Clear();
            demandeesHorsDesMenus.Clear();
            racineForcee = string.Empty;
            Relais = null;
        }

        private static void Memoriser(UI2ContenuDescripteur descripteur)
        {
            Suivi suivi;
            // A missing entry yields a default Suivi, whose state is Inconnu (the first enum
            // value), so only the descriptor is filled in.
            parPiece.TryGetValue(descripteur.id, out suivi);
            suivi.descripteur = descripteur;
            parPiece[descripteur.id] = suivi;
        }

        private static void Poser(string pieceId, Etat etat, string sceau, string dossier,
            string raison, bool temporaire, double retenteApres)
        {
            if (string.IsNullOrEmpty(pieceId))
            {
                return;
            }
            Suivi suivi;
            // Starting from the existing entry keeps the stored descriptor. Every other field is
            // overwritten.
            parPiece.TryGetValue(pieceId, out suivi);
            suivi.etat = etat;
            suivi.sceau = sceau ?? string.Empty;
            suivi.dossier = dossier ?? string.Empty;
            suivi.raison = raison ?? string.Empty;
            suivi.refusTemporaire = temporaire;
            suivi.retenteApres = retenteApres;
            // Un nouvel etat efface le derive et le signal de droit de l'ancien.
            suivi.derive = null;
            suivi.refusDeDroit = false;
            parPiece[pieceId] = suivi;
        }

        private static void OublierLeDossier(string nomDuDossier)
        {
            List<string> reestimes = new List<string>();
            foreach (KeyValuePair<string, Suivi> paire in parPiece)
            {
                if (paire.Value.etat == Etat.Pret
                    && string.Equals(Path.GetFileName(paire.Value.dossier), nomDuDossier, StringComparison.OrdinalIgnoreCase))
                {
                    reestimes.Add(paire.Key);
                }
            }
            for (int i = 0; i < reestimes.Count; i++)
            {
                Suivi suivi = parPiece[reestimes[i]];
                suivi.etat = Etat.Inconnu;
                suivi.dossier = string.Empty;
                parPiece[reestimes[i]] = suivi;
            }
        }

        private static bool Contient(ICollection<string> sceaux, string nom)
        {
            foreach (string sceau in sceaux)
            {
                if (string.Equals(sceau, nom, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static long PoidsDu(DirectoryInfo dossier)
        {
            long poids = 0;
            try
            {
                FileInfo[] fichiers = dossier.GetFiles("*", SearchOption.AllDirectories);
                for (int i = 0; i < fichiers.Length; i++)
                {
                    poids += fichiers[i].Length;
                }
            }
            catch (IOException)
            {
            }
            return poids;
        }

        private static string MotifCourt(Exception erreur)
        {
            string message = erreur?.Message ?? string.Empty;
            // Only the text before the first colon is kept. An empty result, or one longer than 48
            // characters, is replaced by the exception type name.
            int deux = message.IndexOf(':');
            if (deux > 0)
            {
                message = message.Substring(0, deux);
            }
            return message.Length == 0 || message.Length > 48
                ? "erreur-" + (erreur?.GetType().Name ?? "inconnue")
                : message;
        }

        private static string Court(string identifiant)
        {
            if (string.IsNullOrEmpty(identifiant))
            {
                return "(aucune)";
            }
            // Identifiers longer than 40 characters are cut to 40 in the logs.
            return identifiant.Length > 40
                ? identifiant.Substring(0, 40) + "…"
                : identifiant;
        }

        private static double Maintenant()
        {
            // Outside play mode the clock is 0. A retry time computed there is just the delay
            // itself, and since the clock stays at 0 it is never reached.
            return Application.isPlaying ? Time.realtimeSinceStartupAsDouble : 0;
        }

        /// <summary>
        /// Piece ids are compared by exact ordinal value. Seals, by contrast, are compared without
        /// regard to case.
        /// </summary>
        private static readonly Dictionary<string, Suivi> parPiece =
            new Dictionary<string, Suivi>(StringComparer.Ordinal);

        /// <summary>
        /// Les pieces dont la demande part hors des menus, et dont la reponse n'est pas
        /// encore rentree.
        /// </summary>
        private static readonly HashSet<string> demandeesHorsDesMenus =
            new HashSet<string>(StringComparer.Ordinal);

        private static string racineForcee = string.Empty;

        /// <summary>
        /// This is a struct, so every change must be written back to the dictionary. Modifying a
        /// copy alone has no effect.
        /// </summary>
        private struct Suivi
        {
            public UI2ContenuDescripteur descripteur;
            public Etat etat;
            public string sceau;
            public string dossier;
            public string raison;
            public bool refusTemporaire;
            public double retenteApres;
            // Le refus vient-il d'un 403 ou d'un 404 au telechargement — donc levable
            // en fin de partie, contrairement a un refus du contenu lui-meme ?
            public bool refusDeDroit;
            // L'acquisition du derive, en mode capable.
            public CreationDerivativesChargeur.Acquis derive;
        }

        /// <summary>
        /// Le resultat de l'installation d'une archive de paquet : le dossier definitif,
        /// ou la raison du refus.
        /// </summary>
        public sealed class InstallationDePiece
        {
            public bool temporaire;
            public double millisecondes;
            public string dossier = string.Empty;
            public string sceau = string.Empty;
            public string raison = string.Empty;
        }

        public enum Etat
        {
            /// <summary>
            /// Inconnu must stay the first value, because a default Suivi relies on it as its
            /// state.
            /// </summary>
            Inconnu,
            EnCours,
            Pret,
            Refuse
        }
    }
}
