/*
 * Tells whether the mouse pointer is over a UI rectangle, and whether hover should win over the
 * EventSystem's current selection. Both answers are false when the zone is missing or inactive,
 * when a gamepad is active, or when the pointer driver says a finger is driving. The hit test
 * reads the mouse position through the root canvas camera. That camera is null for overlay
 * canvases, which is what RectTransformUtility expects there.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SOLVEDEX.UI2
{
    public static class UI2ZoneDeSurvol
    {
        public static bool LaSourisEstDans(RectTransform zone)
        {
            if (zone == null || !zone.gameObject.activeInHierarchy || UI2Peripherique.ManetteActive) return false;
            UI2PointerDriver pilote = UI2PointerDriver.Instance;
            if (pilote != null && pilote.FingerDrives) return false;
            Mouse souris = Mouse.current;
            if (souris == null) return false;
            Canvas canvas = zone.GetComponentInParent<Canvas>();
            Canvas racine = canvas != null ? canvas.rootCanvas : null;
            Camera camera = racine != null && racine.renderMode != RenderMode.ScreenSpaceOverlay ? racine.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(zone, souris.position.ReadValue(), camera);
        }

        public static bool GarderLeDernierVu(RectTransform zone)
        {
            if (!LaSourisEstDans(zone)) return false;
            EventSystem systeme = EventSystem.current;
            GameObject selection = systeme != null ? systeme.currentSelectedGameObject : null;
            // With no selection, an inactive selection, or one inside the zone itself, nothing
            // competes with the hover, so the mouse wins.
            if (selection == null || !selection.activeInHierarchy || selection.transform.IsChildOf(zone)) return true;
            UI2ButtonStyle style = selection.GetComponent<UI2ButtonStyle>();
            return style == null || !style.SelectionEstUnFocus;
        }

        /// <summary>
        /// Returns the grid's parent when that parent is a RectTransform, otherwise the grid
        /// itself; it returns null only for a null grid.
        /// </summary>
        public static RectTransform ZoneDe(RectTransform grille)
        {
            if (grille == null) return null;
            RectTransform parent = grille.parent as RectTransform;
            return parent != null ? parent : grille;
        }
    }
}
