/*
 * Gives a menu entry its selected look through Unity's event system. Selecting it shows the
 * background image, switches to the selected text color, sets the optional animator's Selected
 * bool, shows the optional helper text and fires the Highlighted trigger. Deselecting reverses all
 * of these except the trigger. Start puts the button in the deselected state first, and submitting
 * changes nothing.
 */
using EasyButtons.Examples;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using UnityEngine.Scripting;

public class MenuButton : MonoBehaviour, ISelectHandler, IEventSystemHandler, IDeselectHandler, ISubmitHandler
{
    public Color textColorDeselected;
    public Color textColorSelected;
    public GameObject helperText;
    public Animator anim;

    private TextMeshProUGUI text;
    private Image background;
    public Animator highlightAnim;

    void Start()
    {
        // Replaces any inspector value with the Animator on this same object.
        highlightAnim = GetComponent<Animator>();
        background = GetComponent<Image>();
        // Needs a child named Text that holds a TextMeshProUGUI.
        text = transform.Find("Text").GetComponent<TextMeshProUGUI>();
        background.enabled = false;
        text.color = textColorDeselected;

        if (anim != null) anim.SetBool("Selected", false);
        if (helperText != null) helperText.SetActive(false);
    }

    public void OnSelect(BaseEventData eventData)
    {
        background.enabled = true;
        text.color = textColorSelected;
        if (anim != null) anim.SetBool("Selected", true);
        if (helperText != null) helperText.SetActive(true);
        if (highlightAnim != null) highlightAnim.SetTrigger("Highlighted");
    }
    public void OnDeselect(BaseEventData eventData)
    {
        background.enabled = false;
        text.color = textColorDeselected;
        if (anim != null) anim.SetBool("Selected", false);
        if (helperText != null) helperText.SetActive(false);
    }
    public void OnSubmit(BaseEventData eventData)
    {
    }
}
