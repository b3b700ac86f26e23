using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Online;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace SOLVEDEX
{
    /// <summary>
    /// Coquille Mac : mise à jour automatique du jeu sur macOS, validation du démarrage et
    /// déplacement d'un bundle translocalisé vers Applications.
    /// </summary>
    public static class SolvedexMiseAJourMac
    {
        private const string Tag = "[SolvedexMiseAJourCoquille]";

        /// <summary>
        /// Motifs visibles par l'utilisateur.
        /// </summary>
        public const string MotifOrigineIntrouvable = "translocation-origine-introuvable";
        public const string MotifApplicationsOccupe = "applications-deja-occupe";

        /// <summary>
        /// Vrai sur le Player Mac construit, pas dans l'éditeur ni en mode batch.
        /// </summary>
        public static bool EstUnPlayerMac
        {
            get
            {
                return Application.platform == RuntimePlatform.OSXPlayer
                    && !Application.isEditor && !Application.isBatchMode;
            }
        }

        /// <summary>
        /// Racine du bundle en cours, d'après le chemin des données.
        /// </summary>
        public static string RacineDuBundle()
        {
            if (!EstUnPlayerMac)
                return null;
            return SolvedexCoquilleMac.RacineDuBundle(Application.dataPath);
        }

        /// <summary>
        /// Environnement de production de la mise à jour Mac ; null hors Player Mac ou quand
        /// la mise à jour du code est inactive.
        /// </summary>
        public static SolvedexEnvironnementDeMiseAJourAuto EnvironnementDeProduction()
        {
            if (!SolvedexCanalDeDistribution.MiseAJourDuCodeActive || !EstUnPlayerMac)
                return null;
            string bundle = RacineDuBundle();
            if (bundle == null)
                return null;

            // The work directory is prepared before the plist read, and is shared by the layout
            // and the relauncher.
            string travail = SolvedexCoquilleMac.PreparerLeTravail(SolvedexRacineDeDonnees.Racine);
            // L'exécutable de ce qui tourne : celui du CFBundleExecutable de son Info.plist,
            // pas un nom écrit en dur.
            string executable = SolvedexCoquilleMac.ExecutableDuPlist(
                SolvedexFichierBorne.Lire(Path.Combine(Path.Combine(bundle, "Contents"), "Info.plist"),
                    1024L * 1024L));
            int pid;
            using (Process processusCourant = Process.GetCurrentProcess())
                pid = processusCourant.Id;

            var env = new SolvedexEnvironnementDeMiseAJourAuto
            {
                Racine = bundle,
                CoquilleLocale = Application.version,
                ExecutableActuel = executable,
                Pid = pid,
                BaseEmbarquee = "https://objectstorage.eu-frankfurt-1.oraclecloud.com/n/OCI_NAMESPACE_PLACEHOLDER/b/solvedex-public-releases/o/releases/shell/macos/",
                Cle = SolvedexCleDeCoquille.Production,
                Quitter = () => SolvedexSortiePourMiseAJour.Quitter(),
                // Pendant une partie : ne pas redémarrer.
                EnPartie = () => UI2MiseAJour.FenetresRetenuesEnPartie,
                Mac = new SolvedexAgencementMac
                {
                    Bundle = bundle,
                    Travail = travail,
                    Systeme = new SolvedexSystemeMacNatif(),
                },
                FermerAvantLEchange = () => SolvedexSortiePourMiseAJour.FermerAvantLEchange(),
                Relanceur = new SolvedexRelanceurMacNatif(travail),
            };
            // Le transport lit la base embarquée et la préparation de cet environnement.
            env.Transport = new SolvedexTransportBorneDeCoquille(env);
            return env;
        }

        /// <summary>
        /// Démarrage précoce : on agence et on relance tout de suite si un échange attend.
        /// </summary>
        public static SolvedexBilanDuDemarrageMac DemarrerLeMac()
        {
            SolvedexEnvironnementDeMiseAJourAuto environnement = EnvironnementDeProduction();
            if (environnement == null || environnement.Mac == null
                || string.IsNullOrEmpty(environnement.Mac.Travail))
                return null;

            // The 10 is passed as a double; its unit is not given here.
            SolvedexBilanDuDemarrageMac bilan = SolvedexDemarrageMac.Demarrer(
                environnement.Mac, environnement.CoquilleLocale,
                environnement.Relanceur, 10d);
            Debug.Log(Tag + " DEMARRAGE_MAC_PRECOCE retour=" + bilan.Retour
                + " journal=" + bilan.Journal + " validation=" + bilan.Validation
                + " echecs=" + bilan.Echecs.ToString(CultureInfo.InvariantCulture)
                + (bilan.MotifDuRetour == null ? string.Empty : " motif_du_retour=" + bilan.MotifDuRetour));
            return bilan;
        }

        /// <summary>Inscrit le succès de la version en cours et recommande le ménage.</summary>
        public static void SuccesDuDemarrage(string jalon)
        {
            if (!EstUnPlayerMac)
                return;
            try
            {
                SolvedexEnvironnementDeMiseAJourAuto environnement = EnvironnementDeProduction();
                if (environnement == null || environnement.Mac == null)
                    return;
                // Read before marking, since the mark may clear the pending state that decides
                // whether a failure is worth a warning.
                bool tonDrapeau = SolvedexValidationMac.EnAttente(
                    environnement.Mac.Travail, environnement.CoquilleLocale);
                if (!SolvedexValidationMac.MarquerLeSucces(
                    environnement.Mac.Travail, environnement.CoquilleLocale, jalon))
                {
                    // L'échec d'inscription n'est signalé que si une validation était attendue.
                    if (tonDrapeau)
                        Debug.LogWarning(Tag + " VALIDATION_MAC succes=non-enregistre jalon=" + jalon
                            + " consequence=l-ancienne-app-reste_journal-MiseAJourMac");
                    return;
                }
                Debug.Log(Tag + " VALIDATION_MAC succes jalon=" + jalon
                    + " marqueur=relu consequence=l-ancienne-app-est-rangee");
                // Le succès est la preuve : le ménage part en tâche de fond.
                LancerLeMenage(environnement);
            }
            catch (Exception exception)
            {
                // Inscrire le succès ne doit jamais faire tomber le jeu.
                Debug.LogWarning(Tag + " VALIDATION_MAC_IMPOSSIBLE type="
                    + exception.GetType().Name);
            }
        }

        /// <summary>
        /// Le démarrage est retenu par le contenu : il ne compte pas comme un échec.
        /// Aucun effet sans drapeau.
        /// </summary>
        public static void DemarrageRetenuParLeContenu()
        {
            if (!EstUnPlayerMac)
                return;
            try
            {
                SolvedexEnvironnementDeMiseAJourAuto environnement = EnvironnementDeProduction();
                if (environnement == null || environnement.Mac == null)
                    return;
                if (SolvedexValidationMac.MarquerLaRetenue(
                    environnement.Mac.Travail, environnement.CoquilleLocale))
                    Debug.Log(Tag + " VALIDATION_MAC demarrage=retenu-par-le-contenu"
                        + " consequence=ne-compte-pas-comme-un-echec");
            }
            catch (Exception exception)
            {
                Debug.LogWarning(Tag + " VALIDATION_MAC_RETENUE_IMPOSSIBLE type="
                    + exception.GetType().Name);
            }
        }

        /// <summary>
        /// La barrière de contenu est passée : le drapeau de retenue est levé, et un échec
        /// avant le titre compte de nouveau.
        /// </summary>
        public static void BarriereDeContenuFranchie()
        {
            if (!EstUnPlayerMac)
                return;
            try
            {
                SolvedexEnvironnementDeMiseAJourAuto environnement = EnvironnementDeProduction();
                if (environnement == null || environnement.Mac == null)
                    return;
                if (SolvedexValidationMac.LeverLaRetenue(
                    environnement.Mac.Travail, environnement.CoquilleLocale))
                    Debug.Log(Tag + " VALIDATION_MAC demarrage=barriere-franchie"
                        + " consequence=un-echec-avant-le-titre-compte");
            }
            catch (Exception exception)
            {
                Debug.LogWarning(Tag + " VALIDATION_MAC_LEVEE_IMPOSSIBLE type="
                    + exception.GetType().Name);
            }
        }

        /// <summary>
        /// La version refusée durablement pour cette installation, d'après le marqueur de refus.
        /// </summary>
        public static string VersionDurablementRefusee()
        {
            if (!EstUnPlayerMac)
                return null;
            // Preparing the work directory happens even when the bundle root is missing; only the
            // refusal lookup depends on it.
            string bundle = RacineDuBundle();
            string travail = SolvedexCoquilleMac.PreparerLeTravail(SolvedexRacineDeDonnees.Racine);
            if (bundle != null)
            {
                string detail;
                return SolvedexRefusDurableMac.VersionRefusee(
                    travail, SolvedexCoquilleMac.IdentiteDInstallation(bundle), out detail);
            }
            return null;
        }

        /// <summary>Les préparations dépassées et l'ancienne app : sans urgence, en tâche de fond.</summary>
        private static void LancerLeMenage(SolvedexEnvironnementDeMiseAJourAuto env)
        {
            SolvedexAgencementMac mac = env.Mac;
            string quiTourne = env.CoquilleLocale;
            System.Threading.Tasks.Task.Run(() =>
                SolvedexEchangeMac.RetirerLesPreparationsDepassees(mac, quiTourne));
        }

        /// <summary>
        /// Lit le résultat de l'échange précédent et lance le ménage quand aucune validation
        /// n'est attendue.
        /// </summary>
        public static SolvedexResultatDEchange Traiter(SolvedexEnvironnementDeMiseAJourAuto env)
        {
            SolvedexAgencementMac mac = env.Mac;
            if (mac == null || string.IsNullOrEmpty(mac.Travail))
                return null;
            bool attendu = SolvedexValidationMac.EnAttente(mac.Travail, env.CoquilleLocale);

            // With no pending validation, cleanup starts right away; otherwise it waits for
            // SuccesDuDemarrage.
            if (!attendu)
                LancerLeMenage(env);

            string cause;
            SolvedexResultatDEchange resultat = SolvedexDemarrageMac.LireLeResultat(mac, env.CoquilleLocale, out cause);
            if (cause == "illisible" || cause == "incoherent")
                Debug.LogWarning(Tag + " RESULTAT_" + (cause == "illisible" ? "ILLISIBLE" : "INCOHERENT")
                    + " plateforme=macos qui_tourne=" + env.CoquilleLocale + " consequence=aucun-avis");
            Debug.Log(Tag + " DEMARRAGE_MAC menage=" + (attendu ? "apres-le-succes-de-la-neuve" : "fil-de-fond")
                + " resultat=" + (resultat == null ? "-" : resultat.Issue + "/" + resultat.MotifDeLIssue)
                + " transloque=" + (SolvedexCoquilleMac.EstTransloque(mac.Bundle) ? "oui" : "non"));
            return resultat;
        }

        /// <summary>
        /// Vrai quand le bundle tourne translocalisé : le déplacement vers Applications peut
        /// être proposé.
        /// </summary>
        public static bool DeplacementAOffrir
        {
            get
            {
                string bundle = RacineDuBundle();
                return bundle != null && SolvedexCoquilleMac.EstTransloque(bundle);
            }
        }

        /// <summary>
        /// Le bundle d'origine, déplacé sous Applications, puis relance et sortie.
        ///
        /// Rend <c>null</c> quand le geste est allé à son terme — le processus quitte —
        /// sinon un motif visible par l'utilisateur. Chaque impossibilité est journalisée.
        /// </summary>
        public static string DeplacerDansApplications()
        {
            string bundle = RacineDuBundle();
            if (bundle == null || !SolvedexCoquilleMac.EstTransloque(bundle))
                return "bundle-introuvable";

            string origine = SolvedexNatifMac.CheminOriginalDeTranslocation(bundle);
            // The original must exist, end in .app, and not be translocated itself, otherwise the
            // move could target a temporary copy.
            if (string.IsNullOrEmpty(origine) || !System.IO.Directory.Exists(origine)
                || !origine.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                || SolvedexCoquilleMac.EstTransloque(origine))
            {
                Debug.LogWarning(Tag + " DEPLACEMENT_MAC motif=" + MotifOrigineIntrouvable);
                return MotifOrigineIntrouvable;
            }

            // Falls back to ~/Applications when /Applications is not writable; a missing HOME
            // stops the move.
            string systeme = "/Applications";
            if (!SolvedexNatifMac.PeutEcrire(systeme))
            {
                string maison = Environment.GetEnvironmentVariable("HOME");
                if (string.IsNullOrEmpty(maison))
                    return "droits-insuffisants";
                systeme = System.IO.Path.Combine(maison, "Applications");
                try { System.IO.Directory.CreateDirectory(systeme); }
                catch (Exception exception)
                    when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    return "droits-insuffisants";
                }
            }
            string cible = System.IO.Path.Combine(systeme, System.IO.Path.GetFileName(origine));

            // Une autre app occupe la place : on n'écrase pas.
            bool deja = string.Equals(System.IO.Path.GetDirectoryName(origine), systeme,
                StringComparison.Ordinal);
            if (!deja && (System.IO.Directory.Exists(cible) || System.IO.File.Exists(cible)))
            {
                Debug.LogWarning(Tag + " DEPLACEMENT_MAC motif=" + MotifApplicationsOccupe);
                return MotifApplicationsOccupe;
            }

            SolvedexSystemeMacNatif systemeMac = new SolvedexSystemeMacNatif();
            // Quarantine is lifted before the move, so the relaunched app does not run
            // translocated again.
            string arret = RetirerLaQuarantaine(origine, systemeMac, out int retirees);
            if (arret != null)
            {
                Debug.LogWarning(Tag + " DEPLACEMENT_MAC motif=" + arret);
                return arret;
            }

            string aRelancer = origine;
            string issue = "deja-dans-applications";
            if (!deja)
            {
                // rename(2) cannot cross volumes; errno 18 is treated as a different volume, and
                // the bundle is relaunched from its origin.
                int errno = SolvedexNatifMac.Renommer(origine, cible);
                if (errno == 0)
                {
                    aRelancer = cible;
                    issue = "deplacee";
                }
                else if (errno == 18)
                    // Autre volume : la quarantaine est retirée, le bundle reste sur place.
                    issue = "autre-volume-gardee-sur-place";
                else
                {
                    string motif = SolvedexCoquilleMac.MotifDErrno(errno, "echange-mac-refuse");
                    Debug.LogWarning(Tag + " DEPLACEMENT_MAC motif=" + motif
                        + " errno=" + errno.ToString());
                    return motif;
                }
            }

            string travail = SolvedexCoquilleMac.PreparerLeTravail(SolvedexRacineDeDonnees.Racine);
            SolvedexCoquilleMac.Journaliser(travail, "deplacement"
                + " issue=" + issue + " quarantaines_retirees="
                + retirees.ToString());

            string echec = SolvedexPassationMac.Passer(new SolvedexRelanceurMacNatif(travail),
                aRelancer, travail, 10d);
            Debug.Log(Tag + " DEPLACEMENT_MAC issue=" + issue
                + " quarantaines_retirees=" + retirees.ToString()
                + " relance=" + (echec == null ? "lancee" : "impossible motif=" + echec)
                + " consequence=le-jeu-se-ferme");
            // Quitter runs even when relaunch failed, and the method returns null in both cases.
            SolvedexSortiePourMiseAJour.Quitter();
            return null;
        }

        /// <summary>
        /// Retrait de la quarantaine du bundle, récursif, sans suivre les liens. Rend null
        /// quand tout est retiré, son motif sinon.
        /// </summary>
        private static string RetirerLaQuarantaine(string racine, ISolvedexSystemeMac systeme, out int retirees)
        {
            retirees = 0;
            // An explicit stack avoids deep recursion on nested bundle trees.
            Stack<string> remaining = new Stack<string>();
            remaining.Push(racine);
            try
            {
                while (remaining.Count > 0)
                {
                    string cheminCourant = remaining.Pop();
                    // Return 0 counts as removed; 93 is treated as having no quarantine. Any other
                    // value stops the whole walk.
                    int retour = systeme.RetirerLaQuarantaine(cheminCourant);
                    if (retour == 0) retirees++;
                    // Une entrée sans quarantaine est déjà libre.
                    else if (retour != 93) return "quarantaine-non-retiree";
                    // Only real directories are descended into; a reparse point, such as a link,
                    // keeps its own entry handled but is never followed.
                    if ((File.GetAttributes(cheminCourant) & (FileAttributes.Directory | FileAttributes.ReparsePoint))
                        != FileAttributes.Directory) continue;
                    foreach (string enfant in Directory.GetFileSystemEntries(cheminCourant))
                        remaining.Push(enfant);
                }
                return null;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return "quarantaine-non-retiree";
            }
        }
    }
}
