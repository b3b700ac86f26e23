using System;
using System.Collections.Generic;
using SOLVEDEX.CreationDerivatives;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    // Readiness et usage des paquets officiels, sans décision de sélection.
    public static class UI2PaquetsDePersonnage
    {
        public static long PlafondOctetsPour(bool telephone) => telephone
            ? PlafondOctetsDuTelephone : PlafondOctetsDuPoste;
        public static int PlafondPaquetsPour(bool telephone) => telephone
            ? PlafondPaquetsDuTelephone : PlafondPaquetsDuPoste;
        // Plafond en vigueur : celui forcé par les bancs, ou celui de la plateforme.
        public static long PlafondOctets
            => plafondOctetsForce > 0 ? plafondOctetsForce
            : PlafondOctetsPour(MobilePlateforme.EstMobile);
        /// <summary>
        /// A forced value above 0 wins; 0 or a negative value falls back to the platform limit.
        /// </summary>
        public static int PlafondPaquets
            => plafondPaquetsForce > 0 ? plafondPaquetsForce
            : PlafondPaquetsPour(MobilePlateforme.EstMobile);
        /// <summary>
        /// ResetForTests clears both forced values back to 0.
        /// </summary>
        public static void ForcerLesPlafondsPourLesBancs(long octets, int paquets)
        {
            plafondOctetsForce = octets;
            plafondPaquetsForce = paquets;
        }
        // Plafonds des fichiers RUNTIME officiels.
        public const long PlafondReceptionOctets = 64L * 1024 * 1024;
        /// <summary>
        /// 96 MiB is 100,663,296 bytes. It caps the total extracted size, which can exceed the 64
        /// MiB download.
        /// </summary>
        public const long PlafondExtractionOctets = 96L * 1024 * 1024;
        public const long PlafondEntreeOctets = 64L * 1024 * 1024;
        public const int PlafondEntrees = 64;
        static bool noteDuDerive;
        static string racineForcee = string.Empty;
        // Capability et contrat publics.
        public const string Tag = "UI2_PAQUET_PERSONNAGE";
        public const string Capabilite = "cross_account_character_packages";
        public const string DossierDeCache = "characters-cache";
        /// <summary>
        /// 3 GiB is 3,221,225,472 bytes, which is larger than int.MaxValue, hence the long literal.
        /// </summary>
        public const long PlafondOctetsDuPoste = 3L * 1024 * 1024 * 1024;
        public const int PlafondPaquetsDuPoste = 128;
        public const long PlafondOctetsDuTelephone = 1L * 1024 * 1024 * 1024;
        public const int PlafondPaquetsDuTelephone = 64;
        static long plafondOctetsForce;
        static int plafondPaquetsForce;
        public const string SuffixeDeLien = ".lien";
        public const double DelaiDuRefusMemorise = 300.0;
        public const double DelaiDeReprise = 30.0;
        public const int RetryAfterMaximumSecondes = 3600;
        public const double PasDEstampille = 30.0;
        public const string SuffixeDesEpingles = ".epingles";
        public const string SuffixeDesEpinglesDuRoster = ".epingles-roster";
        public const double HeuresAvantPurgeDUnResidu = 1.0;

        static bool Capable => CreationDerivativesPolitique.ModeCapable;

        // En mode capable, seules les notes passées par la voie dérivée comptent.
        static bool NoteLegacyIgnoree(string characterId, string note)
        {
            // Outside capable mode, or while EnDerive is running, notes are never ignored.
            if (!Capable || noteDuDerive) return false;
            Debug.Log("[BBBUI2] " + Tag + "_NOTE_LEGACY_IGNOREE personnage="
                + (characterId ?? "(aucun)") + " note=" + note + " raison=mode-capable");
            return true;
        }
        /// <summary>
        /// The previous value is restored rather than set to false, so nested EnDerive calls keep
        /// the outer one's flag. The finally block restores it even if the note throws.
        /// </summary>
        static void EnDerive(Action note)
        {
            var avant = noteDuDerive;
            noteDuDerive = true;
            try { note(); }
            finally { noteDuDerive = avant; }
        }
        // Bascule en mode capable : les suivis sans dérivé redeviennent inconnus.
        public static int OublierLesSuivisLegacy()
        {
            List<string> legacy = null;
            foreach (var entree in parPersonnage)
            {
                // Entries with no derived object that are not already Inconnu are collected first,
                // because Poser cannot modify the dictionary while it is being enumerated.
                if (entree.Value.derive == null && entree.Value.etat != Etat.Inconnu)
                    (legacy ??= new List<string>()).Add(entree.Key);
            }
            // Refused-read counts are cleared even when there are no legacy entries.
            lecturesRefuseesDuDerive.Clear();
            if (legacy == null) return 0;
            foreach (var id in legacy)
            {
                var suivi = parPersonnage[id];
                // The sha is kept, so the derived path is asked for the same revision.
                Poser(id, Etat.Inconnu, suivi.sha, string.Empty, "mode-capable");
            }
            Debug.Log("[BBBUI2] " + Tag + "_SUIVIS_LEGACY_OUBLIES n=" + legacy.Count
                + " consequence=redemandes-par-le-derive");
            return legacy.Count;
        }
        // Voie dérivée : un fichier ; voie officielle : un dossier.
        static bool Present(string chemin)
        {
            if (string.IsNullOrEmpty(chemin)) return false;
            // The derived path stores a single file and the official path a folder. A path checked
            // under the wrong mode reads as absent.
            return Capable ? System.IO.File.Exists(chemin) : System.IO.Directory.Exists(chemin);
        }
        public static string Racine
        {
            get => string.IsNullOrEmpty(racineForcee)
                ? System.IO.Path.Combine(SOLVEDEX.Online.SolvedexRacineDeDonnees.Racine, DossierDeCache)
                : racineForcee;
        }
        // Les suites de tests isolent la racine pendant leur seul scope.
        public static void ForcerLaRacine(string racine) => racineForcee = racine ?? string.Empty;
        // Un chemin injecté persiste aussi les épingles : un test le saurait sans ce signal.
        public static bool RacineForcee => !string.IsNullOrEmpty(racineForcee);

        // Registre du suivi par personnage.
        static readonly Dictionary<string, Suivi> parPersonnage =
            new Dictionary<string, Suivi>(StringComparer.Ordinal);

        public static bool Ouvert => UI2Capabilities.IsAvailable(Capabilite);
        public static Etat EtatDe(string characterId)
            => !string.IsNullOrEmpty(characterId)
               && parPersonnage.TryGetValue(characterId, out var suivi)
                ? suivi.etat : Etat.Inconnu;

        // Dossier prêt en mémoire, vérifié au moment même de la résolution.
        public static string DossierPret(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)
                || !parPersonnage.TryGetValue(characterId, out var suivi)
                || suivi.etat != Etat.Pret)
                return string.Empty;
            // A Pret entry whose file or folder has vanished returns empty, even though the state
            // still says Pret.
            if (!Present(suivi.dossier)) return string.Empty;
            return suivi.dossier;
        }
        public static bool PretPourCetteEmpreinte(
            string characterId, string packageSha256)
            => !string.IsNullOrEmpty(characterId)
               && !string.IsNullOrEmpty(packageSha256)
               && parPersonnage.TryGetValue(characterId, out var suivi)
               && suivi.etat == Etat.Pret
               && !string.IsNullOrEmpty(
                   suivi.sha) && string.Equals(
                   suivi.sha, packageSha256,
                   StringComparison.OrdinalIgnoreCase)
               && DossierValidePourLecture(characterId).Length > 0;
        // Lecture réutilisée seulement après relecture du disque présent.
        public static string DossierValidePourLecture(string characterId)
            => DossierValidePourLecture(characterId, out _);
        public static string DossierValidePourLecture(string characterId, out string shaDeDistribution)
        {
            shaDeDistribution = string.Empty;
            if (string.IsNullOrEmpty(characterId)
                || !parPersonnage.TryGetValue(characterId, out var suivi)
                || suivi.etat != Etat.Pret)
                return string.Empty;
            // In capable mode no folder is ever handed out here. As a result,
            // PretPourCetteEmpreinte is also always false in that mode.
            if (Capable) return string.Empty;
            // La relecture du lien revérifie le hash de distribution du dossier : un paquet
            // altéré sur le disque est refusé.
            string dossier = ResoudreLeCache(suivi.sha);
            if (string.IsNullOrEmpty(dossier))
            {
                NoterUneLectureRefusee(characterId, suivi.sha);
                return string.Empty;
            }
            shaDeDistribution = suivi.sha ?? string.Empty;
            return dossier;
        }
        // Une archive lue refusée est périmée ; le render doit demander l'officiel exact.
        public static void NoterUneLectureRefusee(string characterId, string sha)
        {
            if (string.IsNullOrEmpty(characterId)
                || !parPersonnage.TryGetValue(characterId, out var suivi)
                || suivi.etat != Etat.Pret
                || !string.Equals(suivi.sha, sha, StringComparison.OrdinalIgnoreCase))
                return;
            // Deux lectures refusées sur le même sha deviennent un refus,
            // la première redemande seulement le dérivé.
            if (Capable)
            {
                // The key joins the id and the lower-cased empreinte, so "Ab12" and "ab12" count
                // as the same read. The first refusal for a key leaves the count at 1 and resets
                // the entry to Inconnu so the derived object is asked for again. The second
                // refusal reaches 2 and becomes a real refusal.
                var cle = characterId + "@" + (sha ?? string.Empty).ToLowerInvariant();
                lecturesRefuseesDuDerive.TryGetValue(cle, out var vues);
                lecturesRefuseesDuDerive[cle] = vues + 1;
                if (vues + 1 >= 2)
                    EnDerive(() => NoterLeRefus(characterId, sha,
                        "fab-refuse-deux-fois"));
                else
                    Poser(characterId, Etat.Inconnu, suivi.sha, string.Empty, "fab-a-reacquerir");
                return;
            }
            // Le suivi redevient inconnu et le lien est oublié : la prochaine demande
            // télécharge la même identité exacte.
            Poser(characterId, Etat.Inconnu, suivi.sha, string.Empty, "cache-a-reacquerir");
            // Only a valid sha has a link to forget. The state has already been reset either way.
            if (!UI2Loadout.ShaValide(sha)) return;
            try { OublierLeLien(Racine, sha); }
            catch (Exception) { }
        }
        // Équivalent horsfil au lien écrit par le fetch : même ordre, donc même invariant de reprise.
        public sealed class InstallationHorsFil
        {
            public string dossier; public int entrees; public long octets;
            public double millisecondes; public int fil;
        }
        public static InstallationHorsFil InstallerLArchiveRecue(
            string racine, string archive, string reception, string shaAttendu, string characterId)
        {
            var chrono = System.Diagnostics.Stopwatch.StartNew();
            // The sha is checked before extraction, so a mismatched archive throws while nothing
            // is extracted. The archive is only deleted after a successful extraction.
            var shaRecu = HacherEtValiderLArchive(archive, out var entrees, out var octets);
            // Manifest et octets reçus sont validés avant toute fin utile et avant extraction.
            if (!string.Equals(shaRecu, shaAttendu, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "Character Package : hash de distribution attendu " + UI2Loadout.Prefixe(shaAttendu)
                    + " != octets reçus " + UI2Loadout.Prefixe(shaRecu));
            Debug.Log("[BBBUI2] " + Tag + "_ARCHIVE_ADMISE id=" + characterId
                + " entrees=" + entrees + " octets=" + octets);
            ExtraireLArchiveValidee(archive, reception);
            System.IO.File.Delete(archive);
            // The link is written only after Installer returns, so a link never names a folder
            // that is not installed yet.
            var dossier = UI2CachePaquetsBorne.Installer(racine, reception, shaAttendu);
            LierLeHashDeDistribution(racine, shaAttendu, dossier);
            chrono.Stop();
            // The thread id records which thread performed the install.
            return new InstallationHorsFil
            {
                dossier = dossier, entrees = entrees, octets = octets,
                millisecondes = chrono.Elapsed.TotalMilliseconds,
                fil = System.Threading.Thread.CurrentThread.ManagedThreadId
            };
        }
        public static string ShaPret(string characterId)
            => !string.IsNullOrEmpty(characterId)
               && parPersonnage.TryGetValue(characterId, out var suivi)
               && suivi.etat == Etat.Pret ? suivi.sha ?? string.Empty : string.Empty;
        // Code de refus utile au bilan, sans jamais changer la décision de repli.
        public static string RaisonDuRefus(string characterId)
            => !string.IsNullOrEmpty(characterId)
               && parPersonnage.TryGetValue(characterId, out var suivi)
                ? suivi.raison ?? string.Empty : string.Empty;

        // Garde dure : jamais un personnage du roster de base ni un personnage invalide.
        public static bool Demander(UI2Loadout.PersonnageGenere personnage)
        {
            // Base-roster characters are rejected first, before any validity check or display
            // memo.
            if (SolvedexRosterDeBaseUnity.TrySlug(personnage.characterId, out _)) return false;
            if (!personnage.Valide) return false;

            // Display data is recorded even when the demand is refused below.
            MemoriserPourAffichage(personnage, null);
            bool routePaquetEnAttente = UI2Creation.EstLaRouteDuPaquetEnAttente(
                personnage.characterId, personnage.packageUrl);
            // A closed capability still lets through known studio creatures and the pending
            // package route.
            if (!Ouvert && !UI2CreaturesDeStudio.EstConnue(personnage.characterId) && !routePaquetEnAttente)
                return false;
            if (parPersonnage.TryGetValue(personnage.characterId, out var suivi)
                && suivi.etat != Etat.Inconnu
                && string.Equals(suivi.sha, personnage.packageSha256, StringComparison.OrdinalIgnoreCase))
            {
                // Everything matched so far (same sha, state not Inconnu) returns false, except in
                // two cases: Pret while its file or folder is gone from disk, or Refuse with a
                // deadline that has passed. For example, Refuse with retenteApres 100 returns
                // false at time 90 and is asked for again at 130. Refuse with retenteApres 0 never
                // goes through here.
                if (!(suivi.etat == Etat.Pret && !Present(suivi.dossier))
                    && (suivi.etat != Etat.Refuse || suivi.retenteApres <= 0
                        || Maintenant() < suivi.retenteApres))
                    return false;
            }
            if (Capable)
            {
                // Voie dérivée : le débit précédent est oublié, puis la demande passe en cours
                // pour cette exacte révision.
                derivesDebites.Remove(personnage.characterId);
                Poser(personnage.characterId, Etat.EnCours,
                    personnage.packageSha256, string.Empty, string.Empty);
                return true;
            }
            // Reprise persistante : jamais quarantaine pour un cache local déjà intégré.
            var dossierPersiste = DossierDuLienSansHacher(personnage.packageSha256);
            // The package is already linked on disk, so it is marked ready and no download is
            // started. That is why this returns false.
            if (dossierPersiste.Length > 0)
            {
                NoterLArrivee(personnage.characterId, personnage.packageSha256, dossierPersiste);
                return false;
            }
            Poser(personnage.characterId, Etat.EnCours,
                personnage.packageSha256, string.Empty, string.Empty);
            return true;
        }

        // Chemin O(1) du paquet intégré : le nom du lien est déjà l'empreinte, donc on lit le
        // lien sans hacher le contenu ; seul ResoudreLeCache revérifie le hash.
        public static string DossierDuLienSansHacher(string sha)
        {
            if (!UI2Loadout.ShaValide(sha)) return string.Empty;
            if (Capable)
            {
                try
                {
                    // In capable mode the sha is looked up in the derivatives store instead of a
                    // link file. Any exception there means no folder.
                    return SOLVEDEX.CreationDerivatives.CreationDerivativesLecteur.Magasin
                        .ObjetDeLaProjection(
                        "b668b12f597220d3c4c2978949faf72d3a149a4446e0d6f2120c0b3e73e65587",
                        sha.ToLowerInvariant());
                }
                catch (Exception) { return string.Empty; }
            }
            try
            {
                var racine = Racine;
                var lien = CheminDuLien(racine, sha);
                // The fast path trusts the link. It does not hash the contents, and it leaves an
                // oversized or malformed link in place; only ResoudreLeCacheSurLaRacine deletes
                // such links.
                if (!System.IO.File.Exists(lien)
                    || new System.IO.FileInfo(lien).Length > 128L) return string.Empty;
                var interne = (System.IO.File.ReadAllText(lien) ?? string.Empty).Trim();
                if (!Refonte.Hermes.HermesRuntimeCompilerCore.IsSha256(interne))
                    return string.Empty;
                var dossier = Refonte.Hermes.HermesPackageCache.PathFor(racine, interne);
                // The folder only has to exist; its contents are not checked here.
                return System.IO.Directory.Exists(dossier) ? dossier : string.Empty;
            }
            catch (Exception) { return string.Empty; }
        }

        // Déclenche le fetch via l'Online existant : pas de socket ni de client HTTP nouveau.
        public static bool Acquerir(UI2Loadout.PersonnageGenere personnage)
        {
            // Une nouvelle demande annule une vieille étiquette de bord de session.
            if (!string.IsNullOrEmpty(personnage.characterId))
                prechargements.Remove(personnage.characterId);
            if (!Demander(personnage)) return false;
            var backend = UI2BackendClient.Courant;
            if (backend == null)
            {
                // With no backend this becomes a 30 s temporary refusal. It goes through EnDerive
                // so capable mode does not discard it.
                EnDerive(() => NoterUnRefusTemporaire(
                    personnage.characterId, personnage.packageSha256,
                    "paquet-sans-transport"));
                return false;
            }
            if (Capable) backend.AcquerirLeDeriveDePersonnage(personnage);
            else backend.TelechargerLePaquetDePersonnage(personnage, null);
            return true;
        }
        // Variante du préchauffage : active la file cédable uniquement si
        // une reconnaissance légitime vient de commencer.
        public static bool AcquerirPourLePrechargement(
            UI2Loadout.PersonnageGenere personnage)
        {
            bool commence = Acquerir(personnage);
            // The preload mark is set only if the demand actually left the entry EnCours.
            if (commence && !string.IsNullOrEmpty(personnage.characterId)
                && EtatDe(personnage.characterId) == Etat.EnCours)
                prechargements.Add(personnage.characterId);
            return commence;
        }
        // Seul le téléchargement propre au préchauffage cède la place aux
        // demandes exactes et à la liste : la valeur reste celle du transfert.
        public static bool DoitCeder(string characterId)
            => !string.IsNullOrEmpty(characterId)
               && prechargements.Contains(characterId)
               && UI2PrechauffageDeStudio.DoitCederLaFileDesPaquets;

        // Contact transport rompu : état inconnu, aucune quarantaine ni consommation d'essai.
        public static void NoterUneInterruption(string characterId, string sha)
            => NoterUneInterruption(characterId, sha, null);
        public static void NoterUneInterruption(string characterId, string sha, string code)
        {
            if (string.IsNullOrEmpty(characterId)
                || NoteLegacyIgnoree(characterId, "interruption")) return;
            // An interruption caused by the session-bound preload is provisional. It is not kept
            // for resumption at the next menu.
            bool provisoire = code != null && code.EndsWith(
                "prechauffage-borne-de-session",
                StringComparison.Ordinal);
            prechargements.Remove(characterId);
            if (parPersonnage.TryGetValue(characterId, out var suivi)
                && suivi.etat == Etat.EnCours
                && string.Equals(suivi.sha, sha, StringComparison.OrdinalIgnoreCase))
                Poser(characterId, Etat.Inconnu, suivi.sha, string.Empty,
                    provisoire
                        ? "retenu-par-la-borne-du-prechauffage"
                        : "interrompu-hors-des-menus");
            octetsRecus.Remove(characterId);
            // Only real interruptions are kept; PrendreLInterruption consumes them once.
            if (!provisoire) interrompus.Add(characterId);
            Debug.Log("[BBBUI2] " + Tag + "_INTERROMPU id=" + characterId + " sha=" + UI2Loadout.Prefixe(sha)
                + (provisoire ? " raison=borne-du-prechauffage"
                   + " consequence=aucun-fab-demande-seance-suivante"
                   : " raison=hors-des-menus consequence=repris-au-menu-rien-compte"));
        }
        // Porte du prélèvement seulement pendant une demande encore marquée comme préchauffage.
        public static string PorteDuPrechargement(string characterId)
        {
            if (string.IsNullOrEmpty(characterId) || !prechargements.Contains(characterId))
                return null;
            return UI2PrechauffageDeStudio.PorteDuTelechargement(characterId);
        }

        // Retire la trace au menu d'origine.
        public static bool PrendreLInterruption(string characterId)
            => !string.IsNullOrEmpty(characterId) && interrompus.Remove(characterId);

        // Retrouve le personnage par son seul identifiant avant de l'acquérir.
        public static bool AcquerirParIdentifiant(string characterId)
        {
            var personnage = UI2LoadoutsDAutrui.PersonnageParIdentifiant(characterId);
            // Lookup order: other players' loadouts, then the last character remembered here, then
            // the content result.
            if (!personnage.Valide && !string.IsNullOrEmpty(characterId)
                && parPersonnage.TryGetValue(characterId, out var suivi))
                personnage = suivi.personnage;
            if (!personnage.Valide)
                personnage = UI2Resultat.PersonnageDuContenu(characterId);
            return Acquerir(personnage);
        }
        // Garde le personnage et son repli pour l'affichage, sans changer l'état.
        public static void MemoriserPourAffichage(UI2Loadout.PersonnageGenere personnage, string repli)
        {
            if (!personnage.Valide) return;
            // A missing id gets a new entry in state Inconnu; an existing state is never changed
            // here.
            parPersonnage.TryGetValue(personnage.characterId, out var suivi);
            suivi.personnage = personnage;
            if (repli != null) suivi.repli = repli;
            parPersonnage[personnage.characterId] = suivi;
        }
        public static string RepliDe(string id)
            => !string.IsNullOrEmpty(id)
               && parPersonnage.TryGetValue(id, out var suivi)
                ? suivi.repli ?? string.Empty : string.Empty;
        public static bool EstUnRefusTemporaire(string id)
            => !string.IsNullOrEmpty(id)
               && parPersonnage.TryGetValue(id, out var suivi)
               && suivi.refusTemporaire;
        // Relance seulement un suivi inconnu ou un refus dont l'échéance est passée.
        public static bool RetenterSiNecessaire(string characterId)
        {
            var etat = EtatDe(characterId);
            if (etat == Etat.EnCours || etat == Etat.Pret) return false;
            // Refuse with no deadline stays refused until OublierLeRefus is called.
            if (etat == Etat.Refuse
                && (RepriseApres(characterId) <= 0 || Maintenant() < RepriseApres(characterId)))
                return false;
            return AcquerirParIdentifiant(characterId);
        }

        /// <summary>
        /// Link names are lower-cased so that any case of the same sha maps to one file.
        /// </summary>
        static string CheminDuLien(string racine, string shaDistribution)
            => System.IO.Path.Combine(racine, shaDistribution.ToLowerInvariant() + SuffixeDeLien);

        // Le lien nomme le dossier du cache pour le hash de distribution.
        public static void LierLeHashDeDistribution(string shaDistribution, string dossier)
        {
            string racine;
            try { racine = Racine; }
            catch (Exception error)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + "_LIEN_NON_ECRIT sha="
                    + UI2Loadout.Prefixe(shaDistribution) + " raison=" + error.GetType().Name);
                return;
            }
            LierLeHashDeDistribution(racine, shaDistribution, dossier);
        }
        public static void LierLeHashDeDistribution(string racine, string shaDistribution, string dossier)
        {
            if (!UI2Loadout.ShaValide(shaDistribution) || string.IsNullOrEmpty(dossier)
                || string.IsNullOrEmpty(racine)) return;
            try
            {
                System.IO.Directory.CreateDirectory(racine);
                // The link stores only the folder's last path segment. Trailing separators are
                // trimmed first because GetFileName returns an empty string for a path like
                // "x/abc/".
                System.IO.File.WriteAllText(CheminDuLien(racine, shaDistribution),
                    System.IO.Path.GetFileName(dossier.TrimEnd(
                        System.IO.Path.DirectorySeparatorChar,
                        System.IO.Path.AltDirectorySeparatorChar)));
            }
            catch (Exception error)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + "_LIEN_NON_ECRIT sha="
                    + UI2Loadout.Prefixe(shaDistribution) + " raison=" + error.GetType().Name);
            }
        }
        static void OublierLeLien(string racine, string shaDistribution)
        {
            try
            {
                var lien = CheminDuLien(racine, shaDistribution);
                if (System.IO.File.Exists(lien)) System.IO.File.Delete(lien);
            }
            catch (Exception) { }
        }

        // Résolution stricte : le contenu du dossier doit redonner le hash de distribution.
        public static string ResoudreLeCache(string sha)
        {
            if (!UI2Loadout.ShaValide(sha)) return string.Empty;
            string racine;
            try { racine = Racine; }
            catch (Exception error)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + "_CACHE_ILLISIBLE sha="
                    + UI2Loadout.Prefixe(sha) + " raison=" + error.GetType().Name);
                return string.Empty;
            }
            return ResoudreLeCacheSurLaRacine(racine, sha);
        }
        public static string ResoudreLeCacheSurLaRacine(string racine, string sha)
        {
            if (!UI2Loadout.ShaValide(sha) || string.IsNullOrEmpty(racine)) return string.Empty;
            try
            {
                var lien = CheminDuLien(racine, sha);
                if (!System.IO.File.Exists(lien)) return string.Empty;
                // A link longer than 128 bytes cannot hold a single internal name. It is deleted
                // so the next demand fetches the package again.
                if (new System.IO.FileInfo(lien).Length > 128L)
                {
                    OublierLeLien(racine, sha);
                    return string.Empty;
                }
                var interne = (System.IO.File.ReadAllText(lien) ?? string.Empty).Trim();
                if (!Refonte.Hermes.HermesRuntimeCompilerCore.IsSha256(interne))
                {
                    OublierLeLien(racine, sha);
                    return string.Empty;
                }
                var dossier = Refonte.Hermes.HermesPackageCache.Resolve(racine, interne);
                if (string.IsNullOrEmpty(dossier))
                {
                    OublierLeLien(racine, sha);
                    return string.Empty;
                }
                // This hashes the whole folder, so it costs as much as the package size. It runs
                // on every DossierValidePourLecture call.
                var contenu = Refonte.Hermes.HermesRuntimeCompilerCore.ComputeDistributionHash(dossier);
                // On a mismatch the link is forgotten, so a later Demander no longer finds a
                // cached folder and downloads the package again.
                if (!string.Equals(contenu, sha, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogWarning("[BBBUI2] " + Tag + "_LIEN_INCOHERENT sha="
                        + UI2Loadout.Prefixe(sha) + " contenu=" + UI2Loadout.Prefixe(contenu));
                    OublierLeLien(racine, sha);
                    return string.Empty;
                }
                return dossier;
            }
            catch (Exception error)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + "_CACHE_ILLISIBLE sha="
                    + UI2Loadout.Prefixe(sha) + " raison=" + error.GetType().Name);
                return string.Empty;
            }
        }

        public static event Action<string> PaquetPret;
        public static event Action<string> PaquetRefuse;
        // Progression des octets reçus, par personnage.
        static readonly Dictionary<string, long> octetsRecus =
            new Dictionary<string, long>(StringComparer.Ordinal);

        public static void NoterLaProgression(string characterId, long octets)
        {
            // Negative progress is stored as 0.
            if (!string.IsNullOrEmpty(characterId))
                octetsRecus[characterId] = Math.Max(0L, octets);
        }
        public static long OctetsRecus(string characterId)
            => !string.IsNullOrEmpty(characterId)
               && octetsRecus.TryGetValue(characterId, out var octets) ? octets : 0;

        public static void NoterLArrivee(string characterId, string sha, string dossier)
        {
            if (NoteLegacyIgnoree(characterId, "arrivee"))
                return;
            NoterLArrivee(characterId, sha, dossier, null);
        }

        // Voie dérivée : l'acquis voyage avec l'état et rend le dossier à sa relecture stricte.
        public static void NoterLArrivee(string characterId, string sha, string dossier,
            CreationDerivativesChargeur.Acquis derive)
        {
            // Poser clears derive, so the acquis is attached after it. The struct is a copy, so it
            // must be written back into the dictionary.
            Poser(characterId, Etat.Pret, sha, dossier, string.Empty);
            if (derive != null && parPersonnage.TryGetValue(characterId, out var suivi))
            {
                // FichierValide is cleared before the acquis is stored on the entry.
                derive.FichierValide = null;
                suivi.derive = derive;
                parPersonnage[characterId] = suivi;
            }
            Debug.Log("[BBBUI2] " + Tag + " personnage=" + characterId
                + " sha=" + UI2Loadout.Prefixe(sha) + " etat=pret"
                + (derive != null ? " voie=fab-v2" : string.Empty));
            // Cleanup of the bounded cache runs only on the official path.
            if (!Capable) Ranger();
            PaquetPret?.Invoke(characterId);
            // Une créature connue du studio est signalée aux cosmétiques.
            if (UI2CreaturesDeStudio.EstConnue(characterId))
                UI2Cosmetiques.SignalerLesCreaturesDeStudio("paquet-pret");
        }

        // Distribution réelle lancée : une image provisoire déjà en vol n'en lance jamais une deuxième.
        public static bool PrendreLeDebitDuDerive(string characterId)
            => !string.IsNullOrEmpty(characterId) && derivesDebites.Remove(characterId);

        // Issue du service de dérivés : les sorties sans paquet gardent les codes du lecteur.
        public static void NoterLIssueDuDerive(UI2Loadout.PersonnageGenere personnage,
            IssueDeDerive issue)
        {
            var id = personnage.characterId;
            var sha = personnage.packageSha256;
            // A debit is recorded even when the outcome is then ignored as stale.
            if (issue != null && issue.Debite && !string.IsNullOrEmpty(id))
                derivesDebites.Add(id);
            // Suivi absent ou déjà changé : l'issue est ignorée.
            if (string.IsNullOrEmpty(id) || !parPersonnage.TryGetValue(id, out var suivi)
                || !string.Equals(suivi.sha, sha, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log("[BBBUI2] " + Tag + "_DERIVE_PERIME personnage=" + (id ?? "(aucun)")
                    + " sha=" + UI2Loadout.Prefixe(sha) + " consequence=issue-ignoree");
                return;
            }
            EnDerive(() =>
            {
                if (issue == null)
                {
                    NoterUnRefusTemporaire(id, sha, "derive-sans-issue");
                    return;
                }
                // Any status other than Pret, EnAttente or Interrompu becomes a definitive
                // refusal.
                switch (issue.Etat)
                {
                    case IssueDeDerive.Statut.Pret:
                        NoterLArrivee(id, sha, issue.Acquis.Objet, issue.Acquis);
                        break;
                    // Directive, garde retenu et manque : jamais de dossier ni de lien posé.
                    case IssueDeDerive.Statut.EnAttente:
                        NoterUnRefusTemporaire(id, sha, issue.Code,
                            issue.ReprendreApresSecondes);
                        break;
                    // Interruption et contact rompu relèvent tous les deux du transport classique.
                    case IssueDeDerive.Statut.Interrompu:
                        NoterUneInterruption(id, sha, issue.Code);
                        break;
                    default:
                        NoterLeRefus(id, sha, issue.Code);
                        break;
                }
            });
        }

        // Dossier du dérivé prêt pour ce personnage ; null quand la voie officielle décide encore.
        public static CreationDerivativesChargeur.Acquis DeriveAcquis(string characterId)
        {
            if (!Capable || string.IsNullOrEmpty(characterId)
                || !parPersonnage.TryGetValue(characterId, out var suivi)
                || suivi.etat != Etat.Pret || !Present(suivi.dossier))
                return null;
            return suivi.derive;
        }

        // Première lecture refusée : une seule tentative, puis silhouette déclarative.
        public static void NoterLeRefus(string characterId, string sha, string raison)
        {
            if (NoteLegacyIgnoree(characterId, "refus:" + raison))
                return;
            Poser(characterId, Etat.Refuse, sha, string.Empty, raison,
                Maintenant() + DelaiDuRefusMemorise);
            // Un refus définitif n'est plus une demande implicite.
            if (!string.IsNullOrEmpty(characterId)
                && parPersonnage.TryGetValue(characterId, out var suivi))
            {
                // Poser marks every Refuse with a deadline above 0 as temporary, and now + 300 is
                // always above 0. This line turns that flag back off for a definitive refusal.
                suivi.refusTemporaire = false;
                parPersonnage[characterId] = suivi;
            }
            Debug.Log("[BBBUI2] " + Tag + " personnage=" + (string.IsNullOrEmpty(characterId) ? "(aucun)" : characterId)
                      + " etat=refuse raison=" + (raison ?? "(aucune)") + " consequence=silhouette");
            PaquetRefuse?.Invoke(characterId);
        }

        // Geste explicite : le refus mémorisé est oublié sans relancer la demande.
        public static void OublierLeRefus(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)) return;
            if (!parPersonnage.TryGetValue(characterId, out var suivi)
                || suivi.etat != Etat.Refuse) return;
            suivi.etat = Etat.Inconnu;
            suivi.retenteApres = 0.0;
            suivi.raison = string.Empty;
            parPersonnage[characterId] = suivi;
            Debug.Log("[BBBUI2] " + Tag + " personnage=" + characterId
                      + " refus-oublie cause=geste-explicite");
        }

        // Refus temporaire ou définitif : décidé par l'archive bornée.
        public static bool RefusTemporaire(bool transport, long statut)
            => UI2ArchiveBornee.RefusTemporaire(transport, statut);
        // Échéance du refus tant qu'il n'est pas oublié ; 0 hors de cet état.
        public static double RepriseApres(string characterId)
            => !string.IsNullOrEmpty(characterId)
               && parPersonnage.TryGetValue(characterId, out var suivi)
                ? suivi.retenteApres : 0.0;
        public static void NoterUnRefusTemporaire(string characterId, string sha, string raison)
            => NoterUnRefusTemporaire(characterId, sha, raison, 0);
        public static void NoterUnRefusTemporaire(string characterId, string sha, string raison,
            int retryAfterSecondes)
        {
            if (NoteLegacyIgnoree(characterId, "refus-temporaire:" + raison))
                return;
            // Le Retry-After du serveur est borné à une heure, jamais sous le délai de reprise.
            double reprise = Math.Max(
                DelaiDeReprise,
                Math.Min(Math.Max(0, retryAfterSecondes),
                    RetryAfterMaximumSecondes));
            // Worked values for the clamp: Retry-After 0 or a negative value gives 30 s, 120 gives
            // 120 s, and 7200 gives 3600 s.
            Poser(characterId, Etat.Refuse, sha, string.Empty, raison,
                Maintenant() + reprise);
            Debug.Log("[BBBUI2] " + Tag + " personnage="
                + (string.IsNullOrEmpty(characterId)
                    ? "(aucun)" : characterId)
                + " etat=refuse-temporaire raison="
                + (raison ?? "(aucune)")
                + " reprise_dans=" + reprise + "s"
                + (retryAfterSecondes > 0
                    ? " retry_after=" + retryAfterSecondes : string.Empty));
        }
        /// <summary>
        /// Outside play mode the clock is always 0. Deadlines then equal the raw delay, and a
        /// folder stamped once is not stamped again, because 0 - 0 &lt; 30.
        /// </summary>
        static double Maintenant()
            => UnityEngine.Application.isPlaying
                ? UnityEngine.Time.realtimeSinceStartupAsDouble : 0.0;

        static void Poser(string characterId, Etat etat, string sha, string dossier,
            string raison)
            => Poser(characterId, etat, sha, dossier, raison, 0.0);
        /// <summary>
        /// Each call rebuilds the entry. It keeps only personnage, repli and dernierUsage from the
        /// old entry, and dernierUsage is reset to now when the state becomes Pret. derive is
        /// always cleared, so a caller that wants one must set it after Poser.
        /// </summary>
        static void Poser(string characterId, Etat etat, string sha, string dossier,
            string raison, double retenteApres)
        {
            if (string.IsNullOrEmpty(characterId)) return;
            // For a missing id, TryGetValue leaves precedent as the default Suivi: no sha, state
            // Inconnu and zero usage.
            var dernierUsage = parPersonnage.TryGetValue(characterId, out var precedent)
                ? precedent.dernierUsage : 0.0;
            parPersonnage[characterId] = new Suivi
            {
                personnage = precedent.personnage,
                repli = precedent.repli,
                refusTemporaire = etat == Etat.Refuse && retenteApres > 0,
                etat = etat,
                sha = sha ?? string.Empty,
                dossier = dossier ?? string.Empty,
                raison = raison ?? string.Empty,
                retenteApres = retenteApres,
                dernierUsage = etat == Etat.Pret ? Maintenant() : dernierUsage,
                derive = null
            };
            // Un autre paquet du même personnage ne drape jamais le portrait de l'ancien.
            if (!string.Equals(precedent.sha, sha ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                UI2PersonnagesRuntime.OublierLePortraitDuPaquet(characterId);
            // Le nouvel état remplace le ciblage ; le garde du prélèvement le relit toujours.
            if (etat != Etat.EnCours) prechargements.Remove(characterId);
        }

        // Usage réel : date le suivi et estampille le dossier, dont la date guide le rangement.
        public static void NoterLUsage(string characterId)
        {
            if (string.IsNullOrEmpty(characterId)
                || !parPersonnage.TryGetValue(characterId, out var suivi)) return;
            suivi.dernierUsage = Maintenant();
            parPersonnage[characterId] = suivi;
            EstampillerLeDossier(suivi.dossier);
        }
        static readonly Dictionary<string, double> dernieresEstampilles =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        static void EstampillerLeDossier(string dossier)
        {
            if (string.IsNullOrEmpty(dossier)) return;
            var age = Maintenant();
            // At most one stamp per folder every 30 s. The folder's write time is what the bounded
            // cache uses to order its cleanup.
            if (dernieresEstampilles.TryGetValue(dossier, out var dernier)
                && age - dernier < PasDEstampille) return;
            dernieresEstampilles[dossier] = age;
            try
            {
                if (System.IO.Directory.Exists(dossier))
                    System.IO.Directory.SetLastWriteTimeUtc(dossier, DateTime.UtcNow);
            }
            catch (Exception) { }
        }

        // Rangement borné à l'échelle de la session, jamais un mur de fin de match.
        public static void Ranger()
            => UI2CachePaquetsBorne.Ranger(Racine);

        // Paquet resté sur disque relié à une identité : repris par le lien, sans réseau
        // ni SHA haché. Renvoie le nombre repris.
        public static int ReprendreLesPaquetsDuDisque(
            IList<UI2Loadout.PersonnageGenere> personnages)
        {
            if (personnages == null || personnages.Count == 0) return 0;
            var repris = 0;
            List<string> pourMailler = null;
            for (var i = 0; i < personnages.Count; i++)
            {
                var personnage = personnages[i];
                if (!personnage.Valide) continue;
                MemoriserPourAffichage(personnage, null);
                // An entry already Pret or EnCours for the same sha is left alone, so nothing is
                // counted twice.
                if (parPersonnage.TryGetValue(personnage.characterId, out var suivi)
                    && string.Equals(suivi.sha, personnage.packageSha256,
                        StringComparison.OrdinalIgnoreCase)
                    && (suivi.etat == Etat.Pret || suivi.etat == Etat.EnCours))
                    continue;
                var dossier = DossierDuLienSansHacher(personnage.packageSha256);
                if (dossier.Length == 0) continue;
                Poser(personnage.characterId, Etat.Pret, personnage.packageSha256,
                    dossier, string.Empty);
                repris++;
                (pourMailler ??= new List<string>()).Add(personnage.characterId);
            }
            if (pourMailler == null) return 0;
            Debug.Log("[BBBUI2] " + Tag + " reprise-du-disque=" + repris + "/" + personnages.Count
                + " reseau=aucun");
            // The event is copied to a local before the loop, so a handler removed during the loop
            // does not change this pass.
            var pret = PaquetPret;
            for (var i = 0; pret != null && i < pourMailler.Count; i++)
                pret(pourMailler[i]);
            // Les créatures du studio sont signalées après la reprise du disque.
            UI2Cosmetiques.SignalerLesCreaturesDeStudio("paquets-du-disque");
            return repris;
        }

        // Fichier des épingles du studio, à côté de la racine.
        public static string CheminDesEpingles(string racine)
            => (racine ?? string.Empty).TrimEnd(
                   System.IO.Path.DirectorySeparatorChar,
                   System.IO.Path.AltDirectorySeparatorChar) + SuffixeDesEpingles;

        // Le set servi remplace le précédent ; l'écriture n'a lieu que si le contenu change.
        // Une révision remplacée est purgée ; renvoie le nombre de dossiers purgés.
        public static int EpinglerLeStudio(
            IList<KeyValuePair<string, string>> servies)
        {
            string racine;
            try { racine = Racine; }
            catch (Exception) { return 0; }
            var avant = LireLesEpingles(racine);
            var nouveau = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; servies != null && i < servies.Count; i++)
            {
                var identifiant = servies[i].Key ?? string.Empty;
                var sha = (servies[i].Value ?? string.Empty).ToLowerInvariant();
                if (identifiant.Length == 0 || !UI2Loadout.ShaValide(sha)) continue;
                nouveau[identifiant] = sha;
            }
            var purgees = 0;
            var leRoster = LireLesEpinglesDuRoster(racine);
            foreach (var ancien in avant)
            {
                // A revision is purged only when the same id is still served with a different sha
                // and the roster does not pin the old sha. An id dropped from the set entirely is
                // kept on disk.
                if (!nouveau.TryGetValue(ancien.Key, out var servi)
                    || string.Equals(servi, ancien.Value, StringComparison.OrdinalIgnoreCase)
                    // Un paquet encore épinglé par le roster ne se purge pas.
                    || leRoster.ContainsValue(ancien.Value)) continue;
                // The new set is passed in so that a folder also linked by a newly served sha
                // survives.
                if (PurgerUneRevision(racine, ancien.Key, ancien.Value, nouveau))
                    purgees++;
            }
            var inchange = avant.Count == nouveau.Count;
            if (inchange)
            {
                foreach (var entree in nouveau)
                {
                    if (!avant.TryGetValue(entree.Key, out var precedent)
                        || !string.Equals(precedent, entree.Value, StringComparison.OrdinalIgnoreCase))
                    { inchange = false; break; }
                }
            }
            // The cache is updated even when nothing changed. Only the disk write is skipped.
            lock (epinglesParRacine) epinglesParRacine[racine] = nouveau;
            if (!inchange)
            {
                EcrireLesEpingles(racine, nouveau);
                Debug.Log("[BBBUI2] " + Tag + " epingles=" + nouveau.Count + " avant=" + avant.Count
                    + " revisions-purgees=" + purgees);
            }
            return purgees;
        }

        // Empreintes que la fermeture doit garder sur le disque : épingles du studio et du roster.
        public static HashSet<string> ShasEpingles()
        {
            var shas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var racine = Racine;
                foreach (var sha in LireLesEpingles(racine).Values) shas.Add(sha);
                foreach (var sha in LireLesEpinglesDuRoster(racine).Values) shas.Add(sha);
            }
            catch (Exception) { }
            return shas;
        }
        // Vrai si l'empreinte est épinglée par le studio ou par le roster.
        public static bool EstEpingle(string sha)
        {
            if (!UI2Loadout.ShaValide(sha)) return false;
            try
            {
                var racine = Racine;
                foreach (var epingle in LireLesEpingles(racine).Values)
                    if (string.Equals(epingle, sha, StringComparison.OrdinalIgnoreCase))
                        return true;
                foreach (var epingle in LireLesEpinglesDuRoster(racine).Values)
                    if (string.Equals(epingle, sha, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch (Exception) { }
            return false;
        }
        // Noms de liens et dossiers des épingles, que le rangement doit épargner.
        public static void NomsEpingles(string racine, HashSet<string> dossiers, HashSet<string> liens)
        {
            var epinglesDuStudio = new HashSet<string>(
                LireLesEpingles(racine).Values,
                StringComparer.OrdinalIgnoreCase);
            epinglesDuStudio.UnionWith(LireLesEpinglesDuRoster(racine).Values);
            foreach (var sha in epinglesDuStudio)
            {
                try
                {
                    var lien = CheminDuLien(racine, sha);
                    if (!System.IO.File.Exists(lien)
                        || new System.IO.FileInfo(lien).Length > 128L) continue;
                    var interne = (System.IO.File.ReadAllText(lien) ?? string.Empty).Trim();
                    if (!Refonte.Hermes.HermesRuntimeCompilerCore.IsSha256(interne)) continue;
                    liens.Add(System.IO.Path.GetFileName(lien));
                    dossiers.Add(interne);
                }
                catch (Exception) { }
            }
        }
        // Défense en profondeur : une table altérée par un tiers local reste bornée et retombe
        // sur le comportement pré-existant si elle n'apporte rien de valide.
        static readonly Dictionary<string, Dictionary<string, string>> epinglesParRacine =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        static Dictionary<string, string> LireLesEpingles(string racine)
        {
            lock (epinglesParRacine)
            {
                // The cached table is per root and is copied on return, so callers can modify
                // their copy without touching the cache.
                if (epinglesParRacine.TryGetValue(racine ?? string.Empty, out var memoire))
                    // Copie défensive pour les appelants.
                    return new Dictionary<string, string>(memoire, StringComparer.Ordinal);
            }
            var epingles = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var chemin = CheminDesEpingles(racine);
                // A missing file, or one over 256 KiB (262144 bytes), yields an empty table. That
                // empty table is then cached for this root like any other.
                if (System.IO.File.Exists(chemin)
                    && new System.IO.FileInfo(chemin).Length
                       <= 262144L)
                {
                    foreach (var ligne in System.IO.File.ReadAllLines(chemin))
                    {
                        // Each line is "id sha" with one space. Lines with any other token count,
                        // an id that is not a generated character, or an invalid sha are skipped.
                        // A repeated id keeps its last sha.
                        var donnees = (ligne ?? string.Empty).Trim().Split(' ');
                        if (donnees.Length != 2) continue;
                        var id = donnees[0]; var sha = donnees[1];
                        if (!UI2PersonnagesRuntime.EstUnPersonnageGenere(id)) continue;
                        if (!UI2Loadout.ShaValide(sha)) continue;
                        epingles[id] = sha.ToLowerInvariant();
                    }
                }
            }
            catch (Exception) { }
            lock (epinglesParRacine) epinglesParRacine[racine ?? string.Empty] = epingles;
            return new Dictionary<string, string>(epingles, StringComparer.Ordinal);
        }
        static void EcrireLesEpingles(string racine, Dictionary<string, string> epingles)
            => EcrireUnFichierDEpingles(CheminDesEpingles(racine), epingles);

        // === Épingles du roster ===
        // Une seconde table, écrite et lue comme celle du studio mais d'une autre origine.
        public static string CheminDesEpinglesDuRoster(string racine)
            => (racine ?? string.Empty).TrimEnd(
                   System.IO.Path.DirectorySeparatorChar,
                   System.IO.Path.AltDirectorySeparatorChar)
                + SuffixeDesEpinglesDuRoster;

        // Purge une révision du roster, sauf si une autre épingle sert encore son dossier.
        public static bool PurgerUnPaquetDuRoster(string identifiant, string sha)
        {
            if (!UI2Loadout.ShaValide(sha)) return false;
            string racine;
            try { racine = Racine; }
            catch (Exception) { return false; }
            // The keys only need to be unique. An index that keeps increasing lets the same sha
            // appear from both tables without overwriting; only the values are compared.
            var servies = new Dictionary<string, string>(StringComparer.Ordinal);
            var index = 0;
            // Un paquet encore servi par une autre épingle garde son dossier.
            foreach (var servi in LireLesEpingles(racine).Values)
                servies["liste-" + index++] = servi;
            foreach (var servi in LireLesEpinglesDuRoster(racine).Values)
                servies["roster-" + index++] = servi;
            return PurgerUneRevision(racine, identifiant ?? string.Empty, sha, servies);
        }

        // Remplace les épingles du roster ; renvoie les entrées retirées ou changées.
        public static System.Collections.Generic.List<KeyValuePair<string, string>>
            EpinglerLeRoster(IList<KeyValuePair<string, string>> cibles)
        {
            var aRetirer = new System.Collections.Generic.List<KeyValuePair<string, string>>();
            string racine;
            try { racine = Racine; }
            catch (Exception) { return aRetirer; }
            var avant = LireLesEpinglesDuRoster(racine);
            var nouveau = new Dictionary<string, string>(StringComparer.Ordinal);
            for (var i = 0; cibles != null && i < cibles.Count; i++)
            {
                var identifiant = cibles[i].Key ?? string.Empty;
                var sha = (cibles[i].Value ?? string.Empty).ToLowerInvariant();
                if (identifiant.Length == 0 || !UI2Loadout.ShaValide(sha)) continue;
                nouveau[identifiant] = sha;
            }
            // Le retrait est calculé AVANT de remplacer la table : l'appelant reçoit chaque
            // identifiant sorti ou changé.
            foreach (var ancien in avant)
            {
                if (!nouveau.TryGetValue(ancien.Key, out var servi)
                    || !string.Equals(servi, ancien.Value, StringComparison.OrdinalIgnoreCase))
                    aRetirer.Add(ancien);
            }
            // With equal counts and no entry removed or changed, the new table holds exactly the
            // old pairs.
            var inchange = avant.Count == nouveau.Count && aRetirer.Count == 0
                && nouveau.Count == avant.Count;
            // The roster cache shares the studio table's lock object.
            lock (epinglesParRacine) epinglesDuRosterParRacine[racine] = nouveau;
            if (!inchange)
            {
                EcrireUnFichierDEpingles(CheminDesEpinglesDuRoster(racine), nouveau);
                Debug.Log("[BBBUI2] " + Tag + " epingles-roster=" + nouveau.Count
                    + " avant=" + avant.Count + " retirees=" + aRetirer.Count);
            }
            return aRetirer;
        }

        // Même mise en mémoire que la table du studio, sous le même verrou.
        static Dictionary<string, string> LireLesEpinglesDuRoster(string racine)
        {
            lock (epinglesParRacine)
            {
                if (epinglesDuRosterParRacine.TryGetValue(racine ?? string.Empty, out var memoire))
                    return new Dictionary<string, string>(memoire, StringComparer.Ordinal);
            }
            var epingles = LireUnFichierDEpingles(CheminDesEpinglesDuRoster(racine));
            lock (epinglesParRacine) epinglesDuRosterParRacine[racine ?? string.Empty] = epingles;
            return new Dictionary<string, string>(epingles, StringComparer.Ordinal);
        }
        static readonly Dictionary<string, Dictionary<string, string>> epinglesDuRosterParRacine =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Same format and limits as the studio table, without the per-root cache.
        /// </summary>
        static Dictionary<string, string> LireUnFichierDEpingles(string chemin)
        {
            var epingles = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (System.IO.File.Exists(chemin)
                    && new System.IO.FileInfo(chemin).Length
                       <= 262144L)
                {
                    foreach (var ligne in System.IO.File.ReadAllLines(chemin))
                    {
                        var donnees = (ligne ?? string.Empty).Trim().Split(' ');
                        if (donnees.Length != 2) continue;
                        var id = donnees[0]; var sha = donnees[1];
                        if (!UI2PersonnagesRuntime.EstUnPersonnageGenere(id)) continue;
                        if (!UI2Loadout.ShaValide(sha)) continue;
                        epingles[id] = sha.ToLowerInvariant();
                    }
                }
            }
            catch (Exception) { }
            return epingles;
        }

        // Écriture atomique partagée par les deux tables d'épingles.
        static void EcrireUnFichierDEpingles(string chemin,
            Dictionary<string, string> epingles)
        {
            try
            {
                var dossier = System.IO.Path.GetDirectoryName(chemin);
                if (!string.IsNullOrEmpty(dossier)) System.IO.Directory.CreateDirectory(dossier);
                var lignes = new System.Collections.Generic.List<string>(epingles.Count);
                foreach (var entree in epingles)
                    lignes.Add(entree.Key + " " + entree.Value);
                // Sorting makes identical tables produce byte-identical files.
                lignes.Sort(StringComparer.Ordinal);
                // The table is written to a side file and then swapped in. File.Replace needs an
                // existing target, hence the Move when there is none.
                var temporaire = chemin + ".tmp";
                System.IO.File.WriteAllLines(temporaire, lignes);
                if (System.IO.File.Exists(chemin))
                    System.IO.File.Replace(temporaire, chemin, null);
                else System.IO.File.Move(temporaire, chemin);
            }
            catch (Exception error)
            {
                Debug.LogWarning("[BBBUI2] " + Tag + "_EPINGLES_NON_ECRITES raison="
                    + error.GetType().Name
                    + " consequence=le-lru-garde-la-main-au-prochain-lancement");
            }
        }
        // Révision remplacée : son lien est oublié et son dossier purgé s'il est libre.
        static bool PurgerUneRevision(string racine, string identifiant, string sha,
            Dictionary<string, string> servies)
        {
            // The folder's name is read before the link is forgotten, because deleting the link
            // loses it.
            var interne = InterneDuLien(racine, sha);
            OublierLeLien(racine, sha);
            UI2FabricationsGardees.Oublier(sha);
            // L'état volatil ne peut plus désigner le dossier de cette révision.
            if (parPersonnage.TryGetValue(identifiant, out var suivi)
                && string.Equals(suivi.sha, sha, StringComparison.OrdinalIgnoreCase)
                && suivi.etat == Etat.Pret)
                Poser(identifiant, Etat.Inconnu, string.Empty, string.Empty, "revision-obsolete");
            // A link that is missing or malformed means no folder can be named. The link and the
            // state have already been cleared by this point.
            if (!Refonte.Hermes.HermesRuntimeCompilerCore.IsSha256(interne)) return false;
            // Deux empreintes peuvent lier le même dossier : il reste tant qu'une épingle
            // servie le lie encore.
            if (servies != null)
                foreach (var servi in servies.Values)
                    if (!string.Equals(servi, sha, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(InterneDuLien(racine, servi), interne,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // Two empreintes can name the same folder. If any other served sha still
                        // links to it, the folder stays.
                        Debug.Log("[BBBUI2] " + Tag + " personnage=" + identifiant
                            + " revision-obsolete=" + UI2Loadout.Prefixe(sha)
                            + " dossier=garde-sert-la-revision-" + UI2Loadout.Prefixe(servi));
                        return false;
                    }
            // SupprimerSiLibre can decline. The log then records that the folder was kept.
            var purge = UI2CachePaquetsBorne.SupprimerSiLibre(
                Refonte.Hermes.HermesPackageCache.PathFor(racine, interne));
            Debug.Log("[BBBUI2] " + Tag + " personnage=" + identifiant + " revision-obsolete="
                + UI2Loadout.Prefixe(sha) + " dossier="
                + (purge ? "purge" : "retenu-par-un-lecteur"));
            return purge;
        }

        // Nom interne du cache lu depuis le lien d'une révision, sans lever.
        static string InterneDuLien(string racine, string sha)
        {
            try
            {
                var lien = CheminDuLien(racine, sha);
                if (System.IO.File.Exists(lien)
                    && new System.IO.FileInfo(lien).Length <= 128L)
                    return (System.IO.File.ReadAllText(lien) ?? string.Empty).Trim();
            }
            catch (Exception) { }
            return string.Empty;
        }

        // Bornes du paquet et validation du manifest avant toute extraction.
        public static string HacherEtValiderLArchive(string archive, out int entrees, out long octets)
            => UI2ArchiveBornee.HacherEtValiderLArchive(
                archive, UI2ArchiveBornee.Bornes.Paquet, out entrees, out octets);
        // Écriture sous la racine réelle et préfixe de destination anti zip slip.
        public static void ExtraireLArchiveValidee(string archive, string destination)
            => UI2ArchiveBornee.ExtraireLArchiveValidee(
                archive, destination, UI2ArchiveBornee.Bornes.Paquet);
        // Le serveur ne fait pas autorité sur un chemin (zip-slip) : double validation côté client.
        public static bool NomDEntreeRefuse(string nom)
            => UI2ArchiveBornee.NomDEntreeRefuse(nom);

        public static void ResetForTests()
        {
            parPersonnage.Clear();
            racineForcee = string.Empty;
            octetsRecus.Clear();
            dernieresEstampilles.Clear();
            plafondOctetsForce = 0L;
            plafondPaquetsForce = 0;
            lock (epinglesParRacine) { epinglesParRacine.Clear(); epinglesDuRosterParRacine.Clear(); }
            prechargements.Clear();
            interrompus.Clear();
            lecturesRefuseesDuDerive.Clear();
            derivesDebites.Clear();
        }

        /// <summary>
        /// Inconnu is the default value, so a default Suivi reads as unknown.
        /// </summary>
        public enum Etat { Inconnu, EnCours, Pret, Refuse }

        // Demandes lancées par le préchauffage et encore en cours.
        static readonly HashSet<string> prechargements =
            new HashSet<string>(StringComparer.Ordinal);
        // Téléchargements rompus par la fin de page, à reprendre au prochain menu.
        static readonly HashSet<string> interrompus =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Suivi is a value type: each change is made on a copy and must be written back into
        /// parPersonnage.
        /// </summary>
        struct Suivi
        {
            public UI2Loadout.PersonnageGenere personnage;
            public string repli;
            public bool refusTemporaire;
            public Etat etat;
            public string sha;
            public string dossier;
            public string raison;
            // Échéance avant laquelle un refus n'est pas redemandé.
            public double retenteApres;
            // Usage réel, départ du rangement.
            public double dernierUsage;
            // Acquis du dossier dérivé : son rendu va à la propriété compressée, pas au dossier nu.
            public CreationDerivativesChargeur.Acquis derive;
        }

        // Lectures refusées par personnage et empreinte sur la voie dérivée.
        static readonly Dictionary<string, int> lecturesRefuseesDuDerive =
            new Dictionary<string, int>(StringComparer.Ordinal);
        // Demandes impatientes déjà débitées par le service de dérivés dans cette session.
        static readonly HashSet<string> derivesDebites =
            new HashSet<string>(StringComparer.Ordinal);
    }
}
