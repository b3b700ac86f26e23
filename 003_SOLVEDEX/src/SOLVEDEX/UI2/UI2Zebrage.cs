using UnityEngine;
namespace SOLVEDEX.UI2 { /// <summary>UI2Zebrage : alternance zebree des fonds de rangees.
/// Active le fond "Zebrage" d'une rangee sur N, sans creer d'image de fond.</summary>
[DisallowMultipleComponent]
public sealed class UI2Zebrage : MonoBehaviour
{
    public const string NomDuFond = "Zebrage";
    [Tooltip("Une rangee sur N recoit le fond (jeton UI2Clair.ZebragePas).")]
    public int pas = 2;

    private void OnEnable() { Appliquer(); }

    private void OnTransformChildrenChanged() { Appliquer(); }

    /// <summary>
    /// Returns the number of row backgrounds left enabled; rows with no "Zebrage" child holding an
    /// Image are skipped but still count for position.
    /// </summary>
    public int Appliquer()
    {
        // The step is clamped to at least 2, so 0, 1 or negative values never light every row or
        // divide by zero.
        int n = Mathf.Max(2, pas);
        int actives = 0;
        Transform t = transform;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform fond = t.GetChild(i).Find(NomDuFond);
            if (fond == null) continue;
            UnityEngine.UI.Image im = fond.GetComponent<UnityEngine.UI.Image>();
            if (im == null) continue;
            // The last row of each group is lit: with n = 3, rows 2, 5, 8 get the background.
            bool on = (i % n) == (n - 1);
            if (im.enabled != on) im.enabled = on;
            if (on) actives++;
        }
        return actives;
    }
}
} // namespace SOLVEDEX.UI2
