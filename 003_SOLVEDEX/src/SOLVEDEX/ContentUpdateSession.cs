using System.Collections;
using SOLVEDEX.Net.Skeleton;
using SOLVEDEX.Online;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// Declencheurs de rattrapage hors heure planifiee : retour au <i>menu</i> et retour du focus.
    ///
    /// <para>Ces deux declencheurs relisent la politique de contenu et installent si elle pointe
    /// une release differente de celle declaree, jamais pendant une session.</para>
    ///
    /// <para>Entre deux lectures, un plancher de 60 secondes plus une gigue de 0 a 15 secondes
    /// s'applique, quel que soit le nombre de declencheurs qui se presentent.</para>
    /// </summary>
    public sealed class ContentUpdateSession : MonoBehaviour
    {
        /// <summary>
        /// Plancher force entre deux lectures : une lecture par minute au plus, gigue de 0 a
        /// 15 secondes en plus.
        /// </summary>
        public const float IntervallePlancherSecondes = 60f;

        /// <summary>Gigue maximale ajoutee au plancher, en secondes.</summary>
        public const float GigueMaximaleSecondes = 15f;

        /// <summary>
        /// Delai minimal depuis la derniere lecture avant que <c>VerifierAvantLaFile</c> relise
        /// la politique.
        /// </summary>
        public const float IntervalleAvantFileSecondes = 10f;

        private static ContentUpdateSession s_instance;
        private static float s_prochaineLectureAutorisee;
        private static bool s_enPartie;
        private static bool s_lectureEnCours;

        /// <summary>Release a declarer aupres du relais.</summary>
        public static string ReleaseADeclarer
        {
            get
            {
                if (!ContentUpdateFlag.Enabled) return null;
                return ContentStore.RootResolved ? ContentStore.RootRelease : ContentStore.ActiveRelease;
            }
        }

        /// <summary>Vrai si une release a ete preparee et attend un redemarrage.</summary>
        public static bool RedemarrageEnAttente
        {
            get { return ContentUpdateService.Etat.Etat == EtatDeMiseAJourDeContenu.RedemarrageRequis; }
        }

        /// <summary>
        /// Pose l'ecouteur de rattrapage. Idempotent, et sans effet si le flag est eteint.
        /// </summary>
        public static void Installer()
        {
            if (!ContentUpdateFlag.Enabled) return;
            if (s_instance != null) return;

            var hote = new GameObject("SolvedexContentUpdateSession");
            Object.DontDestroyOnLoad(hote);
            s_instance = hote.AddComponent<ContentUpdateSession>();
        }

        /// <summary>Signale l'entree en partie : aucune installation tant qu'elle dure.</summary>
        public static void SignalerEntreeEnPartie()
        {
            s_enPartie = true;
        }

        /// <summary>Signale le retour au menu : relit la politique une fois, au plancher pres.</summary>
        public static void SignalerRetourAuMenu()
        {
            s_enPartie = false;
            Declencher("retour-au-menu");
        }

        /// <summary>
        /// Relit la politique avant d'entrer dans la file d'arrivee, sans rien installer : une
        /// release jouee perimee refuse l'entree.
        ///
        /// <para>Le plancher est ici reduit : la lecture a lieu des que
        /// <see cref="IntervalleAvantFileSecondes"/> (plus la gigue) se sont ecoulees depuis la
        /// derniere.</para>
        /// </summary>
        public static IEnumerator VerifierAvantLaFile()
        {
            if (!ContentUpdateFlag.Enabled) yield break;
            // s_prochaineLectureAutorisee already holds last read + 60 s + jitter; subtracting 60
            // and adding 10 gives last read + 10 s + the same jitter, e.g. last read at 100 s with
            // 7 s jitter allows a queue check from 117 s.
            if (Time.realtimeSinceStartup < s_prochaineLectureAutorisee - IntervallePlancherSecondes + IntervalleAvantFileSecondes) yield break;
            yield return Relire("avant-file", false);
        }

        /// <summary>
        /// Relit la politique au retour du focus (fenetre rendue apres un autre logiciel).
        /// </summary>
        private void OnApplicationFocus(bool focus)
        {
            if (!focus) return;
            Declencher("retour-du-focus");
        }

        private static void Declencher(string raison)
        {
            // A read already running or a service execution in flight drops the trigger outright;
            // it is not queued, and the next menu or focus event retries.
            if (!ContentUpdateFlag.Enabled || s_instance == null || s_lectureEnCours || ContentUpdateService.ExecutionEnCours) return;
            // Menu return and focus regain share one floor, so a burst of focus toggles produces
            // at most one read per floor window.
            if (Time.realtimeSinceStartup < s_prochaineLectureAutorisee) return;
            s_instance.StartCoroutine(Relire(raison, true));
        }

        /// <summary>Dernier verdict rendu avant l'entree en file.</summary>
        public static string DernierVerdictAvantFile { get { return s_dernierVerdictAvantFile; } }

        /// <summary>Derniere revision de politique vue par cette session (-1 si jamais lue).</summary>
        public static long DerniereRevisionVue { get { return s_derniereRevisionVue; } }

        /// <summary>Dernier verdict rendu avant l'entree en file.</summary>
        private static string s_dernierVerdictAvantFile = VerdictAvantFileNonRelue;

        /// <summary>Derniere revision vue — journalise chaque changement.</summary>
        private static long s_derniereRevisionVue = -1L;

        /// <summary>Verdicts possibles de <c>VerifierAvantLaFile</c>.</summary>
        public const string VerdictAvantFileOk = "ok";
        public const string VerdictAvantFileReleasePerimee = "release-jouee-perimee";
        public const string VerdictAvantFileInexploitable = "politique-inexploitable";
        public const string VerdictAvantFileNonRelue = "non-relue";

        private static IEnumerator Relire(string raison, bool autoriserLInstallation = true)
        {
            // Guards against reentry from VerifierAvantLaFile, which bypasses the checks in
            // Declencher.
            if (s_lectureEnCours) yield break;
            s_lectureEnCours = true;
            // The floor is armed before the network call, so a failed or abandoned read still
            // counts and cannot be retried in a tight loop.
            s_prochaineLectureAutorisee = Time.realtimeSinceStartup
                + IntervallePlancherSecondes
                + Random.Range(0f, GigueMaximaleSecondes);
            // The finally clears s_lectureEnCours even on yield break or when the coroutine is
            // stopped and disposed; without it every later trigger would be ignored for good.
            try
            {
            // With no configured client the read ends here, and the queue verdict keeps its
            // previous value.
            if (!SolvedexOnlineServiceClient.TryCreateConfigured(out var client)) yield break;

            string capacites = null;
            yield return client.GetClientPolicyRaw(resultat => { if (resultat != null && resultat.Success) capacites = resultat.Value; });
            // Transmet les capacites lues au retrait de contenu.
            if (capacites != null) UI2.UI2ContenuRetire.Recevoir(capacites, "session:" + raison, true);

            // Journaliser chaque changement de revision de la politique.
            string cible; try { cible = ContentBuildTarget.Name(); } catch (System.Exception) { cible = null; }
            // Reading with null capacities is still attempted; the Exploitable test below is what
            // stops the procedure.
            var politique = SOLVEDEX.Online.SolvedexLecteurDePolitiqueDeContenu.Lire(capacites, cible, false);
            // A revision of -1 means no revision and is never recorded, so the last known revision
            // survives an unreadable read.
            if (politique.Revision != -1 && politique.Revision != s_derniereRevisionVue)
            {
                UnityEngine.Debug.Log("[SolvedexContentUpdates] REVISION_POLITIQUE raison=" + raison
                    + " avant=" + s_derniereRevisionVue + " apres=" + politique.Revision
                    + " active=" + (politique.ReleaseActive ?? "(aucune)"));
                s_derniereRevisionVue = politique.Revision;
            }
            if (!politique.Exploitable)
            {
                // Only the queue path records a verdict; menu and focus reads never change the
                // verdict the queue relies on.
                if (!autoriserLInstallation) s_dernierVerdictAvantFile = VerdictAvantFileInexploitable;
                yield break;
            }

            // Sans changement, la procedure s'interrompt avant toute ecriture. La comparaison se
            // fait sur la release declaree.
            string declaree = ReleaseADeclarer;
            // Ordinal comparison: a release differing only by case counts as a change. Two nulls
            // compare equal and end the read without a change.
            if (string.Equals(declaree, politique.ReleaseActive, System.StringComparison.Ordinal))
            {
                if (!autoriserLInstallation) s_dernierVerdictAvantFile = VerdictAvantFileOk;
                yield break;
            }

            // Changement constate — la consequence varie selon le chemin appelant.

            UnityEngine.Debug.Log("[SolvedexContentUpdates] NOUVELLE_RELEASE raison=" + raison
                + " jouee=" + (declaree ?? "(aucune)")
                + " active=" + politique.ReleaseActive + " revision=" + politique.Revision);

            // The queue path never downloads: a stale played release only blocks entry, and
            // installation waits for a menu or focus trigger.
            if (!autoriserLInstallation)
            {
                // Chemin d'entree en file : refuser plutot qu'installer. Pas de
                // telechargement, pas de redemarrage.
                var bascule = ContentUpdateService.RefuserLEntreePourReleasePerimee(
                    politique.ReleaseActive, declaree);
                // The verdict is set to stale even when the state was already out of ready, as the
                // log's deja-hors-pret branch shows.
                s_dernierVerdictAvantFile = VerdictAvantFileReleasePerimee;
                UnityEngine.Debug.LogWarning("[SolvedexContentUpdates] ENTREE_REFUSEE_RELEASE_PERIMEE"
                    + " raison=" + raison
                    + " jouee=" + (declaree ?? "(aucune)")
                    + " active=" + politique.ReleaseActive
                    + " etat_bascule=" + (bascule ? "oui" : "deja-hors-pret"));
                yield break;
            }

            // Checked only after the policy read, so the in-game read still logs the revision and
            // new release before stepping aside.
            if (s_enPartie || NetworkMenuSessionRuntime.ClientActive)
            {
                // En session : jamais d'installation, jamais de redemarrage. L'installation
                // est differee apres la session.
                UnityEngine.Debug.Log("[SolvedexContentUpdates] INSTALLATION_DIFFEREE raison=" + raison
                    + " phase=" + NetworkMenuSessionRuntime.Phase
                    + " consequence=apres-la-session");
                yield break;
            }

            // Hors session, hors file : l'installation est permise.
            bool coquilleSousLeMinimum = ContentUpdateBoot.CoquilleSousLeMinimum(capacites);
            yield return ContentUpdateService.Executer(pose => ContentUpdateBoot.PoserLesCapacites(capacites, pose),
                SolvedexTelechargementBorne.PolitiqueDeSchema.HttpsSeul,
                () => coquilleSousLeMinimum,
                null);
            }
            finally { s_lectureEnCours = false; }
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so a second destroyed host cannot
            // unhook the live listener.
            if (s_instance == this) s_instance = null;
        }

        /// <summary>Retablit l'etat de cadence pour les tests ; sans effet ailleurs.</summary>
        public static void ReinitialiserPourTests()
        {
            // Zero allows an immediate read, since realtimeSinceStartup is never negative.
            s_prochaineLectureAutorisee = 0f;
            s_enPartie = false;
            s_lectureEnCours = false;
            s_dernierVerdictAvantFile = VerdictAvantFileNonRelue;
            s_derniereRevisionVue = -1L;
        }
    }
}
