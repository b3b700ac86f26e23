using System;
using System.Diagnostics;
using System.IO;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Online;
using Debug = UnityEngine.Debug;
using Application = UnityEngine.Application;

namespace SOLVEDEX
{
    /// <summary>
    /// Orchestrateur de la mise à jour automatique d'un player.
    /// </summary>
    public static class SolvedexMiseAJourAutomatique
    {
        const string Tag = "[SolvedexMiseAJourCoquille]";

        static SolvedexPreparationDeCoquille s_enCours;
        static SolvedexHoteDeMiseAJour s_hote;

        /// <summary>Identité de la préparation en cours, ou <c>null</c>.</summary>
        public static SolvedexPreparationDeCoquille EnCours { get { return s_enCours; } }

        /// <summary>
        /// Porte de proposition : en macOS, le bundle et le refus durable s'ajoutent
        /// aux conditions communes ; une partie en cours retient l'offre.
        /// </summary>
        public static bool PeutProposer(SolvedexDecisionDeMiseAJour decision)
        {
            string raison;
            if (SolvedexMiseAJourMac.EstUnPlayerMac)
                return PeutProposer(decision, SolvedexCanalDeDistribution.MiseAJourDuCodeActive,
                    SolvedexCleDeCoquille.Production, Application.version,
                    SolvedexMiseAJourMac.RacineDuBundle(),
                    enPartie: UI2Enpartie(),
                    mac: true, versionRefusee: SolvedexMiseAJourMac.VersionDurablementRefusee(),
                    out raison);
            return PeutProposer(decision, SolvedexCanalDeDistribution.MiseAJourDuCodeActive,
                SolvedexCleDeCoquille.Production, Application.version, RacineDuJeu(),
                UI2Enpartie(), out raison);
        }

        /// <summary>Porte de décision pure (tests).</summary>
        public static bool PeutProposer(SolvedexDecisionDeMiseAJour decision,
            bool codeActif, SolvedexClePubliqueDeCoquille cle, string coquilleLocale,
            string racine, bool enPartie, out string raison)
        { return PeutProposer(decision, codeActif, cle, coquilleLocale, racine, enPartie,
              mac: false, out raison); }

        /// <summary>Porte de décision pure, variante macOS.</summary>
        public static bool PeutProposer(SolvedexDecisionDeMiseAJour decision,
            bool codeActif, SolvedexClePubliqueDeCoquille cle, string coquilleLocale,
            string racine, bool enPartie, bool mac, out string raison)
        {
            return PeutProposer(decision, codeActif, cle, coquilleLocale, racine, enPartie,
                mac, versionRefusee: null, out raison);
        }

        /// <summary>Porte de décision pure, avec le refus durable en macOS.</summary>
        public static bool PeutProposer(SolvedexDecisionDeMiseAJour decision,
            bool codeActif, SolvedexClePubliqueDeCoquille cle, string coquilleLocale,
            string racine, bool enPartie, bool mac, string versionRefusee, out string raison)
        {
            // Checks run in a fixed order and the first failing one names the reason, so a refused
            // verdict is reported before a missing key or an older version.
            string destination = decision.VersionProposee;
            if (decision.Verdict != SolvedexVerdictDeMiseAJour.Obsolete
                && decision.Verdict != SolvedexVerdictDeMiseAJour.Disponible)
            { raison = "verdict"; return false; }
            if (!codeActif)
            { raison = "canal"; return false; }
            if (cle == null || !cle.EstUtilisable)
            { raison = "cle"; return false; }
            if (!SolvedexVersionDeCoquille.EstStrictementPlusRecente(
                    destination, coquilleLocale))
            { raison = "version"; return false; }
            // On macOS the bundle folder must exist; on Windows the swap program must be present
            // in the game folder. An empty root fails before any file system call.
            if (mac
                    ? string.IsNullOrEmpty(racine) || !Directory.Exists(racine)
                    : string.IsNullOrEmpty(racine)
                        || !File.Exists(SolvedexCheminDeCoquille.Joindre(
                            racine, "SolvedexMiseAJour.exe") ?? string.Empty))
            { raison = mac ? "bundle" : "programme-d-echange"; return false; }
            // The durable refusal only applies on macOS; the other overloads pass null for it.
            if (mac && SolvedexRefusDurableMac.Ferme(versionRefusee, destination))
            { raison = "refus-durable"; return false; }
            // A running match is checked last, so "en-partie" is only reported when everything
            // else would allow the offer.
            if (enPartie)
            { raison = "en-partie"; return false; }
            raison = null;
            return true;
        }

        /// <summary>
        /// Démarre la mise à jour pour la décision reçue. Impossible, la seule
        /// conséquence est le lien du site.
        /// </summary>
        public static bool Demarrer(SolvedexDecisionDeMiseAJour decision)
        {
            // A preparation still running, or one already past the point of restart, counts as
            // started: a second call reports success without creating another.
            if (s_enCours != null
                && (s_enCours.EnCours
                    || s_enCours.Etape == SolvedexEtapeDeMiseAJourAuto.Redemarrage))
            {
                return true;
            }
            // Every gate condition is checked again here, so a decision accepted earlier can be
            // refused if a match has begun since or the channel was switched off.
            if (!PeutProposer(decision)) return false;
            SolvedexEnvironnementDeMiseAJourAuto env;
            try
            {
                env = SolvedexMiseAJourMac.EstUnPlayerMac
                    ? SolvedexMiseAJourMac.EnvironnementDeProduction()
                    : EnvironnementDeProduction();
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning(Tag + " ENVIRONNEMENT_IMPOSSIBLE type="
                    + exception.GetType().Name + " consequence=lien-du-site");
                return false;
            }
            // On Windows a null environment means the channel is off or the game folder could not
            // be confirmed; the caller only keeps the site link.
            if (env == null) return false;
            return Demarrer(new SolvedexPreparationDeCoquille(env, decision.VersionProposee));
        }

