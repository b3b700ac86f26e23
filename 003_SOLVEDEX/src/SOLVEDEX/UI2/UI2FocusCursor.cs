/*
 * Draws a single focus indicator over the UI element that is hovered or selected: an edge image
 * shaped from a sprite, an optional glow under underlines, and two diamond markers shown only
 * while a gamepad is active. While armed, each LateUpdate asks ResoudreLaCible for a target.
 * Pointer hover wins unless the gamepad is active; otherwise the EventSystem selection is used,
 * and targets that other code already marks are skipped. A changed target goes through Viser,
 * which builds the visuals under the root canvas, picks a silhouette and fades in. An unchanged
 * target is re-posed by Poser, which skips work while rects, matrices, screen size and
 * UI2Menus.RevisionVisuelle stay the same. Buttons feed hover and selection through SignalerSurvol
 * and SignalerSelection, and nothing is drawn until SetArmed(true) has been called.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Curseur de focus UI2 : un liseré et deux pastilles dorées suivent la
    /// cible sélectionnée ou survolée.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2FocusCursor : MonoBehaviour
    {
        /// <summary>
        /// Name given to the GameObject that EnsureInstance creates.
        /// </summary>
        public const string ObjectName = "UI2FocusCursor";
        /// <summary>
        /// Read by AncienRenduActif; the values "1", "true" or "legacy" (any case) switch to the
        /// legacy rendering, and any other value or an absent variable leaves it off.
        /// </summary>
        public const string LegacyEnvironmentVariable = "SOLVEDEX_UI2_FOCUS_LEGACY";
        /// <summary>
        /// Tag written into every log line that Journaliser emits, so these lines can be filtered.
        /// </summary>
        public const string TagJournal = "UI2_FOCUS_LISERE";
        /// <summary>
        /// Value of voieCourante for the underline fallback. Poser, ConfigurerLisere, AnimerEntree,
        /// AppliquerLeFonduDesBouts and PoserLEclatDeLaSousLigne compare against it to switch to
        /// underline geometry, colour, shader mode, end fade and glow.
        /// </summary>
        public const string VoieSousLigne = "sous-ligne";
        /// <summary>
        /// Incremented once per call to Viser that actually shows a target, which needs a non-null
        /// target inside a Canvas. Retargeting to null and re-posing the same target do not count.
        /// </summary>
        public int Deplacements { get; private set; }
        /// <summary>
        /// Progress of the move tween, from 0 at the previous displayed bounds to 1 at the new
        /// ones. Poser interpolates while it is below 0.999 and refuses its cache until it settles.
        /// </summary>
        private float tauxDeplacement = 1f;
        /// <summary>
        /// False when the current style reports it is not usable for focus; this changes the edge
        /// colour and disables the sweep in AnimerEntree.
        /// </summary>
        private bool cibleUtilisable = true;
        private string voieCourante = "aucune";
        private string raisonCourante = "aucune";
        private Color couleurLisere = Color.white;
        /// <summary>
        /// Answers whether a candidate is already marked elsewhere; ResoudreLaCible then hides the
        /// cursor for it rather than drawing a second indicator.
        /// </summary>
        private readonly UI2MarqueDeSelection.Cache marquesMemo = new UI2MarqueDeSelection.Cache();
        /// <summary>
        /// Starts at -1 so the first selection always refreshes the cached components in
        /// ResoudreLaCible.
        /// </summary>
        private int revisionSelection = -1;
        /// <summary>
        /// Revision recorded by the last full pose. InvaliderPose and Cacher set it to -1 so the
        /// next Poser cannot take its cache.
        /// </summary>
        private int revisionPose = -1;
        /// <summary>
        /// Graphics under the posed target that have InvaliderPose registered as a dirty-layout
        /// callback. SuivreGeometrie unregisters them all before replacing the list, so callbacks
        /// never pile up on old targets.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.UI.Graphic> graphiquesSuivis =
            new System.Collections.Generic.List<UnityEngine.UI.Graphic>();

        /// <summary>Écart maximal toléré entre le filet générique et sa cible, en pixels.</summary>
        public const float RetraitMaximalDuFiletGenerique = 6f;
        /// <summary>
        /// Resources path of the edge material. InstancierLeMateriauDuLisere copies it, and without
        /// it the cursor behaves as in legacy mode through AncienRenduEffectif.
        /// </summary>
        private const string MateriauLisereResource = "UI2/Shaders/UI2FocusEdge";
        private const string ModeProperty = "_Mode";
        private const string SweepPhaseProperty = "_SweepPhase";
        /// <summary>
        /// The sweep tween in AnimerEntree runs from this phase to PhaseDArriveeDuBalayage; both
        /// lie slightly outside 0..1.
        /// </summary>
        private const float PhaseDeDepartDuBalayage = -0.18f;
        private const float PhaseDArriveeDuBalayage = 1.18f;
        /// <summary>
        /// Phase written whenever no sweep should run: at configuration, when the sweep is
        /// disabled, at the end of a sweep and when hiding.
        /// </summary>
        private const float PhaseHorsBalayage = -2f;
        private const string UvRectProperty = "_UvRect";
        private const string ScreenRectProperty = "_ScreenRect";
        private const string EdgeWidthPixelsProperty = "_EdgeWidthPixels";
        /// <summary>
        /// Single active cursor. It is set in Awake by the first component only and cleared in
        /// OnDestroy or ResetForTests.
        /// </summary>
        private static UI2FocusCursor instance;

        /// <summary>La cible sélectionnée a quitté l'écran : le curseur juge cette
        /// situation normale et ne la qualifie pas d'anomalie.</summary>
        public const string RaisonSelectionDuCurseurQuittee = "selection-du-curseur-quittee";

        /// <summary>
        /// Stretched container under the root canvas that holds every visual. All bounds are
        /// computed in its local space through InverseTransformPoint.
        /// </summary>
        private UnityEngine.RectTransform racine;
        private UnityEngine.RectTransform pastilleGauche;
        private UnityEngine.RectTransform pastilleDroite;
        private Image lisere;
        /// <summary>
        /// Child of the edge image, so it moves with it and fades with the CanvasGroup.
        /// </summary>
        private Image eclatSousLigne;
        /// <summary>
        /// Per-cursor copy of the shared material; while it is null AncienRenduEffectif is true and
        /// the edge stays hidden.
        /// </summary>
        private Material materiauLisere;
        private Canvas canvasCourant;
        private CanvasGroup groupe;
        /// <summary>
        /// Tween that drives tauxDeplacement. It is killed before a new move starts and linked to
        /// this GameObject.
        /// </summary>
        private Tweener deplacement;
        /// <summary>
        /// Fade (and sweep) sequence on the edge. Each new appearance or disappearance kills the
        /// previous one through UI2Motion.Tuer.
        /// </summary>
        private Sequence animationLisere;
        /// <summary>
        /// True when the chosen silhouette has a sprite; without one AnimerEntree keeps the edge
        /// hidden and the log reports visible=0.
        /// </summary>
        private bool sourceCouranteValide;
        /// <summary>
        /// Bounds the current move starts from; they are copied from bornesAffichees at the start
        /// of an animated move.
        /// </summary>
        private Rect bornesDepart;
        /// <summary>
        /// Bounds actually drawn on the last pose, possibly mid-move. They serve as the next move's
        /// start and as the size in the log.
        /// </summary>
        private Rect bornesAffichees;
        private bool bornesAfficheesValides;
        /// <summary>
        /// Target resolved on the last change. LateUpdate compares each frame's result against it
        /// to choose between Viser and Poser.
        /// </summary>
        private RectTransform cibleCourante;
        /// <summary>
        /// Button style attached to the current target. When focus moves away it gets
        /// ApplyVisualState so it can redraw itself without the cursor.
        /// </summary>
        private UI2ButtonStyle styleCourant;
        /// <summary>
        /// Last hovered target. It is only cleared by a hover-exit from that same target.
        /// </summary>
        private RectTransform cibleSurvolee;
        /// <summary>
        /// True while a pointer hover should win over the EventSystem selection; a non-pointer
        /// selection or a hover-exit clears it.
        /// </summary>
        private bool survolPrioritaire;
        /// <summary>
        /// Four-corner buffer reused by BornesDuLisere, EncreRendueSauf and
        /// ActualiserRectEcranDuLisere to avoid allocations. Every GetWorldCorners call overwrites
        /// it, so values read from it only hold until the next such call.
        /// </summary>
        private static readonly Vector3[] coinsPartagesSweep = new Vector3[4];

        /// <summary>Silhouette retenue pour le liseré : image source, planche et
        /// voie de résolution.</summary>
        public struct SilhouetteDeFocus
        {
            public Image source;
            public Sprite planche;
            public string voie;
            /// <summary>
            /// A silhouette is only usable when a sprite was found; the source image and the route
            /// may be set while the sprite is null.
            /// </summary>
            public bool Valide => planche != null;
        }

        public static UI2FocusCursor Instance => instance;

        public RectTransform CibleCourante => cibleCourante;

        /// <summary>Ancien rendu, demandé par la variable d'environnement ou fixé
        /// par les bancs visuels.</summary>
        public static bool AncienRenduActif
        {
            get
            {
                // A value forced by the visual test benches takes precedence over the environment
                // variable.
                if (legacyOverride.HasValue)
                {
                    return legacyOverride.Value;
                }

                // The variable is read again on every access, so calling this on every frame
                // repeats the lookup.
                string environment = UI2Dev.ReadGuardedEnvironmentVariable(LegacyEnvironmentVariable);
                return string.Equals(environment, "1", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(environment, "true", System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(environment, "legacy", System.StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Vrai si le curseur peut remplacer le filet générique du bouton.
        /// </summary>
        public static bool RemplaceLeFiletGeneriquePour(GameObject bouton)
        {
            // A button cannot hand its outline over without an instance, or while legacy rendering
            // is on.
            if (bouton == null || AncienRenduActif || instance == null)
            {
                return false;
            }

            UI2ButtonStyle style = bouton.GetComponent<UI2ButtonStyle>();
            // The cursor must be on this exact button's target, the button must be highlighted,
            // and it must declare either an edge source or a mask support; otherwise the button
            // keeps its own outline.
            if (style != null && CibleDeStyle(style) == instance.cibleCourante && style.IsHighlighted
                && (style.SourceDuLisereDeFocus != null || style.SupportDuMasqueDeFocus != null))
            {
                // Only an outline that hugs the target is replaced; a larger or offset highlight
                // stays under the button's control.
                return EstLeFiletGenerique(style);
            }

            return false;
        }

        /// <summary>
        /// Tells whether the highlight image is the generic outline, meaning its size is within 6
        /// px of the target on both axes. Example: highlight 206x46 on a 200x40 target gives
        /// differences of 6 and 6, so true; at 207 wide it is false. A missing highlight or target
        /// also counts as generic.
        /// </summary>
        private static bool EstLeFiletGenerique(UI2ButtonStyle style)
        {
            UnityEngine.UI.Image highlight = style != null ? style.highlight : null;
            UnityEngine.RectTransform cible = CibleDeStyle(style);
            if (highlight == null || cible == null)
            {
                return true;
            }

            Vector2 taille = highlight.rectTransform.rect.size;
            Vector2 cibleTaille = cible.rect.size;
            return Mathf.Abs(taille.x - cibleTaille.x) <= RetraitMaximalDuFiletGenerique
                && Mathf.Abs(taille.y - cibleTaille.y) <= RetraitMaximalDuFiletGenerique;
        }

        /// <summary>
        /// Target used for a style: the frame declared through UI2FocusCadre if there is one, else
        /// the style's own RectTransform. Hover and pose therefore agree on the same rect.
        /// </summary>
        private static UnityEngine.RectTransform CibleDeStyle(UI2ButtonStyle style)
        {
            if (style == null)
            {
                return null;
            }

            UnityEngine.RectTransform cadre = UI2FocusCadre.Declaree(style.gameObject);
            return cadre != null ? cadre : style.transform as UnityEngine.RectTransform;
        }

        /// <summary>Relaie l'état de survol d'un bouton.</summary>
        public static void SignalerSurvol(UI2ButtonStyle style, bool actif)
        {
            if (instance == null || style == null)
            {
                return;
            }

            UnityEngine.RectTransform cible = CibleDeStyle(style);
            // Entering a button always takes priority, even over an earlier hover that never
            // reported its exit.
            if (actif)
            {
                instance.cibleSurvolee = cible;
                instance.survolPrioritaire = true;
            }
            else if (instance.cibleSurvolee == cible)
            {
                instance.cibleSurvolee = null;
                instance.survolPrioritaire = false;
            }
        }

        public static void SignalerSelection(UI2ButtonStyle style, bool poseeParLePointeur)
        {
            if (instance == null || style == null)
            {
                return;
            }

            // A selection made by keyboard or gamepad takes priority back from the pointer; a
            // selection made with the pointer leaves the hover in charge.
            if (!poseeParLePointeur)
            {
                instance.survolPrioritaire = false;
            }
        }

        public static UI2FocusCursor EnsureInstance()
        {
            if (instance != null)
            {
                return instance;
            }

            // Outside play mode no object is created and callers get null.
            if (!Application.isPlaying)
            {
                return null;
            }

            // DontSave and DontDestroyOnLoad keep the cursor across scene loads. AddComponent runs
            // Awake, which registers the new instance before it is returned.
            var go = new GameObject(ObjectName)
            {
                hideFlags = HideFlags.DontSave
            };
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go.AddComponent<UI2FocusCursor>();
        }

        public static void SetArmed(bool armed)
        {
            if (!Application.isPlaying)
            {
                return;
            }

            // Arming creates the cursor if needed, while disarming only touches an existing one,
            // so SetArmed(false) never creates an object.
            UI2FocusCursor cursor = armed ? EnsureInstance() : instance;
            if (cursor != null)
            {
                cursor.arme = armed;
                if (!armed)
                {
                    // Disarming also hides the cursor and releases the current style; LateUpdate
                    // then does nothing until the cursor is armed again.
                    cursor.Cacher();
                }
            }
        }

        private void Awake()
        {
            // A duplicate does not register itself. Since SetArmed only reaches the registered
            // instance, a duplicate is never armed and its LateUpdate returns at once.
            if (instance != null && instance != this)
            {
                Debug.LogWarning("[UI2FocusCursor] Instance deja presente ; celle-ci restera inerte.");
                return;
            }

            instance = this;
        }

        private void OnDestroy()
        {
            // Unregisters the layout callbacks from the tracked graphics before the cursor goes
            // away.
            SuivreGeometrie(null);
            // styleCourant is cleared before ApplyVisualState, the same order Cacher uses, so the
            // style is refreshed once it is no longer attached to the cursor.
            UI2ButtonStyle primitif = styleCourant;
            styleCourant = null;
            if (primitif != null)
            {
                primitif.ApplyVisualState();
            }

            animationLisere = UI2Motion.Tuer(animationLisere);
            if (deplacement != null && deplacement.IsActive())
            {
                deplacement.Kill();
            }

            DetruireLeMateriauDuLisere();
            // Only the registered instance clears the static field, so destroying a duplicate
            // leaves the real cursor in place.
            if (instance == this)
            {
                instance = null;
            }
        }

        /// <summary>
        /// False until SetArmed(true); LateUpdate does nothing while it is false.
        /// </summary>
        private bool arme;
        /// <summary>
        /// Selection last seen by ResoudreLaCible, together with its cached style and frame. These
        /// avoid two GetComponent calls per frame.
        /// </summary>
        private GameObject selectionMemo;
        private UI2ButtonStyle styleSelectionMemo;
        private UI2FocusCadre cadreSelectionMemo;
        /// <summary>
        /// Inputs of the last full pose: target, rect, target and root matrices, screen size. Poser
        /// skips recomputation while all of them still match.
        /// </summary>
        private RectTransform poseMemo;
        private Rect rectPoseMemo;
        private Matrix4x4 matricePoseMemo;
        private Matrix4x4 matriceRepereMemo;
        private int largeurPose, hauteurPose;

        /// <summary>
        /// Runs after the frame's Update calls. Selection changes and hover signals from the same
        /// frame are therefore already in place when the cursor resolves its target.
        /// </summary>
        private void LateUpdate()
        {
            if (!arme)
            {
                return;
            }

            // Applied every frame because the gamepad state, and so the visibility of the markers,
            // can change at any time.
            AppliquerModeVisuel();
            RectTransform cible = ResoudreLaCible();
            if (cible != cibleCourante)
            {
                Viser(cible);
            }
            else if (cible != null)
            {
                // Liseré ou pastilles ancrés sur le repère fixe : une cible mobile
                // doit y être reposée en permanence.
                Poser(cible, animer: false);
            }
        }

        /// <summary>
        /// Registered as a dirty-layout callback on the target's graphics. Resetting the revision
        /// makes the next Poser recompute even when rect and matrices look unchanged.
        /// </summary>
        private void InvaliderPose()
        {
            revisionPose = -1;
        }

        /// <summary>
        /// Moves the layout-callback registration to a new target, or simply drops it when given
        /// null.
        /// </summary>
        private void SuivreGeometrie(RectTransform cible)
        {
            for (int i = 0; i < graphiquesSuivis.Count; i++)
            {
                if (graphiquesSuivis[i] != null)
                {
                    graphiquesSuivis[i].UnregisterDirtyLayoutCallback(InvaliderPose);
                }
            }

            graphiquesSuivis.Clear();
            if (cible != null)
            {
                // Includes inactive children (true), so graphics that become active later are
                // already tracked.
                cible.GetComponentsInChildren(true, graphiquesSuivis);
                for (int i = 0; i < graphiquesSuivis.Count; i++)
                {
                    graphiquesSuivis[i].RegisterDirtyLayoutCallback(InvaliderPose);
                }
            }
        }

        /// <summary>
        /// Picks the target for this frame and records in raisonCourante why, which the log
        /// reports. A marked hover returns null rather than falling back to the selection, so the
        /// cursor hides instead of jumping to another element.
        /// </summary>
        private RectTransform ResoudreLaCible()
        {
            // Hors manette, le dernier survol du pointeur passe avant la sélection.
            if (!UI2Peripherique.ManetteActive && survolPrioritaire
                && cibleSurvolee != null && cibleSurvolee.gameObject.activeInHierarchy)
            {
                if (marquesMemo.PorteeParLeSite(cibleSurvolee.gameObject))
                {
                    raisonCourante = "marque-locale";
                    return null;
                }
                if (marquesMemo.DejaSouligneCommeActif(cibleSurvolee.gameObject))
                {
                    raisonCourante = "actif-deja-souligne";
                    return null;
                }
                if (marquesMemo.PeintDejaSonSurvol(cibleSurvolee.gameObject))
                {
                    raisonCourante = "bouton-deja-peint";
                    return null;
                }

                raisonCourante = "survol";
                return cibleSurvolee;
            }

            // With no EventSystem there is no selection to follow.
            EventSystem events = EventSystem.current;
            if (events == null)
            {
                raisonCourante = "aucune";
                return null;
            }

            GameObject selection = events.currentSelectedGameObject;
            // A selection that has been deactivated is treated like no selection.
            if (selection == null || !selection.activeInHierarchy)
            {
                raisonCourante = "aucune";
                return null;
            }

            // Cache intentionnel : LateUpdate se déclenche chaque image, on évite
            // deux GetComponent sur la sélection. Un nouveau focus ou une nouvelle
            // révision visuelle invalide le cache.
            if (selection != selectionMemo || revisionSelection != UI2Menus.RevisionVisuelle)
            {
                selectionMemo = selection;
                revisionSelection = UI2Menus.RevisionVisuelle;
                selection.TryGetComponent(out styleSelectionMemo);
                selection.TryGetComponent(out cadreSelectionMemo);
            }

            UI2ButtonStyle style = styleSelectionMemo;
            // A styled selection that is neither a focus nor hovered hides the cursor, with the
            // dedicated reason string instead of an anomaly.
            if (style != null && (!style.SelectionEstUnFocus) && !style.IsHovered)
            {
                raisonCourante = RaisonSelectionDuCurseurQuittee;
                return null;
            }

            // The same three marks are checked for the selection as for the hover, in the same
            // order.
            if (marquesMemo.PorteeParLeSite(selection))
            {
                raisonCourante = "marque-locale";
                return null;
            }
            if (marquesMemo.DejaSouligneCommeActif(selection))
            {
                raisonCourante = "actif-deja-souligne";
                return null;
            }
            if (marquesMemo.PeintDejaSonSurvol(selection))
            {
                raisonCourante = "bouton-deja-peint";
                return null;
            }

            raisonCourante = "selection";
            // A frame declared on the selection replaces the selection's own rect as the target.
            RectTransform cadre = cadreSelectionMemo != null ? cadreSelectionMemo.cadre : null;
            return cadre != null ? cadre : selection.transform as RectTransform;
        }

        /// <summary>
        /// Called only when the target changes. It hides on null or when no Canvas is found,
        /// otherwise it rebuilds the visual setup and lands on the new target.
        /// </summary>
        private void Viser(RectTransform cible)
        {
            // The previous style is kept because ConfigurerLisere overwrites styleCourant, and the
            // old one must still be refreshed.
            UI2ButtonStyle styleAvant = styleCourant;
            cibleCourante = cible;
            if (cible == null)
            {
                Cacher();
                return;
            }

            Canvas canvas = cible.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                Cacher();
                return;
            }

            EnsureVisuel(canvas);
            ConfigurerLisere(cible);
            // The old style is only refreshed when it differs from the new one; ConfigurerLisere
            // has already refreshed the new style.
            if (styleAvant != null && styleAvant != styleCourant)
            {
                styleAvant.ApplyVisualState();
            }

            // Jumps without a glide when no bounds were drawn yet or the group is invisible (alpha
            // at most 0.001), so the cursor never slides in from a stale spot. During a fade-out
            // the alpha is still 1, so it glides.
            bool saut = !bornesAfficheesValides || groupe == null || groupe.alpha <= 0.001f;
            Poser(cible, animer: !saut);
            AnimerEntree();
            Deplacements++;
            Journaliser(cible, canvas);
        }

        /// <summary>
        /// Writes one diagnostic line per target change, and only while UI2Dev is enabled.
        /// </summary>
        private void Journaliser(RectTransform cible, Canvas canvas)
        {
            if (!UI2Dev.IsEnabled)
            {
                return;
            }

            Rect boite = bornesAffichees;
            Debug.Log($"[BBBUI2] {TagJournal} cible={Chemin(cible)} raison={raisonCourante} boite={boite.width:F1}x{boite.height:F1} style={(styleCourant != null ? styleCourant.name : "aucun")} voie={voieCourante} planche={(lisere != null && lisere.sprite != null ? lisere.sprite.name : "aucune")} visible={(sourceCouranteValide && !AncienRenduEffectif ? "1" : "0")} canvas={(canvas != null ? canvas.name : "aucun")} racine={(canvasCourant != null ? canvasCourant.name : "aucune")} tri={(canvasCourant != null ? canvasCourant.sortingOrder : 0)}");
        }

        /// <summary>
        /// Builds the target's name with up to four ancestors, for example
        /// "Canvas/Menu/Liste/Ligne/Bouton"; higher ancestors are left out.
        /// </summary>
        private static string Chemin(Transform cible)
        {
            if (cible == null)
            {
                return "aucune";
            }

            string chemin = cible.name;
            Transform parent = cible.parent;
            for (int niveau = 0; parent != null && niveau < 4; niveau++, parent = parent.parent)
            {
                chemin = parent.name + "/" + chemin;
            }

            return chemin;
        }

        /// <summary>
        /// Drops the target and the pose cache and releases the style, then fades the edge out over
        /// a short duration. The hide is immediate when nothing is shown or animation is not
        /// allowed.
        /// </summary>
        private void Cacher()
        {
            UI2ButtonStyle style = styleCourant;
            cibleCourante = null;
            poseMemo = null;
            revisionPose = -1;
            styleCourant = null;
            if (style != null)
            {
                style.ApplyVisualState();
            }

            // With legacy rendering, or an edge that is not active, there is nothing to fade, so
            // everything is hidden at once and the displayed bounds are forgotten.
            if (AncienRenduEffectif || lisere == null || !lisere.gameObject.activeSelf)
            {
                MasquerImmediatement(effacerLaCible: true);
                return;
            }

            animationLisere = UI2Motion.Tuer(animationLisere);
            float duree = UI2Motion.DureeClaire(0.05f);
            // When UI2Motion asks to skip animation the hide is immediate too.
            if (UI2Motion.PoserSansAnimer(duree))
            {
                MasquerImmediatement(effacerLaCible: true);
                return;
            }
            // Animated path: the bounds stay valid until the fade ends, so a new target chosen
            // during the fade still glides from the old place.
            animationLisere = UI2Motion.Sequence(gameObject);
            animationLisere.Append(lisere.DOFade(0f, duree).SetEase(Ease.OutCubic))
                .OnComplete(() =>
                {
                    if (lisere != null)
                    {
                        lisere.enabled = false;
                        lisere.gameObject.SetActive(false);
                    }
                    if (groupe != null)
                    {
                        groupe.alpha = 0f;
                    }
                });
        }

        /// <summary>
        /// Computes the target bounds in the root's space and places markers, edge and glow. With
        /// animer set, it starts a move from the currently drawn bounds.
        /// </summary>
        private void Poser(RectTransform cible, bool animer)
        {
            if (racine == null || cible == null)
            {
                return;
            }

            // Cache intentionnel : sur une cible et un repère immobiles, la pose
            // est strictement identique à la précédente.
            if (!animer && poseMemo == cible
                && revisionPose == UI2Menus.RevisionVisuelle
                && rectPoseMemo == cible.rect
                && matricePoseMemo == cible.localToWorldMatrix
                && matriceRepereMemo == racine.localToWorldMatrix
                && largeurPose == Screen.width && hauteurPose == Screen.height
                && tauxDeplacement >= 0.999f)
            {
                return;
            }

            // Layout tracking follows the target only when the posed target actually changes.
            if (poseMemo != cible)
            {
                SuivreGeometrie(cible);
            }
            // The cache inputs are recorded before the bounds are computed, so a target whose
            // bounds fail is not retried until one of these inputs changes.
            poseMemo = cible;
            rectPoseMemo = cible.rect;
            matricePoseMemo = cible.localToWorldMatrix;
            matriceRepereMemo = racine.localToWorldMatrix;
            largeurPose = Screen.width;
            hauteurPose = Screen.height;
            revisionPose = UI2Menus.RevisionVisuelle;

            UI2Metrics metrics = UI2Metrics.Current;
            // Degenerate bounds leave the previous visuals where they are.
            if (!BornesDuLisere(cible, racine, out Rect cibleBornes))
            {
                return;
            }

            // A move needs previous bounds; the first pose lands directly because tauxDeplacement
            // is still 1.
            if (animer && bornesAfficheesValides)
            {
                if (deplacement != null && deplacement.IsActive())
                {
                    deplacement.Kill();
                }
                // Starting from the drawn bounds, not from the previous target, lets a move that
                // is redirected midway continue from where it is.
                bornesDepart = bornesAffichees;
                tauxDeplacement = 0f;
                // When movement is not allowed the duration is 0, which PoserSansAnimer is
                // expected to turn into an immediate jump.
                float durationMove = UI2Motion.DeplacementAutorise ? UI2Motion.DureeClaire(0.1f) : 0f;
                if (UI2Motion.PoserSansAnimer(durationMove))
                {
                    tauxDeplacement = 1f;
                }
                else
                {
                    // Unscaled-time tween on tauxDeplacement. Since the cache refuses while it is
                    // below 0.999, LateUpdate re-poses every frame until it ends.
                    deplacement = DOTween.To(
                        () => tauxDeplacement,
                        valeur => tauxDeplacement = valeur,
                        1f,
                        durationMove)
                        .SetEase(Ease.OutSine)
                        .SetUpdate(true)
                        .SetLink(gameObject, LinkBehaviour.KillOnDestroy);
                }
            }

            // Example: start x=0 w=100, end x=200 w=50, rate 0.5 gives x=100 and w=75.
            Rect bornes = tauxDeplacement >= 0.999f
                ? cibleBornes
                : Interpoler(bornesDepart, cibleBornes, tauxDeplacement);
            bornesAffichees = bornes;
            bornesAfficheesValides = true;
            // The markers sit at mid-height on the left and right edges and are pushed outward by
            // curseurDebord from the metrics.
            Vector2 gauche = new Vector2(bornes.xMin, bornes.center.y);
            Vector2 droite = new Vector2(bornes.xMax, bornes.center.y);
            float debord = metrics.curseurDebord;
            gauche.x -= debord;
            droite.x += debord;

            if (pastilleGauche != null)
            {
                pastilleGauche.anchoredPosition = gauche;
            }

            if (pastilleDroite != null)
            {
                pastilleDroite.anchoredPosition = droite;
            }

            if (lisere != null)
            {
                // Outside the underline route the edge covers the bounds exactly; the underline
                // replaces them with a thin bar below.
                Rect silhouette = bornes;
                if (voieCourante == VoieSousLigne)
                {
                    // Le trait suit le soulignage propre du texte quand il existe,
                    // sinon l'encre soulignable, sinon la boîte affichée.
                    if (AppuiDuSouligneDAuthoring(cible, racine, out Rect appui,
                        out float decalageDuTrait, out float hauteurDuTrait))
                    {
                        silhouette = BoiteDeLaSousLigneRelevee(appui, decalageDuTrait, hauteurDuTrait);
                    }
                    else if (EncreSoulignable(cible, racine, out Rect encre))
                    {
                        silhouette = BoiteDeLaSousLigne(encre);
                    }
                    else
                    {
                        silhouette = BoiteDeLaSousLigne(bornes);
                    }
                }

                // The edge has a centred anchor and pivot, so its rect is given by its centre and
                // size.
                lisere.rectTransform.anchoredPosition = silhouette.center;
                lisere.rectTransform.sizeDelta = silhouette.size;
                PoserLEclatDeLaSousLigne(silhouette);
                // The screen rect is refreshed after each placement because the shader receives it
                // in screen pixels.
                ActualiserRectEcranDuLisere();
            }
        }

        /// <summary>
        /// Vrai quand la sous-ligne peut suivre le soulignage propre du texte :
        /// la boîte reste bornée au texte, le décalage et la hauteur viennent du
        /// souligneur.
        /// </summary>
        public static bool AppuiDuSouligneDAuthoring(RectTransform cible, RectTransform repere,
            out Rect boite, out float decalage, out float hauteur)
        {
            boite = default;
            decalage = -6f;
            hauteur = 20f;
            if (cible == null || repere == null)
            {
                return false;
            }

            UI2ButtonStyle style = cible.GetComponent<UI2ButtonStyle>();
            // Needs a style whose underliner targets a text graphic; otherwise the caller falls
            // back to the ink.
            if (style == null || style.souligneur == null || style.souligneur.cible == null)
            {
                return false;
            }

            RectTransform rectTexte = style.souligneur.cible.rectTransform;
            RectTransform rectSoulignement = style.souligneur.transform as RectTransform;
            // A text with no height gives no usable base line.
            if (rectTexte == null || rectSoulignement == null || rectTexte.rect.height <= 0f)
            {
                return false;
            }

            Vector3[] coins = new Vector3[4];
            rectTexte.GetWorldCorners(coins);
            // When the correction applies, the world corners are first brought back to the base
            // before entering the root's space.
            bool touteLaCascadeRelevee = UI2DevantLesVitrines
                .CorrectionVersLaBase(rectTexte, out Matrix4x4 correction);
            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            for (int i = 0; i < coins.Length; i++)
            {
                Vector2 local = repere.InverseTransformPoint(
                    VersLaBase(touteLaCascadeRelevee, correction, coins[i]));
                xMin = Mathf.Min(xMin, local.x);
                yMin = Mathf.Min(yMin, local.y);
                xMax = Mathf.Max(xMax, local.x);
                yMax = Mathf.Max(yMax, local.y);
            }

            // A box no more than 1 unit wide or high is rejected as degenerate.
            if (xMax - xMin <= 1f || yMax - yMin <= 1f)
            {
                return false;
            }

            boite = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            // L'ancrage réel du souligneur donne le décalage et la hauteur du trait.
            float centreAncreVertical = 0.5f * (rectSoulignement.anchorMin.y + rectSoulignement.anchorMax.y);
            decalage = centreAncreVertical * rectTexte.rect.height
                + rectSoulignement.anchoredPosition.y
                + (0.5f - rectSoulignement.pivot.y) * rectSoulignement.rect.height;
            // A zero-height underliner keeps the 20 px default thickness.
            if (rectSoulignement.rect.height > 0f)
            {
                hauteur = rectSoulignement.rect.height;
            }

            return true;
        }

        /// <summary>
        /// Encre réelle de la cible dans le repère, sans la cible elle-même.
        /// </summary>
        public static bool EncreSoulignable(RectTransform cible, RectTransform repere, out Rect boite)
        {
            boite = default;
            if (cible == null || repere == null)
            {
                return false;
            }

            if (!EncreRendueSauf(cible, out Rect encre, cible))
            {
                return false;
            }

            bool touteLaCascadeRelevee = UI2DevantLesVitrines
                .CorrectionVersLaBase(cible, out Matrix4x4 matriceSortie);
            Vector2 min = repere.InverseTransformPoint(
                VersLaBase(touteLaCascadeRelevee, matriceSortie, new Vector3(encre.xMin, encre.yMin)));
            Vector2 max = repere.InverseTransformPoint(
                VersLaBase(touteLaCascadeRelevee, matriceSortie, new Vector3(encre.xMax, encre.yMax)));
            boite = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
            // A flat or empty result is rejected so the caller falls back to the plain bounds.
            return boite.width > 0f && boite.height > 0f;
        }

        /// <summary>
        /// Bounds used for the cursor in the root's space: the visible ink when some is found, else
        /// the target's four corners. Both go through the base correction, and a box with no area
        /// fails.
        /// </summary>
        public static bool BornesDuLisere(RectTransform cible, RectTransform repere, out Rect boite)
        {
            boite = default;
            if (cible == null || repere == null)
            {
                return false;
            }

            // La silhouette suit l'encre visible quand il y en a, sinon la boîte
            // de la cible.
            bool touteLaCascadeRelevee = UI2DevantLesVitrines
                .CorrectionVersLaBase(cible, out Matrix4x4 correction);
            if (EncreRendue(cible, out Rect encre))
            {
                Vector2 min = repere.InverseTransformPoint(
                    VersLaBase(touteLaCascadeRelevee, correction, new Vector3(encre.xMin, encre.yMin)));
                Vector2 max = repere.InverseTransformPoint(
                    VersLaBase(touteLaCascadeRelevee, correction, new Vector3(encre.xMax, encre.yMax)));
                // Min and max are re-sorted after the transform because a flip or rotation can
                // swap the corners.
                boite = Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y),
                    Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
                return boite.width > 0f && boite.height > 0f;
            }

            // This path is only reached when no ink was found.
            Vector3[] coins = coinsPartagesSweep;
            cible.GetWorldCorners(coins);

            float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
            for (int i = 0; i < coins.Length; i++)
            {
                Vector2 local = repere.InverseTransformPoint(
                    VersLaBase(touteLaCascadeRelevee, correction, coins[i]));
                xMin = Mathf.Min(xMin, local.x);
                yMin = Mathf.Min(yMin, local.y);
                xMax = Mathf.Max(xMax, local.x);
                yMax = Mathf.Max(yMax, local.y);
            }

            boite = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            return boite.width > 0f && boite.height > 0f;
        }

        /// <summary>
        /// Applies the base correction only when CorrectionVersLaBase reported it applies;
        /// otherwise the world point passes through unchanged.
        /// </summary>
        private static Vector3 VersLaBase(bool corriger, Matrix4x4 correction, Vector3 monde)
        {
            return corriger ? correction.MultiplyPoint3x4(monde) : monde;
        }

        /// <summary>
        /// Pose par défaut de la sous-ligne : décalage de -6 px et hauteur de 20 px.
        /// </summary>
        public static Rect BoiteDeLaSousLigne(Rect boiteDeLaCible)
        {
            return BoiteDeLaSousLigneRelevee(boiteDeLaCible, -6f, 20f);
        }

        /// <summary>Même pose avec la géométrie du soulignage réel du texte.</summary>
        public static Rect BoiteDeLaSousLigneRelevee(Rect boiteDeLaCible, float decalage, float hauteur)
        {
            // The bar reaches 23 px past each side. Example: box x 100..300, yMin 50, offset -6,
            // height 20 gives width 246, line at 44, and a rect at x 77, y 34, size 246x20.
            const float totalDebord = 23f * 2f;
            float largeur = boiteDeLaCible.width + totalDebord;
            float trait = boiteDeLaCible.yMin + decalage;
            return new Rect(new Vector2(boiteDeLaCible.center.x - largeur * 0.5f, trait - hauteur * 0.5f),
                new Vector2(largeur, hauteur));
        }

        /// <summary>
        /// L'éclat chaud ne se dessine qu'en voie sous-ligne, centré sur le
        /// trait. Porté par le CanvasGroup, il s'efface avec le tout.
        /// </summary>
        private void PoserLEclatDeLaSousLigne(Rect boiteDuLisere)
        {
            if (eclatSousLigne == null)
            {
                return;
            }

            Sprite eclat = voieCourante == VoieSousLigne ? UI2FocusPlaqueCatalog.SousLigneEclat : null;
            if (eclat == null)
            {
                if (eclatSousLigne.enabled)
                {
                    eclatSousLigne.enabled = false;
                }
                return;
            }

            eclatSousLigne.sprite = eclat;
            eclatSousLigne.enabled = true;
            // Takes the edge's current colour, including its alpha, so it matches the bar.
            eclatSousLigne.color = lisere != null ? lisere.color : couleurLisere;
            // Largeur bornée pour les libellés longs.
            float largeurEclat = Mathf.Min(boiteDuLisere.width, 92f);
            eclatSousLigne.rectTransform.sizeDelta = new Vector2(largeurEclat,
                boiteDuLisere.height * 2.4f);
            // Centré sur le trait.
            eclatSousLigne.rectTransform.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Interpolates position and size separately and without clamping; a rate of 1 gives the
        /// end rect exactly.
        /// </summary>
        private static Rect Interpoler(Rect depart, Rect arrivee, float taux)
        {
            return new Rect(
                Vector2.LerpUnclamped(depart.position, arrivee.position, taux),
                Vector2.LerpUnclamped(depart.size, arrivee.size, taux));
        }

        /// <summary>Boîte englobant l'encre visible de la cible, bornée à la cible.</summary>
        public static bool EncreRendue(RectTransform cible, out Rect boite)
        {
            return EncreRendueSauf(cible, out boite, exclure: null);
        }

        /// <summary>
        /// Encre visible de la cible, sans le graphique exclu : sinon sa boîte
        /// englobe la cellule entière.
        /// </summary>
        public static bool EncreRendueSauf(RectTransform cible, out Rect boite, Transform exclure)
        {
            boite = default;
            if (cible == null)
            {
                return false;
            }

            // Only active objects (false), unlike SuivreGeometrie which also tracks inactive ones.
            Graphic[] graphiques = cible.GetComponentsInChildren<Graphic>(false);
            if (graphiques == null || graphiques.Length == 0)
            {
                return false;
            }

            Vector3[] coins = coinsPartagesSweep;
            float xMin = float.MaxValue;
            float yMin = float.MaxValue;
            float xMax = float.MinValue;
            float yMax = float.MinValue;
            bool trouve = false;
            for (int i = 0; i < graphiques.Length; i++)
            {
                Graphic graphique = graphiques[i];
                // Disabled graphics, inactive graphics and those with alpha at most 0.001 are not
                // ink.
                if (graphique == null || !graphique.enabled || !graphique.isActiveAndEnabled || graphique.color.a <= 0.001f)
                {
                    continue;
                }

                if (exclure != null && graphique.transform == exclure)
                {
                    continue;
                }

                RectTransform rect = graphique.rectTransform;
                // Graphics whose rect has no area add nothing.
                if (rect == null || rect.rect.width <= 0f || rect.rect.height <= 0f)
                {
                    continue;
                }

                rect.GetWorldCorners(coins);
                for (int c = 0; c < 4; c++)
                {
                    xMin = Mathf.Min(xMin, coins[c].x);
                    yMin = Mathf.Min(yMin, coins[c].y);
                    xMax = Mathf.Max(xMax, coins[c].x);
                    yMax = Mathf.Max(yMax, coins[c].y);
                }
                trouve = true;
            }

            if (!trouve)
            {
                return false;
            }

            // Clamping to the target keeps overflowing children, such as shadows or glows, from
            // widening the box. Only the width is tested here; callers reject a zero height after
            // the transform.
            cible.GetWorldCorners(coins);
            float cibleXMin = Mathf.Min(coins[0].x, coins[2].x);
            float cibleXMax = Mathf.Max(coins[0].x, coins[2].x);
            float cibleYMin = Mathf.Min(coins[0].y, coins[2].y);
            float cibleYMax = Mathf.Max(coins[0].y, coins[2].y);
            xMin = Mathf.Clamp(xMin, cibleXMin, cibleXMax);
            xMax = Mathf.Clamp(xMax, cibleXMin, cibleXMax);
            yMin = Mathf.Clamp(yMin, cibleYMin, cibleYMax);
            yMax = Mathf.Clamp(yMax, cibleYMin, cibleYMax);
            // An ink no wider than 1 world unit is treated as absent.
            if (xMax - xMin <= 1f)
            {
                return false;
            }

            boite = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
            return true;
        }

        /// <summary>
        /// Ancien rendu effectif à cet instant : mode demandé, ou matériau du
        /// liseré absent.
        /// </summary>
        private bool AncienRenduEffectif => AncienRenduActif || materiauLisere == null;

        /// <summary>
        /// Chooses the sprite, source and route for the edge by a fixed priority; the first match
        /// returns. When nothing matches, the route stays "aucune" and Valide is false.
        /// </summary>
        public static SilhouetteDeFocus ResoudreLaSilhouette(RectTransform cible, UI2ButtonStyle style)
        {
            SilhouetteDeFocus silhouette = default;
            silhouette.voie = "aucune";
            if (cible == null)
            {
                return silhouette;
            }

            // 1. La plaque désignée par le style.
            Image source = style != null ? style.SourceDuLisereDeFocus : null;
            // The style's designated plate is taken with its sprite as is, even when that sprite
            // is null.
            if (source != null)
            {
                silhouette.source = source;
                silhouette.planche = source.sprite;
                silhouette.voie = "plaque-du-style";
                return silhouette;
            }

            // 2. La plus grande plaque pleine voisine.
            source = TrouverLaPlusGrandePlanche(cible);
            if (source != null)
            {
                silhouette.source = source;
                silhouette.planche = source.sprite;
                silhouette.voie = "plaque-voisine";
                return silhouette;
            }

            // 3. Le support de masque désigné par le style.
            source = style != null ? style.SupportDuMasqueDeFocus : null;
            if (source != null)
            {
                silhouette.source = source;
                silhouette.planche = UI2FocusPlaqueCatalog.Resoudre(source.sprite);
                silhouette.voie = "masque-du-style";
                return silhouette;
            }

            // 4. Le plus grand support de masque voisin.
            source = TrouverLePlusGrandSupportMasque(cible);
            if (source != null)
            {
                silhouette.source = source;
                silhouette.planche = UI2FocusPlaqueCatalog.Resoudre(source.sprite);
                silhouette.voie = "masque-voisin";
                return silhouette;
            }

            // 5. La sous-ligne du catalogue.
            Sprite sousLigne = UI2FocusPlaqueCatalog.SousLigne;
            if (sousLigne != null)
            {
                silhouette.planche = sousLigne;
                silhouette.voie = VoieSousLigne;
                return silhouette;
            }

            // 6. Repli : lueur, puis socle, sinon rien.
            Sprite lueur = UI2FocusPlaqueCatalog.Lueur;
            if (lueur != null)
            {
                silhouette.planche = lueur;
                silhouette.voie = "lueur";
                return silhouette;
            }

            Sprite socle = UI2FocusPlaqueCatalog.Socle;
            if (socle != null)
            {
                silhouette.planche = socle;
                silhouette.voie = "socle";
            }

            return silhouette;
        }

        /// <summary>
        /// Configures the edge for a new target: finds the style, resolves the silhouette, sets
        /// colour, sprite, image type and fade, then pushes the shader parameters. It finishes by
        /// refreshing the style, which is now styleCourant.
        /// </summary>
        private void ConfigurerLisere(RectTransform cible)
        {
            if (lisere == null || cible == null)
            {
                return;
            }

            // The style is searched on the target first, then among its parents, so a frame child
            // of a button still finds that button's style.
            UI2ButtonStyle source = cible.GetComponent<UI2ButtonStyle>();
            if (source == null)
            {
                source = cible.GetComponentInParent<UI2ButtonStyle>();
            }
            styleCourant = source;

            SilhouetteDeFocus silhouette = ResoudreLaSilhouette(cible, source);
            Image sourceImage = silhouette.source;
            Sprite planche = silhouette.planche;
            voieCourante = silhouette.voie;

            // With no style the target counts as usable, and the colour comes from the palette.
            cibleUtilisable = source == null || source.UtilisablePourLeFocus;
            couleurLisere = source != null
                ? source.CouleurDuLisereDeFocus(cibleUtilisable)
                : UI2ButtonStyle.HighlightColor(UI2Palette.Current, cibleUtilisable);
            // Le trait de la sous-ligne est légèrement moins couvrant que le liseré.
            couleurLisere.a = voieCourante == VoieSousLigne ? 0.92f : 1f;
            lisere.color = couleurLisere;

            lisere.sprite = planche;
            sourceCouranteValide = planche != null;
            // The source's image type (sliced, tiled and so on) and its pixels-per-unit are copied
            // so the edge traces the same outline; with no source it is a simple image.
            lisere.type = sourceImage != null && planche != null
                ? sourceImage.type
                : Image.Type.Simple;
            lisere.fillCenter = true;
            lisere.preserveAspect = false;
            lisere.pixelsPerUnitMultiplier = sourceImage != null
                ? sourceImage.pixelsPerUnitMultiplier
                : 1f;
            AppliquerLeFonduDesBouts();

            if (materiauLisere != null)
            {
                UI2Metrics metrics = UI2Metrics.Current;
                // UVs of the sprite within its texture, so the shader works inside the sprite's
                // atlas area; without a sprite the whole texture 0..1 is used.
                Vector4 outer = lisere.sprite != null
                    ? UnityEngine.Sprites.DataUtility.GetOuterUV(lisere.sprite)
                    : new Vector4(0f, 0f, 1f, 1f);
                materiauLisere.SetVector(UvRectProperty,
                    new Vector4(outer.x, outer.y, outer.z, outer.w));
                // Mode 1 selects the underline shading, mode 0 the outline.
                materiauLisere.SetFloat(ModeProperty, voieCourante == VoieSousLigne ? 1f : 0f);
                // The edge thickness from the metrics is kept at no less than 0.5 px.
                materiauLisere.SetFloat(EdgeWidthPixelsProperty,
                    Mathf.Max(0.5f, metrics.focusLisereEpaisseurPx));
                // The sweep is parked until AnimerEntree decides whether to run it.
                materiauLisere.SetFloat(SweepPhaseProperty, PhaseHorsBalayage);
                lisere.SetMaterialDirty();
            }

            if (source != null)
            {
                source.ApplyVisualState();
            }
        }

        /// <summary>
        /// Le fondu des bouts ne sert qu'à la sous-ligne : il est ajouté au
        /// liseré au besoin et activé seulement dans cette voie.
        /// </summary>
        private void AppliquerLeFonduDesBouts()
        {
            if (lisere == null)
            {
                return;
            }

            UI2FonduDesBouts fondu = lisere.GetComponent<UI2FonduDesBouts>();
            if (fondu == null)
            {
                fondu = lisere.gameObject.AddComponent<UI2FonduDesBouts>();
            }

            fondu.douceur = 0.24f;
            bool utile = voieCourante == VoieSousLigne;
            if (fondu.enabled != utile)
            {
                fondu.enabled = utile;
            }

            lisere.SetVerticesDirty();
        }

        private static Image TrouverLaPlusGrandePlanche(RectTransform cible)
        {
            return TrouverLaPlusGrandeSource(cible, masque: false);
        }

        private static Image TrouverLePlusGrandSupportMasque(RectTransform cible)
        {
            return TrouverLaPlusGrandeSource(cible, masque: true);
        }

        /// <summary>
        /// Searches the target's children (inactive ones included) for the valid image with the
        /// largest area. If none is found, it tries the target's parent and grandparent in that
        /// order and takes the first valid one.
        /// </summary>
        private static Image TrouverLaPlusGrandeSource(RectTransform cible, bool masque)
        {
            Image[] images = cible.GetComponentsInChildren<Image>(true);
            Image trouvee = null;
            float surfaceTrouvee = 0f;
            float largeurCible = Mathf.Abs(cible.rect.width);
            float hauteurCible = Mathf.Abs(cible.rect.height);

            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (!SourceDeRepliValide(image, largeurCible, hauteurCible, masque))
                {
                    continue;
                }

                // Compared by absolute area; the first image wins a tie because only a strictly
                // larger area replaces it.
                float surface = Mathf.Abs(image.rectTransform.rect.width * image.rectTransform.rect.height);
                if (surface > surfaceTrouvee)
                {
                    trouvee = image;
                    surfaceTrouvee = surface;
                }
            }
            if (trouvee != null)
            {
                return trouvee;
            }

            Transform parent = cible.parent;
            for (int niveau = 0; parent != null && niveau < 2; niveau++, parent = parent.parent)
            {
                Image image = parent.GetComponent<Image>();
                if (SourceDeRepliValide(image, largeurCible, hauteurCible, masque))
                {
                    return image;
                }
            }

            return trouvee;
        }

        /// <summary>
        /// An image qualifies as a fallback source if it has a sprite and is visible, if its sprite
        /// is full (plate) or non-full but resolvable (mask), and if its size is close to the
        /// target's. Example: for a 200x40 target, widths 130..270 and heights 26..54 pass.
        /// </summary>
        private static bool SourceDeRepliValide(Image image, float largeurCible, float hauteurCible, bool masque)
        {
            if (image == null || image.sprite == null || image.color.a <= 0.001f)
            {
                return false;
            }

            bool physiquementRecuite = masque
                ? !UI2FocusPlaqueCatalog.EstPleine(image.sprite)
                    && UI2FocusPlaqueCatalog.Resoudre(image.sprite) != null
                : UI2FocusPlaqueCatalog.EstPleine(image.sprite);
            if (!physiquementRecuite)
            {
                return false;
            }

            Rect rect = image.rectTransform.rect;
            float largeur = Mathf.Abs(rect.width);
            float hauteur = Mathf.Abs(rect.height);
            return largeur >= largeurCible * 0.65f && hauteur >= hauteurCible * 0.65f
                && largeur <= largeurCible * 1.35f && hauteur <= hauteurCible * 1.35f;
        }

        /// <summary>
        /// Shows the edge on a new target: the group is made visible, the edge fades from
        /// transparent to its colour, and an optional sweep runs alongside. Without a usable
        /// sprite, or with legacy rendering, only the markers remain.
        /// </summary>
        private void AnimerEntree()
        {
            animationLisere = UI2Motion.Tuer(animationLisere);
            if (groupe != null)
            {
                groupe.alpha = 1f;
            }

            // Reapplied here so legacy mode also hides the edge that was just configured.
            AppliquerModeVisuel();
            if (AncienRenduEffectif || lisere == null || !sourceCouranteValide)
            {
                if (lisere != null)
                {
                    lisere.enabled = false;
                    lisere.gameObject.SetActive(false);
                }

                return;
            }

            lisere.gameObject.SetActive(true);
            lisere.enabled = true;
            // The colour goes to alpha 0 first so that the fade always starts from invisible.
            Color depart = couleurLisere;
            depart.a = 0f;
            lisere.color = depart;

            float duree = UI2Motion.DureeClaire(0.1f);
            // The sweep runs only on a usable target, outside the underline route, and only when
            // movement is allowed.
            bool balayer = cibleUtilisable && voieCourante != VoieSousLigne
                && UI2Motion.DeplacementAutorise;
            if (materiauLisere != null)
            {
                materiauLisere.SetFloat(SweepPhaseProperty, balayer
                    ? PhaseDeDepartDuBalayage : PhaseHorsBalayage);
            }

            // Without animation the final colour is set directly and the sweep parked in the
            // material is not advanced.
            if (UI2Motion.PoserSansAnimer(duree))
            {
                lisere.color = couleurLisere;
                return;
            }

            animationLisere = UI2Motion.Sequence(gameObject);
            animationLisere.Join(lisere.DOFade(couleurLisere.a, duree)
                .SetEase(Ease.OutCubic));

            if (balayer && materiauLisere != null)
            {
                // The phase is a local captured by the tween, so each sequence starts from the
                // start phase independently.
                float phase = PhaseDeDepartDuBalayage;
                float duureBalayage = UI2Motion.DureeClaire(0.2f);
                animationLisere.Join(DOTween.To(
                    () => phase,
                    valeur =>
                    {
                        phase = valeur;
                        materiauLisere.SetFloat(SweepPhaseProperty, valeur);
                        lisere.SetMaterialDirty();
                    },
                    PhaseDArriveeDuBalayage,
                    duureBalayage)
                    .SetEase(Ease.Linear));
                // Parks the sweep once the sequence ends; a sequence killed before that leaves the
                // parking to the next configuration or hide.
                animationLisere.OnComplete(() =>
                {
                    if (materiauLisere != null)
                    {
                        materiauLisere.SetFloat(SweepPhaseProperty, PhaseHorsBalayage);
                    }
                });
            }
        }

        /// <summary>
        /// Stops animations and hides the edge and the group at once. With effacerLaCible the drawn
        /// bounds are forgotten, so the next target appears without a glide.
        /// </summary>
        private void MasquerImmediatement(bool effacerLaCible)
        {
            animationLisere = UI2Motion.Tuer(animationLisere);
            if (lisere != null)
            {
                lisere.enabled = false;
                lisere.gameObject.SetActive(false);
            }

            if (materiauLisere != null)
            {
                materiauLisere.SetFloat(SweepPhaseProperty, PhaseHorsBalayage);
            }

            if (groupe != null)
            {
                groupe.alpha = 0f;
            }

            if (effacerLaCible)
            {
                bornesAfficheesValides = false;
            }
        }

        /// <summary>
        /// Markers are shown only while the gamepad is active. The edge is only forced off here in
        /// legacy mode; turning it on is left to AnimerEntree.
        /// </summary>
        private void AppliquerModeVisuel()
        {
            bool legacy = AncienRenduEffectif;
            bool manette = UI2Peripherique.ManetteActive;
            if (pastilleGauche != null)
            {
                pastilleGauche.gameObject.SetActive(manette);
            }

            if (pastilleDroite != null)
            {
                pastilleDroite.gameObject.SetActive(manette);
            }

            if (lisere != null && legacy)
            {
                lisere.enabled = false;
                lisere.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Gives the shader the edge rect in screen pixels, from its bottom-left and top-right
        /// corners. Overlay canvases use a null camera, the others their world camera; min and abs
        /// keep a positive size if the axes are flipped.
        /// </summary>
        private void ActualiserRectEcranDuLisere()
        {
            if (lisere == null || materiauLisere == null || canvasCourant == null)
            {
                return;
            }

            Vector3[] coins = coinsPartagesSweep;
            lisere.rectTransform.GetWorldCorners(coins);
            Camera camera = canvasCourant.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvasCourant.worldCamera;
            Vector2 basGauche = RectTransformUtility.WorldToScreenPoint(camera, coins[0]);
            Vector2 hautDroit = RectTransformUtility.WorldToScreenPoint(camera, coins[2]);
            float x = Mathf.Min(basGauche.x, hautDroit.x);
            float y = Mathf.Min(basGauche.y, hautDroit.y);
            materiauLisere.SetVector(ScreenRectProperty, new Vector4(x, y,
                Mathf.Abs(hautDroit.x - basGauche.x), Mathf.Abs(hautDroit.y - basGauche.y)));
            lisere.SetMaterialDirty();
        }

        /// <summary>
        /// Builds the visual tree the first time; afterwards it only moves it under a different
        /// root canvas. It always puts it last among the canvas children and aligns its layer with
        /// the canvas.
        /// </summary>
        private void EnsureVisuel(Canvas canvas)
        {
            Canvas canvasRacine = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            // Same root canvas as before: nothing to rebuild or reparent.
            if (racine != null && canvasCourant == canvasRacine)
            {
                return;
            }

            canvasCourant = canvasRacine;
            var parent = canvasRacine.transform as RectTransform;
            if (racine == null)
            {
                racine = UI2Build.CreateStretchedRect("UI2FocusCursorRacine", parent);
                racine.gameObject.hideFlags = HideFlags.DontSave;
                groupe = racine.gameObject.AddComponent<CanvasGroup>();
                // The group never blocks raycasts or interaction, so the cursor does not take
                // clicks from the UI below it.
                groupe.blocksRaycasts = false;
                groupe.interactable = false;
                groupe.alpha = 0f;

                lisere = UI2Build.CreateImage("Lisere", racine, Color.white);
                lisere.raycastTarget = false;
                RectTransform lisereRect = lisere.rectTransform;
                lisereRect.anchorMin = new Vector2(0.5f, 0.5f);
                lisereRect.anchorMax = new Vector2(0.5f, 0.5f);
                lisereRect.pivot = new Vector2(0.5f, 0.5f);
                materiauLisere = InstancierLeMateriauDuLisere();
                if (materiauLisere != null)
                {
                    lisere.material = materiauLisere;
                }
                // The edge stays hidden until AnimerEntree finds a valid silhouette.
                lisere.enabled = false;
                lisere.gameObject.SetActive(false);

                eclatSousLigne = UI2Build.CreateImage(
                    "EclatSousLigne", lisere.rectTransform, Color.white);
                eclatSousLigne.raycastTarget = false;
                eclatSousLigne.preserveAspect = true;
                eclatSousLigne.type = Image.Type.Simple;
                RectTransform eclatRect = eclatSousLigne.rectTransform;
                eclatRect.anchorMin = new Vector2(0.5f, 0.5f);
                eclatRect.anchorMax = new Vector2(0.5f, 0.5f);
                eclatRect.pivot = new Vector2(0.5f, 0.5f);
                eclatRect.anchoredPosition = Vector2.zero;
                eclatSousLigne.enabled = false;

                pastilleGauche = Pastille("PastilleGauche");
                pastilleDroite = Pastille("PastilleDroite");
                AppliquerModeVisuel();
            }
            else
            {
                // false keeps the local values, and Stretch then refits the container to the new
                // canvas.
                racine.SetParent(parent, false);
                UI2Build.Stretch(racine);
            }

            // Last sibling draws on top of the canvas's other children.
            racine.SetAsLastSibling();
            // The layer is copied recursively so that every visual renders with the canvas's
            // layer.
            AlignerLeLayer(racine.gameObject, parent != null ? parent.gameObject.layer : racine.gameObject.layer);
        }

        /// <summary>
        /// Une instance de matériau par curseur : ses valeurs changent à chaque
        /// pose et ne doivent pas toucher le matériau partagé.
        /// </summary>
        private static Material InstancierLeMateriauDuLisere()
        {
            Material source = UnityEngine.Resources.Load<Material>(MateriauLisereResource);
            if (source == null)
            {
                return null;
            }

            return new Material(source)
            {
                name = source.name + " [Instance curseur]",
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        /// <summary>
        /// The field is cleared and the edge detached before destruction, so nothing keeps using a
        /// destroyed material. Destroy is used in play mode and DestroyImmediate in the editor.
        /// </summary>
        private void DetruireLeMateriauDuLisere()
        {
            Material instance = materiauLisere;
            materiauLisere = null;
            if (instance == null)
            {
                return;
            }

            if (lisere != null)
            {
                lisere.material = null;
            }

            if (Application.isPlaying)
            {
                UnityEngine.Object.Destroy(instance);
            }
            else
            {
                UnityEngine.Object.DestroyImmediate(instance);
            }
        }

        /// <summary>
        /// Gold square sized by curseurTaille and rotated 45 degrees to form a diamond, centred so
        /// that anchoredPosition places its middle.
        /// </summary>
        private RectTransform Pastille(string nom)
        {
            UI2Metrics metrics = UI2Metrics.Current;
            Image pastille = UI2Build.CreateImage(nom, racine, UI2Palette.Current.goldBright);
            pastille.raycastTarget = false;
            RectTransform rect = pastille.rectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(metrics.curseurTaille, metrics.curseurTaille);
            rect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            return rect;
        }

        /// <summary>
        /// Sets the layer on the object and on all of its descendants, depth first.
        /// </summary>
        private static void AlignerLeLayer(GameObject racine, int layer)
        {
            racine.layer = layer;
            Transform transform = racine.transform;
            for (int i = 0; i < transform.childCount; i++)
            {
                AlignerLeLayer(transform.GetChild(i).gameObject, layer);
            }
        }

        /// <summary>
        /// Destroys the cursor immediately, which runs OnDestroy and its cleanup, and also resets
        /// the forced legacy value so tests start from the environment. Errors from the destruction
        /// are ignored.
        /// </summary>
        public static void ResetForTests()
        {
            if (instance == null)
            {
                return;
            }

            try
            {
                UnityEngine.Object.DestroyImmediate(instance.gameObject);
            }
            catch (System.Exception)
            {
            }

            instance = null;
            legacyOverride = null;
        }

        /// <summary>
        /// Null means AncienRenduActif reads the environment variable; true or false overrides it.
        /// </summary>
        private static bool? legacyOverride;
        /// <summary>
        /// Banc visuel uniquement : fixe le rendu ancien sans relire la variable
        /// d'environnement.
        /// </summary>
        public static void OverrideAncienRenduPourLesBancs(bool? actif)
        {
            legacyOverride = actif;
        }
    }
}
