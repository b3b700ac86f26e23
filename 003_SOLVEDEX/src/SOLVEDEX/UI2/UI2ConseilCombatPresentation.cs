/*
 * Shows one combat tip card on its own overlay canvas and decides each frame whether it may
 * appear. On enable, a coroutine loads the card prefab asynchronously and waits until the
 * UI2EcrinScreen menu exists. It then builds a canvas that copies the root canvas's render
 * settings and instantiates the view into it, hidden. Each LateUpdate places the card inside the
 * screen's safe area, away from touch controls, and checks whether the fight overlaps its box. It
 * then passes the match context and a bitmask of available actions to the sequence, which returns
 * the action to show. Every show or hide goes through PoserLaVisibilite, which also takes or
 * releases the pointer and the close-button gesture.
 */
using System.Collections;
using System.Collections.Generic;
using CaldeVik.TouchControls;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    public sealed class UI2ConseilCombatPresentation : MonoBehaviour
    {
        public const string ResourcePath = "UI2/Prefabs/Briques/ConseilCombat";

        /// <summary>
        /// Decides which action tip is current. Its EnCours value is read both to know what is on
        /// screen and to report which tip the player dismissed.
        /// </summary>
        private readonly UI2SequenceConseilsCombat sequence = new UI2SequenceConseilsCombat();
        /// <summary>
        /// Handle of the running Preparer coroutine. It is cleared when setup finishes, so
        /// OnDisable stops only a coroutine that is still live.
        /// </summary>
        private Coroutine preparation;
        private Canvas canvas;
        private UI2ConseilCombatVue vue;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so BoitePixels allocates nothing on its per-frame
        /// calls.
        /// </summary>
        private readonly Vector3[] coins = new Vector3[4];
        /// <summary>
        /// Refilled on every placement with the pixel rectangles of touch controls that the card
        /// must avoid; the capacity only presizes the list.
        /// </summary>
        private readonly List<Rect> commandesTactiles = new List<Rect>(7);
        private CanvasScaler scaler;
        /// <summary>
        /// Records which reference resolution the scaler was given, so PoserDansLaZoneSure can
        /// notice when the compact profile flips at runtime.
        /// </summary>
        private bool profilCompact;
        /// <summary>
        /// Starts at -1 and, with dernierePartie, remembers the last match and round seen, so a
        /// change can be detected.
        /// </summary>
        private int derniereManche = -1;
        private string dernierePartie;
        /// <summary>
        /// Last account value passed to the sequence; a difference triggers the extra masked step
        /// in AvancerDansLeContexte.
        /// </summary>
        private string dernierCompte;
        /// <summary>
        /// These cache what the view last rendered; any difference from the current values makes
        /// AvancerDansLeContexte call vue.Poser again.
        /// </summary>
        private string texteAction;
        private string langue;
        private UI2Peripherique.Genre peripherique;

        /// <summary>Texte réellement affiché, null dès que le conseil s'efface.</summary>
        public string ConseilVisible => vue != null && vue.gameObject.activeSelf ? sequence.EnCours : null;

        public UI2ConseilCombatVue Vue => vue;

        /// <summary>
        /// Runs on every enable. After the first setup the view already exists, so Preparer only
        /// re-adds the close listener.
        /// </summary>
        private void OnEnable() => preparation = StartCoroutine(Preparer());

        private void OnDisable()
        {
            if (preparation != null)
                StopCoroutine(preparation);
            preparation = null;
            // Hiding on disable releases the pointer and the close-button gesture, so a disabled
            // component does not keep holding them.
            PoserLaVisibilite(false);
            // Pairs with the AddListener in Preparer, so repeated enable and disable cycles do not
            // stack duplicate handlers.
            if (vue != null)
                vue.fermer.onClick.RemoveListener(Fermer);
        }

        private void OnDestroy()
        {
            PoserLaVisibilite(false);
            // The overlay canvas is a separate root kept across scene loads, so it is not
            // destroyed with this component unless done here.
            if (canvas != null)
                UnityEngine.Object.Destroy(canvas.gameObject);
        }

        private IEnumerator Preparer()
        {
            // A view built on an earlier enable is reused instead of loading the prefab again.
            if (vue != null)
            {
                vue.fermer.onClick.AddListener(Fermer);
                yield break;
            }

            ResourceRequest requete = Resources.LoadAsync<GameObject>(ResourcePath);
            yield return requete;
            GameObject prefab = requete.asset as GameObject;
            // With no prefab, vue stays null and LateUpdate returns at once on every frame.
            if (prefab == null)
            {
                Debug.LogWarning("[BBBUI2] CONSEIL_COMBAT_ABSENT");
                yield break;
            }

            UI2MenuBase espace;
            // Polls once per frame, with no timeout, until the menu is registered.
            while ((espace = UI2Menus.Get("UI2EcrinScreen")) == null)
                yield return null;
            Canvas parent = espace.GetComponentInParent<Canvas>();
            if (parent == null)
                yield break;

            // Son calque est celui du sommet du combat; il passe juste au-dessus de l'Écran,
            // sans jamais entrer dans ses éléments.
            Canvas sommetDuCombat = parent.rootCanvas;
            // Built as a separate root object, not as a child of the menu, so it sits above the
            // screen without joining its layout.
            GameObject superposition = new GameObject("UI2ConseilCombatCanvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            superposition.hideFlags = HideFlags.DontSave;
            UnityEngine.Object.DontDestroyOnLoad(superposition);
            canvas = superposition.GetComponent<Canvas>();
            canvas.renderMode = sommetDuCombat.renderMode;
            canvas.worldCamera = sommetDuCombat.worldCamera;
            canvas.planeDistance = sommetDuCombat.planeDistance;
            canvas.sortingLayerID = sommetDuCombat.sortingLayerID;
            // Sorts 99 above the root canvas; for example, a root order of 10 gives 109.
            canvas.sortingOrder = sommetDuCombat.sortingOrder + 100 - 1;
            canvas.additionalShaderChannels = sommetDuCombat.additionalShaderChannels;
            scaler = superposition.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.Expand;
            profilCompact = UI2Appareil.EstCompact;
            // The compact profile uses its own design canvas as the reference resolution;
            // PoserDansLaZoneSure repeats this choice if the profile changes.
            scaler.referenceResolution = profilCompact ? UI2Clair.Compact.ToileDeConception : UI2Build.ReferenceResolution;
            vue = Instantiate(prefab, superposition.transform, false).GetComponent<UI2ConseilCombatVue>();
            // Matching the root canvas's layer keeps the card on the same camera layer as the rest
            // of the combat UI.
            UI2Build.SetLayerRecursively(superposition, sommetDuCombat.gameObject.layer);
            // The card starts hidden; only AvancerDansLeContexte shows it.
            vue.gameObject.SetActive(false);
            vue.fermer.onClick.AddListener(Fermer);
            // Cleared so that OnDisable does not try to stop a coroutine that has already ended.
            preparation = null;
        }

        /// <summary>
        /// Reports the dismissed action if one is showing, then tells the sequence to hide as of
        /// the current unscaled time, then hides the view.
        /// </summary>
        private void Fermer()
        {
            string action = sequence.EnCours;
            if (action != null)
                UI2ConseilsCombat.Fermer(action);
            sequence.Masquer(Time.unscaledTimeAsDouble);
            PoserLaVisibilite(false);
        }

        /// <summary>
        /// On hide, the gesture and pointer are released first, and the pointer is released even
        /// when vue is null. On show, they are taken only after the view is active.
        /// </summary>
        private void PoserLaVisibilite(bool visible)
        {
            if (!visible)
            {
                if (vue != null)
                    UI2GesteConseilCombat.Relacher(vue.fermer.transform as RectTransform);
                UI2Menus.RelacherLePointeur(this);
            }
            if (vue != null && vue.gameObject.activeSelf != visible)
                vue.gameObject.SetActive(visible);
            if (visible && vue != null)
            {
                UI2Menus.TenirLePointeur(this);
                // The camera is null for screen-space overlay, as RectTransformUtility expects;
                // otherwise it is the canvas camera.
                UI2GesteConseilCombat.Tenir(vue.fermer.transform as RectTransform,
                    canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera);
            }
        }

        /// <summary>
        /// The card counts as covered by combat when no placement fits, when the context is
        /// inactive, or when combat lies within 96 pixels of its box.
        /// </summary>
        private void LateUpdate()
        {
            if (vue == null)
                return;
            UI2ObservationCombat.Contexte contexte = UI2ObservationCombat.ContexteCourant;
            bool carteDansLaZoneSure = PoserDansLaZoneSure();
            AvancerDansLeContexte(contexte, !carteDansLaZoneSure
                                   || !contexte.Actif
                                   || UI2ObservationCombat.CombatDansZone(BoitePixels(), 96f));
        }

        private void AvancerDansLeContexte(UI2ObservationCombat.Contexte contexte, bool combatSurLaZone)
        {
            if (vue == null)
                return;
            // Placement runs again here, so a failure also forces the covered state, even when the
            // caller passed false.
            if (!PoserDansLaZoneSure())
                combatSurLaZone = true;
            // A new match or round resumes account tracking. This happens before the hide checks,
            // so it takes effect even while the card stays hidden.
            if (contexte.Actif && (dernierePartie != contexte.PartieId || derniereManche != contexte.Manche))
            {
                dernierePartie = contexte.PartieId;
                derniereManche = contexte.Manche;
                UI2ConseilsCombat.SuivreLeCompte(true);
            }
            // Holding Tab dismisses the current tip exactly like the close button does.
            if (sequence.EnCours != null && UI2TabMaintenu.EstMaintenu())
                Fermer();
            bool masquer = ! contexte.Actif
                || ! contexte.MancheJouable
                || ! contexte.Vivant
                || UI2Menus.SommetOuvert() != null
                || UI2TabOverlay.EcranOuvert != null
                || ! UI2ConseilsCombat.Disponible
                || ! UI2ConseilsCombat.Active
                || ! UI2ConseilsCombat.Eligible
                || (Singleton<UIManager>.InstanceExists && Singleton<UIManager>.Instance.GetCurrentMenu() != null);
            // Si le combat a empiété sur la carte, là où elle est, on s'efface sans attendre.
            if (combatSurLaZone)
                masquer = true;
            if (UI2AnnoncesDePartie.BotPourToiAffiche)
                masquer = true;

            // Action bitmask: throw is 1, recall 2, dash 4, melee 8. For example, disc in hand
            // with dash and melee available gives 1|4|8 = 13. Recall is only offered while the
            // disc is not in hand.
            int actions = 0;
            if (contexte.DisqueEnMain && UI2ConseilsCombat.ActionDisponible("throw"))
                actions |= 1;
            if (! contexte.DisqueEnMain && contexte.DisqueARappeler && UI2ConseilsCombat.ActionDisponible("recall"))
                actions |= 1 << 1;
            if (contexte.DashDisponible && UI2ConseilsCombat.ActionDisponible("dash"))
                actions |= 1 << 2;
            if (UI2ConseilsCombat.ActionDisponible("melee"))
                actions |= 1 << 3;
            // When the account changes, the sequence is advanced once with no match, masked, and
            // with no actions, before the normal step below.
            if (dernierCompte != UI2ConseilsCombat.Compte)
            {
                dernierCompte = UI2ConseilsCombat.Compte;
                sequence.Avancer(Time.unscaledTimeAsDouble, null, true, 0);
            }

            string action = sequence.Avancer(Time.unscaledTimeAsDouble, contexte.PartieId, masquer, actions);
            // Even when the sequence returns an action, a masked frame keeps the card hidden.
            bool visible = action != null && ! masquer;
            // True only on the frame the card goes from hidden to shown.
            bool venu = visible && ! vue.gameObject.activeSelf;
            PoserLaVisibilite(visible);
            string langueCourante = UI2Strings.CurrentLanguageCode();
            bool enPilule = EnPilule();
            // The card is re-rendered only when the action, language, device or pill form changed,
            // or when it has just appeared. It is placed again afterwards because Poser can change
            // the pill's size.
            if (visible && (venu || texteAction != action || langue != langueCourante
                         || peripherique != UI2Peripherique.Courant || enPilule != vue.EnPilule))
            {
                texteAction = action;
                langue = langueCourante;
                peripherique = UI2Peripherique.Courant;
                vue.Poser(action, UI2Appareil.EstCompact, enPilule, UnitesParMm());
                PoserDansLaZoneSure();
            }
        }

        private static bool EnPilule() => UI2Reglages.CommandesTactilesServies && UI2Peripherique.Courant == UI2Peripherique.Genre.Tactile;

        /// <summary>
        /// For example, 10 device pixels per mm with a scaleFactor of 2 gives 5 canvas units per
        /// mm; the 0.01 floor avoids dividing by zero.
        /// </summary>
        private float UnitesParMm()
        {
            // mm sur la surface → pixels du périphérique, puis pixels du périphérique → unités de la toile.
            return MiseEnPageTactile.PixelsParMm(UnityEngine.Device.Screen.dpi, UnityEngine.Device.Screen.width, UnityEngine.Device.Screen.height) / Mathf.Max(0.01f, canvas != null ? canvas.scaleFactor : 1f);
        }

        /// <summary>
        /// Returns false when neither placement routine finds room, leaving the card where it was;
        /// returns true after moving it. It needs canvas, scaler and vue already set.
        /// </summary>
        private bool PoserDansLaZoneSure()
        {
            if (profilCompact != UI2Appareil.EstCompact)
            {
                profilCompact = UI2Appareil.EstCompact;
                scaler.referenceResolution = profilCompact ? UI2Clair.Compact.ToileDeConception : UI2Build.ReferenceResolution;
                texteAction = null; // la langue ne change pas, l'action reste affichée: on la repose
            }

            Rect sureEcran = UnityEngine.Device.Screen.safeArea;
            RectTransform room = canvas.transform as RectTransform;
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;

            // Centre anchors with a top-left pivot make anchoredPosition the card's top-left
            // corner, which matches the point computed from the placement box.
            if (vue.racine.anchorMin != Vector2.one * 0.5f)
                vue.racine.anchorMin = Vector2.one * 0.5f;
            if (vue.racine.anchorMax != Vector2.one * 0.5f)
                vue.racine.anchorMax = Vector2.one * 0.5f;
            Vector2 coinHautGauche = new Vector2(0f, 1f);
            if (vue.racine.pivot != coinHautGauche)
                vue.racine.pivot = coinHautGauche;

            float facteur = Mathf.Max(0.01f, canvas.scaleFactor);
            // The width is capped by the safe area minus 48 units. For example, a 1080-pixel safe
            // width at factor 2 gives at most 540 - 48 = 492.
            float largeur = Mathf.Min(UI2Clair.ConseilsCombat.Carte.x, sureEcran.width / facteur - 48f);
            float hauteur = UI2Clair.ConseilsCombat.Carte.y;
            float mmEnUnites = vue.EnPilule ? UnitesParMm() : 0f;
            // Pill height comes from the view's measured line, and its width is still capped by
            // the safe-area limit.
            if (vue.EnPilule)
            {
                Vector2 pilule = vue.TailleDeLaPilule(mmEnUnites);
                largeur = Mathf.Min(pilule.x, largeur);
                hauteur = pilule.y;
            }
            if (!Mathf.Approximately(vue.racine.rect.width, largeur))
                vue.racine.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, largeur);
            if (!Mathf.Approximately(vue.racine.rect.height, hauteur))
                vue.racine.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hauteur);

            // With no touch overlay, the list is emptied so stale rectangles are not avoided.
            TouchOverlay overlay = TouchOverlay.CourantPourConseils;
            if (overlay != null)
                overlay.CopierZonesConseilPixels(commandesTactiles);
            else
                commandesTactiles.Clear();
            Rect boite;
            // Sizes and margins are multiplied by the factor because placement works in screen
            // pixels. The pill is tried at the top centre with a gap of 2 mm.
            if (!(vue.EnPilule
                    ? UI2PlacementConseilCombat.TryPlacerEnHautAuCentre(sureEcran, new Vector2(largeur, hauteur) * facteur, 2f * mmEnUnites * facteur, 24f * facteur, commandesTactiles, out boite)
                    : UI2PlacementConseilCombat.TryPlacer(sureEcran, new Vector2(largeur, hauteur) * facteur, 24f * facteur, commandesTactiles, out boite)))
                return false;
            // The box's top-left pixel corner is converted to a local point on the overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(room, new Vector2(boite.xMin, boite.yMax), camera, out Vector2 cible);
            if (vue.racine.anchoredPosition != cible)
                vue.racine.anchoredPosition = cible;
            return true;
        }

        /// <summary>
        /// Corner 0 is bottom-left and corner 2 is top-right, which gives the card's screen-pixel
        /// box. It must not be called before Preparer has built the view.
        /// </summary>
        public Rect BoitePixels()
        {
            vue.racine.GetWorldCorners(coins);
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 bas = RectTransformUtility.WorldToScreenPoint(camera, coins[0]);
            Vector2 haut = RectTransformUtility.WorldToScreenPoint(camera, coins[2]);
            return Rect.MinMaxRect(bas.x, bas.y, haut.x, haut.y);
        }
    }
}
