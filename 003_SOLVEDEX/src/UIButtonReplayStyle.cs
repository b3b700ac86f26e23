/*
 * Replay button style that shows only selection cues. The outline and floppy-disk images appear on
 * select, and all three images, including the up arrow, are hidden at Awake and on deselect.
 * UpdateButtonColors is overridden as empty, so no colour changes are applied.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIButtonReplayStyle : UIButtonStyle
{
    public RectTransform wrapper;
    public Image outlineImage, floppyDisk, upArrow;

    public override void Awake()
    {
        base.Awake();
        outlineImage.enabled = false;

        floppyDisk.enabled = false;
        upArrow.enabled = false;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
    }

    public override void UpdateButtonColors()
    {
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        
        outlineImage.enabled = true;
        floppyDisk.enabled = true;
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
    
        outlineImage.enabled = false;
        floppyDisk.enabled = false;
        upArrow.enabled = false;
    }
}
