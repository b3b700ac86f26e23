#nullable disable
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Garde visible le champ de saisie actif quand le clavier logiciel
    /// s’ouvre. On mesure la hauteur du clavier, puis on fait monter l’écran
    /// qui contient le champ juste assez pour que celui-ci passe au-dessus.
    /// L’écran reprend sa place quand aucun champ n’a plus le focus.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    [DisallowMultipleComponent]
    public sealed class UI2ClavierMobile : MonoBehaviour
    {
        public const string Tag = "UI2_CLAVIER_MOBILE";
        public const string ObjectName = "UI2ClavierMobile";
        public const float VitesseDeSuivi = 16f;
        /// <summary>Marge, en unités du canvas, entre le champ et le haut du clavier.</summary>
        public const float MargeAuDessusDuClavier = 16f;
        /// <summary>Part de l’écran supposée masquée quand le système ne donne pas la hauteur du clavier.</summary>
        public const float FractionDeRepliSansEmprise = 0.5f;

        static UI2ClavierMobile instance;
        /// <summary>
        /// Conversion factor from canvas units to screen pixels, re-measured on each Mesurer call;
        /// starts at 1 so Poser never divides by zero before the first measurement.
        /// </summary>
        float pixelsParUnite = 1f;

        RectTransform ecranDecale;
        /// <summary>
        /// Resting Y of the shifted screen's anchoredPosition, captured when it is taken over;
        /// Rendre puts it back exactly.
        /// </summary>
        float yDeBase;
        /// <summary>
        /// Current rise in screen pixels, eased toward the wanted value each frame; zero whenever
        /// no screen is shifted.
        /// </summary>
        float decalagePx;

        // Dernier champ journalisé : on ne relève qu’une fois par champ.
        TMP_InputField champDuReleve;

        public static bool ForcePourBanc { get; private set; }
        public static float HauteurSimuleePx { get; private set; }

        /// <summary>
        /// Doit-on compenser le clavier à cette image ? Oui en saisie tactile,
        /// ou quand la bascule de développement du banc d’essais le simule.
        /// </summary>
        public static bool Servi => UI2PointerDriver.ToucherServi || (ForcePourBanc && UI2Dev.IsEnabled);

        public static UI2ClavierMobile Instance => instance;
        public RectTransform EcranDecale => ecranDecale;
        public float DecalagePx => decalagePx;

        /// <summary>
        /// Lazily creates the single persistent instance, only in play mode; outside play mode it
        /// returns null so nothing is left in an edited scene.
        /// </summary>
        public static UI2ClavierMobile EnsureInstance()
        {
            if (instance != null) return instance;
            if (!Application.isPlaying) return null;
            var go = new GameObject(ObjectName) { hideFlags = HideFlags.DontSave };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<UI2ClavierMobile>();
            return instance;
        }

        // ------------------------------------------------------------- Banc.

        public static void SimulerPourBanc(bool actif, float hauteurPx)
        {
            if (!UI2Dev.IsEnabled) return;
            ForcePourBanc = actif;
            // A negative simulated height is clamped to zero, and turning the simulation off
            // always clears it.
            HauteurSimuleePx = actif ? Mathf.Max(0f, hauteurPx) : 0f;
            if (actif) EnsureInstance();
        }

        // ------------------------------------------------------- Le champ.

        /// <summary>
        /// Masque la ligne de saisie native du clavier mobile sur chaque champ
        /// sous la racine, et garde le texte saisi à l’échappement.
        /// </summary>
        public static void PreparerLesChamps(Component racine)
        {
            if (racine == null || !Servi) return;
            foreach (var champ in racine.GetComponentsInChildren<TMP_InputField>(true)) Preparer(champ);
        }

        /// <summary>Comme ci-dessus, sans les champs situés sous les transforms exclus.</summary>
        public static void PreparerLesChamps(Component racine, System.Collections.Generic.IList<Transform> exclus)
        {
            if (racine == null || !Servi) return;
            // With no exclusions the plain overload is used, so both paths prepare the same
            // fields.
            if (exclus == null || exclus.Count == 0) { PreparerLesChamps(racine); return; }
            var champs = new System.Collections.Generic.List<TMP_InputField>();
            UI2ContratsDOuverture.Relever(racine, exclus, champs);
            for (int i = 0; i < champs.Count; i++) Preparer(champs[i]);
        }

        public static void Preparer(TMP_InputField champ)
        {
            if (champ == null) return;
            // Hiding the native input line and keeping the typed text on escape apply per field,
            // so each one must be prepared.
            champ.shouldHideMobileInput = true;
            champ.restoreOriginalTextOnEscape = false;
        }

        // -------------------------------------------------- Le calcul pur.

        /// <summary>
        /// De combien monter l’image pour que le bas du champ passe au-dessus
        /// du clavier. En remontant trop, le haut du champ ou son libellé
        /// au-dessus peut sortir de l’écran : la montée est donc plafonnée
        /// pour que tout le champ reste visible.
        /// </summary>
        public static float DecalageVoulu(float basDuChampPx, float hautDuChampPx,
            float clavierPx, float margePx, float hauteurEcranPx)
        {
            // No keyboard means no rise, even if the field sits low.
            if (clavierPx <= 0f) return 0f;
            // Example: keyboard 800 px, margin 40 px, field bottom at 300 px gives a needed rise
            // of 540 px.
            float necessaire = clavierPx + margePx - basDuChampPx;
            if (necessaire <= 0f) return 0f;
            // Example: screen 1920 px, margin 40 px, field top at 1700 px caps the rise at 180 px,
            // so the field top stays on screen; the cap is never negative.
            float plafond = Mathf.Max(0f, hauteurEcranPx - margePx - hautDuChampPx);
            return Mathf.Min(necessaire, plafond);
        }

        /// <summary>
        /// Hauteur du clavier, en pixels de l’écran. Quand le clavier est
        /// visible sans que le système en donne la hauteur, on suppose qu’il
        /// masque la moitié de l’écran.
        /// </summary>
        public static float HauteurDuClavierPx()
        {
            if (ForcePourBanc && UI2Dev.IsEnabled) return HauteurSimuleePx;
            if (!TouchScreenKeyboard.isSupported) return 0f;
            if (!TouchScreenKeyboard.visible) return 0f;
            float mesuree = TouchScreenKeyboard.area.height;
            // Some platforms report visible with an empty area; half the screen height is then
            // assumed, e.g. 960 px on a 1920 px screen.
            return mesuree > 0f ? mesuree : Screen.height * FractionDeRepliSansEmprise;
        }

        /// <summary>
        /// Journalise, une fois par champ, la zone que le système déclare pour
        /// le clavier et le décalage voulu.
        /// </summary>
        private void JournaliserLeReleve(TMP_InputField champ, float clavierPx, float vouluPx, bool decalable)
        {
            // Losing the keyboard or the focus clears the memory, so the same field is logged
            // again on its next use.
            if (clavierPx <= 0f || champ == null)
            {
                champDuReleve = null;
                return;
            }
            if (champDuReleve == champ) return;
            champDuReleve = champ;
            var zone = TouchScreenKeyboard.isSupported ? TouchScreenKeyboard.area : new Rect();
            Debug.Log($"[BBBUI2] {Tag} releve champ={champ.name} zone={zone.x:F0},{zone.y:F0},{zone.width:F0}x{zone.height:F0} visible={(TouchScreenKeyboard.isSupported && TouchScreenKeyboard.visible ? 1 : 0)} clavier={clavierPx:F0} ecran={Screen.width}x{Screen.height} voulu={vouluPx:F0} decalable={(decalable ? 1 : 0)} simule={(ForcePourBanc && UI2Dev.IsEnabled ? 1 : 0)}");
        }

        void LateUpdate()
        {
            // Outside touch input, any rise is undone at once instead of being eased back.
            if (!Servi) { Rendre(journal: true); return; }
            var champ = ChampSelectionne();
            if (champ != null)
            {
                Preparer(champ);
                // Masque la ligne de saisie native au-dessus du clavier.
                TouchScreenKeyboard.hideInput = true;
            }
            float clavier = HauteurDuClavierPx();
            RectTransform cible = null;
            float voulu = 0f;
            // Only a focused field with a keyboard on screen gives a target; otherwise the target
            // stays null and Suivre eases the rise back to zero.
            if (champ != null && champ.isFocused && clavier > 0f)
            {
                // The screen that moves is the nearest UI2MenuBase above the field; a field
                // outside any menu is never shifted.
                var menu = champ.GetComponentInParent<UI2MenuBase>();
                if (menu != null) cible = menu.transform as RectTransform;
                if (cible != null) voulu = Mesurer(champ, cible, clavier);
            }
            JournaliserLeReleve(champ != null && champ.isFocused ? champ : null, clavier, voulu, cible != null);
            Suivre(cible, voulu, Time.unscaledDeltaTime);
        }

        static TMP_InputField ChampSelectionne()
        {
            var eventSystem = EventSystem.current;
            var go = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            return go != null ? go.GetComponent<TMP_InputField>() : null;
        }

        float Mesurer(TMP_InputField champ, RectTransform cible, float clavierPx)
        {
            var rectChamp = champ.transform as RectTransform;
            var canvas = cible.GetComponentInParent<Canvas>();
            // Without a parent the anchoredPosition scale cannot be measured, so no rise is asked.
            if (rectChamp == null || canvas == null || cible.parent == null) return 0f;
            canvas = canvas.rootCanvas;
            // In overlay mode the camera must be null for WorldToScreenPoint to return screen
            // pixels.
            var cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

            // Un point distant d’une unité mesure l’échelle du repère parent,
            // donc celle de l’anchoredPosition de l’écran déplacé.
            var rap = cible.parent;
            float pixels = RectTransformUtility.WorldToScreenPoint(cam,
                rap.TransformPoint(Vector3.up)).y
                - RectTransformUtility.WorldToScreenPoint(cam,
                rap.TransformPoint(Vector3.zero)).y;
            // A zero or flipped scale would make the rise explode in Poser, so no rise is asked.
            if (pixels <= 0.0001f) return 0f;
            pixelsParUnite = pixels;

            var coins = new Vector3[4];
            rectChamp.GetWorldCorners(coins);
            float bas = float.MaxValue, haut = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                float y = RectTransformUtility.WorldToScreenPoint(cam, coins[i]).y;
                bas = Mathf.Min(bas, y);
                haut = Mathf.Max(haut, y);
            }

            // Retire la montée déjà appliquée pour mesurer le champ à sa place de repos.
            float decalageActuel = cible == ecranDecale ? decalagePx : 0f;
            return DecalageVoulu(bas - decalageActuel, haut - decalageActuel,
                clavierPx, MargeAuDessusDuClavier * pixels, Screen.height);
        }

        void Suivre(RectTransform cible, float vouluPx, float dt)
        {
            // Switching to another screen first puts the previous one back in place, so two
            // screens are never shifted together.
            if (cible != null && cible != ecranDecale)
            {
                Rendre(journal: true);
                ecranDecale = cible;
                yDeBase = cible.anchoredPosition.y;
                decalagePx = 0f;
                Debug.Log($"[BBBUI2] {Tag} ecran={cible.name} clavier=monte");
            }
            if (ecranDecale == null) return;

            // Approche exponentielle, indépendante de la cadence d’images.
            float facteur = 1f - Mathf.Exp(-VitesseDeSuivi * Mathf.Max(0f, dt));
            decalagePx = Mathf.Lerp(decalagePx, vouluPx, facteur);
            // Snaps the last half pixel, otherwise the lerp would approach the target without ever
            // reaching it.
            if (Mathf.Abs(decalagePx - vouluPx) < 0.5f)
                decalagePx = vouluPx;

            // The screen is only released once the rise has come fully back down to zero, so the
            // descent stays smooth.
            if (cible == null && decalagePx <= 0f)
            {
                Rendre(journal: true);
                return;
            }
            Poser();
        }

        void Poser()
        {
            if (ecranDecale == null) return;
            var p = ecranDecale.anchoredPosition;
            // L’unité est l’échelle réellement mesurée entre deux points du canvas lu.
            ecranDecale.anchoredPosition = new Vector2(p.x, yDeBase + decalagePx / Mathf.Max(0.0001f, pixelsParUnite));
        }

        void Rendre(bool journal)
        {
            if (ecranDecale == null) return;
            var p = ecranDecale.anchoredPosition;
            ecranDecale.anchoredPosition = new Vector2(p.x, yDeBase);
            if (journal) Debug.Log($"[BBBUI2] {Tag} ecran={ecranDecale.name} clavier=rendu");
            ecranDecale = null;
            decalagePx = 0f;
        }

        /// <summary>
        /// A disabled or destroyed component must not leave a screen shifted; nothing is logged
        /// here.
        /// </summary>
        void OnDisable() { Rendre(journal: false); }

        void OnDestroy()
        {
            Rendre(journal: false);
            if (instance == this) instance = null;
        }
    }
}
