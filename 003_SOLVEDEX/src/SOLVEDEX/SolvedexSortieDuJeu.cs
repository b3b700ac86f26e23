using System;
using System.Diagnostics;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SOLVEDEX
{
    /// <summary>
    /// Fermeture du jeu sur Windows : l'issue est décidée avant le premier effet. Tant
    /// qu'une partie peut être en cours, le Quitter ordinaire d'Unity passe ; sinon le
    /// processus se termine directement.
    /// </summary>
    public static class SolvedexSortieDuJeu
    {
        public const string Tag = "[SolvedexSortieDuJeu]";
        public const string Marque = "SORTIE_RAPIDE_QUITTER";

        /// <summary>
        /// The byte values are ordered from the most ordinary exit to the most abrupt one.
        /// </summary>
        public enum Voie : byte
        {
            Unity = 0,
            Rapide = 1,
            /// <summary>Session de salon encore en place, sans partie : on la ferme puis on s'en va.</summary>
            RapideApresLeDepartDuSalon = 2,
        }

        public struct Etat
        {
            public NetworkMenuSessionRuntime.SessionPhase Phase;
            public bool RuntimeDePartie;
            public bool AmorceDePartie;
            public bool FileDAttente;
            public bool RouteMatchmade;
            public bool PassageEnPartie;
            public bool Retour;
            public bool Heberge;
            public bool OperationEnLigne;
            public bool Salon;
        }

        /// <summary>
        /// Pure : toute phase de partie, toute opération en ligne ou partie connue passe par
        /// le chemin ordinaire.
        /// </summary>
        public static Voie Decider(Etat etat, out string raison)
        {
            // The checks run in order, so any sign of a match wins over a lobby. A lobby with a
            // match running still gets the ordinary exit.
            if (UI2MiseAJour.EstUnePhaseDePartie(etat.Phase)
                || etat.RuntimeDePartie || etat.AmorceDePartie)
            {
                raison = "en-partie";
                return Voie.Unity;
            }
            if (etat.PassageEnPartie) { raison = "passage-en-partie"; return Voie.Unity; }
            if (etat.Retour) { raison = "retour-en-partie"; return Voie.Unity; }
            if (etat.FileDAttente || etat.RouteMatchmade) { raison = "file-d-attente"; return Voie.Unity; }
            if (etat.Heberge) { raison = "salon-heberge"; return Voie.Unity; }
            if (etat.OperationEnLigne) { raison = "operation-en-ligne"; return Voie.Unity; }
            // A lobby phase alone, with no Salon flag, is enough to close the session before the
            // fast exit.
            if (etat.Salon || etat.Phase == NetworkMenuSessionRuntime.SessionPhase.Lobby)
            {
                raison = "salon-sans-partie";
                return Voie.RapideApresLeDepartDuSalon;
            }
            raison = "menus";
            return Voie.Rapide;
        }

        /// <summary>Relevé des faits : aucun flux réseau ouvert, aucune lecture bloquante.</summary>
        public static Etat Lire()
        {
            // Only static instances and flags are read here; the remaining fields stay false
            // unless the controller fills them.
            Etat etat = new Etat
            {
                Phase = NetworkMenuSessionRuntime.Phase,
                RuntimeDePartie = PlayableOnlineRuntime.Instance != null,
                // Amorce instanciée mais pas encore devenue runtime : traitée comme le runtime.
                AmorceDePartie = PlayableOnlineMatchBootstrap.Instance != null,
                FileDAttente = UI2Matchmaking.Courant != UI2Matchmaking.Etat.Inactif
                    || UI2BackendClient.DepartDeFileEnCours,
            };
            // Without this controller, lobby, hosting and transition flags stay false, and the
            // decision rests on the phase and the three fields above.
            NetworkMenuRuntimeController controleur =
                UnityEngine.Object.FindFirstObjectByType<NetworkMenuRuntimeController>();
            if (controleur != null)
                controleur.DecrirePourLaSortie(ref etat);
            return etat;
        }

        /// <summary>
        /// Point d'entrée de la fermeture. Éditeur et plateformes autres que le Player
        /// Windows : le <c>Quitter</c> ordinaire.
        /// </summary>
        public static void Quitter()
        {
            // Only the Windows Player takes the direct exit; every other case goes through
            // Application.Quit.
            if (Application.isEditor || Application.platform != RuntimePlatform.WindowsPlayer)
            {
                Application.Quit();
                return;
            }

            Voie voie;
            string raison;
            try
            {
                voie = Decider(Lire(), out raison);
            }
            catch (Exception exception)
            {
                // Garde : un état illisible choisit le chemin sûr, pas celui qui coupe net.
                voie = Voie.Unity;
                raison = "etat-illisible-" + exception.GetType().Name;
            }

            UnityEngine.Debug.Log(Tag + " QUITTER voie=" + voie + " raison=" + raison);
            if (voie == Voie.Unity)
            {
                Application.Quit();
                return;
            }

            // Shares the single exit slot with the update exit, so whichever asks first wins and
            // the other call is dropped.
            if (!SolvedexSortiePourMiseAJour.PrendreLaSortie())
            {
                UnityEngine.Debug.Log(Tag + " QUITTER deja-en-cours consequence=ignore");
                return;
            }
            // Only the lobby route adds a session-close step; the other gestures keep their
            // defaults.
            SolvedexSortiePourMiseAJour.Executer(new SolvedexSortiePourMiseAJour.Gestes
            {
                Marque = Marque,
                Session = voie == Voie.RapideApresLeDepartDuSalon
                    ? new Action(NetworkMenuRuntimeController.FermerPourLaSortieRapide) : null,
            });
        }
    }
}
