using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hold-to-confirm border whose fill eases toward the value last passed to SetFill.
/// </summary>
public class ButtonPromptHold : MonoBehaviour
{
    public Sprite borderButton; // Sprite to use for border if it's a controller button
    public Sprite borderKey; // Sprite to use for border if it's a keyboard key
    public Sprite fillButton; // Controller button fill
    public Sprite fillKey; // Keyboard key fill
    public Color colorButton; // Controller button color
    public Color colorKey; // Keyboard key color
    private float targetFill;
    private Image fill;
    public Animator anim;

    private void Start()
    {
        // Needs a child named Fill with an Image. Init or LateUpdate running before Start would
        // hit a null fill.
        fill = transform.Find("Fill").GetComponent<Image>();
    }

    private void OnEnable()
    {
        if (anim != null) { anim.SetTrigger("Highlighted"); }
    }

    public void Init(bool isController)
    {
        if (isController)
        {
            GetComponent<Image>().sprite = borderButton;
            GetComponent<Image>().color = colorButton;
            fill.sprite = fillButton;
        }
        else
        {
            GetComponent<Image>().sprite = borderKey;
            GetComponent<Image>().color = colorKey;
            fill.sprite = fillKey;
        }
    }

    void LateUpdate()
    {
        // Uses the fixed timestep, so the fill speed does not follow the frame rate. With a step
        // of 0.02 the fill closes 30% of the gap each frame.
        fill.fillAmount = Mathf.Lerp(fill.fillAmount, targetFill, Time.fixedDeltaTime * 15f );
    }

    public void SetFill(float fillAmt)
    {
        // The highlight trigger fires only when rising from exactly zero, not on every update
        // while held.
        if (targetFill == 0f && fillAmt > 0f && anim != null) { anim.SetTrigger("Highlighted"); }
        targetFill = fillAmt;
    }
}
