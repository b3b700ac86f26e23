/*
 * Turns a set of Graphic markers on and off to show the local focus of one UI element. Select and
 * deselect events set a selected flag, and both are ignored while the element sits under a hidden
 * hub. Pointer enter and exit set a hovered flag, but only when hover tracking is on. Enabling
 * rereads the EventSystem's current selection, and disabling clears both flags. Every change goes
 * through Rendre, which decides visibility with DoitSAllumer, toggles each marker and logs once
 * per change of visibility.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    /// <summary>Anime les marqueurs du focus local sans faire parler un WidgetView.</summary>
    public sealed class UI2FocusHistorique : MonoBehaviour,
        ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler,
        IUI2MarqueDeSelectionLocale
    {
        [SerializeField] private Graphic[] marqueurs;
        [SerializeField] private bool suitLeSurvol;
        private bool selectionne;
        private bool survole;

        /// <summary>
        /// Reports true as soon as one non-null marker exists; an empty or all-null array gives
        /// false.
        /// </summary>
        public bool MarqueDeSelectionActive
        {
            get
            {
                if (marqueurs == null)
                {
                    return false;
                }
                for (int i = 0; i < marqueurs.Length; i++)
                {
                    if (marqueurs[i] != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Keeps the current hover-tracking setting, yet still resets both flags and re-renders, so
        /// markers go dark until the next event.
        /// </summary>
        public void Configurer(Graphic[] graphiques)
        {
            Configurer(graphiques, suitLeSurvol);
        }

        public void Configurer(Graphic[] graphiques, bool suivreLeSurvol)
        {
            marqueurs = graphiques;
            suitLeSurvol = suivreLeSurvol;
            selectionne = false;
            survole = false;
            Rendre("configuration");
        }

        public void OnSelect(BaseEventData eventData)
        {
            // Une ligne sous un hub cache ne doit ni s'allumer au premier
            // balayage ni reprendre la releve apres avoir quitte le hub.
            if (UI2MenuBase.EstSousUnHubCache(this))
            {
                return;
            }
            // EstUnFocus returns false for a PointerEventData, so a mouse-driven selection leaves
            // this flag false and only keyboard or gamepad focus lights it.
            selectionne = UI2FocusReel.EstUnFocus(eventData);
            Rendre("selection");
        }

        public void OnDeselect(BaseEventData eventData)
        {
            if (UI2MenuBase.EstSousUnHubCache(this))
            {
                return;
            }
            selectionne = false;
            Rendre("deselection");
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!suitLeSurvol)
            {
                return;
            }
            survole = true;
            Rendre("survol");
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (!suitLeSurvol)
            {
                return;
            }
            survole = false;
            Rendre("fin-survol");
        }

        private void OnEnable()
        {
            // Events missed while disabled are lost, so the selected state is read back from the
            // EventSystem and hover is cleared.
            RelireLaSelection("repose");
        }

        /// <summary>
        /// When set, this replaces EventSystem.current's selection in SelectionCourante, letting
        /// tests choose which object counts as selected.
        /// </summary>
        private static System.Func<GameObject> selectionPourLesBancs;

        /// <summary>Les bancs pilotent le faux curseur.</summary>
        public static void OverrideSelectionForTests(System.Func<GameObject> source)
        {
            selectionPourLesBancs = source;
        }

        private static GameObject SelectionCourante()
        {
            if (selectionPourLesBancs != null)
            {
                return selectionPourLesBancs();
            }
            EventSystem es = EventSystem.current;
            return es != null ? es.currentSelectedGameObject : null;
        }

        private void RelireLaSelection(string cause)
        {
            // Compares by object identity; with no EventSystem or no selection the result is
            // false.
            selectionne = SelectionCourante() == gameObject;
            survole = false;
            Rendre(cause);
        }

        private void OnDisable()
        {
            // Clearing both flags turns the markers off, so a later OnEnable starts from a fresh
            // reread rather than stale flags.
            selectionne = false;
            survole = false;
            Rendre("desactivation");
        }

        /// <summary>
        /// Selection always lights the markers; hover lights them only while the gamepad is
        /// inactive. Example: selectionne false, survole true, manetteActive true gives false.
        /// </summary>
        public static bool DoitSAllumer(bool selectionne, bool survole, bool manetteActive)
        {
            return selectionne || (survole && !manetteActive);
        }

        public const string Tag = "UI2_MARQUE_LOCALE";

        /// <summary>
        /// aDejaJournalise starts false, so the first Rendre always logs, whatever the visibility.
        /// </summary>
        private bool valeurJournalisee;
        private bool aDejaJournalise;

        private void Rendre(string cause)
        {
            // Montrer runs before the log guard, so markers are updated on every call even when no
            // line is written.
            bool visible = DoitSAllumer(selectionne, survole, UI2Peripherique.ManetteActive);
            Montrer(visible);
            // Un signe par instant : pose, relecture et polling redemandent le
            // rendu sans ce garde, et le journal noie la vraie transition.
            if (aDejaJournalise && valeurJournalisee == visible)
            {
                return;
            }
            aDejaJournalise = true;
            valeurJournalisee = visible;
            // Un marqueur allume sur un calque qui ne s'affiche pas est la
            // panne meme que cet echo sert a reperer. On dit quel calque mene
            // et pour quelle couleur reelle, le canvasRenderer compris.
            Graphic menant = marqueurs != null && marqueurs.Length > 0 ? marqueurs[0] : null;
            // Only the first marker is described; with a null or empty array the text stays
            // "(aucun-calque)".
            string diagnostic = "(aucun-calque)";
            if (menant != null)
            {
                Color couleur = menant.color;
                diagnostic = "enabled=" + (menant.enabled ? "1" : "0")
                    + " actif=" + (menant.gameObject.activeInHierarchy ? "1" : "0")
                    + " rgba=" + couleur.r.ToString("F2") + "/" + couleur.g.ToString("F2") + "/" + couleur.b.ToString("F2") + "/" + couleur.a.ToString("F2")
                    + " alphaHerite=" + (menant.canvasRenderer != null ? menant.canvasRenderer.GetInheritedAlpha().ToString("F2") : "?")
                    + " calque=" + menant.gameObject.name;
            }
            // Reports the parent's name as the row, or "(sans-parent)" at the root of the
            // hierarchy.
            Debug.Log("[BBBUI2] UI2_MARQUE_LOCALE site=" + name
                + " allumee=" + (visible ? "1" : "0")
                + " cause=" + cause
                + " calques=" + (marqueurs == null ? 0 : marqueurs.Length).ToString()
                + " ligne=" + (transform.parent != null ? transform.parent.name : "(sans-parent)")
                + " " + diagnostic);
        }

        /// <summary>
        /// Toggles the Graphic component, not its GameObject, so a marker whose object is inactive
        /// stays hidden even when enabled here.
        /// </summary>
        private void Montrer(bool visible)
        {
            if (marqueurs == null)
            {
                return;
            }
            for (int i = 0; i < marqueurs.Length; i++)
            {
                if (marqueurs[i] != null)
                {
                    marqueurs[i].enabled = visible;
                }
            }
        }
    }
}
