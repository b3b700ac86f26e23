using System;
using System.Collections;
using System.Globalization;
using System.IO;
using SOLVEDEX.MiseAJour;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// Au démarrage du jeu: répare un échange de coquille interrompu, relève l'avis
    /// laissé par le programme de mise à jour, lève un abandon caduc, pose le nouveau
    /// SolvedexMiseAJour.exe vérifié et retire les préparations dépassées.
    /// </summary>
    public static class SolvedexMiseAJourAuDemarrage
    {
        private const string Tag = "[SolvedexMiseAJourCoquille]";
        private static bool s_traite;
        private static bool s_reparationLancee;
        private static SolvedexResultatDEchange s_avis;
        private static bool s_abandonAAnnoncer;

        /// <summary>Avis de nouveauté de coquille encore non annoncé.</summary>
        public static SolvedexResultatDEchange AvisEnAttente => s_avis;

        /// <summary>Un échange abandonné reste à annoncer au joueur.</summary>
        public static bool AbandonAAnnoncer => s_abandonAAnnoncer;

        /// <summary>L'avis a été montré au joueur: il est oublié.</summary>
        public static void AvisMontre()
        {
            s_avis = null;
            s_abandonAAnnoncer = false;
        }

        /// <summary>
        /// Sur un player Mac, démarre la mise à jour Mac avant l'écran de démarrage.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void AvantToutLeMac()
        {
            if (!SolvedexMiseAJourMac.EstUnPlayerMac)
            {
                return;
            }
            try
            {
                if (!SolvedexCanalDeDistribution.MiseAJourDuCodeActive)
                {
                    return;
                }
                SolvedexMiseAJourMac.DemarrerLeMac();
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"{Tag} DEMARRAGE_MAC_PRECOCE_IMPOSSIBLE type={exception.GetType().Name} consequence=le-jeu-demarre-normalement");
            }
        }

        /// <summary>
        /// Répare un échange interrompu avant le chargement de la première scène.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void AvantLaPremiereScene()
        {
            // Without s_reparationLancee, a second call in the same run could start another
            // restore. The Mac player is left to AvantToutLeMac and TraiterLeMac.
            if (s_reparationLancee || !SolvedexCanalDeDistribution.MiseAJourDuCodeActive || SolvedexMiseAJourMac.EstUnPlayerMac)
            {
                return;
            }
            try
            {
                var environnement = SolvedexMiseAJourAutomatique.EnvironnementDeProduction();
                if (environnement != null && Reparer(environnement))
                {
                    // Only a restore that was really started sets the flag. It makes AuDemarrage
                    // skip all later work, because the game is about to quit.
                    s_reparationLancee = true;
                }
            }
            catch (Exception exception)
            {
                // The flag stays false here, so AuDemarrage will try again through Traiter, which
                // calls Reparer first.
                Debug.LogWarning($"{Tag} REPARATION_IMPOSSIBLE type={exception.GetType().Name} consequence=nouvel-essai-apres-la-premiere-scene");
            }
        }

        /// <summary>
        /// Runs once after the first scene. s_traite blocks a second pass, and a started restore
        /// blocks it too, since the process is closing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AuDemarrage()
        {
            if (s_traite || s_reparationLancee || !SolvedexCanalDeDistribution.MiseAJourDuCodeActive)
            {
                return;
            }
            // The flag is set before any work, so a thrown exception still counts as handled. The
            // next call will not retry.
            s_traite = true;
            if (SolvedexMiseAJourMac.EstUnPlayerMac)
            {
                TraiterLeMac();
                return;
            }
            try
            {
                var environnement = SolvedexMiseAJourAutomatique.EnvironnementDeProduction();
                if (environnement == null)
                {
                    return;
                }
                var bilan = Traiter(environnement);
                // The notice and the abandon flag stay set until AvisMontre clears them, once the
                // player has seen them.
                s_avis = bilan.Resultat;
                s_abandonAAnnoncer = bilan.EchangeAbandonne;
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"{Tag} DEMARRAGE_IMPOSSIBLE type={exception.GetType().Name} consequence=le-jeu-demarre-normalement");
            }
        }

        /// <summary>
        /// Sur Mac, délègue le traitement à SolvedexMiseAJourMac et garde son avis.
        /// </summary>
        private static void TraiterLeMac()
        {
            try
            {
                var environnement = SolvedexMiseAJourMac.EnvironnementDeProduction();
                if (environnement != null)
                {
                    s_avis = SolvedexMiseAJourMac.Traiter(environnement);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"{Tag} DEMARRAGE_MAC_IMPOSSIBLE type={exception.GetType().Name} consequence=le-jeu-demarre-normalement");
            }
        }

        /// <summary>
        /// Si un échange est en cours, lance SolvedexMiseAJour.exe pour restaurer et relancer
        /// le jeu, puis quitte. Vrai si la restauration a été lancée.
        /// </summary>
        public static bool Reparer(SolvedexEnvironnementDeMiseAJourAuto env)
        {
            var racine = env.Racine;
            // The echange-en-cours marker is the only sign of a cut-off swap. Without it, nothing
            // is repaired.
            if (!Existe(racine, "Depannage/maj/echange-en-cours.txt"))
            {
                return false;
            }
            var solvedexMiseAJour = SolvedexCheminDeCoquille.Joindre(racine, "SolvedexMiseAJour.exe");
            var restaure = false;
            // The updater is launched only if it exists and its path passes SansPointDAnalyse.
            // Otherwise the error path below is taken.
            if (solvedexMiseAJour != null && File.Exists(solvedexMiseAJour)
                && SolvedexCheminDeCoquille.SansPointDAnalyse(racine, "SolvedexMiseAJour.exe")
                && env.Lancer != null)
            {
                try
                {
                    // The pid goes in invariant culture, so a locale cannot change how the number
                    // is written. The updater gets it along with --restaurer and --relancer.
                    restaure = env.Lancer(
                        solvedexMiseAJour,
                        "--restaurer --pid " + env.Pid.ToString(CultureInfo.InvariantCulture) + " --relancer",
                        racine);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning($"{Tag} RESTAURATION_NON_LANCEE type={exception.GetType().Name}");
                }
            }
            if (restaure)
            {
                // SolvedexMiseAJour.exe restaure l'archive et relance le jeu: celui-ci se ferme.
                Debug.LogWarning($"{Tag} ECHANGE_INTERROMPU consequence=restauration-lancee_le-jeu-se-ferme");
                // Quitter may be null, as in tests. True is still returned, so callers stop their
                // own processing.
                env.Quitter?.Invoke();
                return true;
            }
            // Aucune restauration lancée: le joueur est invité à lancer SolvedexMiseAJour.exe
            // ou à réinstaller le jeu.
            Debug.LogError($"{Tag} ECHANGE_INTERROMPU consequence=restauration-impossible-a-lancer remede=lancer-SolvedexMiseAJour.exe-ou-reinstaller-depuis-le-site");
            // The marker stays on disk, so every later start will try the repair again.
            return false;
        }

        /// <summary>
        /// Démarrage complet: réparation, lecture du résultat, abandon caduc, manifeste
        /// installé, nouveau programme et ménage des préparations.
        /// </summary>
        public static SolvedexBilanDeDemarrage Traiter(SolvedexEnvironnementDeMiseAJourAuto env)
        {
            var bilan = new SolvedexBilanDeDemarrage();
            var racine = env.Racine;

            // 1) Échange interrompu: la restauration passe avant tout.
            if (Reparer(env))
            {
                // Nothing else is done while a restore is under way. Reading results or moving
                // files now would race with the updater.
                bilan.RestaurationLancee = true;
                return bilan;
            }

            // 2) Un abandon devenu caduc est mis de côté.
            bilan.EchangeAbandonne = Existe(racine, "Depannage/maj/echange-abandonne.txt");
            if (bilan.EchangeAbandonne && AbandonCaduc(racine, env.CoquilleLocale))
            {
                // The abandon marker is renamed, not deleted. If the rename fails (null), the
                // abandon is still reported to the player.
                bilan.AbandonLeve = SolvedexMiseDeCote.Renommer(
                    racine, "Depannage/maj/echange-abandonne.txt",
                    "echange-abandonne-leve", ".txt") != null;
                bilan.EchangeAbandonne = !bilan.AbandonLeve;
                Debug.Log($"{Tag} ABANDON_CADUC qui_tourne={env.CoquilleLocale} leve={(bilan.AbandonLeve ? "oui" : "non")}");
            }

            // 3) Résultat laissé par le programme de mise à jour.
            var resultatJson = SolvedexCheminDeCoquille.Joindre(racine, "Depannage/maj/resultat.json");
            if (resultatJson != null && File.Exists(resultatJson))
            {
                SolvedexResultatDEchange resultat = null;
                // Reads at most 16384 bytes. A larger file is treated as unreadable and gives no
                // notice.
                var octetsResultat = LireBorne(resultatJson, 16384);
                if (octetsResultat == null || !SolvedexResultatDEchange.TryLire(octetsResultat, out resultat))
                {
                    resultat = null;
                    Debug.LogWarning($"{Tag} RESULTAT_ILLISIBLE consequence=aucun-avis");
                }
                // The result is deleted whether it was read or not, so it is shown at most once,
                // and a bad file cannot block later starts.
                Supprimer(resultatJson);
                // Un résultat 'installee' n'est retenu que si la coquille annoncée
                // est celle qui tourne.
                if (resultat != null && resultat.Issue == "installee"
                    && !string.Equals(resultat.ShellId, env.CoquilleLocale, StringComparison.Ordinal))
                {
                    Debug.LogWarning($"{Tag} RESULTAT_INCOHERENT annonce={resultat.ShellId} qui_tourne={env.CoquilleLocale}");
                    resultat = null;
                }
                bilan.Resultat = resultat;
                if (resultat != null)
                {
                    Debug.Log($"{Tag} RESULTAT issue={resultat.Issue} shell_id={resultat.ShellId} motif={resultat.MotifDeLIssue}");
                }
            }

            // 4) Un échange reste en cours: la suite est reportée. Sinon le manifeste
            //    installé est relu, le nouveau programme posé et les préparations retirées.
            if (Existe(racine, "Depannage/maj/echange-en-cours.txt"))
            {
                // If a swap is still marked in progress at this point, the restore could not be
                // started. Touching the manifest or the updater would make recovery harder.
                bilan.ManifesteInstalle = "reparation-en-attente";
                bilan.ProgrammeNeuf = "reporte";
                return bilan;
            }
            string attente;
        string misDeCote;
            SolvedexCoquilleInstallee.Lire(
                racine, env.Cle, env.BaseEmbarquee, env.CoquilleLocale, true,
                out attente, out misDeCote);
            bilan.ManifesteInstalle = attente;
            bilan.ManifesteInstalleMisDeCote = misDeCote;
            if (attente == "perimee")
            {
                Debug.LogWarning($"{Tag} COQUILLE_INSTALLEE_PERIMEE qui_tourne={env.CoquilleLocale} mis_de_cote={misDeCote ?? "impossible"} consequence=manifeste-de-l-archive");
            }
            // Runs after the manifest has been read and possibly set aside. It rereads it to check
            // the new updater.
            bilan.ProgrammeNeuf = PoserLeProgrammeNeuf(
                racine, env.Cle, env.BaseEmbarquee, env.CoquilleLocale);
            // Clears old staging last, once the running shell and the updater are settled.
            bilan.PreparationsRetirees = RetirerLesPreparationsDepassees(
                racine, env.CoquilleLocale);
            return bilan;
        }
        /// <summary>
        /// Un abandon est caduc si l'archive a changé depuis, ou si ni `shell_id` ni
        /// `ancien_shell_id` du journal ne désignent la coquille qui tourne.
        /// </summary>
        public static bool AbandonCaduc(string racine, string coquilleEnCours)
        {
            var journal = SolvedexCheminDeCoquille.Joindre(racine, "Depannage/maj/echange-abandonne.txt");
        System.Collections.Generic.Dictionary<string, string> valeurs;
            System.Collections.Generic.List<SolvedexDeplacement> deplacements;
            // The journal is read with an 8 MiB cap. A missing, too large or unparsable journal
            // keeps the abandon in place.
            if (journal == null || !SolvedexJournalDEchange.TryLire(SolvedexFichierBorne.Lire(journal, 8L * 1024L * 1024L), out valeurs, out deplacements))
            {
                return false;
            }
            if (valeurs.TryGetValue("archive", out var signee))
            {
                var changement = SolvedexEmpreinteDeLArchive.AChange(
                    signee,
                    SolvedexEmpreinteDeLArchive.Mesurer(racine));
                if (changement == SolvedexChangementDArchive.Illisible)
                {
                    // Archive illisible: l'abandon est gardé par prudence.
                    return false;
                }
                // Autre means the archive differs from the one signed in the journal. The abandon
                // then applies to an earlier state, so it is dropped.
                if (changement == SolvedexChangementDArchive.Autre)
                {
                    return true;
                }
            }
            valeurs.TryGetValue("shell_id", out var journalUne);
            valeurs.TryGetValue("ancien_shell_id", out var journalDeux);
            // The abandon is dropped only if all three ids are canonical and the running shell is
            // neither journal id. For example, running 1.4.0 with journal ids 1.2.0 and 1.3.0
            // drops it. A missing id keeps it.
            return SolvedexVersionDeCoquille.EstCanonique(coquilleEnCours)
                && SolvedexVersionDeCoquille.EstCanonique(journalUne)
                && SolvedexVersionDeCoquille.EstCanonique(journalDeux)
                && !string.Equals(coquilleEnCours, journalUne, StringComparison.Ordinal)
                && !string.Equals(coquilleEnCours, journalDeux, StringComparison.Ordinal);
        }

        /// <summary>
        /// Pose SolvedexMiseAJour.exe.nouveau s'il correspond au manifeste installé; remet
        /// l'ancien programme si une pose précédente a été interrompue.
        /// </summary>
        public static string PoserLeProgrammeNeuf(
            string racine, SolvedexClePubliqueDeCoquille cle, string baseEmbarquee, string coquilleEnCours)
        {
            var neuf = SolvedexCheminDeCoquille.Joindre(racine, "SolvedexMiseAJour.exe.nouveau");
            var aPoser = SolvedexCheminDeCoquille.Joindre(racine, "SolvedexMiseAJour.exe");
            var ancien = SolvedexCheminDeCoquille.Joindre(racine, "SolvedexMiseAJour.exe.ancien");
            if (neuf == null || aPoser == null || ancien == null)
            {
                return "absent";
            }
            // Un .ancien sans SolvedexMiseAJour.exe vient d'une pose interrompue: on le remet.
            if (!File.Exists(aPoser) && File.Exists(ancien))
            {
                if (!SolvedexCheminDeCoquille.SansPointDAnalyse(racine, "SolvedexMiseAJour.exe.ancien"))
                {
                    Debug.LogWarning($"{Tag} PROGRAMME_ANCIEN_NON_REMIS cause=point-d-analyse consequence=reporte");
                    return "reporte";
                }
                try
                {
                    File.Move(ancien, aPoser);
                    Debug.LogWarning($"{Tag} PROGRAMME_ANCIEN_REMIS cause=pose-interrompue");
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    Debug.LogWarning($"{Tag} PROGRAMME_ANCIEN_NON_REMIS type={exception.GetType().Name} consequence=reporte");
                    return "reporte";
                }
            }
            // If .ancien is still there while SolvedexMiseAJour.exe exists, it is left over and is
            // removed.
            Supprimer(ancien);

            if (!File.Exists(neuf))
            {
                return "absent";
            }
            var manifeste = LireLeManifesteInstalle(racine, cle, baseEmbarquee, coquilleEnCours);
            var attendu = manifeste?.Trouver("SolvedexMiseAJour.exe");
            // The new file is installed only if it is listed in the checked manifest, its path
            // passes SansPointDAnalyse, and its content matches. Otherwise it is deleted, and the
            // current updater stays.
            if (attendu == null
                || !SolvedexCheminDeCoquille.SansPointDAnalyse(racine, "SolvedexMiseAJour.exe.nouveau")
                || !SolvedexComparaisonDeFichier.Correspond(neuf, attendu))
            {
                Supprimer(neuf);
                Debug.LogWarning($"{Tag} PROGRAMME_NEUF_REFUSE consequence=retire_l-actuel-reste");
                return "refuse";
            }
            // Tracks whether the current updater was moved aside, so a failure can put it back.
            var ancienCree = false;
            try
            {
                // The current file is moved aside first, because File.Move will not overwrite an
                // existing target.
                if (File.Exists(aPoser))
                {
                    File.Move(aPoser, ancien);
                    ancienCree = true;
                }
                File.Move(neuf, aPoser);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                // Puts the old updater back only if the move aside succeeded and nothing is in
                // place. A failed rollback is logged, and the .ancien case above handles it on the
                // next start.
                if (ancienCree && !File.Exists(aPoser))
                {
                    try { File.Move(ancien, aPoser); }
                    catch (Exception retour) when (retour is IOException || retour is UnauthorizedAccessException)
                    {
                        Debug.LogError($"{Tag} PROGRAMME_NEUF_RETOUR_IMPOSSIBLE type={retour.GetType().Name}");
                    }
                }
                Debug.LogWarning($"{Tag} PROGRAMME_NEUF_REPORTE type={exception.GetType().Name}");
                return "reporte";
            }
            Supprimer(ancien);
            Debug.Log($"{Tag} PROGRAMME_NEUF_POSE shell_id={manifeste.ShellId}");
            return "pose";
        }

        /// <summary>
        /// Lit le manifeste de la coquille installée et signale s'il a été écarté.
        /// </summary>
        public static SolvedexManifesteDeCoquille LireLeManifesteInstalle(
            string racine, SolvedexClePubliqueDeCoquille cle, string baseEmbarquee, string coquilleEnCours)
        {
            string etat;
        string misDeCote;
            var manifeste = SolvedexCoquilleInstallee.Lire(
                racine, cle, baseEmbarquee, coquilleEnCours, true, out etat, out misDeCote);
            // "absente" just means no shell is installed, so it is not logged. Any other state
            // where the manifest was refused is worth a warning.
            if (manifeste == null && etat != "absente")
            {
                Debug.LogWarning($"{Tag} COQUILLE_INSTALLEE_ECARTEE etat={etat} qui_tourne={coquilleEnCours} mis_de_cote={misDeCote ?? "non"}");
            }
            return manifeste;
        }

        /// <summary>
        /// Retire les préparations (Depannage/maj/&lt;version&gt;/) de versions inférieures
        /// ou égales à la coquille locale. Les dossiers au nom non canonique et les
        /// versions plus récentes sont laissés.
        /// </summary>
        public static int RetirerLesPreparationsDepassees(string racine, string coquilleLocale)
        {
            var relatif = SolvedexCheminDeCoquille.Joindre(racine, "Depannage/maj");
            // If the local version is not canonical, nothing can be compared safely, so nothing is
            // removed.
            if (relatif == null || !Directory.Exists(relatif)
                || !SolvedexVersionDeCoquille.EstCanonique(coquilleLocale))
            {
                return 0;
            }
            if (!SolvedexCheminDeCoquille.SansPointDAnalyse(racine, "Depannage/maj"))
            {
                return 0;
            }
            var retires = 0;
            foreach (var chemin in Directory.GetDirectories(relatif))
            {
                var version = Path.GetFileName(chemin);
                // Skips names that are not versions and newer staging folders, which may belong to
                // a pending update. A version equal to the local one is removed.
                if (!SolvedexVersionDeCoquille.EstCanonique(version)
                    || SolvedexVersionDeCoquille.Comparer(version, coquilleLocale) > 0
                    || !SolvedexCheminDeCoquille.SansPointDAnalyse(racine, SolvedexDossierDeMiseAJour.Preparation(version)))
                {
                    continue;
                }
                try
                {
                    // A folder that cannot be deleted is logged and skipped. It is not counted,
                    // and the next start tries again.
                    Directory.Delete(chemin, true);
                    retires++;
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    Debug.LogWarning($"{Tag} PREPARATION_NON_RETIREE shell_id={version}");
                }
            }
            return retires;
        }

        private static bool Existe(string racine, string relatif)
        {
            var absolu = SolvedexCheminDeCoquille.Joindre(racine, relatif);
            return absolu != null && File.Exists(absolu);
        }

        /// <summary>Lit le fichier s'il ne dépasse pas le plafond, sinon null.</summary>
        private static byte[] LireBorne(string chemin, long plafond)
        {
            try
            {
                var taille = new FileInfo(chemin);
                // A missing file or one over the cap gives null, the same as a read error.
                return taille.Exists && taille.Length <= plafond ? File.ReadAllBytes(chemin) : null;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// Best-effort delete: I/O and access errors are ignored, and the caller goes on.
        /// </summary>
        private static void Supprimer(string chemin)
        {
            try
            {
                if (File.Exists(chemin))
                {
                    File.Delete(chemin);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
            }
        }

        /// <summary>Pour les tests EditMode: oublie l'état statique.</summary>
        public static void OublierPourLesTests()
        {
            s_traite = false;
            s_reparationLancee = false;
            s_avis = null;
            s_abandonAAnnoncer = false;
        }

        /// <summary>Pour les tests EditMode: pose un avis et un abandon donnés.</summary>
        public static void PoserPourLesTests(SolvedexResultatDEchange avis, bool abandon)
        {
            s_avis = avis;
            s_abandonAAnnoncer = abandon;
        }
    }
}
