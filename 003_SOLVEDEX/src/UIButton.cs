/*
 * A Button whose submit can wait a short unscaled delay before firing, and whose directional
 * navigation picks targets with its own direction search. With delayOnClick, OnSubmit starts a
 * coroutine and turns off the event system's navigation events; after 0.2 s the coroutine turns
 * them back on and runs the normal submit.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(UIButtonStyle))]
public class UIButton : Button
{
    public bool delayOnClick = true;
    /// <summary>
    /// Static, so every UIButton shares the delay.
    /// </summary>
    protected static float submitDelay = 0.2f;

    protected override void Start()
    {
        base.Start();
    }

    public override void OnSubmit(BaseEventData eventData)
    {
        if (delayOnClick)
        {
            StartCoroutine(DelayedClickEvent(eventData));
            // Navigation stays off until the coroutine finishes, so the selection cannot move away
            // before the click fires.
            UIManager.Instance.eventSystem.sendNavigationEvents = false;
        }
        else
        {
            base.OnSubmit(eventData);
        }
    }

    protected virtual IEnumerator DelayedClickEvent(BaseEventData eventData)
    {
        float time = 0.0f;

        // Counts unscaled time, so the delay passes even when the time scale is 0.
        while (time < submitDelay)
        {
            time += Time.unscaledDeltaTime;
            yield return null;
        }

        UIManager.Instance.eventSystem.sendNavigationEvents = true;
        base.OnSubmit(eventData);
    }

    // support variable navigation up INCASE of things being hidden
    public override Selectable FindSelectableOnUp()
    {
        // Explicit mode returns the configured neighbour as it is, even null; otherwise the search
        // runs only when the mode includes the Vertical flag.
        if (navigation.mode == Navigation.Mode.Explicit)
        {
            return navigation.selectOnUp;
        }

        if ((navigation.mode & Navigation.Mode.Vertical) != 0)
        {
            return FindSelectable(transform.rotation * Vector3.up);
        }

        return null;
    }

    // support variable navigation down INCASE of things being hidden
    public override Selectable FindSelectableOnDown()
    {
        if (navigation.mode == Navigation.Mode.Explicit)
        {
            return navigation.selectOnDown;
        }

        if ((navigation.mode & Navigation.Mode.Vertical) != 0)
        {
            return FindSelectable(transform.rotation * Vector3.down);
        }

        return null;
    }

    // support variable navigation right INCASE of things being hidden
    public override Selectable FindSelectableOnRight()
    {
        if (navigation.mode == Navigation.Mode.Explicit)
        {
            return navigation.selectOnRight;
        }

        // Same rule as the vertical lookups, but gated on the Horizontal flag.
        if ((navigation.mode & Navigation.Mode.Horizontal) != 0)
        {
            return FindSelectable(transform.rotation * Vector3.right);
        }

        return null;
    }

    // support variable navigation left INCASE of things being hidden
    public override Selectable FindSelectableOnLeft()
    {
        if (navigation.mode == Navigation.Mode.Explicit)
        {
            return navigation.selectOnLeft;
        }

        if ((navigation.mode & Navigation.Mode.Horizontal) != 0)
        {
            return FindSelectable(transform.rotation * Vector3.left);
        }

        return null;
    }

    // Modified find selectable from vanilla unity engine
    private Selectable FindSelectable(Vector3 dir)
    {
        // Distances are measured between rect.min corners in world space, for this button and each
        // candidate, not between centres.
        Vector3 pos = transform.TransformPoint((transform as RectTransform).rect.min);
        float maxScore = Mathf.NegativeInfinity;
        Selectable bestPick = null;

        for (int i = 0; i < Selectable.allSelectablesArray.Length; ++i)
        {
            Selectable sel = Selectable.allSelectablesArray[i];

            if (sel == this)
                continue;

            // Candidates that are not interactable or that have navigation None are never picked.
            if (!sel.IsInteractable())
                continue;

            if (sel.navigation.mode == Navigation.Mode.None)
                continue;

            RectTransform selRect = sel.transform as RectTransform;
            Vector3 selMin = selRect != null ? (Vector3)selRect.rect.min : Vector3.zero;
            Vector3 myVector = sel.transform.TransformPoint(selMin) - pos;
            // Score is dot / squared distance, the angle's cosine divided by distance. Pressing
            // up, a candidate 100 units straight up scores 0.01 and one at (100, 100) scores
            // 0.005, so the straight one wins; on a tie the earlier candidate stays.
            float dot = Vector3.Dot(dir, myVector);

            // If it's not in the direction we're pressing, continue.
            if (dot <= 0)
                continue;

            // First we score in line with the move direction.
            float score = dot / myVector.sqrMagnitude;

            // Check if they are more in line and then remember them.
            if (score > maxScore)
            {
                maxScore = score;
                bestPick = sel;
            }
        }

        // Null when no candidate lies in the pressed direction.
        return bestPick;
    }
}
