/*
 * Builds a temporary pause overlay entirely in code: a screen-space canvas with a tinted veil, a
 * rounded card, a localized title and two buttons that call back into the caller's resume and quit
 * actions. Ouvrir creates the whole hierarchy, attaches this component to the root, links the two
 * buttons for up/down navigation, takes the pointer through UI2Menus and gives focus to the resume
 * button. While the menu is open, Update treats a press of the pause or UI-back action on Rewired
 * player 0 as resume, ignoring the opening frame and the one after it. Fermer releases the
 * pointer, clears any selection inside the menu and destroys the root; OnDestroy releases the
 * pointer too, so any other way of destroying the root also lets it go.
 */
using SOLVEDEX.UI2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.Echauffement
{
    internal sealed class EchauffementMenuProvisoire : MonoBehaviour
    {
        /// <summary>
        /// Localization keys; each is resolved through Libelle with the uppercase text passed
        /// beside it as the fallback.
        /// </summary>
        public const string TermeTitre = "ui2_echauffement_menu_titre";
        public const string TermeReprendre = "ui2_echauffement_reprendre";
        public const string TermeQuitter = "ui2_echauffement_quitter";

        /// <summary>
        /// Rewired action ids read from player 0 in Update; a press on either one resumes.
        /// </summary>
        private const int ActionPause = 6;
        private const int ActionRetourUI = 19;

        private System.Action reprendre;
        private System.Action quitter;
        /// <summary>
        /// Time.frameCount when the menu opened; Update ignores input through that frame and the
        /// next.
        /// </summary>
        private int imageDOuverture;
        private GameObject boutonReprendre;

        internal static EchauffementMenuProvisoire Ouvrir(Transform parent, System.Action surReprendre, System.Action surQuitter)
        {
            GameObject racine = new GameObject("EchauffementMenuProvisoire", typeof(RectTransform));
            racine.transform.SetParent(parent, false);
            Canvas canvas = racine.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order puts this overlay canvas above overlay canvases with a lower
            // order.
            canvas.sortingOrder = 30000;
            CanvasScaler scaler = racine.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = UI2Build.ReferenceResolution;
            // 0.5 weighs width and height equally when scaling from the reference resolution.
            scaler.matchWidthOrHeight = 0.5f;
            racine.AddComponent<GraphicRaycaster>();

            RectTransform racineRt = (RectTransform)racine.transform;
            Image voile = Rect("Voile", racineRt).gameObject.AddComponent<Image>();
            Etirer((RectTransform)voile.transform);
            Color couleurVoile = UI2Clair.VoileClairTeinte;
            // Only the alpha of the tint is changed, so the scene stays partly visible behind the
            // veil.
            couleurVoile.a = 0.48f;
            voile.color = couleurVoile;

            RectTransform carte = Rect("Carte", racineRt);
            carte.sizeDelta = new Vector2(720f, 420f);
            Surface(carte, UI2Surface.Preset.CarteInterieure, false);
            carte.GetComponent<UI2Surface>().rayonElement = 28f;

            TMP_FontAsset police = EchauffementAides.PoliceDuKit();
            TextMeshProUGUI titre = Texte("Titre", carte,
                Libelle(TermeTitre, "ÉCHAUFFEMENT"), 36f, UI2Clair.Encre, police);
            ((RectTransform)titre.transform).anchoredPosition = new Vector2(0f, 130f);

            // The component is added before the buttons are built because their click lambdas
            // capture menu and read its reprendre and quitter fields when clicked, not when built.
            EchauffementMenuProvisoire menu =
                racine.AddComponent<EchauffementMenuProvisoire>();
            menu.reprendre = surReprendre;
            menu.quitter = surQuitter;
            menu.imageDOuverture = Time.frameCount;
            menu.boutonReprendre = Bouton("Reprendre", carte,
                Libelle(TermeReprendre, "REPRENDRE"), new Vector2(0f, 10f),
                UI2Surface.Preset.PiluleJaune, police,
                () => menu.Choisir(menu.reprendre));
            GameObject quitter = Bouton("Quitter", carte,
                Libelle(TermeQuitter, "QUITTER L'ÉCHAUFFEMENT"), new Vector2(0f, -110f),
                UI2Surface.Preset.PiluleSecondaire, police,
                () => menu.Choisir(menu.quitter));

            // Explicit navigation links only these two directions: down from resume reaches quit
            // and up from quit returns to resume; no other direction is set, so nothing wraps
            // around.
            Navigation hautDuBas = new Navigation { mode = Navigation.Mode.Explicit };
            hautDuBas.selectOnDown = quitter.GetComponent<Button>();
            menu.boutonReprendre.GetComponent<Button>().navigation = hautDuBas;
            Navigation basDuHaut = new Navigation { mode = Navigation.Mode.Explicit };
            basDuHaut.selectOnUp = menu.boutonReprendre.GetComponent<Button>();
            quitter.GetComponent<Button>().navigation = basDuHaut;

            // Paired with RelacherLePointeur in Fermer and OnDestroy.
            UI2Menus.TenirLePointeur(menu);
            // Focusing resume at once lets a gamepad or keyboard act without first pointing at a
            // button; skipped when there is no EventSystem.
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(menu.boutonReprendre);
            return menu;
        }

        internal void Fermer()
        {
            UI2Menus.RelacherLePointeur(this);
            // Selection is cleared only when it sits on this menu or one of its children, so focus
            // held by other UI is left alone.
            if (EventSystem.current != null
                && EventSystem.current.currentSelectedGameObject != null
                && EventSystem.current.currentSelectedGameObject.transform
                    .IsChildOf(transform))
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
            Destroy(gameObject);
        }

        private void Choisir(System.Action action)
        {
            if (action != null) action();
        }

        private void Update()
        {
            // Example: opened at frame 100, frames 100 and 101 return here and input is read from
            // frame 102 on, so the press that opened the menu cannot close it again at once.
            if (Time.frameCount <= imageDOuverture + 1) return;
            Rewired.Player p = Rewired.ReInput.players.GetPlayer(0);
            if (p == null) return;
            // GetButtonDown is true only on the frame of the press, so holding the button resumes
            // once.
            if (p.GetButtonDown(ActionPause) || p.GetButtonDown(ActionRetourUI))
                Choisir(reprendre);
        }

        private void OnDestroy()
        {
            // Covers destruction that does not pass through Fermer, such as the parent being
            // destroyed.
            UI2Menus.RelacherLePointeur(this);
        }

        private static string Libelle(string terme, string repli)
        {
            return UI2Strings.Resolve(terme, UI2Strings.CurrentLanguageCode(), repli);
        }

        private static RectTransform Rect(string nom, RectTransform parent)
        {
            GameObject o = new GameObject(nom, typeof(RectTransform));
            o.transform.SetParent(parent, false);
            return (RectTransform)o.transform;
        }

        private static void Etirer(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        private static Image Surface(RectTransform rect, UI2Surface.Preset preset,
            bool pilule)
        {
            Image image = rect.gameObject.AddComponent<Image>();
            image.color = UI2Clair.Blanc;
            // The flag is passed on to the preset: false for the card, true for the buttons.
            rect.gameObject.AddComponent<UI2Surface>().PoserLePreset(preset, pilule);
            return image;
        }

        private static TextMeshProUGUI Texte(string nom, RectTransform parent, string texte,
            float taille, Color couleur, TMP_FontAsset police)
        {
            RectTransform rect = Rect(nom, parent);
            rect.sizeDelta = new Vector2(640f, 80f);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            if (police != null) label.font = police;
            label.text = texte;
            label.fontSize = taille;
            label.color = couleur;
            label.alignment = TextAlignmentOptions.Center;
            // Without this the label would take raycasts over the button and clicks would not
            // reach it.
            label.raycastTarget = false;
            return label;
        }

        private static GameObject Bouton(string nom, RectTransform parent, string texte,
            Vector2 position, UI2Surface.Preset fond, TMP_FontAsset police,
            UnityAction action)
        {
            RectTransform rect = Rect(nom, parent);
            // At 96 high and anchored at 10 and -110, the two buttons on the 420-high card sit 120
            // apart, leaving a 24-unit gap between them.
            rect.sizeDelta = new Vector2(560f, 96f);
            rect.anchoredPosition = position;
            Image image = Surface(rect, fond, true);
            Button bouton = rect.gameObject.AddComponent<Button>();
            bouton.targetGraphic = image;
            ColorBlock couleurs = bouton.colors;
            couleurs.normalColor = UI2Clair.Blanc;
            couleurs.selectedColor = UI2Clair.PrimaireClair;
            couleurs.highlightedColor = UI2Clair.PrimaireClair;
            bouton.colors = couleurs;
            bouton.onClick.AddListener(action);
            // The label is stretched over the whole button, so its text is centred on the pill.
            Etirer((RectTransform)Texte("Libelle", rect, texte, 28f, UI2Clair.Encre, police)
                .transform);
            return rect.gameObject;
        }
    }
}
