// UI2PreparationDesHubs.cs
// Les ecrans lourds de rendu sont prepares sous la cache pendant que l'ecran hote est au repos (UI2_PREPARATION_DES_HUBS).
//
// Un pas n'est joue que hors partie et hors chargement, quand l'hote est au sommet depuis au moins une seconde,
// que l'image precedente est legere et qu'aucune transition n'est en vol. Un seul ecran avance par image,
// dans la limite de BudgetParImageMs.
namespace SOLVEDEX.UI2
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using Unity.Profiling;
    using UnityEngine;

    /// <summary>
    /// Prépare les écrans lourds de rendu pendant que l'écran hôte UI2 est au repos.
    /// Le travail est fait sous la cache et borné dans le temps à chaque image.
    /// </summary>
    public static class UI2PreparationDesHubs
    {
        public const string Tag = "UI2_PREPARATION_DES_HUBS";
        /// <summary>
        /// 1/40 s is 25 ms. A longer previous frame counts as heavy, and no step is played on it.
        /// </summary>
        public const float ImageLegereSecondes = 1f / 40f;
        public const float AttenteApresLAffichageSecondes = 1f;

        /// <summary>
        /// Acts as a master switch checked by both ArmerALInstallation and AvancerAuRepos.
        /// </summary>
        public static bool Actif = true;
        /// <summary>
        /// Passed to the screen, which is responsible for keeping its step within this budget.
        /// </summary>
        public static float BudgetParImageMs = 3.0f;
        /// <summary>
        /// Gives the walking order. The first listed screen that is still working or can start gets
        /// this frame's step, so earlier entries finish first.
        /// </summary>
        public static readonly string[] Ordre =
        {
            "UI2PageDesCreatures", "UI2CollectionScreen", "UI2PassScreen", "UI2PageDuProfil",
            "UI2PageDesDefis", "UI2BoutiqueScreen", "UI2GalleryScreen", "UI2AtelierScreen",
        };

        /// <summary>Ordre au titre : l'ecrin est prepare en premier, puis les ecrans de Ordre.</summary>
        public static readonly string[] OrdreAuTitre =
        {
            "UI2EcrinScreen",
            "UI2PageDesCreatures", "UI2CollectionScreen", "UI2PassScreen", "UI2PageDuProfil",
            "UI2PageDesDefis", "UI2BoutiqueScreen", "UI2GalleryScreen", "UI2AtelierScreen",
        };

        public const string VariableDuLevierDuTitre = "SOLVEDEX_UI2_HUBS_AU_TITRE";

        public static readonly string[] OrdreAuTitreAccueilSeul = { "UI2EcrinScreen" };
        /// <summary>
        /// Chooses between the full title order and the home-screen-only one in OrdreDuTitre.
        /// </summary>
        public static bool HubsAuTitre = true;

        public static int PosesReprises;
        public static int PasJoues;
        public static int HubsPrepares;
        /// <summary>Au-dela de cette duree, un pas est journalise comme lourd.</summary>
        public const float PlafondDuPasMs = 8f;
        /// <summary>Journalise chaque pas, pas seulement les pas lourds.</summary>
        public static bool JournaliserLesPas;
        /// <summary>
        /// Worst step time ever measured. PirePasHorsGcMs keeps only steps during which the gen-0
        /// collection count did not change.
        /// </summary>
        public static double PirePasMs;
        public static double PirePasHorsGcMs;

        public static string[] OrdreDuTitre => HubsAuTitre ? OrdreAuTitre : OrdreAuTitreAccueilSeul;

        /// <summary>
        /// With no GameManager instance, the state is taken as UI, so only the session phase can
        /// block.
        /// </summary>
        public static bool PartieOuChargementEnCours
            => PartieOuChargement(NetworkMenuSessionRuntime.Phase, Singleton<GameManager>.InstanceExists
                ? Singleton<GameManager>.Instance.gameState : GameManager.GameState.UI);

        /// <summary>
        /// Returns true when the session is in a game phase or the game state is anything other
        /// than UI.
        /// </summary>
        public static bool PartieOuChargement(NetworkMenuSessionRuntime.SessionPhase phase, GameManager.GameState etat)
            => UI2MiseAJour.EstUnePhaseDePartie(phase) || etat != GameManager.GameState.UI;

        /// <summary>
        /// Plays one step when a listed screen is installed. Outside play mode this only happens
        /// when the bench cache flag is set. An exception is logged and preparation is left to the
        /// host's idle loop.
        /// </summary>
        public static void ArmerALInstallation(string nom, UI2MenuBase ecran)
        {
            if (!Actif || ecran == null || (!Application.isPlaying && !UI2MenuBase.CacheHorsPlayPourLesBancs)
                || (Array.IndexOf(Ordre, nom) < 0 && Array.IndexOf(OrdreAuTitre, nom) < 0)
                || !ecran.PeutSePreparerSousLaCache) return;
            try { ecran.AvancerLaPreparationSousLaCache(BudgetParImageMs); }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning("[BBBUI2] UI2_PREPARATION_DES_HUBS ecran=" + nom
                    + " etape=installation type=" + exception.GetType().Name + " message=" + exception.Message
                    + " consequence=preparation-reprise-a-l-accueil");
            }
        }

        public static bool AvancerAuRepos(UI2MenuBase accueil)
        {
            return AvancerAuRepos(accueil, Ordre);
        }

        /// <summary>
        /// Returns true when a step was played this frame. The host must be seen at the top on one
        /// frame to start its timer, then stay there for 1 s: for example, a host first seen at
        /// t=10.0 gets steps from t=11.0 on light frames.
        /// </summary>
        public static bool AvancerAuRepos(UI2MenuBase hote, string[] ordre)
        {
            if (!Actif || !Application.isPlaying || hote == null || ordre == null) return false;
            // Clearing the timer makes a return from a game or a load wait a full second again.
            if (PartieOuChargementEnCours) { hoteAuSommetDepuis = -1f; return false; }
            if (UI2Menus.SommetOuvert() != hote)
            {
                // The timer is only reset when this host was the one being timed.
                if (hoteAuSommet == hote) hoteAuSommetDepuis = -1f;
                return false;
            }
            if (hoteAuSommet != hote || hoteAuSommetDepuis < 0f)
            {
                hoteAuSommet = hote;
                hoteAuSommetDepuis = Time.realtimeSinceStartup;
                return false;
            }
            if (Time.realtimeSinceStartup - hoteAuSommetDepuis < 1f
                || Time.unscaledDeltaTime > ImageLegereSecondes || UI2Transitions.UneTransitionEstEnVol) return false;
            for (int i = 0; i < ordre.Length; i++)
            {
                UI2MenuBase ecran = UI2Menus.Get(ordre[i]);
                // Pose resumption is tried on each listed screen up to the one stepped this frame,
                // because the loop returns right after that step.
                if (ecran != null && ecran != hote && ecran.ReprendreLaPoseSousLaCache()) PosesReprises++;
                if (ecran == null || ecran == hote) continue;
                // Skips screens that are neither working nor able to start.
                if (!ecran.PreparationEnCours && !ecran.PeutSePreparerSousLaCache) continue;
                int gcAvant = System.GC.CollectionCount(0);
                // GetTotalMemory(false) does not force a collection, so allocKo is approximate and
                // can be negative if a collection ran.
                long menoireAvant = System.GC.GetTotalMemory(false);
                ImageDuDernierPas = Time.frameCount;
                Stopwatch chrono = Stopwatch.StartNew();
                bool termine;
                using (UI2MarqueursDOuverture.PreparationDUnHub.Auto())
                    termine = ecran.AvancerLaPreparationSousLaCache(BudgetParImageMs);
                double dureeMs = chrono.Elapsed.TotalMilliseconds;
                int gc = System.GC.CollectionCount(0) - gcAvant;
                PasJoues++;
                if (dureeMs > PirePasMs) PirePasMs = dureeMs;
                if (gc == 0 && dureeMs > PirePasHorsGcMs) PirePasHorsGcMs = dureeMs;
                if (dureeMs > PlafondDuPasMs || JournaliserLesPas)
                    UnityEngine.Debug.Log("[BBBUI2] UI2_PREPARATION_DES_HUBS" + (dureeMs > PlafondDuPasMs ? " pas-lourd" : " pas")
                        + " ecran=" + ecran.ScreenName + " pas=" + ecran.DernierPas + " etapesDePose="
                        + ecran.EtapesDePoseJouees + " morceaux=" + ecran.MorceauxAllumes
                        + " ms=" + dureeMs.ToString("0.0", CultureInfo.InvariantCulture) + " f=" + Time.frameCount + " gc=" + gc
                        + " allocKo=" + ((System.GC.GetTotalMemory(false) - menoireAvant) / 1024L));
                // A screen counts as prepared only when its step reports done and PreparationFaite
                // also holds.
                if (termine && ecran.PreparationFaite)
                {
                    HubsPrepares++;
                    UnityEngine.Debug.Log("[BBBUI2] UI2_PREPARATION_DES_HUBS ecran=" + ecran.ScreenName
                        + " etat=prete morceaux=" + ecran.MorceauxAllumes + " etapesDePose=" + ecran.EtapesDePoseJouees
                        + " hote=" + hote.ScreenName + " pirePasMs=" + PirePasMs.ToString("0.0", CultureInfo.InvariantCulture));
                }
                // Returning right after the first step played keeps it to one screen per frame.
                return true;
            }
            // Returns false when no listed screen has anything left to do.
            return false;
        }

        private static UI2MenuBase hoteAuSommet;
        /// <summary>
        /// A value of -1 means the host's timer has not started.
        /// </summary>
        private static float hoteAuSommetDepuis = -1f;
        public static int ImageDuDernierPas = -1; // image du dernier pas joue
    }
}
