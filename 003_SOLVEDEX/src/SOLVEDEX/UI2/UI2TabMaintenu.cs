using System;
using CaldeVik.TouchControls;
using Rewired;
using UnityEngine;
using UnityEngine.InputSystem;
using Keyboard = UnityEngine.InputSystem.Keyboard;

namespace SOLVEDEX.UI2
{
    // Maintenir Tab ouvre l'ecran des scores, le relacher le ferme : l'ecran
    // suit la touche. Trois circuits : l'action de manette du projet, Tab sur
    // le clavier, ou le maintien des scores sur le bandeau tactile.
    [DisallowMultipleComponent]
    public sealed class UI2TabMaintenu : MonoBehaviour
    {
        public const string ObjectName = "UI2TabMaintenu";
        public const string OuvertTag = "UI2_TAB_OUVERT";
        public const string FermeTag = "UI2_TAB_FERME";
        public const string ActionManette = "UISelect";

        private static UI2TabMaintenu instance;
        /// <summary>
        /// -1 means no override. 0 forces the key released and 1 forces it held.
        /// </summary>
        private static int pressionForcee = -1;
        private static bool arme;
        private static bool ouvert;
        private static string ecranOuvert;
        public static int Ouvertures { get; private set; }
        public static bool EstArme { get { return arme; } }
        public static bool EstOuvert { get { return ouvert; } }
        /// <summary>
        /// This is null whenever the screen is closed, even if a name was left behind.
        /// </summary>
        public static string EcranOuvert { get { return ouvert ? ecranOuvert : null; } }

        // La vue du mode en cours : un match en equipes affiche les equipes.
        public static string EcranDuMode()
        {
            return UI2Stubs.MatchEnEquipes ? "UI2ScoreTeamScreen" : "UI2ScoreTabScreen";
        }

        // Arme le pilote : l'objet annexe est materialise a la volee.
        public static void Armer(bool valeur)
        {
            arme = valeur;

            if (!valeur)
            {
                // L'ecran intermanche ne reste jamais monte d'une partie a
                // l'autre.
                UI2ScoreIntermanche.Fermer();
                // Disarming closes the intermission screen and the Tab screen together.
                Fermer();

                return;
            }

            EnsureInstance();
        }

        // Une instance et une seule, marquee DontDestroyOnLoad.
        public static UI2TabMaintenu EnsureInstance()
        {
            if (instance != null)
            {
                return instance;
            }

            // Outside play mode no object is created and null is returned.
            if (!Application.isPlaying)
            {
                return null;
            }

            GameObject objet = new GameObject(ObjectName);
            // DontSave keeps this runtime object out of saved scenes.
            objet.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.DontDestroyOnLoad(objet);
            instance = objet.AddComponent<UI2TabMaintenu>();

            return instance;
        }

        private void Awake()
        {
            // A second copy destroys itself, so the static instance stays single.
            if (instance != null && instance != this)
            {
                UnityEngine.Object.Destroy(gameObject);

                return;
            }

            instance = this;
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }

        private void Update()
        {
            if (!arme || !Application.isPlaying)
            {
                return;
            }

            // L'intermanche a ses propres touches : le Tab ne pilote rien
            // pendant son ecran.
            if (UI2ScoreIntermanche.EstOuvert)
            {
                return;
            }

            // Resyncing here lets the next held frame reopen the screen.
            if (ouvert && !LEcranEstToujoursLe())
            {
                // L'ecran s'est ferme par ailleurs : l'etat suit.
                ouvert = false;
                ecranOuvert = null;
            }

            bool maintenu = EstMaintenu();

            // Only edges act: nothing happens while the held state matches the open state.
            if (maintenu == ouvert)
            {
                return;
            }

            if (!maintenu)
            {
                Fermer();
            }
            else
            {
                Ouvrir();
            }
        }

        public static void ForcerLaPression(bool maintenue)
        {
            pressionForcee = maintenue ? 1 : 0;
        }

        public static void LibererLaPression()
        {
            pressionForcee = -1;
        }

        // Trois circuits : l'action de manette du projet, Tab sur le clavier
        // (hors saisie de texte), ou le maintien des scores sur le bandeau tactile.
        public static bool EstMaintenu()
        {
            // A forced press overrides every real input.
            if (pressionForcee >= 0)
            {
                return pressionForcee == 1;
            }

            if (TouchOverlay.ScoresMaintenus)
            {
                return true;
            }

            // An exception from an input backend counts as not pressed, and checking moves on to
            // the next source.
            try
            {
                Keyboard clavier = Keyboard.current;

                // Tab is ignored while a text field has focus.
                if (clavier != null && clavier.tabKey.isPressed && !UI2MenuBase.UneSaisieDeTexteALaMain())
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                for (int i = 0; i < Rewired.ReInput.players.playerCount; i++)
                {
                    Rewired.Player joueur = Rewired.ReInput.players.GetPlayer(i);

                    if (joueur == null || !joueur.GetButton(ActionManette))
                    {
                        continue;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static void SuspendrePourIntermanche()
        {
            Fermer();
        }

        private static void Ouvrir()
        {
            string nom = EcranDuMode();

            // Si l'ouverture par-dessus le jeu ne prend pas, elle n'est pas
            // prise pour faite.
            if (!UI2TabOverlay.Ouvrir(nom))
            {
                // On a refusal, ouvert stays false, so Update tries again on the next frame while
                // the key is held.
                return;
            }

            ouvert = true;
            ecranOuvert = nom;
            Ouvertures++;

            Debug.Log("[BBBUI2] " + OuvertTag + " ecran=" + nom
                      + " ouvertures=" + Ouvertures
                      + " t=" + Time.unscaledTime.ToString("F3"));
        }

        private static bool LEcranEstToujoursLe()
        {
            if (string.IsNullOrEmpty(ecranOuvert))
            {
                return false;
            }

            try
            {
                UI2MenuBase menu = UI2Menus.Get(ecranOuvert);

                return menu != null && UI2TabOverlay.EcranOuvert == menu;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Fermer()
        {
            // Only a screen opened here is closed. The flags are cleared before the overlay call,
            // so an exception still leaves the state closed.
            if (!ouvert)
            {
                return;
            }

            ouvert = false;
            string nom = ecranOuvert;
            ecranOuvert = null;
            bool ferme = false;

            try
            {
                ferme = UI2TabOverlay.Fermer();
            }
            catch (Exception)
            {
                ferme = false;
            }

            Debug.Log("[BBBUI2] " + FermeTag + " ecran=" + nom + " ferme=" + ferme
                      + " t=" + Time.unscaledTime.ToString("F3"));
        }

        // Test seulement : chaque test repart d'un etat vierge.
        public static void ResetForTests()
        {
            arme = false;
            ouvert = false;
            ecranOuvert = null;
            Ouvertures = 0;
            pressionForcee = -1;
            UI2TabOverlay.ResetForTests();

            if (instance != null)
            {
                UnityEngine.Object.DestroyImmediate(instance.gameObject);
                instance = null;
            }
        }
    }
}
