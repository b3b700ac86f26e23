/*
 * Fills the How To Play screen from UI2Strings, using the current language and input device,
 * across two reading pages. Init takes the starting page from UI2PremieresMinutes.Commencer when
 * the intro panel exists, and page 2 otherwise. It wires the buttons once, subscribes to device
 * changes and calls Poser. Poser writes the title, the footer and the cards, then PoserLaLecture
 * overrides the page-specific parts. The page buttons move between pages 1 and 2, and Next on page
 * 2 ends the first-minutes sequence and closes the screen. Cleanup and OnDestroy both interrupt
 * that sequence and unsubscribe.
 */
using System.Collections.Generic;
using Rewired;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Écran How To Play: deux pages de lecture adaptées au périphérique.</summary>
    public sealed class UI2HowToScreen : UI2MenuBase
    {
        public const string CatalogName = "UI2HowToScreen";
        public const string PrefabResourcePath = "UI2/Prefabs/UI2HowToScreen";
        public const string PoseTag = "UI2_HOWTO_POSE";
        public const int CartesAttendues = 4;
        public const string NomDeLIconeDeSource = "IconeSource";

        public List<TextMeshProUGUI> titresDeCarte = new List<TextMeshProUGUI>();
        public List<TextMeshProUGUI> textesDeCarte = new List<TextMeshProUGUI>();
        public List<UI2AideDeTouche> aidesDeCarte = new List<UI2AideDeTouche>();

        public TextMeshProUGUI titre;
        public TextMeshProUGUI pied;
        public UI2ButtonStyle promptRetour;
        /// <summary>
        /// Page 1 shows introductionCommandes and page 2 shows cartesCombat; 2 is the only value
        /// outside the range 1 to 2 clamps can reach.
        /// </summary>
        private int pageDeLecture = 2;
        /// <summary>
        /// These flags keep button listeners from being added again when OnSetup and Init both run,
        /// or when Init is called again.
        /// </summary>
        private bool cable;
        private bool lectureLiee;
        public RectTransform introductionCommandes;
        public RectTransform cartesCombat;
        public TextMeshProUGUI texteDeplacement;
        public TextMeshProUGUI texteVisee;
        public UI2ButtonStyle boutonPagePrecedente;
        public UI2ButtonStyle boutonPageSuivante;

        public int PageDeLecture => pageDeLecture;

        private void LierLaLecture()
        {
            if (lectureLiee) return;
            lectureLiee = true;
            Lier(boutonPagePrecedente != null ? boutonPagePrecedente.GetComponent<Button>() : null, PagePrecedente);
            Lier(boutonPageSuivante != null ? boutonPageSuivante.GetComponent<Button>() : null, PageSuivante);
        }

        public void PagePrecedente()
        {
            // With only two pages, any page above 1 goes straight back to page 1.
            if (pageDeLecture <= 1) return;
            pageDeLecture = 1;
            UI2PremieresMinutes.AllerALaPage(pageDeLecture);
            Poser();
        }

        public void PageSuivante()
        {
            // On the last page, Next finishes the sequence and closes the screen instead of
            // advancing.
            if (pageDeLecture == 2)
            {
                UI2PremieresMinutes.Terminer();
                Fermer();
                return;
            }

            pageDeLecture = 2;
            UI2PremieresMinutes.AllerALaPage(pageDeLecture);
            Poser();
        }

        public void PoserLaPage(int numero)
        {
            // A value of 0 becomes 1 and 5 becomes 2. Unlike the buttons, this does not notify
            // UI2PremieresMinutes.
            pageDeLecture = Mathf.Clamp(numero, 1, 2);
            Poser();
        }

        private void PoserLaLecture(string langue)
        {
            // Without both page roots, none of the page-specific layout is applied, so the footer
            // and button labels keep what Poser wrote.
            if (introductionCommandes == null || cartesCombat == null) return;
            introductionCommandes.gameObject.SetActive(pageDeLecture == 1);
            cartesCombat.gameObject.SetActive(pageDeLecture == 2);
            if (texteDeplacement != null) texteDeplacement.text = TexteDuDeplacement(langue);
            // Touch takes priority over gamepad, and gamepad over mouse, when choosing the aiming
            // text.
            if (texteVisee != null) texteVisee.text = UI2Strings.Resolve(UI2Peripherique.Courant == UI2Peripherique.Genre.Tactile ? "ui2_premieres_visee_doigt" : UI2Peripherique.ManetteActive ? "ui2_premieres_visee_pad" : "ui2_premieres_visee_souris", langue, "Aim with the mouse.");
            // Replaces the footer Poser wrote with the page count, for example "1 / 2".
            if (pied != null) pied.text = UI2Strings.Format("ui2_premieres_page", langue, "{0} / {1}", pageDeLecture.ToString(), 2.ToString());
            if (boutonPagePrecedente != null) boutonPagePrecedente.SetUsable(pageDeLecture > 1);
            if (boutonPageSuivante != null && boutonPageSuivante.label != null) boutonPageSuivante.label.text = UI2Strings.Resolve(pageDeLecture == 1 ? "ui2_premieres_suite" : "ui2_premieres_compris", langue, "Next");
            if (pageDeLecture == 2 && textesDeCarte != null)
            {
                if (textesDeCarte.Count > 3 && textesDeCarte[3] != null) textesDeCarte[3].text = TexteDuBut(langue);
                if (UI2Peripherique.Courant == UI2Peripherique.Genre.Tactile)
                {
                    string[] tactile = { "ui2_premieres_lancer_doigt", "ui2_premieres_frapper_doigt", "ui2_premieres_dash_doigt" };
                    // On touch, the first three card texts get touch-specific keys, with the
                    // current text passed as the fallback.
                    for (int i = 0; i < 3 && i < textesDeCarte.Count; i++) if (textesDeCarte[i] != null) textesDeCarte[i].text = UI2Strings.Resolve(tactile[i], langue, textesDeCarte[i].text);
                }
            }
        }

        public static string TexteDuBut(string langue)
        {
            return UI2Strings.Format("ui2_howto_gagner_texte", langue, "Online PvP combat. {0}", UI2ModesScreen.PhraseDeVictoire(UI2Session.ModeSelectionne, langue));
        }

        public static string TexteDuDeplacement(string langue)
        {
            if (UI2Peripherique.Courant == UI2Peripherique.Genre.Tactile) return UI2Strings.Resolve("ui2_premieres_deplacement_doigt", langue, "Move with the left stick.");
            if (UI2Peripherique.ManetteActive) return UI2Strings.Resolve("ui2_premieres_deplacement_pad", langue, "Move the left stick.");
            // The keys are joined with " · " in this order: action 1 positive, action 0 negative,
            // action 1 negative, action 0 positive.
            string keys = ToucheDuPole(1, Pole.Positive) + " · " + ToucheDuPole(0, Pole.Negative) + " · " + ToucheDuPole(1, Pole.Negative) + " · " + ToucheDuPole(0, Pole.Positive);
            return UI2Strings.Format("ui2_premieres_deplacement_clavier", langue, "Move with {0}.", keys);
        }

        private static string ToucheDuPole(int action, Pole pole)
        {
            // Scans every player's keyboard maps in the Default category. The first element with a
            // matching action and axis side wins. If none matches, the default binding is used,
            // and "—" is shown when there is none.
            System.Collections.Generic.IList<Rewired.Player> joueurs = ReInput.players.Players; KeyCode code;
            for (int index = 0; joueurs != null && index < joueurs.Count; index++)
            {
                Rewired.Player joueur = joueurs[index]; if (joueur == null) continue;
                foreach (ControllerMap map in joueur.controllers.maps.GetAllMaps())
                    if (map.controllerType == ControllerType.Keyboard && map.categoryId == RewiredConsts.Category.Default)
                        foreach (ActionElementMap element in map.AllMaps)
                            if (element.actionId == action && element.axisContribution == pole) return UI2Commandes.NomDeTouche(element.keyCode);
            }
            return BindingsVivants.TryToucheParDefautDuPole(action, RewiredConsts.Category.Default, pole, out code) ? UI2Commandes.NomDeTouche(code) : "—";
        }

        protected override void OnSetup()
        {
            base.OnSetup();
            CablerUneFois();
        }

        public override void Init()
        {
            // The page must be chosen before Poser runs at the end of Init.
            pageDeLecture = introductionCommandes != null ? UI2PremieresMinutes.Commencer() : 2;
            base.Init();
            CablerUneFois();
            LierLaLecture();
            Poser();
        }

        public override void Cleanup()
        {
            UI2PremieresMinutes.Interrompre();
            DesabonnerDeLaBascule();
            base.Cleanup();
        }

        protected override void OnDestroy()
        {
            UI2PremieresMinutes.Interrompre();
            DesabonnerDeLaBascule();
            base.OnDestroy();
        }

        private void CablerUneFois()
        {
            // Subscribing runs before the once-only check because Cleanup unsubscribes and a
            // reopened screen must listen again. Removing before adding keeps a single
            // subscription.
            AbonnerALaBascule();
            if (cable) return;
            cable = true;
            Button bouton = promptRetour != null ? promptRetour.GetComponent<Button>() : null;
            if (bouton != null) Lier(bouton, Fermer);
        }

        private void AbonnerALaBascule()
        {
            UI2Peripherique.Change -= QuandLePeripheriqueChange;
            UI2Peripherique.Change += QuandLePeripheriqueChange;
        }

        private void DesabonnerDeLaBascule()
        {
            UI2Peripherique.Change -= QuandLePeripheriqueChange;
        }

        private void QuandLePeripheriqueChange()
        {
            Poser();
        }

        /// <summary>Remplit l'écran selon la langue et le périphérique courants.</summary>
        public void Poser()
        {
            string langue = UI2Strings.CurrentLanguageCode();
            SetTexte(titre, "ui2_howto_titre", "HOW TO PLAY", langue);
            SetTexte(pied, "ui2_howto_pied", "SOLO: ELIMINATIONS · TEAMS: SURVIVAL.", langue);
            IList<UI2Commandes.Carte> cartes = UI2Commandes.Cartes();
            // Aux returns null past the end of a list, so cards beyond the assigned fields are
            // skipped.
            for (int i = 0; i < cartes.Count; i++)
            {
                UI2Commandes.Carte carte = cartes[i];
                SetTexte(Aux(titresDeCarte, i), carte.termeTitre, carte.repliTitre, langue);
                SetTexte(Aux(textesDeCarte, i), carte.termeTexte, carte.repliTexte, langue);
                if (carte.termeTitre == "ui2_howto_survivre" && Aux(textesDeCarte, i) != null) Aux(textesDeCarte, i).text = TexteDuBut(langue);
            }
            // This runs after the card loop so its page-specific texts replace the generic ones.
            PoserLaLecture(langue);
            // The dash key looks up action 2, with LeftShift as the default.
            Debug.Log("[BBBUI2] UI2_HOWTO_POSE cartes=" + cartes.Count + " dash=" + UI2Commandes.NomDeTouche(UI2Commandes.ToucheDeLAction(2, KeyCode.LeftShift)) + " manette=" + (UI2Peripherique.ManetteActive ? 1 : 0));
        }

        private static TextMeshProUGUI Aux(List<TextMeshProUGUI> liste, int index)
        {
            return liste == null || index < 0 || index >= liste.Count ? null : liste[index];
        }

        public void Fermer()
        {
            UI2Menus.CloseTop();
        }

        private void Update()
        {
            // Cancel closes the screen only in play mode, and only while it is open and the
            // topmost menu.
            if (!Application.isPlaying || !IsOpen || !IsTopMenu()) return;
            if (ReadCancelDown()) Fermer();
        }

        private static void SetTexte(TextMeshProUGUI cible, string terme, string repli, string langue)
        {
            if (cible != null) cible.text = UI2Strings.Resolve(terme, langue, repli);
        }
    }
}
