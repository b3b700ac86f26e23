using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// La préparation de l'accueil pendant le chargement : l'accueil, encore fermé, est
    /// construit pas à pas, un pas par trame calme, pour être prêt quand il s'ouvre.
    /// </summary>
    public static class UI2PreparationDeLAccueil
    {
        public const string Tag = "UI2_PREPARATION_DE_L_ACCUEIL";

        public const string VariableDuLevier = "SOLVEDEX_UI2_ACCUEIL_AU_TITRE";

        /// <summary>Interrupteur de la préparation de l'accueil — levé si un pas échoue.</summary>
        public static bool Actif = true;

        /// <summary>Bloque les pas — pour les tests.</summary>
        public static bool BloqueePourLesBancs;

        private static UI2MenuBase Accueil => UI2Menus.Get("UI2EcrinScreen");

        /// <summary>
        /// Outside play mode, steps run only when the benches allow it.
        /// </summary>
        private static bool Permis
            => Actif && UI2PreparationDesHubs.Actif
               && (Application.isPlaying || UI2MenuBase.CacheHorsPlayPourLesBancs);

        /// <summary>Vrai tant que l'accueil, fermé, a une préparation en cours.</summary>
        public static bool EnCours
        {
            get
            {
                if (!Permis)
                    return false;
                UI2MenuBase accueil = Accueil;
                return accueil != null && accueil.PreparationEnCours && !accueil.IsOpen;
            }
        }

        public static int PasJoues;
        public static double PirePasMs;

        /// <summary>Le Time.realtimeSinceStartup du dernier pas servi — -1 avant le
        /// premier.</summary>
        public static float DernierPasA = -1f;

        /// <summary>La retenue limite : 0,5 s.</summary>
        public const float PlafondDeLaRetenueSecondes = 0.5f;

        /// <summary>La fenêtre après un pas pendant laquelle RetientLEntree reste vrai.</summary>
        public const float FenetreDAvanceSecondes = 0.25f;

        /// <summary>Vrai tant que la préparation est en cours et qu'un pas a été servi
        /// dans la fenêtre d'avance.</summary>
        public static bool RetientLEntree
            => EnCours && DernierPasA >= 0f
               && UnityEngine.Time.realtimeSinceStartup - DernierPasA
                  <= FenetreDAvanceSecondes;

        /// <summary>Le seuil en dessous duquel le pas est immesurable — au-dessus, le pas a
        /// réellement avancé.</summary>
        public const double PasVideMs = 0.05d;

        /// <summary>Le pas. Rend vrai s'il a avancé ; une trame où rien n'a été fait rend
        /// faux.</summary>
        public static bool UnPas()
        {
            if (!Permis || BloqueePourLesBancs || UI2PreparationDesHubs.PartieOuChargementEnCours)
                return false;

            if (Application.isPlaying)
            {
                // Jamais de pas dans une trame lente ni pendant une transition.
                if (UnityEngine.Time.unscaledDeltaTime > 0.025f
                    || UI2Transitions.UneTransitionEstEnVol)
                    return false;
            }

            UI2MenuBase accueil = Accueil;
            if (accueil == null || accueil.IsOpen
                || (!accueil.PreparationEnCours && !accueil.PeutSePreparerSousLaCache))
                return false;

            // Le pas est borné par le budget par image.
            var chrono = Stopwatch.StartNew();
            try
            {
                accueil.AvancerLaPreparationSousLaCache(
                    UI2PreparationDesHubs.BudgetParImageMs);
            }
            catch (Exception exception)
            {
                // Le port se défausse seul et l'accueil se prépare à son ouverture.
                UnityEngine.Debug.LogWarning("[BBBUI2] " + Tag
                    + " type=" + exception.GetType().Name
                    + " message=" + exception.Message
                    + " consequence=accueil-prepare-a-son-ouverture");
                // The switch stays off for the rest of the run once a step has failed; nothing
                // here turns it back on.
                Actif = false;
                return false;
            }

            double ms = chrono.Elapsed.TotalMilliseconds;
            // A step too short to measure counts as no progress: it is not counted, and it does
            // not hold back input.
            if (ms < PasVideMs)
                return false;

            PasJoues += 1;
            // This timestamp opens the 0.25 s window that RetientLEntree reads.
            DernierPasA = UnityEngine.Time.realtimeSinceStartup;
            if (ms > PirePasMs)
                PirePasMs = ms;

            // Steps over 8 ms are logged, with the name of the step, so the heavy ones can be
            // found.
            if (ms > 8d)
                UnityEngine.Debug.Log("[BBBUI2] " + Tag + " pas-lourd pas=" + accueil.DernierPas
                    + " ms=" + ms.ToString("0.0", CultureInfo.InvariantCulture)
                    + " f=" + UnityEngine.Time.frameCount.ToString());
            if (accueil.PreparationFaite)
                UnityEngine.Debug.Log("[BBBUI2] " + Tag + " etat=prete pas=" + PasJoues.ToString()
                    + " morceaux=" + accueil.MorceauxAllumes.ToString()
                    + " etapesDePose=" + accueil.EtapesDePoseJouees.ToString()
                    + " pirePasMs=" + PirePasMs.ToString("0.0", CultureInfo.InvariantCulture));
            return true;
        }
    }
}
