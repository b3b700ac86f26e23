/*
 * Extends the button style for objects that have a UIButtonBinding, adding binding-state colors on
 * top of the base colors and leaving the submit color out of the bounce.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIButtonStyleBinding : UIButtonStyle, ISelectHandler, IDeselectHandler, ISubmitHandler
{
    UIButtonBinding buttonBinding;

    public override void Awake()
    {
        base.Awake();

        buttonBinding = this.GetComponent<UIButtonBinding>();
    }

    public override void UpdateButtonColors()
    {
        base.UpdateButtonColors();
        // The base colors are already applied; these overrides take effect only when a binding
        // component exists.
        if (selectable == null || !Application.isPlaying || buttonBinding == null)
        {
            return;
        }
        
        if(isSelected && buttonBinding.bindingState == UIButtonBinding.BindingState.Listening)
        {
            selectable.image.color = ColorManager.Instance.buttonDarkSelectedTextColor;
        }

        if (!isSelected && buttonBinding.bindingState == UIButtonBinding.BindingState.Missing)
        {
            if (text != null)
			{
				text.color = ColorManager.Instance.buttonNormalSelectedColor;
			}
			// An unselected button with a missing binding gets a fully transparent image.
			selectable.image.color = new Color(1, 1, 1, 0);
        }
    }

    /// <summary>
    /// Same as the base Bounce but without the color change, so the image keeps its binding-state
    /// color.
    /// </summary>
    public override void Bounce()
    {
        transform.DOComplete();
		onSubmitTween.Goto(0, true);
        if(selectable.image != null)
        {
            UIManager.Instance.VibrateMasterPlayer(1, 1.0f, 0.03f);
        }
    }
}
