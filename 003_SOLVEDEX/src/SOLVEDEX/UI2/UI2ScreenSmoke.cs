/*
 * Builds a sample screen entirely in code. It has a night background and a centered 1100 by 720
 * panel with a hairline and a title. Below the title are five styled buttons, a text field and a
 * slider. Build attaches the component to the given root, stores each control in its public fields
 * and selects the first button initially. UI2ScreenBuilders registers Build under CatalogName.
 * Every control is given Transition.None and explicit navigation. The fifth button's state is then
 * handed to UI2Capabilities under the "boutique" capability name.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Disposable visual sample; its public component is the stable match key.</summary>
    public sealed class UI2ScreenSmoke : UI2MenuBase
    {
        /// <summary>
        /// Serves both as the registry key in UI2ScreenBuilders and as the screen's ScreenName.
        /// </summary>
        public const string CatalogName = "UI2ScreenSmoke";
        public UI2ButtonStyle[] boutons;
        public TMP_InputField champ;
        public Slider curseur;
        public const string CapaciteTemoin = "boutique";
        /// <summary>
        /// Holds whatever string UI2Capabilities.ApplyTo returns for the fifth button.
        /// </summary>
        public string raisonEntreeFermee;

        /// <summary>
        /// Matches the UI2ScreenBuilders.Builder signature. root must not be null, since the
        /// component is added to root.gameObject.
        /// </summary>
        public static Component Build(RectTransform root)
        {
            UI2Palette p = UI2Palette.Current;
            UI2ScreenSmoke screen = root.gameObject.AddComponent<UI2ScreenSmoke>();
            screen.ScreenName = CatalogName;
            // Created first, so it sits lowest in the sibling order and every later child draws
            // over it.
            UI2Build.Stretch(UI2Build.CreateImage("FondNuit", root, p.nightDeep).rectTransform);
            RectTransform panelParent = UI2Build.CreateStretchedRect(WrapperName, root);
            Image panel = UI2Build.CreateImage("PanneauNuit", panelParent, p.nightPanel);
            UI2Build.SetAnchoredBox(panel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1100f, 720f));
            Image line = UI2Build.CreateImage("Filet", panel.rectTransform, p.goldHairline);
            UI2Build.Stretch(line.rectTransform);
            // The hairline is stretched over the whole panel, so it stops catching pointer events.
            line.raycastTarget = false;
            TextMeshProUGUI title = UI2Build.CreateText(
                "Titre",
                panel.rectTransform,
                "ui2_smoke_titre",
                "ECRAN DE FUMEE UI2",
                54f,
                p.goldText,
                TextAlignmentOptions.Center);
            // With anchors spanning the top edge, a width delta of -80 leaves 40 units free on
            // each side. The 80-unit-tall title is centered 70 units below the top.
            UI2Build.SetAnchoredBox(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -70f), new Vector2(-80f, 80f));
            screen.boutons = new UI2ButtonStyle[5];
            // Centers descend 190, 100, 20, -60 and -140, then the field sits at -230 and the
            // slider at -300. All of them stay inside the panel's ±360 half-height.
            screen.boutons[0] = CreateButton(panel.rectTransform, "BtnPrimaire", UI2ButtonStyle.Variant.Primaire, "ui2_smoke_primaire", "JOUER", new Vector2(0f, 190f), true);
            screen.boutons[1] = CreateButton(panel.rectTransform, "BtnSombre", UI2ButtonStyle.Variant.Sombre, "ui2_smoke_sombre", "OPTIONS", new Vector2(0f, 100f), true);
            screen.boutons[2] = CreateButton(panel.rectTransform, "BtnOnglet", UI2ButtonStyle.Variant.Onglet, "ui2_smoke_onglet", "AMIS", new Vector2(0f, 20f), true);
            screen.boutons[3] = CreateButton(panel.rectTransform, "BtnTuile", UI2ButtonStyle.Variant.Tuile, "ui2_smoke_tuile", "COLLECTION", new Vector2(0f, -60f), true);
            screen.boutons[4] = CreateButton(panel.rectTransform, "BtnGrise", UI2ButtonStyle.Variant.Sombre, "ui2_smoke_grise", "BOUTIQUE", new Vector2(0f, -140f), true);
            // The button is created usable like the others; its final state is left to ApplyTo.
            screen.raisonEntreeFermee = UI2Capabilities.ApplyTo(screen.boutons[4], CapaciteTemoin);
            screen.champ = CreateInputField(panel.rectTransform, new Vector2(0f, -230f));
            screen.curseur = CreateSlider(panel.rectTransform, new Vector2(0f, -300f));
            screen.initialSelection = screen.boutons[0].gameObject;
            return screen;
        }

        /// <summary>
        /// Stacks a panel-colored background, a stretched hairline and a stretched label. The
        /// Button and UI2ButtonStyle are attached to the background object, and the style receives
        /// all three graphics.
        /// </summary>
        private static UI2ButtonStyle CreateButton(RectTransform parent, string name, UI2ButtonStyle.Variant variant, string term, string fallback, Vector2 position, bool usable)
        {
            UI2Palette p = UI2Palette.Current;
            Image background = UI2Build.CreateImage(name, parent, p.nightPanel);
            UI2Build.SetAnchoredBox(background.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, new Vector2(520f, 72f));
            Image border = UI2Build.CreateImage("Filet", background.rectTransform, p.goldHairline);
            UI2Build.Stretch(border.rectTransform);
            border.raycastTarget = false;
            TextMeshProUGUI label = UI2Build.CreateText(
                "Label",
                background.rectTransform,
                term,
                fallback,
                34f,
                p.goldText,
                TextAlignmentOptions.Center);
            UI2Build.Stretch(label.rectTransform);
            Button button = background.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            // With Transition.None the Button applies no tint or sprite swap of its own.
            button.transition = Selectable.Transition.None;
            // Navigation is a struct, so it is copied, changed and assigned back; editing
            // button.navigation in place would not compile.
            Navigation navigation = button.navigation;
            // Explicit mode with no neighbors assigned here turns off Unity's automatic neighbor
            // search.
            navigation.mode = Navigation.Mode.Explicit;
            button.navigation = navigation;
            UI2ButtonStyle style = background.gameObject.AddComponent<UI2ButtonStyle>();
            style.variant = variant;
            style.background = background;
            style.border = border;
            style.label = label;
            style.SetUsable(usable);
            return style;
        }

        private static TMP_InputField CreateInputField(RectTransform parent, Vector2 position)
        {
            UI2Palette p = UI2Palette.Current;
            Image background = UI2Build.CreateImage("Champ", parent, p.nightDeep);
            UI2Build.SetAnchoredBox(background.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, new Vector2(520f, 60f));
            // Inset 14 units left and right and 8 top and bottom. The RectMask2D added next clips
            // typed text to that area.
            RectTransform viewport = UI2Build.CreateStretchedRect("Zone de texte", background.rectTransform);
            viewport.offsetMin = new Vector2(14f, 8f);
            viewport.offsetMax = new Vector2(-14f, -8f);
            viewport.gameObject.AddComponent<RectMask2D>();
            TextMeshProUGUI text = UI2Build.CreateText(
                "Texte",
                viewport,
                "ui2_smoke_champ_valeur",
                string.Empty,
                30f,
                p.cream,
                TextAlignmentOptions.Left);
            UI2Build.Stretch(text.rectTransform);
            // Placeholder shown while the field is empty, drawn in the hover hairline color.
            TextMeshProUGUI placeholder = UI2Build.CreateText(
                "Invite",
                viewport,
                "ui2_smoke_champ_invite",
                "CODE DE PARTIE",
                30f,
                p.goldHairlineHover,
                TextAlignmentOptions.Left);
            UI2Build.Stretch(placeholder.rectTransform);
            TMP_InputField field = background.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = text;
            field.placeholder = placeholder;
            field.transition = Selectable.Transition.None;
            field.targetGraphic = background;
            Navigation navigation = field.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            field.navigation = navigation;
            return field;
        }

        /// <summary>
        /// A 520 by 24 bar with a full-width rail, a fill area and a handle area.
        /// </summary>
        private static Slider CreateSlider(RectTransform parent, Vector2 position)
        {
            UI2Palette p = UI2Palette.Current;
            RectTransform root = UI2Build.CreateRect("Curseur", parent);
            UI2Build.SetAnchoredBox(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, new Vector2(520f, 24f));
            Image rail = UI2Build.CreateImage("Rail", root, p.goldHairline);
            UI2Build.Stretch(rail.rectTransform);
            RectTransform fillArea = UI2Build.CreateStretchedRect("Zone de remplissage", root);
            Image fill = UI2Build.CreateImage("Remplissage", fillArea, p.xpGold);
            UI2Build.Stretch(fill.rectTransform);
            RectTransform handleArea = UI2Build.CreateStretchedRect("Zone de poignee", root);
            Image handle = UI2Build.CreateImage("Poignee", handleArea, p.goldBright);
            // Anchors span the left edge from bottom to top, so the handle is 28 units wide at
            // full height. The Slider then moves its anchors to match the value.
            UI2Build.SetAnchoredBox(handle.rectTransform, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(28f, 0f));
            Slider slider = root.gameObject.AddComponent<Slider>();
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.transition = Selectable.Transition.None;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            // Starts halfway along the 0 to 1 range, left to right.
            slider.value = 0.5f;
            Navigation navigation = slider.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            slider.navigation = navigation;
            return slider;
        }
    }
}
