/*
 * Keeps the selected control of a ScrollRect in view as selection moves. Awake gathers the
 * Selectables under the scroll content, and the UIManager selection event, subscribed only while
 * enabled, records the selected RectTransform only if it belongs to that list. Each Update, once
 * the list is non-empty, it resets to the top on the first frame after enabling. It then eases
 * verticalNormalizedPosition toward a position that brings the selection inside padded bounds, and
 * fades a bottom soft edge to match.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class UIAutoScroller : MonoBehaviour
{
    /// <summary>
    /// Lerp rate per second: at 5 and 60 fps, each frame covers about 8% of the remaining gap.
    /// </summary>
    [SerializeField] private float scrollSpeed = 5.0f;

    /// <summary>
    /// Top padding lowers the upper bound on length and bottom padding raises the lower bound, so
    /// the selection is kept away from both viewport edges.
    /// </summary>
    [SerializeField] private float scrollPaddingTop = 200.0f;
    [SerializeField] private float scrollPaddingBottom = 100.0f;

    protected ScrollRect scrollRect;
    protected RectTransform scrollRectRT;
    public List<Selectable> selectables;

    [SerializeField]
    protected RectTransform selectedRT;

    public CanvasGroup softEdgeBottom;

    private bool wasJustEnabled;

    protected virtual void Awake()
    {
        scrollRect = GetComponent<ScrollRect>();

        if (scrollRect != null)
        {
            scrollRect.content.GetComponentsInChildren<Selectable>(selectables);
        }

        scrollRectRT = scrollRect.GetComponent<RectTransform>();
    }

    protected virtual void Update()
    {
        if (selectables != null && selectables.Count > 0)
        {
            if (wasJustEnabled)
            {
                // 1.0 is the top in a ScrollRect, so each enable starts at the top before
                // following the selection.
                scrollRect.verticalNormalizedPosition = 1.0f;
                wasJustEnabled = false;
            }

            ScrollToSelected();
        }
    }

    private void ScrollToSelected()
    {
        if (selectedRT == null)
        {
            return;
        }

        float verticalNormalizedPositionBegin = scrollRect.verticalNormalizedPosition;

        // Selection position in content space; length below is compared with two bounds derived
        // from the current scroll offset and the selection's half height.
        Vector3 selectedPos = scrollRect.content.InverseTransformPoint(selectedRT.position);

        Vector3 difference = scrollRectRT.localPosition - selectedPos;

        float contentHeight = scrollRect.content.rect.height;
        float viewportHeight = scrollRectRT.rect.height;
        // Scrollable distance. When this is zero, the divisions below are skipped.
        float scrollRange = contentHeight - viewportHeight;

        float totalHeight = scrollRect.content.rect.height;

        float length = totalHeight - difference.y;
        float distanceFromTop = scrollRect.verticalNormalizedPosition * scrollRange;

        float buildingHeight = distanceFromTop - selectedRT.rect.height / 2 + scrollRectRT.rect.height - scrollPaddingTop;
        float buildingTop = distanceFromTop + selectedRT.rect.height / 2 + scrollPaddingBottom;

        float centeredDifference = 0.0f;

        // Above the upper bound the target shifts by the excess, and below the lower bound by the
        // negative shortfall; inside the bounds the position is left alone.
        if (!Mathf.Approximately(scrollRange, 0.0f) && length > buildingHeight)
        {
            centeredDifference = length - buildingHeight;
            float normalizedPointToAdd = (distanceFromTop + centeredDifference) / scrollRange;
            // Unscaled time keeps scrolling working while the game's time scale is zero.
            scrollRect.verticalNormalizedPosition = Mathf.Lerp(scrollRect.verticalNormalizedPosition, normalizedPointToAdd, scrollSpeed * Time.unscaledDeltaTime);
        }
        else if (!Mathf.Approximately(scrollRange, 0.0f) && length < buildingTop)
        {
            centeredDifference = (length - buildingTop);
            float normalizedPointToAdd = (distanceFromTop + centeredDifference) / scrollRange;
            scrollRect.verticalNormalizedPosition = Mathf.Lerp(scrollRect.verticalNormalizedPosition, normalizedPointToAdd, scrollSpeed * Time.unscaledDeltaTime);
        }
            
        if (softEdgeBottom != null)
        {
            if (SoftEdgesShouldBeVisible())
            {
                // The bottom edge fades in when scrolled above 0.01 and fully hidden, and fades
                // out only on the frame the position drops to 0.01 or below; DOComplete finishes
                // any running fade first.
                if (scrollRect.verticalNormalizedPosition > 0.01f && softEdgeBottom.alpha == 0)
                {
                    softEdgeBottom.DOComplete();
                    softEdgeBottom.DOFade(1.0f, 0.3f);
                }
                else if (scrollRect.verticalNormalizedPosition <= 0.01f && verticalNormalizedPositionBegin > 0.01f)
                {
                    softEdgeBottom.DOComplete();
                    softEdgeBottom.DOFade(0.0f, 0.2f);
                }
            }
            else
            {
                softEdgeBottom.alpha = 0;
            }
        }
    }

    private bool SoftEdgesShouldBeVisible()
    {
        return scrollRect.content.rect.height > scrollRect.viewport.rect.height;
    }

    private void OnEnable()
    {
        UIManager.OnSelectionChanged += HandleOnSelectionChanged;
        wasJustEnabled = true;
    }

    private void OnDisable()
    {
        UIManager.OnSelectionChanged -= HandleOnSelectionChanged;
    }

    /// <summary>
    /// A selection outside this scroller's list clears selectedRT, which stops ScrollToSelected
    /// until a listed control is selected.
    /// </summary>
    private void HandleOnSelectionChanged(GameObject selectedGameObject)
    {
        if (selectedGameObject != null)
        {
            Selectable selectable = selectedGameObject.GetComponent<Selectable>();

            if (selectable != null && selectables.Contains(selectable))
            {
                selectedRT = selectedGameObject.GetComponent<RectTransform>();
            }
            else
            {
                selectedRT = null;
            }
        }
        else
        {
            selectedRT = null;
        }
    }
}
