/*
 * Provides a selectable integer picker that holds a value between minValue and maxValue and shows
 * it as a localized string from stringMap. Left and right moves, submit, and clicks released over
 * the arrow children all go through SetValue. SetValue clamps the input, stores it, refreshes the
 * visuals and raises OnValueChanged. UpdateVisuals updates the text, enables each arrow only when
 * a step that way is possible, and passes the value to helper text and button style. The arrows
 * are visible only while the control is selected. Up and down navigation is re-implemented so
 * vertical moves still reach other selectables.
 */
using SOLVEDEX.Replays;
using I2.Loc;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UISliderButton : Selectable, ICanvasElement, ISubmitHandler
{
    public UIArrow leftArrow;

    public UIArrow rightArrow;

    public int minValue;

    public int maxValue = 1;

    public int value;
    public TextMeshProUGUI text;
    /// <summary>
    /// The value indexes this array directly, so it needs an entry for each value from minValue to
    /// maxValue.
    /// </summary>
    public LocalizedString[] stringMap;
    public TextMeshProUGUI label;
    public bool allowOnSubmit = true;
    public bool playSliderSFX = true;
    public bool specialSubmitAction = false;

    [System.Serializable]
    public class SlideButtonEvent : UnityEvent<int> { }

    [SerializeField]
    public SlideButtonEvent OnValueChanged = new SlideButtonEvent();
    public SlideButtonEvent OnSubmitEvent = new SlideButtonEvent();
    public UnityEvent OnDeselectEvent = new UnityEvent();

    protected ScrollRect scrollRect;
    Transform ICanvasElement.transform => transform;

    protected UIHelperText helperText;

    protected UIButtonStyle buttonStyle;

    /// <summary>
    /// The button style and any parent ScrollRect are cached once. All later uses check them for
    /// null.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        buttonStyle = GetComponent<UIButtonStyle>();
        scrollRect = GetComponentInParent<ScrollRect>();
    }

    protected override void Start()
    {
        base.Start();

        if (helperText == null)
        {
            helperText = GetComponent<UIHelperText>();
        }

        // When not assigned, the arrows are found as children named LeftArrow and RightArrow.
        if (leftArrow == null)
        {
            leftArrow = transform.Find("LeftArrow").GetComponent<UIArrow>();
        }
        if (rightArrow == null)
        {
            rightArrow = transform.Find("RightArrow").GetComponent<UIArrow>();
        }

        UpdateVisuals();
    }

    /// <summary>
    /// Callers can pass sendCallback false to update the shown value without raising OnValueChanged
    /// or the button style's change reaction.
    /// </summary>
    public virtual void SetValue(int input, bool sendCallback = true)
    {
        // For example, with a range of 0 to 3, an input of -1 stores 0 and an input of 7 stores 3.
        int newValue = Mathf.Clamp(input, minValue, maxValue);

        // An unchanged value still refreshes the visuals, which picks up changed bounds or
        // translations, but it raises no event.
        if (value == newValue)
        {
            UpdateVisuals();
            return;
        }

        value = newValue;
        UpdateVisuals();

        if (sendCallback && OnValueChanged != null)
        {
            OnValueChanged.Invoke(newValue);
            if (buttonStyle != null)
            {
                buttonStyle.OnValueChanged();
            }
        }
    }

    // Created separately from SetValue as to not alter existing functionality
    // Certain values trigger different sound effects, while others are just UI SFX
    protected void PlayValueChangedSound(int input)
    {
        // Only the sound is handled here. Callers run this before SetValue, because it compares
        // the target against the value not yet changed.
        if (!playSliderSFX)
        {
            return;
        }

        int newValue = Mathf.Clamp(input, minValue, maxValue);

        // Checking this here also prevents us from playing as we drag the value of the widget
        if (newValue == value)
        {
            return;
        }

        // Light-boolean styled controls play on or off cues, where 0 means off. All other controls
        // play the generic slider sound.
        if (buttonStyle != null && buttonStyle.style == UIButtonStyle.Style.LightBoolean)
        {
            if (newValue == 0)
            {
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/off");
            }
            else
            {
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/on");
            }
        }
        else
        {
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/slider");
        }
    }

    /// <summary>
    /// Only the bound and the arrow and text refresh change here. The stored value is not clamped
    /// again.
    /// </summary>
    public void SetMaxValue(int max)
    {
        if (max != maxValue)
        {
            maxValue = max;
            UpdateVisuals();
        }
    }

    public void SetMinValue(int min)
    {
        if (min != minValue)
        {
            minValue = min;
            UpdateVisuals();
        }
    }

    /// <summary>
    /// SetValue(value, false) clamps the stored value to the current range and redraws it without
    /// raising events.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        SetValue(value, false);

        // Arrows show on enable only if the control is already highlighted. Otherwise they wait
        // for OnSelect.
        ToggleArrowVisibility(currentSelectionState == SelectionState.Highlighted);
    }

    /// <summary>
    /// The point from InverseTransformPoint is not stored.
    /// </summary>
    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        if (scrollRect != null)
        {
            scrollRect.transform.InverseTransformPoint(transform.position);
        }

        ToggleArrowVisibility(true);
    }

    /// <summary>
    /// OnDeselectEvent is raised after the arrows are hidden.
    /// </summary>
    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        ToggleArrowVisibility(false);

        if (OnDeselectEvent != null)
        {
            OnDeselectEvent.Invoke();
        }
    }

    /// <summary>
    /// Submit steps forward and wraps, so with maxValue 2 the value goes 0, 1, 2, 0. minValue is
    /// not part of the wrap.
    /// </summary>
    public void OnSubmit(BaseEventData eventData)
    {
        if (allowOnSubmit)
        {
            PlayValueChangedSound(value);
            SetValue((value + 1) % (maxValue + 1), true);
        }

        // OnSubmitEvent is raised with the current value even when allowOnSubmit is false, so a
        // listener can act on submit alone.
        if (OnSubmitEvent != null)
        {
            OnSubmitEvent.Invoke(value);

            if (specialSubmitAction && buttonStyle != null)
            {
                buttonStyle.OnValueChanged(true);
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/on");
            }
        }
    }

    /// <summary>
    /// Subclasses extend this method. UISliderButtonFader calls it first and then moves its handle
    /// target.
    /// </summary>
    protected virtual void UpdateVisuals()
    {
        if (text != null)
        {
            if (value > stringMap.Length - 1 || value < 0)
            {
                Debug.LogError("Slider toggle is missing string for value " + value);
            }

            // If the translation lookup comes back empty, the raw term followed by " missing" is
            // shown, so untranslated entries stand out.
            if (string.IsNullOrEmpty(LocalizationManager.GetTranslation(stringMap[value].mTerm)))
            {
                text.text = stringMap[value].mTerm + " missing";
            }
            else
            {
                text.text = LocalizationManager.GetTranslation(stringMap[value].mTerm);
            }
        }

        if (leftArrow != null)
        {
            // At value == minValue the left arrow is disabled, and at value == maxValue the right
            // arrow is disabled.
            leftArrow.SetEnabled(value > minValue);
        }

        if (rightArrow != null)
        {
            rightArrow.SetEnabled(value < maxValue);
        }

        if (helperText != null)
        {
            helperText.SetValue(value);
        }

        if (buttonStyle != null)
        {
            buttonStyle.UpdateButtonColors();
        }
    }

    private void ToggleArrowVisibility(bool visible)
    {
        if (leftArrow != null)
        {
            leftArrow.SetVisible(visible);
        }

        if (rightArrow != null)
        {
            rightArrow.SetVisible(visible);
        }
    }

    /// <summary>
    /// While the control is inactive or not interactable, every direction goes to base navigation
    /// and the value does not change.
    /// </summary>
    public override void OnMove(AxisEventData eventData)
    {
        if (!IsActive() || !IsInteractable())
        {
            base.OnMove(eventData);
            return;
        }

        switch (eventData.moveDir)
        {
            case MoveDirection.Left:
                // The sound is chosen against the old value, so it must run before SetValue
                // changes it.
                PlayValueChangedSound(value - 1);
                SetValue(value - 1, true);
                break;
            case MoveDirection.Up:
                base.OnMove(eventData);
                break;
            case MoveDirection.Right:
                PlayValueChangedSound(value + 1);
                SetValue(value + 1, true);
                break;
            case MoveDirection.Down:
                base.OnMove(eventData);
                break;
        }
    }

    // A bit strange with the default mouse and touch controls, perhaps do a pointer down instead and arrows just
    // activate on mouse hover?
    public override void OnPointerUp(PointerEventData eventData)
    {
        // A release inside an arrow's screen rect steps the value by one. This path plays no
        // slider sound.
        base.OnPointerUp(eventData);

        if (leftArrow != null)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(leftArrow.GetRect(), eventData.position, eventData.enterEventCamera))
            {
                SetValue(value - 1, true);
            }
        }

        if (rightArrow != null)
        {
            if (RectTransformUtility.RectangleContainsScreenPoint(rightArrow.GetRect(), eventData.position, eventData.enterEventCamera))
            {
                SetValue(value + 1, true);
            }
        }
    }

    // ICanvasElement
    public virtual void Rebuild(CanvasUpdate executing)
    {
    }

    /// <summary>
    /// These ICanvasElement callbacks, like Rebuild, do nothing in this class.
    /// </summary>
    public void LayoutComplete()
    {

    }

    public void GraphicUpdateComplete()
    {

    }

    // Navigation overrides so that Up/Down can be used to change value

    #region Navigation
    public override Selectable FindSelectableOnUp()
    {
        // Explicit navigation returns the configured neighbour directly, even if it is null.
        if (navigation.mode == Navigation.Mode.Explicit)
        {
            return navigation.selectOnUp;
        }

        // This bit test matches Vertical and Automatic modes, and a direction-based search is used
        // for them.
        if ((navigation.mode & Navigation.Mode.Vertical) != 0)
        {
            // Normal "Automatic" navigation functionality, but as applied to this class
            return FindSelectable(transform.rotation * Vector3.up);
        }

        return null;
    }

    /// <summary>
    /// This mirrors FindSelectableOnUp with a downward direction.
    /// </summary>
    public override Selectable FindSelectableOnDown()
    {
        if (navigation.mode == Navigation.Mode.Explicit)
        {
            return navigation.selectOnDown;
        }

        if ((navigation.mode & Navigation.Mode.Vertical) != 0)
        {
            // Normal "Automatic" navigation functionality, but as applied to this class
            return FindSelectable(transform.rotation * Vector3.down);
        }

        return null;
    }

    // Copied functionality from base Selectable because the function nor FindSelectable in general
    // isn't overridable
    private Selectable FindSelectable(Vector3 dir)
    {
        // Distances are measured between the world positions of the rect minimum corners of this
        // control and of each candidate.
        Vector3 pos = transform.TransformPoint(((RectTransform)transform).rect.min);
        float maxScore = float.NegativeInfinity;
        Selectable result = null;
        for (int i = 0; i < Selectable.allSelectablesArray.Length; ++i)
        {
            Selectable sel = Selectable.allSelectablesArray[i];
            // Candidates are skipped if they are this control, not interactable, in
            // Navigation.Mode.None, or not in front along dir.
            if (sel == this || !sel.IsInteractable())
                continue;

            RectTransform selRect;
            Vector3 selPos, myVector;
            if (sel.navigation.mode == Navigation.Mode.None)
                continue;

            selRect = sel.transform as RectTransform;
            selPos = (selRect != null) ? (Vector3)selRect.rect.min : Vector3.zero;
            myVector = sel.transform.TransformPoint(selPos) - pos;
            float dot = Vector3.Dot(dir, myVector);
            if (dot <= 0)
                continue;

            // The score is dot over squared distance, so nearer and more aligned targets win. A
            // target 100 units straight ahead scores 0.01, and one 200 units ahead scores 0.005.
            float score = dot / myVector.sqrMagnitude;
            if (score > maxScore)
            {
                maxScore = score;
                result = sel;
            }
        }
        return result;
    }
    #endregion
}
