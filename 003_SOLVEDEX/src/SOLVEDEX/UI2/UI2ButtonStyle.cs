using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using DG.Tweening;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Bouton de menu 2.0 style "PASTILLE" : remplissage, cadre, souligne,
    /// pictogramme et libelle peints selon la variante et l'etat.
    /// La skin est resolue depuis UI2Palette.Current.
    /// </summary>
    [DisallowMultipleComponent]
    public class UI2ButtonStyle : MonoBehaviour, ISelectHandler, IDeselectHandler, ISubmitHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        public const float SelectScaleX = 1.2f;
        public const float SelectDurationX = 0.16f;
        public const float SelectScaleY = 1.14f;
        public const float SelectDurationY = 0.2f;
        public const float SubmitScale = 0.66f;
        public const float SubmitDuration = 0.2f;
        public const float RefusalDuration = 0.4f;
        public const int RefusalVibrato = 15;
        public const float RefusalCooldown = 0.5f;
        public const Ease SelectEaseX = Ease.OutBack;
        public const Ease SelectEaseY = Ease.OutSine;
        public const Ease SubmitEase = Ease.OutBack;

        public const string SelectSfx = "event:/ui/select";
        public const string SubmitSfx = "event:/ui/submit";
        public const string RefusalSfx = "event:/ui/shake";

        [Header("Variante")]
        public Variant variant = Variant.Sombre;

        public List<ContenuPeint> contenusPeints = new List<ContenuPeint>();

        [Header("Cibles graphiques")]
        public Image background;       // remplissage (la pastille)
        public Image border;
        public Image underline;
        public Image highlight;
        public bool facePleinePermanente;
        public bool facePleineSombre;
        public TextMeshProUGUI label;
        public Image pictogramme;
        public bool pictogrammeIdentitaire;
        public bool cadreStructurel;
        public UI2LigneDegradee souligneur;
        public Material materiauLibelle;
        public Material materiauLibelleAccent;
        public bool ongletActif;       // indicateur de page active (Onglet)
        /// <summary>
        /// Set by AllumerLeSoulignement when no souligneur exists; from then on ApplyVisualState
        /// stops lighting the underline on hover. Being NonSerialized, it starts false again
        /// whenever the component is reloaded.
        /// </summary>
        [NonSerialized] private bool souligneOngletPilote;  // ongletActif a ete pose de l'exterieur
        public bool actifPermanent;

        [Header("Cible d'echelle")]
        public Transform visuel;

        /// <summary>
        /// The rest scale is read once and cached, so later reads are not affected by the press or
        /// bounce tweens that change the scale target.
        /// </summary>
        [NonSerialized] private bool echelleDeReposLue;
        [NonSerialized] private Vector3 echelleDeRepos = Vector3.one;

        private Selectable selectable;
        private bool selected;
        private bool hovered;
        private BaseEventData evenementDeSelection;

        /// <summary>
        /// FacteurDeReposDeLaPlaque times FacteurDeSurvolDeLaPlaque is about 1.0 (0.893 × 1.12), so
        /// a plate rests slightly darker than its authored color and gets back exactly that color
        /// when hovered.
        /// </summary>
        public const float FacteurDeSurvolDeLaPlaque = 1.12f;
        public const float FacteurDAppuiDeLaPlaque = 0.9f;
        public const float FacteurDeReposDeLaPlaque = 0.89285713f;
        public const float FacteurDIvoireAttenue = 0.72f;

        /// <summary>
        /// The plate currently driven by the state tints, cached by PlaqueVivante together with
        /// plaqueAuRepos, its reference color.
        /// </summary>
        private Image plaque;
        private bool enfonce;
        private UI2HoteDEcran hoteDEcran;

        public int MisesEnAvantJouees { get; private set; }

        private Color plaqueAuRepos = Color.white;

        public bool SouligneDOngletPilote => souligneOngletPilote;

        /// <summary>
        /// With a souligneur, only whether its object is active in the hierarchy counts. Otherwise
        /// the plain underline must be enabled, active and visibly opaque, with alpha above 0.001.
        /// Either way it is false unless ongletActif is set.
        /// </summary>
        public bool SouligneDeSiteAllume {
            get {
                if (!ongletActif) {
                    return false;
                }
                if (souligneur != null) {
                    return souligneur.gameObject.activeInHierarchy;
                }
                return underline != null
                    && underline.enabled
                    && underline.gameObject.activeInHierarchy
                    && underline.color.a > 0.001f;
            }
        }

        /// <summary>
        /// With a souligneur, this only toggles its object and recomputes it when lit, with no
        /// repaint. Without one, it marks the underline as driven from outside and then repaints.
        /// ApplyVisualState then recomputes underline.enabled from ongletActif and the variant.
        /// </summary>
        public void AllumerLeSoulignement(bool actif) {
            ongletActif = actif;
            if (souligneur != null) {
                if (souligneur.gameObject.activeSelf != actif) {
                    souligneur.gameObject.SetActive(actif);
                }
                if (actif) {
                    souligneur.Recalculer();
                }
                return;
            }
            if (underline != null) {
                souligneOngletPilote = true;
                underline.enabled = actif;
                ApplyVisualState();
            }
        }

        public bool ADesAccents => accent.a > 0f;

        public bool AUnJetonLibelleDeSite => jetonLibelleDeSite.a > 0f;

        public Transform CibleDEchelle => visuel != null ? visuel : transform;

        /// <summary>
        /// If the first read finds x or y nearly zero, for example a scale collapsed to 0, it falls
        /// back to Vector3.one so that later tweens never animate toward a zero size. Awake forces
        /// this read early.
        /// </summary>
        public Vector3 EchelleDeRepos {
            get {
                if (!echelleDeReposLue) {
                    Vector3 lue = CibleDEchelle.localScale;
                    echelleDeRepos = Mathf.Abs(lue.x) < 0.01f || Mathf.Abs(lue.y) < 0.01f
                        ? Vector3.one
                        : lue;
                    echelleDeReposLue = true;
                }
                return echelleDeRepos;
            }
        }

        public bool IsSelected => selected;

        public bool IsHovered => hovered;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is hovered, or selected with a selection that
        /// counts as a focus. A button selected by another kind of event is not lit unless it is
        /// hovered.
        /// </summary>
        public bool IsHighlighted => hovered || selected && SelectionEstUnFocus;

        public bool SelectionEstUnFocus => UI2FocusReel.EstUnFocus(evenementDeSelection);

        /// <summary>
        /// The background wins when it has a sprite and a visible alpha. Otherwise the Image on
        /// this same object is used if it passes the same test, and if neither passes there is no
        /// plate.
        /// </summary>
        public Image LaPlaqueDuBouton {
            get {
                if (EstUnePlaquePeinte(background)) {
                    return background;
                }
                Image imagePropre = ImagePropre;
                return EstUnePlaquePeinte(imagePropre) ? imagePropre : null;
            }
        }

        private static bool EstUnePlaquePeinte(UnityEngine.UI.Graphic graphique) {
            return graphique is UnityEngine.UI.Image image
                && image != null
                && image.sprite != null
                && image.color.a > 0.001f;
        }

        /// <summary>
        /// The rest color is captured only when the resolved plate changes.
        /// AppliquerLEtatDeLaPlaque writes tinted colors to the plate, so reading its live color on
        /// every call would apply the tint again each time. A matching ContenuPeint entry overrides
        /// the live color.
        /// </summary>
        private Image PlaqueVivante() {
            Image courante = LaPlaqueDuBouton;
            if (courante == plaque) {
                return plaque;
            }

            plaque = courante;
            if (plaque == null) {
                return null;
            }

            plaqueAuRepos = plaque.color;
            if (contenusPeints != null) {
                for (int i = 0; i < contenusPeints.Count; i++) {
                    if (contenusPeints[i].cible == plaque) {
                        plaqueAuRepos = contenusPeints[i].auRepos;
                        break;
                    }
                }
            }
            return plaque;
        }

        /// <summary>
        /// Disabled plates get factor 1 because AppliquerLEtatDeLaPlaque dims them separately. The
        /// pressed factor, about 0.80, equals FacteurDAppuiDeLaPlaque times the rest factor (0.9 ×
        /// 0.893).
        /// </summary>
        public float FacteurDEtatDeLaPlaque(bool usable, bool survolee) {
            if (!usable) {
                return 1f;
            }
            if (enfonce) {
                return 0.8035714f;
            }
            return survolee ? 1f : FacteurDeReposDeLaPlaque;
        }

        /// <summary>
        /// Channels are clamped to 0..1 and alpha is kept. Example: rest (0.5, 0.5, 0.5) at factor
        /// 0.893 gives about (0.446, 0.446, 0.446).
        /// </summary>
        public static Color TeinterLaPlaque(Color auRepos, float facteur) {
            return new Color(
                Mathf.Clamp01(auRepos.r * facteur),
                Mathf.Clamp01(auRepos.g * facteur),
                Mathf.Clamp01(auRepos.b * facteur),
                auRepos.a);
        }

        /// <summary>
        /// Selectable multiplies each tint by colorMultiplier 1.12. So normal gives 1/1.12 × 1.12 =
        /// 1, highlighted and selected give 1.12, pressed gives 0.9, and disabled gives exactly
        /// TeintePlancheEteinte.
        /// </summary>
        public static UnityEngine.UI.ColorBlock BlocDeCouleursDUnePlaque() {
            float bonus = FacteurDeSurvolDeLaPlaque;
            UnityEngine.UI.ColorBlock couleurs = UnityEngine.UI.ColorBlock.defaultColorBlock;
            couleurs.colorMultiplier = bonus;
            couleurs.normalColor = Grise(1f / bonus);
            couleurs.highlightedColor = Grise(1f);
            couleurs.selectedColor = Grise(1f);
            couleurs.pressedColor = Grise(FacteurDAppuiDeLaPlaque / bonus);
            couleurs.disabledColor = new Color(
                TeintePlancheEteinte.r / bonus,
                TeintePlancheEteinte.g / bonus,
                TeintePlancheEteinte.b / bonus,
                1f);
            couleurs.fadeDuration = 0.08f;
            return couleurs;
        }

        private static Color Grise(float valeur) {
            return new Color(valeur, valeur, valeur, 1f);
        }

        /// <summary>
        /// Tried in this order: background, own Image, border, highlight. The first one whose
        /// sprite the focus catalog reports as full is used as the silhouette for the focus
        /// outline.
        /// </summary>
        public Image SourceDuLisereDeFocus {
            get {
                if (EstUneSourceDeSilhouette(background)) {
                    return background;
                }
                Image imagePropre = ImagePropre;
                if (EstUneSourceDeSilhouette(imagePropre)) {
                    return imagePropre;
                }
                if (EstUneSourceDeSilhouette(border)) {
                    return border;
                }
                return EstUneSourceDeSilhouette(highlight) ? highlight : null;
 }
        }

        /// <summary>
        /// Same order as SourceDuLisereDeFocus, but it picks the first sprite the catalog reports
        /// as not full yet can still resolve, meaning a sprite that can carry a focus mask.
        /// </summary>
        public Image SupportDuMasqueDeFocus {
            get {
                if (EstUnSupportDeMasque(background)) {
                    return background;
                }
                Image imagePropre = ImagePropre;
                if (EstUnSupportDeMasque(imagePropre)) {
                    return imagePropre;
                }
                if (EstUnSupportDeMasque(border)) {
                    return border;
                }
                return EstUnSupportDeMasque(highlight) ? highlight : null;
            }
        }

        public bool HighlightEstUnContourCreux {
            get => highlight != null
                && highlight.sprite != null
                && !UI2FocusPlaqueCatalog.EstPleine(highlight.sprite)
                && UI2FocusPlaqueCatalog.Resoudre(highlight.sprite) != null;
        }

        private static bool EstUneSourceDeSilhouette(Image image) {
            return image != null
                && image.sprite != null
                && UI2FocusPlaqueCatalog.EstPleine(image.sprite);
        }

        private static bool EstUnSupportDeMasque(Image image) {
            return image != null
                && image.sprite != null
                && !UI2FocusPlaqueCatalog.EstPleine(image.sprite)
                && UI2FocusPlaqueCatalog.Resoudre(image.sprite) != null;
        }

        /// <summary>
        /// The own-Image lookup is cached until OnEnable clears the flag, so repeated repaints do
        /// not call TryGetComponent each time.
        /// </summary>
        private Image ImagePropre {
            get {
                 if (!imagePropreResolue) {
                    TryGetComponent(out imagePropreMemo);
                    imagePropreResolue = true;
                }
                return imagePropreMemo;
            }
        }
        private Image imagePropreMemo;
        private bool imagePropreResolue;

        /// <summary>
        /// A button without a Selectable counts as usable.
        /// </summary>
        public bool UtilisablePourLeFocus {
            get {
                if (selectable == null) {
                    TryGetComponent(out selectable);
                }
                return selectable == null || selectable.interactable;
            }
        }

        /// <summary>
        /// Checked in order: the plate tint, then the highlight layer, then the background color.
        /// The first one that visibly changes on hover makes the button paint its own hover.
        /// </summary>
        public bool PeintSonPropreSurvol {
            get {
                bool usable = UtilisablePourLeFocus;
                if (LaPlaqueSEclaircitAuSurvol(usable))
                {
 return true;
 }

                if (LeCalqueDeSurbrillanceSAllumeAuSurvol(usable))
                {
 return true;
 }

                return LeFondChangeAuSurvol(usable);
            }
        }

        /// <summary>
        /// Compares the rest tint with the hover tint. A black rest color gives zero difference and
        /// returns false; a white one gives 0.893 against 1.0 and returns true.
        /// </summary>
        private bool LaPlaqueSEclaircitAuSurvol(bool usable) {
            Image laPlaque = PlaqueVivante();
            if (laPlaque == null || !usable || !laPlaque.gameObject.activeInHierarchy) {
                return false;
            }

            Color aufond = TeinterLaPlaque(
                plaqueAuRepos,
                FacteurDEtatDeLaPlaque(true, false));
            Color survole = TeinterLaPlaque(
                plaqueAuRepos,
                FacteurDEtatDeLaPlaque(true, true));
            if (Mathf.Abs(survole.r - aufond.r) <= 0.001f
                && Mathf.Abs(survole.g - aufond.g) <= 0.001f
                && Mathf.Abs(survole.b - aufond.b) <= 0.001f) {
                return false;
            }

            return true;
        }

        private bool LeCalqueDeSurbrillanceSAllumeAuSurvol(bool usable) {
            // When a plate exists, the plate path owns hover feedback, so the highlight layer is
            // never reported here.
            if (PlaqueVivante() != null)
            {
 return false;
 }

            if (highlight == null || !usable || facePleinePermanente) {
                return false;
            }
            if (!highlight.gameObject.activeInHierarchy) {
                return false;
            }

            // A highlight with a sprite is painted white when usable, so only sprite-less layers
            // depend on the palette alpha.
            Color teinteDuSurvol = highlight.sprite != null
                ? Color.white
                : HighlightColor(UI2Palette.Current, true);
            return teinteDuSurvol.a > 0.001f;
        }

        /// <summary>
        /// For Onglet, BackgroundColor gives a hover alpha of 0, so this returns false.
        /// </summary>
        private bool LeFondChangeAuSurvol(bool usable) {
            if (background == null || !background.gameObject.activeInHierarchy) {
                return false;
            }

            UI2Palette palette = UI2Palette.Current;
            Color auChosir = BackgroundColor(palette, variant, false, usable);
            Color survole = BackgroundColor(palette, variant, true, usable);
            if (survole.a <= 0.001f) {
                return false;
            }

            return Mathf.Abs(auChosir.r - survole.r) > 0.001f
                || Mathf.Abs(auChosir.g - survole.g) > 0.001f
                || Mathf.Abs(auChosir.b - survole.b) > 0.001f
                || Mathf.Abs(auChosir.a - survole.a) > 0.001f;
        }

        /// <summary>
        /// A set accent replaces the palette gold in the outline, and it is lightened because the
        /// outline shows the hovered look.
        /// </summary>
        public Color CouleurDuLisereDeFocus(bool usable) {
            if (ADesAccents) {
                return AccentColor(accent, true, usable);
            }
            return HighlightColor(UI2Palette.Current, usable);
        }

        /// <summary>
        /// The rest scale is read before any tween can change it. The label falls back to the first
        /// TextMeshProUGUI child, inactive ones included, unless a UI2BoutonClair is on the object.
        /// </summary>
        public virtual void Awake() {
            _ = EchelleDeRepos;
            TryGetComponent(out selectable);
            if (label == null && GetComponent<UI2BoutonClair>() == null) {
                label = GetComponentInChildren<TextMeshProUGUI>(true);
            }

            NuancerLaFaceSombre();
            ApplyVisualState();
        }

        /// <summary>
        /// Only a background without a sprite in the Sombre or Tuile variant gets the vertical
        /// gradient.
        /// </summary>
        private void NuancerLaFaceSombre() {
            if (background == null || background.sprite != null) {
                return;
            }
            if (variant != Variant.Sombre && variant != Variant.Tuile) {
                return;
            }
            UI2DegradeVertical.Poser(background);
        }

        /// <summary>
        /// The handler is removed before it is added, so enabling the component again does not
        /// subscribe it twice. The press state and scale are reset so a press held when the object
        /// was disabled does not persist.
        /// </summary>
        protected virtual void OnEnable() {
            imagePropreResolue = false;
            UI2Menus.InvaliderRecouvrement();
            UI2Peripherique.Change -= SurChangementDePeripherique;
            UI2Peripherique.Change += SurChangementDePeripherique;
            enfonce = false;
            CibleDEchelle.localScale = EchelleDeRepos;
            ApplyVisualState();
        }

        protected virtual void OnDisable() {
            UI2Menus.InvaliderRecouvrement();
            UI2Peripherique.Change -= SurChangementDePeripherique;
        }

        /// <summary>
        /// Only selected buttons repaint, because IsHighlighted depends on SelectionEstUnFocus only
        /// while the button is selected.
        /// </summary>
        private void SurChangementDePeripherique() {
            if (selected) {
                ApplyVisualState();
            }
        }

        private void ReposerLesLibelles() {
            UI2ReposDeTexte.Reposer(CibleDEchelle, "pop:" + name);
        }

        private void ApplyVisualStateEtReposer() {
            ApplyVisualState();
            UI2ReposDeTexte.Reposer(CibleDEchelle, "validation:" + name);
        }

        /// <summary>
        /// Non-interactable buttons neither darken nor shrink on press; refusal is handled on click
        /// or submit instead.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) {
            if (hoteDEcran.EstCache(this)) {
 return;
 }

            if (selectable != null && !selectable.interactable) {
                return;
            }
            enfonce = true;
            ApplyVisualState();
            JouerLAppui(true);
        }

        public virtual void OnPointerUp(PointerEventData eventData) {
            enfonce = false;
            ApplyVisualState();
            JouerLAppui(false);
        }

        /// <summary>
        /// 0 or less means the default pressed scale of 0.95 is used.
        /// </summary>
        public float echellePressionCompacte = 0f;
        /// <summary>Vrai tant que le bouton est maintenu enfonce.</summary>
        public bool EstEnfonce => enfonce;

        /// <summary>
        /// The target is the rest scale times the press factor. Pressed uses 0.95 or
        /// echellePressionCompacte, and only if UI2Motion allows press scaling; release uses 1.
        /// Example: rest (1, 1, 1) pressed goes to 0.95 over DureeClaire(0.06). The previous press
        /// tween is killed first so press and release never run together.
        /// </summary>
        private void JouerLAppui(bool enfonce) {
            if (!Application.isPlaying) {
                return;
            }

            float echelleDApaiseur = enfonce && UI2Motion.EnfoncementDAppuiAutorise
                ? (echellePressionCompacte > 0f ? echellePressionCompacte : 0.95f)
                : 1f;
            float duree = UI2Motion.DureeClaire(enfonce ? 0.06f : SelectDurationX);

            Transform cible = CibleDEchelle;
            DOTween.Kill(AppuiId, false);

            Vector3 reposDuBouton = EchelleDeRepos;
            // A zero duration snaps the scale at once and skips the tween and the label relayout.
            if (duree <= 0f) {
                cible.localScale = new Vector3(
                    reposDuBouton.x * echelleDApaiseur,
                    reposDuBouton.y * echelleDApaiseur,
                    reposDuBouton.z);
                return;
            }

            Tweener voyage = cible.DOScale(reposDuBouton * echelleDApaiseur, duree);
            if (enfonce) {
                voyage.SetEase(Ease.OutQuad);
            }
            else {
                voyage.SetEase(Ease.OutBack, 1.6f);
            }
            // SetUpdate(true) runs the tween on unscaled time, so it still plays when timeScale is
            // 0. When the tween ends, the labels are relaid out under a "pop:" key built from the
            // object name.
            voyage.OnComplete(ReposerLesLibelles).SetUpdate(true).SetLink(gameObject, LinkBehaviour.KillOnDestroy).SetId(AppuiId);
        }

        /// <summary>
        /// Using the component itself as the DOTween id limits Kill to this button's press tween.
        /// </summary>
        private object AppuiId => this;

        /// <summary>
        /// The event is kept so that SelectionEstUnFocus can judge it later. The selection sound
        /// needs event data, a selection change made by the user, and a pointer that does not own
        /// the selection.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) {
            if (hoteDEcran.EstCache(this)) {
 return;
 }

            selected = true;
            evenementDeSelection = eventData;
            UI2FocusCursor.SignalerSelection(this, PointerOwnsSelection);
            ApplyVisualState();
            PlayHighlightAnimation();
            if (ShouldPlaySelectionSound(eventData != null, UserChangedSelection, PointerOwnsSelection)) {
                PlaySfx(SelectSfx);
            }
        }

        /// <summary>
        /// Only (true, true, false) returns true; every other combination is silent.
        /// </summary>
        public static bool ShouldPlaySelectionSound(
            bool hasEventData,
            bool userChangedSelection,
            bool pointerOwnsSelection)
        {
            return hasEventData && userChangedSelection && !pointerOwnsSelection;
        }

        /// <summary>
        /// Without a UIManager, every selection is treated as made by the user.
        /// </summary>
        public static bool UserChangedSelection =>
            !Singleton<UIManager>.InstanceExists || Singleton<UIManager>.Instance.UserChangedSelection;

        public static bool PointerOwnsSelection
        {
            get
            {
                var pointeur = UI2PointerDriver.Instance;
                return pointeur != null && pointeur.IsActive && pointeur.PointerOwnsSelection;
            }
        }

        /// <summary>
        /// Under a hidden hub the button keeps its selected state and its look.
        /// </summary>
        public virtual void OnDeselect(BaseEventData eventData) {
            if (UI2MenuBase.EstSousUnHubCache(this)) {
return;
}

            selected = false;
            evenementDeSelection = null;
            ApplyVisualState();
        }

        /// <summary>
        /// The hovered guard ignores repeated enters. The highlight animation is skipped when the
        /// button was already selected, since selecting it already played the animation, and when
        /// it is not interactable.
        /// </summary>
        public virtual void OnPointerEnter(PointerEventData eventData) {
            if (hoteDEcran.EstCache(this)) {
return;
}

            if (hovered) {
                return;
            }

            hovered = true;
            UI2FocusCursor.SignalerSurvol(this, true);
            bool wasSelected = selected;
            ApplyVisualState();
            Selectable laDemande = GetComponent<Selectable>();
            if (!wasSelected) {
                if (laDemande == null || laDemande.interactable) {
                    PlayHighlightAnimation();
                }
            }
        }

        public virtual void OnPointerExit(PointerEventData eventData) {
            if (!hovered) {
 return;
 }

            hovered = false;
            UI2FocusCursor.SignalerSurvol(this, false);
            ApplyVisualState();
        }

        public event Action<UI2ButtonStyle> onRefuse;

        /// <summary>
        /// interactable false triggers the refusal feedback. interactable true while
        /// IsInteractable() is false, for example when a parent CanvasGroup blocks interaction, is
        /// ignored silently. A missing Selectable or a fully interactable one bounces and plays the
        /// submit sounds.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) {
            if (hoteDEcran.EstCache(this)) {
return;
}

            if (selectable != null && !selectable.interactable) {
                Refuse();
            }
            else if (selectable != null && !selectable.IsInteractable()) {
                return;
            }
            else {
                Bounce();
                JouerLaValidation();
            }
        }

        /// <summary>
        /// An override replaces the submit sound and also silences the variant accent, because
        /// AccentDAppui then returns null and PlaySfx skips empty paths.
        /// </summary>
        private void JouerLaValidation() {
            PlaySfx(string.IsNullOrEmpty(submitSfxOverride) ? SubmitSfx : submitSfxOverride);
            PlaySfx(AccentDAppui());
        }

        /// <summary>
        /// L'accent d'appui de la variante. Un son surcharge le remplace.
        /// </summary>
        private string AccentDAppui() {
            return string.IsNullOrEmpty(submitSfxOverride) ? UI2RetourDesMenus.Regle(
                    UI2RetourDesMenus.EvenementDAppui(variant)).Accent : null;
        }

        /// <summary>
        /// Unlike submit, a click plays sounds only, with no bounce, and it has the same refusal
        /// and silent-ignore branches.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (hoteDEcran.EstCache(this)) {
 return;
 }

            if (selectable != null && !selectable.interactable)
            {
                Refuse();
            }
            else if (selectable == null || selectable.IsInteractable())
            {
                JouerLaValidation();
            }
        }

        /// <summary>
        /// onRefuse fires on every call, even while JouerLeRefus is inside its cooldown; only the
        /// sound and vibration are throttled.
        /// </summary>
        public void Refuse() {
            if (hoteDEcran.EstCache(this)) {
return;
}

            JouerLeRefus();
            if (onRefuse != null)
                onRefuse(this);
        }

        /// <summary>
        /// The cooldown comes from UI2Metrics and uses unscaled time. timeOfLastRefusal starts at
        /// negative infinity, so the first refusal always plays.
        /// </summary>
        private void JouerLeRefus()
        {
            UI2Metrics metriques = UI2Metrics.Current;
            float maintenant = Time.unscaledTime;
            if (maintenant - timeOfLastRefusal < metriques.refusRepos)
            {
                return;
            }
            timeOfLastRefusal = maintenant;

            PlaySfx("event:/ui/nope");
            UI2RetourDesMenus.Vibrer(UI2RetourDesMenus.Evenement.Refus);
        }

        /// <summary>
        /// The background flashes the submit color. After a delay of DureeClaire(SelectDurationX),
        /// the normal state is repainted and the labels are relaid out.
        /// </summary>
        public virtual void Bounce() {
            if (!Application.isPlaying) {
                return;
            }

            if (background != null) {
                background.color = SubmitBackgroundColor(UI2Palette.Current, variant);
                UI2Motion.Sequence(gameObject)
                    .AppendInterval(UI2Motion.DureeClaire(SelectDurationX))
                    .OnComplete(ApplyVisualStateEtReposer);
            }

            if (Singleton<UIManager>.InstanceExists) {
                Singleton<UIManager>.Instance.VibrateMasterPlayer(1, 1f, 0.03f);
            }
        }

        /// <summary>
        /// At most one highlight per frame. If select and pointer enter both fire in frame 120, the
        /// second call returns false and MisesEnAvantJouees goes up only once.
        /// </summary>
        private bool ArmerLaMiseEnAvant(int trame) {
            if (trame == frameDeLaDerniereMiseEnAvant) {
                return false;
            }
            frameDeLaDerniereMiseEnAvant = trame;
            MisesEnAvantJouees++;
            return true;
        }

        private int frameDeLaDerniereMiseEnAvant = -1;

        private void PlayHighlightAnimation()
        {
            if (!ArmerLaMiseEnAvant(Time.frameCount))
            {
                return;
            }

            if (Application.isPlaying && Singleton<UIManager>.InstanceExists) {
    Singleton<UIManager>.Instance.VibrateMasterPlayer(0, 0.3f, 0.03f);
}
        }

        /// <summary>
        /// Nothing plays for an empty path or when there is no AudioManager.
        /// </summary>
        private static void PlaySfx(string eventPath) {
            if (!string.IsNullOrEmpty(eventPath) && Singleton<AudioManager>.InstanceExists) {
                UI2Sons.Jouer(eventPath);
            }
        }

        /// <summary>
        /// Peint la skin pastille selon l'etat (survol, focus, appui, utilisable).
        /// </summary>
        public void ApplyVisualState() {
            // The background and border skip the plate, because AppliquerLEtatDeLaPlaque paints it
            // afterwards from plaqueAuRepos. Painted contents come last so that their rest colors
            // win on shared targets other than the plate.
            UI2Palette palette = UI2Palette.Current;
            bool on = IsHighlighted;
            bool usable = selectable == null || selectable.interactable;
            UnityEngine.UI.Image laPlaque = PlaqueVivante();

            if (background != null && background != laPlaque) {
                Color peinture = BackgroundColor(palette, variant, on, usable);
                background.color = enfonce && usable
                    ? TeinterLaPlaque(peinture, FacteurDAppuiDeLaPlaque)
                    : peinture;
            }
            if (border != null && border != laPlaque) {
                border.color = cadreStructurel
                    ? BorderColor(palette, variant, on, true)
                    : BorderColor(palette, variant, on, usable);
            }

            // This reads as (on and no plate) or facePleinePermanente. With a plate, hovering
            // never shows the highlight layer unless the full face is permanent.
            bool survol = on && laPlaque == null || facePleinePermanente;
            // The parchment face needs a highlight sprite, a face that is not the dark full face,
            // a lit face and a usable button. It switches the pictogram and the label to the
            // parchment ink.
            bool faceParchemin = highlight != null
                && highlight.sprite != null
                && !facePleineSombre
                && survol
                && usable;

            if (pictogramme != null) {
                pictogramme.color = faceParchemin
                    ? palette.inkOnParchment
                    : actifPermanent
                    ? palette.goldBright
                    : pictogrammeIdentitaire
                    ? PictogrammeColor(palette, on, true)
                    : PictogrammeColor(palette, on, usable);
            }

            if (highlight != null) {
                if (highlight.sprite == null) {
                    highlight.color = HighlightColor(palette, usable);
                }
                else if (!usable) {
                    highlight.color = TeintePlancheEteinte;
                }
                else {
                    highlight.color = Color.white;
                }

                // When the focus cursor draws a hollow outline for this object, the highlight
                // layer is hidden so the outline is not drawn twice.
                bool lisereDeContours = on && HighlightEstUnContourCreux
                    && UI2FocusCursor.RemplaceLeFiletGeneriquePour(gameObject);
                highlight.enabled = survol
                    && usable
                    && !lisereDeContours;
            }

            if (underline != null) {
                // Onglet buttons and driven tabs never get the hover underline. So an Onglet
                // underline shows only when actifPermanent or ongletActif is set, while other
                // variants always show it.
                bool survoleIntense = on && !SouligneDOngletPilote && !(variant == Variant.Onglet);
                underline.color = actifPermanent || ongletActif
                    ? palette.goldBright
                    : ADesAccents
                    ? AccentColor(accent, survoleIntense, usable)
                    : UnderlineColor(palette, variant, survoleIntense, usable);
                underline.enabled = actifPermanent || ongletActif
                    || variant != Variant.Onglet
                    || survoleIntense;
            }

            if (label != null) {
                // A material is swapped only when the matching one is assigned; otherwise the
                // current material stays.
                if (faceParchemin && materiauLibelleAccent != null)
                {
                    label.fontSharedMaterial = materiauLibelleAccent;
                }
                else if (!faceParchemin && materiauLibelle != null)
                {
                    label.fontSharedMaterial = materiauLibelle;
                }
                label.color = faceParchemin
                    ? palette.inkOnParchment
                    : actifPermanent
                    ? palette.goldBright
                    : CouleurDuLibelle(on, usable);
            }

            AppliquerLEtatDeLaPlaque(laPlaque, usable, on);

            AppliquerLeContenuPeint(usable, laPlaque);
        }

        /// <summary>
        /// In edit mode the plate keeps its authored color. Disabled plates are dimmed from the
        /// rest color instead of being tinted.
        /// </summary>
        private void AppliquerLEtatDeLaPlaque(Image laPlaque, bool usable, bool on)
        {
            if (laPlaque == null) {
                return;
            }

            if (!Application.isPlaying)
            {
                return;
            }

            laPlaque.color = usable
                ? TeinterLaPlaque(plaqueAuRepos,
                    FacteurDEtatDeLaPlaque(true, on))
                : EteindreLeContenu(plaqueAuRepos);
        }

        /// <summary>
        /// Every painted target except the plate goes back to its rest color, or is dimmed when the
        /// button is not usable.
        /// </summary>
        private void AppliquerLeContenuPeint(bool usable, Image laPlaque)
        {
            if (contenusPeints == null) {
                return;
            }

            for (int i = 0; i < contenusPeints.Count; i++) {
                ContenuPeint contenu = contenusPeints[i];
                if (contenu.cible == null || contenu.cible == laPlaque) {
                    continue;
                }

                contenu.cible.color = usable
                    ? contenu.auRepos
                    : EteindreLeContenu(contenu.auRepos);
            }
        }

        /// <summary>
        /// Each channel is multiplied by TeintePlancheEteinte and alpha is kept; white becomes
        /// (0.30, 0.34, 0.44).
        /// </summary>
        public static Color EteindreLeContenu(Color auRepos) {
            return new Color(
                auRepos.r * TeintePlancheEteinte.r,
                auRepos.g * TeintePlancheEteinte.g,
                auRepos.b * TeintePlancheEteinte.b,
                auRepos.a);
        }

        /// <summary>
        /// Onglet falls through to the default case, a fully transparent night, so tabs have no
        /// visible fill.
        /// </summary>
        public static Color BackgroundColor(UI2Palette p, Variant variant, bool highlighted, bool usable) {
            Color c;
            switch (variant) {
                case Variant.Primaire:
                    c = highlighted ? p.parchmentHi : p.parchment;
                    break;
                case Variant.Sombre:
                    c = highlighted ? p.nightRaised : p.nightPanel;
                    break;
                case Variant.Tuile:
                    c = highlighted ? p.nightRaised : p.night;
                    break;
                default:
                    c = new Color(p.night.r, p.night.g, p.night.b, 0f);
                    break;
            }

            return usable ? c : Disabled(c);
        }

        public static Color SubmitBackgroundColor(UI2Palette p, Variant variant)
        {
            switch (variant) {
                case Variant.Primaire:
                    return p.cream;
                case Variant.Onglet:
                    return new Color(p.goldBright.r, p.goldBright.g, p.goldBright.b, 0.25f);
                default:
                    return p.goldHairlineHover;
            }
        }

        public static Color BorderColor(
            UI2Palette p, Variant variant, bool highlighted, bool usable)
        {
            Color c = highlighted ? p.goldFrame : p.goldHairlineHover;
            return usable ? c : Disabled(c);
        }

        public static Color PictogrammeColor(UI2Palette p, bool highlighted, bool usable)
        {
            Color c = highlighted ? p.goldBright : p.goldFrame;
            return usable ? c : Disabled(c);
        }

        public static Color HighlightColor(UI2Palette p, bool usable)
        {
            return usable ? p.goldBright : Disabled(p.goldBright);
        }

        public static Color UnderlineColor(
            UI2Palette p, Variant variant, bool highlighted, bool usable)
        {
            Color c = highlighted ? p.goldBright : p.goldHairline;
            return usable ? c : Disabled(c);
        }

        /// <summary>
        /// The Onglet rest label is cream scaled by 0.72 through IvoireAttenue.
        /// </summary>
        public static Color LabelColor(UI2Palette p, Variant variant, bool highlighted, bool usable)
        {
            Color c;
            switch (variant) {
                case Variant.Primaire:
                    c = p.inkOnParchment;
                    break;
                case Variant.Tuile:
                    c = highlighted ? p.goldBright : p.cream;
                    break;
                case Variant.Onglet:
                    c = highlighted ? p.goldBright : IvoireAttenue(p);
                    break;
                default:
                    c = highlighted ? p.goldBright : p.goldText;
                    break;
            }

            return usable ? c : Disabled(c);
        }

        public static Color IvoireAttenue(UI2Palette p)
        {
            return TeinterLaPlaque(p.cream, FacteurDIvoireAttenue);
        }

        /// <summary>
        /// Order of precedence: accent, then the site token, then the palette. The site token
        /// ignores hover and usability, and its alpha is forced to 1.
        /// </summary>
        public Color CouleurDuLibelle(bool highlighted, bool usable)
        {
            if (ADesAccents)
            {
                return AccentColor(accent, highlighted, usable);
            }

            if (AUnJetonLibelleDeSite)
            {
                Color jetonDuReglage = jetonLibelleDeSite;
                jetonDuReglage.a = 1f;
                return jetonDuReglage;
            }

            return LabelColor(UI2Palette.Current, variant, highlighted, usable);
        }

        /// <summary>
        /// Teinte d'accent : eclaircie au survol, opaque, attenuee si le
        /// bouton n'est pas utilisable.
        /// </summary>
        public static Color AccentColor(Color accent, bool highlighted, bool usable)
        {
            Color c = highlighted ? Color.Lerp(accent, Color.white, 0.35f) : accent;
            c.a = 1f;
            return usable ? c : Disabled(c);
        }

        /// <summary>
        /// Each channel moves 70% toward its luma and is then scaled by 0.65. Example: red (1, 0,
        /// 0) has luma 0.299 and becomes about (0.331, 0.136, 0.136); alpha is kept.
        /// </summary>
        public static Color Disabled(Color color)
        {
            float gris = color.r * 0.299f + color.g * 0.587f + color.b * 0.114f;
            return new Color(
                Mathf.Lerp(color.r, gris, 0.7f) * 0.65f,
                Mathf.Lerp(color.g, gris, 0.7f) * 0.65f,
                Mathf.Lerp(color.b, gris, 0.7f) * 0.65f,
                color.a);
        }

        public static Color TeinteDePlanche(bool usable) {
            return usable ? Color.white : TeintePlancheEteinte;
        }

        /// <summary>
        /// The Selectable is fetched on first use, so this also works before Awake has run.
        /// </summary>
        public void SetUsable(bool usable) {
            if (selectable == null) {
                TryGetComponent(out selectable);
            }

            if (selectable != null) {
                selectable.interactable = usable;
            }

            ApplyVisualState();
        }

        [Header("Accent")]
        public Color accent = new Color(0f, 0f, 0f, 0f);
        [Header("Contraste du site")]
        public Color jetonLibelleDeSite = new Color(0f, 0f, 0f, 0f);
        [Header("Retours")]
        public bool cameraShakeOnSelect = true;
        public bool cameraShakeOnSubmit = true;
        public string submitSfxOverride = string.Empty;
        private float timeOfLastRefusal = float.NegativeInfinity;

        /// <summary>
        /// The disabled tint is shared by the color block, by sprite highlights and by dimmed
        /// contents.
        /// </summary>
        public static readonly Color TeintePlancheEteinte = new Color(
            0.30f, 0.34f, 0.44f, 1f);

        public static readonly UnityEngine.Vector3 RefusalPunch = new UnityEngine.Vector3(-15f, 0f, 0f);

        /// <summary>
        /// Unity stores enums by their numeric value, so renumbering these would change the variant
        /// of buttons already saved.
        /// </summary>
        public enum Variant
        {
            Primaire = 0,
            Sombre = 1,
            Onglet = 2,
            Tuile = 3,
        }

        /// <summary>
        /// auRepos is the reference color; every repaint restores it or dims it, and it is never
        /// read back from the target.
        /// </summary>
        [Serializable]
        public struct ContenuPeint
        {
            public UnityEngine.UI.Graphic cible;
            public UnityEngine.Color auRepos;
        }
    }
}
