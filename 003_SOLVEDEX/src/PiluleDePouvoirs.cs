using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Makes the power gem's translucent background follow its visible medallion. When no
/// medallion is visible, the background vanishes with it.
/// </summary>
[DisallowMultipleComponent]
public sealed class PiluleDePouvoirs : MonoBehaviour
{
    public Graphic pilule;

    // L'opacite du fond suit la plus opaque des medailles visibles.
    private void LateUpdate()
    {
        if (pilule == null) return;

        // Starts at 0, so an empty or fully hidden icon list leaves the background fully
        // transparent.
        float alpha = 0f;
        for (int i = 0; i < icones.Length; i++)
        {
            var icone = icones[i];
            if (icone != null && icone.gameObject.activeInHierarchy) alpha = Mathf.Max(alpha, icone.alpha);
        }

        Color color = pilule.color;
        // The 0.002 tolerance avoids assigning the color, and so dirtying the graphic, when the
        // alpha has barely changed.
        if (Mathf.Abs(color.a - alpha) > 0.002f)
        {
            color.a = alpha;
            pilule.color = color;
        }
    }

    public CanvasGroup[] icones = new CanvasGroup[0];
}
