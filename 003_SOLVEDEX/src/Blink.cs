/*
 * Flashes the renderer's material alpha while isBlinking: after each blinkRate (0.075 s) of scaled
 * time it toggles between 0 and 0.5. When not blinking, it holds alpha at 0.25 every frame. Only
 * alpha changes; RGB is kept.
 */
using UnityEngine;

public class Blink : MonoBehaviour
{
    bool blinkOn;

    float blinkRate = .075f;
    float blinkTimer;

    Renderer blinkRenderer;

    private void Start()
    {
        blinkRenderer = GetComponent<Renderer>();
    }

    public bool isBlinking;
    public int fadeAmt;

    void Update()
    {
        if (isBlinking)
        {
            if (blinkTimer < blinkRate)
            {
                blinkTimer += Time.deltaTime;
            }
            else
            {
                ToggleBlink();
                blinkTimer = 0;
            }
        }
        else
        {
            blinkRenderer.material.color = new Color(blinkRenderer.material.color.r, blinkRenderer.material.color.g, blinkRenderer.material.color.b, 0.25f);
        }
    }

    void ToggleBlink()
    {
        if (blinkOn)
        {
            blinkOn = false;
            blinkRenderer.material.color = new Color(blinkRenderer.material.color.r, blinkRenderer.material.color.g, blinkRenderer.material.color.b, 0f);
        }
        else
        {
            blinkOn = true;
            blinkRenderer.material.color = new Color(blinkRenderer.material.color.r, blinkRenderer.material.color.g, blinkRenderer.material.color.b, 0.5f);
        }
    }

    /// <summary>
    /// Shrinks x to the completed fraction of 0.66 while y and z stay at 0.66; e.g. 2 of 4 gives x
    /// 0.33.
    /// </summary>
    public void SetScale(int complete, int total)
    {
        float comp = (float)complete / (float)total;
        float x = comp * .66f;
        transform.localScale = new Vector3(x, .66f, .66f);
    }

    public void ResetScale()
    {
        transform.localScale = new Vector3(.66f, .66f, .66f);
    }

}
