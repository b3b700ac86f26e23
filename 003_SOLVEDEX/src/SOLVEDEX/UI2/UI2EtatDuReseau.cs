using System;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Le service hors ligne ne se reconnaît pas à un échec isolé, mais une page
    /// qui propose encore les amis et les rallyes se fait démentir par chaque
    /// geste. Cet état tient le diagnostic, borné par seuil de suite, et le pose
    /// avant que les écrans et pastilles en tiennent leur état grisé et leur
    /// tooltip.
    /// </summary>
    public static class UI2EtatDuReseau
    {
        /// <summary>
        /// Deux échecs de suite ; un reçu, jamais compté.
        /// </summary>
        public const int EchecsAvantHorsLigne = 2;

        private static int echecsConsecutifs;

        public static bool HorsLigne { get; private set; }

        /// <summary>
        /// Le geste que le cache local ne promet pas.
        /// </summary>
        public static bool OperationServeurPossible => !HorsLigne;

        public static DateTime DerniereReponse { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Une sonde du service est en cours.
        /// </summary>
        public static bool SondeEnVol { get; internal set; }

        /// <summary>
        /// transport true means a transport failure. Any reply resets the streak and goes online at
        /// once; two failures in a row go offline.
        /// </summary>
        public static void Signaler(bool transport)
        {
            if (!transport)
            {
                echecsConsecutifs = 0;
                DerniereReponse = DateTime.Now;
                Basculer(false);
                return;
            }

            echecsConsecutifs++;
            if (echecsConsecutifs >= EchecsAvantHorsLigne)
            {
                Basculer(true);
            }
        }

        /// <summary>
        /// Notifies only on a real state change, so repeated failures do not re-signal.
        /// </summary>
        private static void Basculer(bool horsLigne)
        {
            if (HorsLigne == horsLigne)
            {
                return;
            }
            HorsLigne = horsLigne;
            Debug.Log($"[BBBUI2] {Tag} horsLigne={(horsLigne ? 1 : 0)} echecs={echecsConsecutifs}");
            UI2EtatsDeDomaine.SignalerUnChangement();
        }

        public const string Tag = "UI2_ETAT_RESEAU";
        public const string RaisonHorsLigne = "backend_unreachable";

        /// <summary>
        /// Appel serveur immédiat, hors palier, et jamais doublé par-dessus
        /// une sonde encore en vol.
        /// </summary>
        public static void Reessayer()
        {
            UI2BackendClient client = UI2BackendClient.Courant;
            // Does not start a new probe while one is in flight.
            if (client == null || SondeEnVol)
            {
                return;
            }
            client.SonderLeService();
        }

        public static void ReinitialiserPourTests()
        {
            echecsConsecutifs = 0;
            HorsLigne = false;
            SondeEnVol = false;
            DerniereReponse = DateTime.MinValue;
        }
    }
}
