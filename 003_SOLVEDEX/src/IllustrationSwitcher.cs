/*
 * While the button is selected, shows spriteA, swaps to spriteB for 0.2 s and repeats, on unscaled
 * time. Otherwise spriteA stays.
 */
using UnityEngine;
using UnityEngine.UI;

public class IllustrationSwitcher : MonoBehaviour
{
    public UIButtonStyle buttonStyle;
    public Image image;
    public Sprite spriteA;
    public Sprite spriteB;

    private float t;
    private float dur = 1;
    private const float aMinDur = 2;
    private const float aMaxDur = 4;
    private const float bDur = 0.2f;

    void Update()
    {
        if (!buttonStyle.isSelected)
        {
            image.sprite = spriteA;
            return;
        }

        // t only advances while selected and is not reset on deselection. Example: with dur 3,
        // spriteB shows from t=3 to 3.2; then t resets to 0 with a new random dur between 2 and 4.
        t += Time.unscaledDeltaTime;
        if (t < dur)
        {
            return;
        }
        if (t < (dur + bDur))
        {
            image.sprite = spriteB;
            return;
        }
        dur = Random.Range(aMinDur, aMaxDur);

        image.sprite = spriteA;
        t = 0;
    }
}
