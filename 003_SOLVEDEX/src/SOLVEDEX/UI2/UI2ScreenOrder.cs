/*
 * Keeps a UI2 screen's transform ordered against its siblings. EstRecouvert reports whether
 * another UI2 menu is the open top one. Apply moves the screen to the end of its parent, then
 * moves every active legacy overlay sibling after it. Legacy overlays are the UIMenuBase children
 * that are not UI2 screens and that the predicate accepts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    /// <summary>Places an opaque full screen on top of legacy overlays left over by an earlier flow.</summary>
    public static class UI2ScreenOrder
    {
        /// <summary>Structured-log tag for the bring-to-front fact.</summary>
        public const string RaisedTag = "UI2_OVERLAY_LEGACY_REMONTE";

        /// <summary>
        /// True only when both menus resolve and differ. The content's owner is the nearest parent
        /// UI2MenuBase, inactive ones included, or else the modal layer's origin screen.
        /// </summary>
        public static bool EstRecouvert(Transform contenu)
        {
            if (contenu == null)
                return false;
            UI2MenuBase sommet = UI2Menus.SommetOuvert();
            UI2MenuBase mien = contenu.GetComponentInParent<UI2MenuBase>(true)
                ?? UI2CoucheModale.EcranDOrigineDe(contenu);
            return sommet != null && mien != null && !ReferenceEquals(sommet, mien);
        }

        public static int BringToFront(UIManager manager, GameObject screenRoot)
        {
            if (screenRoot == null)
                return 0;
            // With no manager the predicate is null, so Apply only moves the screen last and
            // returns 0.
            return Apply(screenRoot.transform, manager != null ? new Func<UIMenuBase, bool>(manager.IsOverlayMenu) : null);
        }

        public static int BringToFront(UI2MenuBase screen)
        {
            if (screen == null || !Singleton<UIManager>.InstanceExists)
                return 0;
            return BringToFront(Singleton<UIManager>.Instance, screen.gameObject);
        }

        internal static int Apply(Transform screenRoot, Func<UIMenuBase, bool> isLegacyOverlay)
        {
            if (screenRoot == null)
                return 0;
            Transform parent = screenRoot.parent;
            // The screen goes last first, so overlays moved after it end up above it. For example,
            // children [A overlay, S, B, C overlay] become [A, B, C, S], then [B, S, A, C], and
            // the call returns 2.
            screenRoot.SetAsLastSibling();
            if (parent == null || isLegacyOverlay == null)
                return 0;
            List<Transform> overlays = new List<Transform>();
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child == screenRoot || !child.gameObject.activeInHierarchy)
                    continue;
                UIMenuBase ui = child.GetComponent<UIMenuBase>();
                if (ui == null || ui is UI2MenuBase)
                    continue;
                bool overlay;
                // A predicate that throws counts as "not an overlay", so one faulty menu does not
                // abort the reordering.
                try { overlay = isLegacyOverlay(ui); }
                catch (Exception) { overlay = false; }
                if (overlay)
                    overlays.Add(child);
            }
            for (int i = 0; i < overlays.Count; i++)
                overlays[i].SetAsLastSibling();
            if (overlays.Count > 0)
                Debug.Log($"[BBBUI2] {RaisedTag} ecran={screenRoot.name} overlays={overlays.Count} raison=un-overlay-du-jeu-de-base-interrompt-toujours");
            return overlays.Count;
        }
    }
}