        /// <summary>Démarre une préparation déjà construite (tests, intégration).</summary>
        public static bool Demarrer(SolvedexPreparationDeCoquille preparation)
        {
            if (preparation == null) return false;
            // The host object is created once and survives scene loads, so the coroutine keeps
            // running when the player changes scene.
            if (s_hote == null)
            {
                UnityEngine.GameObject go =
                    new UnityEngine.GameObject("SolvedexMiseAJourCoquille");
                UnityEngine.Object.DontDestroyOnLoad(go);
                s_hote = go.AddComponent<SolvedexHoteDeMiseAJour>();
            }
            // The new preparation replaces the remembered one before it starts, so EnCours
            // describes it from its first step.
            s_enCours = preparation;
            UnityEngine.Debug.Log(Tag + " DEMARRAGE shell_id=" + preparation.ShellId
                + " ancien=" + Application.version);
            s_hote.StartCoroutine(preparation.Executer());
            return true;
        }

        /// <summary>
        /// Annulation explicite : annule la préparation en cours, s'il y en a une.
        /// </summary>
        public static void Annuler()
        {
            if (s_enCours != null) s_enCours.Annuler();
        }

        /// <summary>Environnement de production, ou <c>null</c> si l'auto est indisponible.</summary>
        public static SolvedexEnvironnementDeMiseAJourAuto EnvironnementDeProduction()
        {
            if (!SolvedexCanalDeDistribution.MiseAJourDuCodeActive) return null;
            string racine = RacineDuJeu();
            if (racine == null) return null;
            string executable;
            int pid;
            // Disposing the process object only frees the handle; the id and file name are copied
            // out first.
            using (Process courant = Process.GetCurrentProcess())
            {
                pid = courant.Id;
                executable = Path.GetFileName(courant.MainModule.FileName);
            }
            var env = new SolvedexEnvironnementDeMiseAJourAuto
            {
                Racine = racine,
                CoquilleLocale = Application.version,
                ExecutableActuel = executable,
                Pid = pid,
                Cle = SolvedexCleDeCoquille.Production,
                Lancer = LancerLeProgrammeDEchange,
                Quitter = SolvedexSortiePourMiseAJour.Quitter,
                EnPartie = UI2Enpartie,
            };
            // Le transport lit la base embarquée et la préparation de cet environnement.
            env.Transport = new SolvedexTransportBorneDeCoquille(env);
            return env;
        }

        /// <summary>
        /// Dossier du jeu : celui de l'exécutable, identifié par <c>Application.dataPath</c>.
        /// <c>null</c> hors player Windows, ou si les deux chemins ne coïncident pas.
        /// </summary>
        public static string RacineDuJeu()
        {
            // In the editor or on another platform there is no Windows install folder to update,
            // so null disables the Windows path.
            if (UnityEngine.Application.isEditor
                || UnityEngine.Application.platform != UnityEngine.RuntimePlatform.WindowsPlayer)
                return null;
            try
            {
                string declare = SolvedexCheminDeCoquille.RacineNormalisee(
                    Path.GetDirectoryName(UnityEngine.Application.dataPath));
                using (Process courant = Process.GetCurrentProcess())
                {
                    string reel = SolvedexCheminDeCoquille.RacineNormalisee(
                        Path.GetDirectoryName(courant.MainModule.FileName));
                    // The folder Unity declares must match the real executable folder, ignoring
                    // case; if they differ the update has no reliable target and is refused.
                    return string.Equals(declare, reel, StringComparison.OrdinalIgnoreCase)
                        ? declare : null;
                }
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning(Tag + " RACINE_INTROUVABLE type="
                    + exception.GetType().Name);
                return null;
            }
        }

        /// <summary>
        /// Lance le programme d'échange sans fenêtre, depuis le dossier donné.
        /// </summary>
        public static bool LancerLeProgrammeDEchange(
            string programme, string arguments, string dossier)
        {
            ProcessStartInfo infos = new ProcessStartInfo(programme, arguments);
            infos.WorkingDirectory = dossier;
            // UseShellExecute must be false for CreateNoWindow to take effect and for the working
            // folder to be used as given.
            infos.UseShellExecute = false;
            infos.CreateNoWindow = true;
            using (Process processus = Process.Start(infos))
            {
                return processus != null;
            }
        }

        /// <summary>Vrai quand une fenêtre UI2 retient la mise à jour en partie (source de vérité UI2).</summary>
        static bool UI2Enpartie()
        {
            return SOLVEDEX.UI2.UI2MiseAJour.FenetresRetenuesEnPartie;
        }

        /// <summary>Tests : oubli de la préparation mémorisée.</summary>
        public static void OublierPourLesTests()
        {
            s_enCours = null;
        }
    }
}
