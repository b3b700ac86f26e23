/*
 * Builds a fallback overlay at runtime, with no scene or prefab, and returns the single shared
 * panel. Montrer creates a carrier object with a canvas. Construire then lays out the skeleton: a
 * backdrop, a card, the title, the body and two buttons. After that come the ornament steps in a
 * fixed order: Habiller applies skins, Libeller applies strings and Entrer sets up input and
 * focus. A throw during the skeleton is fatal and latched in a static flag. A throw in an ornament
 * step is logged once and leaves a plain but usable panel. Start borrows fonts from a prefab
 * loaded asynchronously, and Update fades the panel in and keeps keyboard and pad focus inside it.
 */
using System;
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Ecran de secours posé quand le menu n'a pas pu s'ouvrir au boot.
    ///
    /// Il se construit lui-même, sans scène ni préfabriqué, et propose deux gestes :
    /// Reessayer relance le boot par le rappel fourni, Quitter ferme le jeu.
    /// Il ne s'efface que par Retirer.
    /// </summary>
    public sealed class UI2SecoursDeBoot : MonoBehaviour
    {
        /// <summary>
        /// Prefix shared by every log line this panel writes, so its messages can be filtered
        /// together.
        /// </summary>
        public const string Tag = "UI2_SECOURS_DE_BOOT";
        public const string NomDuPorteur = "UI2SecoursDeBoot";

        /// <summary>
        /// Used as the overlay canvas sortingOrder, so this panel draws above any overlay canvas
        /// with a lower order.
        /// </summary>
        public const int OrdreDeTri = 32100;

        /// <summary>
        /// Localization term keys, passed to UI2Build.CreateText in Construire and Geste together
        /// with an English text.
        /// </summary>
        public const string TermeTitre = "ui2_secours_boot_titre";
        public const string TermeCorps = "ui2_secours_boot_corps";
        public const string TermeReessayer = "ui2_prep_reessayer";
        public const string TermeQuitter = "ui2_prep_quitter";

        /// <summary>
        /// Card size in reference-resolution units; text boxes inside it are 944 - 128 = 816 wide.
        /// </summary>
        public const float LargeurDeCarte = 944f;
        public const float HauteurDeCarte = 410f;

        /// <summary>
        /// Seconds of unscaled time after posing after which the panel reveals itself even if the
        /// font load has not ended.
        /// </summary>
        public const float AttenteMaximaleDesPolices = 0.5f;

        public const float CibleTactileMinimaleDp = 48f;

        /// Coutures de montage, dans l'ordre : voir SondeDeMontagePourLesBancs.
        public const string EtapeSquelette = "squelette";
        /// <summary>
        /// EtapePeaux is probed once per Peau call: five times when the card, both rings and both
        /// pills exist.
        /// </summary>
        public const string EtapePeaux = "peaux";
        public const string EtapeLibelles = "libelles";
        public const string EtapeEntree = "entree";
        public const string EtapePolices = "polices";

        /// <summary>
        /// montageImpossible is set when building the skeleton throws, and only
        /// ReinitialiserPourLesBancs clears it again.
        /// </summary>
        static UI2SecoursDeBoot instance;
        static bool montageImpossible;

        /// Banc de montage uniquement : appelée à chaque étape du montage avec le nom
        /// de l'étape. Ne pas utiliser ailleurs.
        public static Action<string> SondeDeMontagePourLesBancs;

        /// <summary>
        /// Marked NonSerialized so Unity does not serialize the cause or the callback; both are set
        /// only from code.
        /// </summary>
        [NonSerialized] string cause;
        [NonSerialized] Action reessayer;

        CanvasGroup groupe;
        Image fond;
        Image surfaceDeCarte;
        TextMeshProUGUI titre;
        TextMeshProUGUI corps;
        UI2SecoursDeBootGeste boutonReessayer;
        UI2SecoursDeBootGeste boutonQuitter;
        TextMeshProUGUI libelleReessayer;
        TextMeshProUGUI libelleQuitter;
        /// <summary>
        /// Holds whatever AssurerLEventSystem returned; Retirer destroys it with the panel, and the
        /// pose log reads null as an already existing EventSystem.
        /// </summary>
        GameObject eventSystemCree;
        /// <summary>
        /// Guards RelacherLePointeur so UI2Menus is released at most once for each hold, even
        /// though both Retirer and OnDestroy call it.
        /// </summary>
        bool tientLePointeur;
        /// <summary>
        /// Latches after the first ornament failure, so later failures on the same panel write no
        /// further error line.
        /// </summary>
        bool ornementEnPanneDit;

        /// <summary>
        /// poseA is the unscaled time at build; revelationA stays -1 until the reveal and then
        /// keeps the reveal time.
        /// </summary>
        float poseA;
        float revelationA = -1f;
        bool policesFinies;

        public static UI2SecoursDeBoot Instance => instance;
        public static bool EstPose => instance != null;
        public static bool MontageImpossible => montageImpossible;

        public string Cause => cause;
        public Button BoutonReessayer => boutonReessayer;
        public Button BoutonQuitter => boutonQuitter;
        public TextMeshProUGUI Titre => titre;
        public TextMeshProUGUI Corps => corps;
        public bool TientLePointeur => tientLePointeur;
        public bool EstRevele => revelationA >= 0f;

        /// Pose le panneau s'il ne l'est pas. Renvoie null quand le montage, lui non
        /// plus, n'aboutit pas : l'appelant n'a alors plus rien — secours perdu — et
        /// ne doit surtout pas le rappeler en boucle.
        public static UI2SecoursDeBoot Montrer(string cause, Action reessayer)
        {
            // When a panel is already posed, only its cause and callback are replaced; Reessayer
            // reads the field, so the existing Retry button calls the new callback.
            if (instance != null)
            {
                instance.cause = cause;
                instance.reessayer = reessayer;
                return instance;
            }
            // Once a skeleton build has failed, later calls return null at once instead of trying
            // again.
            if (montageImpossible) return null;

            GameObject porteur = null;
            try
            {
                // The components are added at creation so Construire can fetch them with
                // GetComponent instead of adding them.
                porteur = new GameObject(NomDuPorteur, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler),
                    typeof(GraphicRaycaster), typeof(CanvasGroup));
                instance = Construire(porteur, cause, reessayer);
            }
            catch (Exception e)
            {
                // instance is assigned only when Construire returns, so on failure it stays null;
                // any partly built panel is destroyed together with the carrier.
                montageImpossible = true;
                Detruire(porteur);
                Debug.LogError($"[BBBUI2] {Tag} montage=echoue etape=squelette type={e.GetType().Name}" +
                    $" message={e.Message} cause={cause} orphelin=aucun tentative=unique" +
                    " consequence=aucun-ecran-de-secours-ce-qui-est-dessous-reste");
                return null;
            }

            // Each of these steps catches its own exceptions, so the panel is returned even if
            // skins, strings or input setup fail.
            instance.Habiller();
            instance.Libeller();
            instance.Entrer();
            Debug.LogWarning($"[BBBUI2] {Tag} pose=1 cause={cause} ordre={OrdreDeTri}" +
                $" eventsystem={(instance.eventSystemCree != null ? "cree" : "existant")}" +
                $" pointeur={(instance.tientLePointeur ? "tenu" : "absent")}" +
                $" reference={Cote(instance.ReferenceDuScaler)} consequence=jamais-le-menu-legacy");
            return instance;
        }

        public static void Retirer(string issue)
        {
            // The static is cleared before destroying because Destroy is deferred in play mode;
            // EstPose turns false at once and a second Retirer does nothing.
            var actuel = instance;
            instance = null;
            if (actuel == null) return;
            Debug.Log($"[BBBUI2] {Tag} retire=1 issue={issue} cause={actuel.cause}");
            // The pointer is released explicitly here; the later OnDestroy call then finds
            // tientLePointeur false and does nothing.
            actuel.RelacherLePointeur();
            // Destroys an EventSystem only when AssurerLEventSystem returned one for this panel;
            // an existing one is left alone.
            Detruire(actuel.eventSystemCree);
            Detruire(actuel.gameObject);
        }

        public void Reessayer()
        {
            Debug.Log($"[BBBUI2] {Tag} geste=reessayer cause={cause}");
            // With a null callback the button only logs the gesture.
            reessayer?.Invoke();
        }

        public void Quitter()
        {
            Debug.Log($"[BBBUI2] {Tag} geste=quitter cause={cause}");
            UI2TitleScreen.QuitterLeJeu();
        }

        /// Repli sur la référence de construction si l'échelle courante n'est pas lisible.
        public static Vector2 ReferenceDuScalerCourante()
        {
            // Read by Construire; if reading the current scale throws, the build-time reference
            // resolution is used instead.
            try
            {
                return UI2Echelle.ReferenceCourante;
            }
            catch (Exception)
            {
                return UI2Build.ReferenceResolution;
            }
        }

        public Vector2 ReferenceDuScaler
        {
            get
            {
                // Reads the actual scaler on this object, or zero when it is missing; the pose log
                // prints it through Cote.
                var scaler = GetComponent<CanvasScaler>();
                return scaler != null ? scaler.referenceResolution : Vector2.zero;
            }
        }

        /// Opacité du voile à l'instant donné — fonction pure, testable au banc.
        /// Le panneau se révèle quand les polices sont prêtes ou après l'attente
        /// maximale ; il ne s'efface que par Retirer.
        public static float OpaciteALInstant(float maintenant, float poseA, bool policesFinies, ref float revelationA)
        {
            // The reveal latches once: on the first call where fonts are done or 0.5 s have
            // passed, revelationA becomes now and is never moved again. For example, with poseA =
            // 10 and fonts still loading, a call at 10.5 sets revelationA = 10.5.
            if (revelationA < 0f && (policesFinies || maintenant - poseA >= AttenteMaximaleDesPolices))
                revelationA = maintenant;
            // Before the reveal the panel is fully transparent.
            if (revelationA < 0f) return 0f;
            // After the reveal, opacity is the complement of the boot veil's alpha curve over 0.4
            // s, measured from the reveal time.
            return 1f - UI2VoileDeBoot.AlphaAuTemps(maintenant - revelationA, 0.4f);
        }

        static UI2SecoursDeBoot Construire(GameObject porteur, string cause, Action reessayer)
        {
            // The layer is changed only when ResolveMenuLayer returns a non-negative layer;
            // otherwise the default stays.
            int calque = UI2Build.ResolveMenuLayer();
            if (calque >= 0) porteur.layer = calque;
            // DontDestroyOnLoad is applied only in play mode, so the panel survives scene loads
            // there.
            if (Application.isPlaying) DontDestroyOnLoad(porteur);

            var canvas = porteur.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = OrdreDeTri;

            var scaler = porteur.GetComponent<CanvasScaler>();
            // ScaleWithScreenSize with Expand keeps the whole reference area visible on any aspect
            // ratio.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Live pour le secours lui-même : il doit s'adapter à la surface réelle.
            scaler.referenceResolution = ReferenceDuScalerCourante();
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            scaler.referencePixelsPerUnit = 100f;

            var panneau = porteur.AddComponent<UI2SecoursDeBoot>();
            panneau.cause = cause;
            panneau.reessayer = reessayer;

            panneau.groupe = porteur.GetComponent<CanvasGroup>();
            panneau.poseA = Time.unscaledTime;
            // In play mode the panel starts transparent and Update fades it in. Outside play mode,
            // Start and Update do not run for this component, so it is shown, revealed at time 0
            // and treated as having its fonts at once.
            if (Application.isPlaying)
            {
                panneau.groupe.alpha = 0f;
            }
            else
            {
                panneau.groupe.alpha = 1f;
                panneau.revelationA = 0f;
                panneau.policesFinies = true;
            }

            var racine = (RectTransform)porteur.transform;

            // A full-screen backdrop that receives raycasts, so clicks and taps do not reach
            // anything drawn below the panel.
            panneau.fond = UI2Build.CreateImage("Fond", racine, UI2VoileDeBoot.CouleurDuVoile);
            UI2Build.Stretch(panneau.fond.rectTransform);
            panneau.fond.raycastTarget = true;

            var carte = UI2Build.CreateRect("Carte", racine);
            UI2Build.SetAnchoredBox(carte, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(LargeurDeCarte, HauteurDeCarte));
            panneau.surfaceDeCarte = carte.gameObject.AddComponent<Image>();
            panneau.surfaceDeCarte.color = Color.white;
            // The card ignores raycasts, so presses on it outside the buttons fall through to the
            // backdrop.
            panneau.surfaceDeCarte.raycastTarget = false;
            // Still inside Construire: if the probe throws here, the whole build counts as a
            // failed skeleton and latches montageImpossible.
            Sonder(EtapeSquelette);

            // Leaves a 64-unit margin on each side of the 944-wide card.
            const float largeurTexte = LargeurDeCarte - 128f;

            panneau.titre = UI2Build.CreateText("Titre", carte, TermeTitre, "THE MENU COULDN'T OPEN", 56f,
                UI2Clair.Encre, TextAlignmentOptions.Center);
            UI2Build.SetAnchoredBox(panneau.titre.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -72f), new Vector2(largeurTexte, 72f));
            // The title shrinks between 56 and 36 instead of wrapping onto a second line.
            panneau.titre.enableAutoSizing = true;
            panneau.titre.fontSizeMin = 36f;
            panneau.titre.fontSizeMax = 56f;
            panneau.titre.enableWordWrapping = false;

            panneau.corps = UI2Build.CreateText("Corps", carte, TermeCorps,
                "Try again. If it keeps happening, quit the game and start it again.", 26f,
                UI2Clair.EncreDouce, TextAlignmentOptions.Center);
            UI2Build.SetAnchoredBox(panneau.corps.rectTransform, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -184f), new Vector2(largeurTexte, 96f));
            panneau.corps.enableWordWrapping = true;

            const float largeurDuGeste = 218f;
            const float hauteurDuGeste = 109f;
            // Both buttons hang from the card's bottom centre at x = ±218. Being 380 wide, their
            // centres 436 apart leave a 56-unit gap between them.
            panneau.boutonReessayer = Geste("BoutonReessayer", carte, TermeReessayer, "RETRY",
                UI2Surface.Preset.PiluleJaune, new Vector2(-largeurDuGeste, hauteurDuGeste), out panneau.libelleReessayer);
            panneau.boutonQuitter = Geste("BoutonQuitter", carte, TermeQuitter, "QUIT THE GAME",
                UI2Surface.Preset.Pilule, new Vector2(largeurDuGeste, hauteurDuGeste), out panneau.libelleQuitter);

            // With Explicit navigation, only right from Retry and only left from Quit lead
            // anywhere, so directional input never leaves the pair.
            var versDroite = new Navigation { mode = Navigation.Mode.Explicit, selectOnRight = panneau.boutonQuitter };
            var versGauche = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = panneau.boutonReessayer };
            panneau.boutonReessayer.navigation = versDroite;
            panneau.boutonQuitter.navigation = versGauche;

            panneau.boutonReessayer.onClick.AddListener(panneau.Reessayer);
            panneau.boutonQuitter.onClick.AddListener(panneau.Quitter);
            return panneau;
        }

        static UI2SecoursDeBootGeste Geste(string nom, RectTransform carte, string terme, string repli,
            UI2Surface.Preset peau, Vector2 position, out TextMeshProUGUI libelle)
        {
            // The button root is 380×90; the ring at 404×114 sticks out 12 units on every side
            // behind the pill.
            var racine = UI2Build.CreateRect(nom, carte);
            UI2Build.SetAnchoredBox(racine, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), position,
                new Vector2(380f, 90f));

            // Anneau de focus derrière la pilule, masqué tant que le geste n'est pas sélectionné.
            var anneau = UI2Build.CreateRect("Anneau", racine);
            UI2Build.SetAnchoredBox(anneau, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(404f, 114f));
            var teinteDeLAnneau = anneau.gameObject.AddComponent<Image>();
            teinteDeLAnneau.color = Color.white;
            teinteDeLAnneau.raycastTarget = false;
            // The ring starts hidden; UI2SecoursDeBootGeste.DoStateTransition shows it while the
            // button is selected.
            anneau.gameObject.SetActive(false);

            var contenu = UI2Build.CreateStretchedRect("Pilule", racine);
            var teinte = contenu.gameObject.AddComponent<Image>();
            teinte.color = Color.white;
            // The pill image is the button's target graphic and takes raycasts, so presses on it
            // reach the button.
            teinte.raycastTarget = true;

            var bouton = racine.gameObject.AddComponent<UI2SecoursDeBootGeste>();
            bouton.targetGraphic = teinte;
            // Transition is None because the visual state is driven through UI2Surface in the
            // overridden DoStateTransition.
            bouton.transition = Selectable.Transition.None;
            bouton.Anneau = anneau.gameObject;
            bouton.PresetDeLaPeau = peau;

            libelle = UI2Build.CreateText("Libelle", contenu, terme, repli, 40f, UI2Clair.Encre,
                TextAlignmentOptions.Center);
            UI2Build.Stretch(libelle.rectTransform);
            // The label fills the pill minus 24 units on each side and shrinks from 40 to 28
            // instead of wrapping.
            libelle.enableAutoSizing = true;
            libelle.fontSizeMin = 28f;
            libelle.fontSizeMax = 40f;
            libelle.enableWordWrapping = false;
            libelle.margin = new Vector4(24f, 0f, 24f, 0f);
            return bouton;
        }

        /// Appelé une seule fois : la carte, chaque pilule et chaque anneau reçoivent
        /// leur propre peau.
        void Habiller()
        {
            // Only the card passes a radius (28); the pills and rings keep the default -1, which
            // leaves rayonElement untouched.
            Peau(surfaceDeCarte, UI2Surface.Preset.Infobulle, enPilule: false, rayon: 28f);
            HabillerLeGeste(boutonReessayer);
            HabillerLeGeste(boutonQuitter);
        }

        void HabillerLeGeste(UI2SecoursDeBootGeste geste)
        {
            if (geste == null) return;
            // The ring's skin is kept in PeauDeLAnneau; MarqueDeSelectionActive is true only when
            // both the ring and its skin exist.
            if (geste.Anneau != null) geste.PeauDeLAnneau = Peau(geste.Anneau.GetComponent<Image>(), UI2Surface.Preset.AnneauFocus, enPilule: true);
            geste.Peau = Peau(geste.targetGraphic as Image, geste.PresetDeLaPeau, enPilule: true);
            // Sets the Normal state right away, since no state transition may have run yet on a
            // freshly skinned button.
            if (geste.Peau != null) geste.Peau.PoserLEtat(UI2Relief.Etat.Normal);
        }

        UI2Surface Peau(Image image, UI2Surface.Preset preset, bool enPilule, float rayon = -1f)
        {
            // With no image there is no skin; callers keep a null skin and the button works
            // without one.
            if (image == null) return null;
            try
            {
                // The probe sits inside the try, so a throwing probe is reported as an ornament
                // failure rather than ending the build.
                Sonder(EtapePeaux);
                var surface = image.GetComponent<UI2Surface>();
                // Reuses an existing UI2Surface on the image instead of adding a second one.
                if (surface == null) surface = image.gameObject.AddComponent<UI2Surface>();
                if (rayon >= 0f) surface.rayonElement = rayon;
                surface.PoserLePreset(preset, enPilule);
                return surface;
            }
            catch (Exception exception)
            {
                DireLaPanneDUnOrnement(EtapePeaux, exception);
                return null;
            }
        }

        void Libeller()
        {
            try
            {
                Sonder(EtapeLibelles);
                // Applies localized strings to the panel's whole hierarchy in one call.
                UI2Strings.Apply(gameObject);
            }
            catch (Exception exception)
            {
                DireLaPanneDUnOrnement(EtapeLibelles, exception);
            }
        }

        void Entrer()
        {
            // The EventSystem and input setup run only in play mode, but the pointer hold is
            // registered in both modes.
            if (Application.isPlaying)
            {
                try
                {
                    // Le panneau s'assure lui-même d'un EventSystem pour recevoir ses gestes.
                    Sonder(EtapeEntree);
                    eventSystemCree = UI2PreparationDeBoot.AssurerLEventSystem();
                    UI2PreparationDeBoot.ArmerLEntree();
                }
                catch (Exception exception)
                {
                    DireLaPanneDUnOrnement(EtapeEntree, exception);
                }
            }
            UI2Menus.TenirLePointeur(this);
            tientLePointeur = true;

            // Outside play mode revelationA is already 0, so focus is taken now; in play mode
            // Update takes it after the reveal.
            if (EstRevele) GarderLeFocus();
        }

        void RelacherLePointeur()
        {
            if (!tientLePointeur) return;
            tientLePointeur = false;
            UI2Menus.RelacherLePointeur(this);
        }

        void DireLaPanneDUnOrnement(string etape, Exception exception)
        {
            // Only the first ornament failure of a panel is logged, so a cascade produces a single
            // error line.
            if (ornementEnPanneDit) return;
            ornementEnPanneDit = true;
            Debug.LogError($"[BBBUI2] {Tag} ornement=echoue etape={etape}" +
                $" type={exception.GetType().Name} message={exception.Message} cause={cause}" +
                " consequence=ecran-de-secours-sobre-mais-utilisable");
        }

        static void Sonder(string etape)
        {
            // Does nothing when no test bench has set a probe.
            SondeDeMontagePourLesBancs?.Invoke(etape);
        }

        IEnumerator Start()
        {
            // Les polices du jeu sont prises sur le préfabriqué de préparation du boot.
            ResourceRequest demande = null;
            try
            {
                // If creating the request throws, demande stays null and the panel keeps its
                // default fonts.
                demande = Resources.LoadAsync<GameObject>("UI2/Prefabs/UI2PreparationContenuModal");
            }
            catch (Exception exception)
            {
                DireLaPanneDUnOrnement(EtapePolices, exception);
            }
            // Le panneau ne se révèle qu'une fois ce chargement clos, ou après l'attente maximale.
            try
            {
                while (demande != null && !demande.isDone) yield return null;
            }
            finally
            {
                policesFinies = true;
            }
            // Without a request there are no fonts to borrow, so the coroutine ends here.
            if (demande == null) yield break;
            try
            {
                Sonder(EtapePolices);
                PrendreLesPolicesDuBoot(demande.asset as GameObject);
            }
            catch (Exception exception)
            {
                DireLaPanneDUnOrnement(EtapePolices, exception);
            }
        }

        void PrendreLesPolicesDuBoot(GameObject prefab)
        {
            // A missing prefab, or one without UI2PreparationContenuModal, leaves the default
            // fonts and writes one warning.
            var repere = prefab != null ? prefab.GetComponent<UI2PreparationContenuModal>() : null;
            if (repere == null)
            {
                Debug.LogWarning($"[BBBUI2] {Tag} polices=defaut cause=prefab-de-preparation-absent");
                return;
            }

            // The title takes the prefab's title font and the body takes its body font. Both
            // buttons take the font of the main button's label, or the title font when that label
            // is missing.
            var polices = repere.titre != null ? repere.titre.font : null;
            var corpsDuRepere = repere.corps != null ? repere.corps.font : null;
            var libelleDuRepere = repere.boutonPrincipal != null
                ? repere.boutonPrincipal.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            var araban = libelleDuRepere != null ? libelleDuRepere.font : polices;

            PoserLaPolice(titre, polices);
            PoserLaPolice(corps, corpsDuRepere);
            PoserLaPolice(libelleReessayer, araban);
            PoserLaPolice(libelleQuitter, araban);
        }

        static void PoserLaPolice(TextMeshProUGUI texte, TMP_FontAsset police)
        {
            // A null label or font is skipped. The shared material is set from the font so the
            // text renders with that font's own atlas material.
            if (texte == null || police == null) return;
            texte.font = police;
            texte.fontSharedMaterial = police.material;
        }

        void Update()
        {
            // Runs on unscaled time, so a zero timeScale does not stall the fade; alpha is written
            // only when it changes.
            var opacite = OpaciteALInstant(Time.unscaledTime, poseA, policesFinies, ref revelationA);
            if (groupe != null && !Mathf.Approximately(groupe.alpha, opacite)) groupe.alpha = opacite;
            if (EstRevele) GarderLeFocus();
        }

        void GarderLeFocus()
        {
            var systeme = EventSystem.current;
            if (systeme == null || boutonReessayer == null) return;
            var courant = systeme.currentSelectedGameObject;
            // Focus stays on an active object inside the panel. Otherwise, for example after a
            // click on the backdrop clears the selection, the next call moves it back to Retry.
            if (courant != null && courant.activeInHierarchy && courant.transform.IsChildOf(transform)) return;
            systeme.SetSelectedGameObject(boutonReessayer.gameObject);
        }

        void OnDestroy()
        {
            RelacherLePointeur();
            // Clears the static only if it still points at this panel, so destroying an older
            // panel does not drop a newer one.
            if (ReferenceEquals(instance, this)) instance = null;
        }

        static void Detruire(GameObject objet)
        {
            if (objet == null) return;
            // Deactivated first so the object stops drawing and taking input now, even though
            // Destroy in play mode only takes effect at the end of the frame.
            objet.SetActive(false);
            if (Application.isPlaying) Destroy(objet);
            else DestroyImmediate(objet);
        }

        /// <summary>
        /// Formats a size with at most one decimal in invariant culture: (1920, 1080.5) becomes
        /// "1920x1080.5".
        /// </summary>
        static string Cote(Vector2 reference) =>
            reference.x.ToString("0.#", CultureInfo.InvariantCulture) + "x" +
            reference.y.ToString("0.#", CultureInfo.InvariantCulture);

        /// Banc de montage uniquement entre deux montages simulés : jamais en scène.
        public static void ReinitialiserPourLesBancs()
        {
            // Between simulated builds, removes any panel, clears the failure latch and the probe
            // so the next build starts fresh.
            Retirer("banc");
            montageImpossible = false;
            SondeDeMontagePourLesBancs = null;
        }
    }

    /// <summary>
    /// A Button whose look is driven by UI2Surface states, with a focus ring shown while it holds
    /// the selection.
    /// </summary>
    internal sealed class UI2SecoursDeBootGeste : Button, IUI2MarqueDeSelectionLocale
    {
        public UI2Surface Peau;
        public UI2Surface.Preset PresetDeLaPeau;
        public GameObject Anneau;
        public UI2Surface PeauDeLAnneau;

        public bool MarqueDeSelectionActive =>
            Anneau != null && PeauDeLAnneau != null;

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            base.DoStateTransition(state, instant);
            if (Peau != null) Peau.PoserLEtat(EtatDeLaPeau(state));
            // The ring shows when the button is Selected, or when it is Pressed while also being
            // the EventSystem's current selection. A press on a button that is not selected shows
            // no ring.
            var enClic = state == SelectionState.Selected || (state == SelectionState.Pressed && EstLaSelection());
            if (Anneau != null && Anneau.activeSelf != enClic) Anneau.SetActive(enClic);
        }

        /// <summary>
        /// Selected and Normal both map to the Normal skin; only the ring marks the selection.
        /// </summary>
        static UI2Relief.Etat EtatDeLaPeau(SelectionState state)
        {
            switch (state)
            {
                case SelectionState.Highlighted: return UI2Relief.Etat.Survol;
                case SelectionState.Pressed: return UI2Relief.Etat.Presse;
                case SelectionState.Disabled: return UI2Relief.Etat.Desactive;
                default: return UI2Relief.Etat.Normal;
            }
        }

        bool EstLaSelection()
        {
            var systeme = EventSystem.current;
            return systeme != null && systeme.currentSelectedGameObject == gameObject;
        }
    }
}
