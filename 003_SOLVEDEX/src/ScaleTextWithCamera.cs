/*
 * Enlarges a UI element's scale according to how far the 3D camera is zoomed.
 */
using UnityEngine;

public class ScaleTextWithCamera : MonoBehaviour
{
    public void Scale() {
        Vector3 localScale = GetComponent<RectTransform>().localScale;
        // The factor runs from 0.66 at zero zoom to 1.91 at maximum zoom, and it multiplies the
        // current scale, so repeated calls compound.
        GetComponent<RectTransform>().localScale = localScale * (0.66f + 1.25f * (Camera3D.Instance.currentZoom / Camera3D.Instance.maximumZoom));
    }
}
