/*
 * Closes the top screen when a click lands on a transparent full-size catcher placed behind its
 * content, or on its background image, and can pass that click on to a hub chrome icon lying
 * underneath. Accorder installs or removes the catcher and the background handler for one screen,
 * reading the background's raycast setting at the moment of the call. OnPointerClick checks that
 * its screen is the top of the stack and raycasts for a relay target before closing, then closes
 * and forwards the click. A second small handler asks the lobby chat zone to close its drawer when
 * the veil behind it is pressed.
 */
#nullable disable
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace SOLVEDEX.UI2
{
    /// <summary>
    /// Referme l’écran du dessus au clic sur la zone transparente placée
    /// derrière son contenu, ou sur son fond. Si le clic tombe aussi sur une
    /// icône du chrome du hub qui mène à un autre écran, il lui est relayé
    /// après la fermeture.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ClicDehors : MonoBehaviour, IPointerClickHandler
    {
        public const string ObjectName = "ClicDehors";
        public const string Tag = "UI2_CLIC_DEHORS";

        UI2MenuBase ecran;
        public UI2MenuBase Ecran => ecran;

        public static UI2ClicDehors Accorder(UI2MenuBase ecran, bool actif)
        {
            if (ecran == null) return null;
            // The catcher is found by child name, so repeated calls reuse it instead of adding
            // another one.
            var existant = ecran.transform.Find(ObjectName);
            var existantFond = ecran.fond != null ? ecran.fond.GetComponent<UI2ClicDehors>() : null;
            // Turning it off removes both the catcher object and the handler component on the
            // background; the background Image itself stays.
            if (!actif)
            {
                if (existant != null) Detruire(existant.gameObject);
                if (existantFond != null) Detruire(existantFond);
                return null;
            }
            var porteur = existant != null ? existant.GetComponent<UI2ClicDehors>() : null;
            if (porteur == null)
            {
                var go = new GameObject(ObjectName, typeof(RectTransform))
                {
                    layer = ecran.gameObject.layer
                };
                var rt = (RectTransform)go.transform;
                rt.SetParent(ecran.transform, false);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
                rt.localScale = Vector3.one;
                // Fully transparent yet a raycast target, so it receives clicks without drawing
                // anything.
                Graphic graphic = go.AddComponent<Image>();
                graphic.color = new Color(0f, 0f, 0f, 0f);
                graphic.raycastTarget = true;
                porteur = go.AddComponent<UI2ClicDehors>();
            }
            porteur.ecran = ecran;
            // As first sibling the catcher sits behind every other child, so clicks on the
            // screen's content hit that content and only empty area reaches the catcher.
            porteur.transform.SetAsFirstSibling();

            // Only a background that takes raycasts gets the handler; otherwise a handler left
            // from an earlier call is removed.
            if (ecran.fond != null && ecran.fond.raycastTarget)
            {
                if (existantFond == null) existantFond = ecran.fond.gameObject.AddComponent<UI2ClicDehors>();
                existantFond.ecran = ecran;
            }
            else if (existantFond != null)
            {
                Detruire(existantFond);
            }
            return porteur;
        }

        static void Detruire(Object cible)
        {
            if (cible == null) return;
            // Destroy only works in play mode; in the editor the object is destroyed immediately.
            if (Application.isPlaying) Destroy(cible);
            else DestroyImmediate(cible);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A drag that ends over the catcher does not count as a click outside.
            if (eventData != null && eventData.dragging) return;
            if (ecran == null) return;
            // With three screens open, only the screen at rank 2 reacts; a click reaching a lower
            // screen's catcher is ignored.
            if (UI2Menus.RangDansLaPile(ecran) != UI2Menus.OpenCount - 1) return; // seul l’écran du dessus ferme

            // The raycast runs before closing, while the screen is still open, so hits inside it
            // can be skipped.
            GameObject iconeDuChrome = IconeDuChromeSous(eventData);
            Debug.Log($"[BBBUI2] {Tag} ecran={ecran.ScreenName} geste=clic-hors-panneau" +
                (iconeDuChrome != null ? $" relais={iconeDuChrome.name}" : string.Empty));

            // A compact modal handles its own dismissal, and no click is relayed in that case.
            if (ecran.TryGetComponent(out UI2ModaleCompacte modaleCompacte))
            {
                modaleCompacte.Renvoyer();
                return;
            }

            UI2Menus.CloseTop();
            // The same event data is reused, so the icon receives the click only after the top
            // screen has closed.
            if (iconeDuChrome != null && eventData != null)
                ExecuteEvents.Execute(iconeDuChrome, eventData, ExecuteEvents.pointerClickHandler);
        }

        GameObject IconeDuChromeSous(PointerEventData eventData)
        {
            if (eventData == null || EventSystem.current == null) return null;
            var resultats = new System.Collections.Generic.List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, resultats);
            for (int i = 0; i < resultats.Count; i++)
            {
                GameObject cible = resultats[i].gameObject;
                // Hits inside the closing screen are skipped; the first hit outside it decides,
                // and if it is not a qualifying icon the search stops with null.
                if (cible == null || cible.transform.IsChildOf(ecran.transform)) continue;

                // Seule une icône du chrome, interactive et menant à un autre
                // écran que celui présenté, reçoit le relais.
                UI2ButtonStyle style = cible.GetComponentInParent<UI2ButtonStyle>();
                var dest = cible.GetComponentInParent<UI2HubScreen>();
                if (style == null || dest == null || !dest.EstUneIconeDuChrome(style)
                    || string.Equals(dest.DestinationDeLIcone(style), ecran.ScreenName, System.StringComparison.Ordinal)) return null;
                Selectable selectable = style.GetComponent<Selectable>();
                if (selectable == null || !selectable.IsInteractable()) return null;
                return style.gameObject;
            }
            return null;
        }
    }

    /// <summary>
    /// Au toucher du voile placé derrière le tiroir, demande à la zone de
    /// chat de le refermer.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UI2ClicHorsDuTiroir : MonoBehaviour, IPointerDownHandler
    {
        public const string ObjectName = "ClicHorsDuTiroir";

        public UI2ZoneChatLobby zone;

        public void OnPointerDown(PointerEventData eventData)
        {
            // Reacts on pointer down rather than on a full click, so the drawer closes as soon as
            // the veil is touched.
            if (zone != null) zone.FermerParUnTapDehors();
        }
    }
}
