/*
 * Builds a screen-space overlay canvas under this object with a vertical column of demo buttons,
 * then gets the shared pointer driver from UI2PointerDriver.EnsureInstance and switches it on.
 * Disabling reverses both steps: it switches the driver off and destroys the canvas, so the next
 * enable builds a fresh canvas. Each button logs its index when clicked, and the first button is
 * selected when an EventSystem exists.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SOLVEDEX.UI2
{
    [DisallowMultipleComponent]
    public sealed class UI2PointerDriverDemo : MonoBehaviour
    {
        /// <summary>
        /// Read only while the canvas is being built, so a change has no effect until the next
        /// rebuild. Zero or a negative value gives a canvas with no buttons.
        /// </summary>
        [SerializeField] private int buttonCount = 3;

        private UI2PointerDriver driver;
        private Canvas canvas;

        private void OnEnable()
        {
            BuildCanvas();
            driver = UI2PointerDriver.EnsureInstance();
            driver.SetActive(true);
        }

        private void OnDisable()
        {
            // Covers a disable that comes before any enable has stored the driver.
            if (driver != null)
            {
                driver.SetActive(false);
            }

            if (canvas != null)
            {
                Object.Destroy(canvas.gameObject);
                // Clearing the reference lets the next enable rebuild, because BuildCanvas returns
                // early while it is set.
                canvas = null;
            }
        }

        private void BuildCanvas()
        {
            if (canvas != null)
            {
                return;
            }

            var canvasGo = new GameObject("UI2PointerDriverDemoCanvas", typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);
            canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 500;

            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            canvasGo.AddComponent<GraphicRaycaster>();

            for (var i = 0; i < buttonCount; i++)
            {
                BuildButton(canvasGo.transform, i);
            }
        }

        private void BuildButton(Transform parent, int index)
        {
            var buttonGo = new GameObject("UI2DemoButton" + index, typeof(RectTransform));
            buttonGo.transform.SetParent(parent, false);
            var rect = (RectTransform)buttonGo.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(360f, 96f);
            // Buttons are 96 units tall and 120 apart, which leaves a 24-unit gap. Index 0 sits at
            // y 140, index 1 at 20 and index 2 at -100 from the canvas centre.
            rect.anchoredPosition = new Vector2(0f, 140f - (index * 120f));

            var image = buttonGo.AddComponent<Image>();
            image.color = new Color(0.16f, 0.14f, 0.11f, 1f);
            image.raycastTarget = true;
            var button = buttonGo.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            // Tint colours multiply the image colour, so a white normal tint keeps the dark fill
            // unchanged at rest.
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.84f, 0.42f, 1f);
            colors.selectedColor = new Color(1f, 0.9f, 0.6f, 1f);
            button.colors = colors;
            var navigation = button.navigation;
            // Explicit mode with no neighbours set gives these buttons no navigation targets.
            navigation.mode = Navigation.Mode.Explicit;
            button.navigation = navigation;
            var captured = index;
            button.onClick.AddListener(() => Debug.Log("[UI2PointerDriverDemo] clic bouton " + captured));
            // Only the first button is selected, and only if an EventSystem is current when the
            // canvas is built.
            if (index == 0 && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(buttonGo);
            }
        }
    }
}
