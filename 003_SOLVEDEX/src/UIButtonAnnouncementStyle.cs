/*
 * Styles an announcement button. On select, it switches the outline and fill to the selected
 * colour, shows the hide prompt and the character strip, and slides each character up into place
 * with a staggered tween. On deselect, it switches to announceColor and hides both. Awake must run
 * before OnSelect, because OnSelect reads the resting positions Awake caches. While the button is
 * selected, Update raises OnHideEvent whenever the "UIRestore" button is pressed.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class UIButtonAnnouncementStyle : UIButtonStyle
{
    // ================================= MEMBERS ================================= //

    public RectTransform wrapper;
    public Image outlineImage, buttonImage;

    [System.Serializable] public class HideEvent : UnityEvent {}
    /// <summary>
    /// Raised only from Update while this button is selected. As a serializable UnityEvent,
    /// listeners can be wired in the inspector.
    /// </summary>
    [SerializeField] private HideEvent onHideEvent = new HideEvent();
    public HideEvent OnHideEvent { get { return onHideEvent; } set { onHideEvent = value; } }

    public GameObject hideAnnouncementsPrompt;
    public GameObject characterContainer;
    public RectTransform[] characters;
    /// <summary>
    /// Filled once in Awake, index-aligned with characters. OnSelect reads it with the same index,
    /// so characters must not grow after Awake.
    /// </summary>
    private List<Vector2> characterInitPositions = new List<Vector2>();
    
    public AnimationCurve characterAnimCurve;

    public Color announceColor;

    // ================================= LIFE CYCLE ================================= //

    public override void Awake()
    {
        base.Awake();

        // Cache out initial positions
        for (int i = 0; i < characters.Length; i++) {
            characterInitPositions.Add(characters[i].localPosition);
        }
    
        // Deselect
        outlineImage.color = Singleton<ColorManager>.Instance.buttonDarkBorderedNormalColor;
        buttonImage.color = outlineImage.color;
        hideAnnouncementsPrompt.SetActive(false);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    private void Update() {
        if (isSelected && Singleton<UIManager>.Instance.GetButtonDownFromEventSystem("UIRestore")) {
            onHideEvent.Invoke();
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        outlineImage.color = Singleton<ColorManager>.Instance.buttonDarkSelectedColor;
        buttonImage.color = outlineImage.color;
        hideAnnouncementsPrompt.SetActive(true);
        characterContainer.SetActive(true);

        for (int i = 0; i < characters.Length; i++) {
            // The start offset is reset on every select, so re-selecting mid-tween restarts the
            // slide. With three characters, the third starts 120 units low, waits 0.2s, and
            // reaches rest at 0.5s.
            characters[i].localPosition = characterInitPositions[i] - new Vector2(0, 120f);
            characters[i].DOLocalMove(characterInitPositions[i], 0.3f)
                .SetDelay(i * 0.1f)
                .SetEase(characterAnimCurve);
        }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        outlineImage.color = announceColor;
        buttonImage.color = outlineImage.color;
        hideAnnouncementsPrompt.SetActive(false);
        characterContainer.SetActive(false);
    }

    public override void UpdateButtonColors()
    {
        // Colours come from ColorManager, so nothing is changed outside play mode or before that
        // singleton exists.
        if (selectable == null || text == null || !Application.isPlaying || !Singleton<ColorManager>.InstanceExists) {
            return;
        }

        if (isSelected) {
            if (text != null) {
                text.color = Singleton<ColorManager>.Instance.buttonDarkSelectedTextColor;
            }
            selectable.image.color = Singleton<ColorManager>.Instance.buttonDarkSelectedColor;
        }
        else {
            if (text != null) {
                text.color = Singleton<ColorManager>.Instance.buttonDarkTextColor;
            }
            // When unselected, the selectable's image takes announceColor, matching what
            // OnDeselect puts on outline and fill.
            selectable.image.color = announceColor;
        }
    }
}
