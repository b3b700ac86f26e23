/*
 * Draws a row of seven dot images as a sliding page indicator around the current index: the centre
 * slot is opaque, its neighbours fade to 0.4 and 0.2 alpha by distance, and slots past either end
 * of the page range go invisible. Each move first completes running tweens and redraws the resting
 * layout with InitDots, then tweens the row one slot over, so a move pressed mid-animation starts
 * from a settled row.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class UIDotNavigation : MonoBehaviour
{
    /// <summary>
    /// Needs at least seven entries, since InitDots and the moves address slots 0 to 6 with slot 3
    /// as the centre.
    /// </summary>
    public Image[] dots;
    public Image cross;
    [SerializeField] int index;
    [SerializeField] int numDots;

    public Sprite dot;
    public Sprite empty;
    /// <summary>
    /// Horizontal spacing between slots, so the resting row spans -90 to 90 in local X.
    /// </summary>
    private static float dotMargin = 30f;
    private static float moveDur = 0.15f;
    private static float halfAlpha = 0.4f;
    private static float quarterAlpha = 0.2f;
    private static Ease ease = Ease.OutSine;

    void Start()
    {
        // The cross starts fully transparent and only appears through FlashCross.
        cross.color = cross.color.SetAlpha(0);
    }

    public void Show(int numDots, int index)
    {
        this.numDots = numDots;
        this.index = index;

        gameObject.SetActive(true);

        // With one or no pages there is nothing to navigate, so every dot is hidden and the layout
        // step is skipped.
        if (numDots <= 1)
        {
            for (int i = 0; i < dots.Length; i++)
            {
                dots[i].color = dots[i].color.SetAlpha(0);
            }
            return;
        }

        InitDots();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }

    public void FlashCross()
    {
        // Finishing any earlier flash before resetting alpha keeps two sequences from fighting
        // over the cross; the whole flash lasts 0.2 seconds.
        cross.DOComplete();
        cross.color = cross.color.SetAlpha(0);

        DOTween.Sequence()
            .Append(cross.DOFade(1f, 0.1f))
            .Append(cross.DOFade(0f, 0.1f));
    }

    /// <summary>
    /// Example: numDots 5 and index 2 give slots 1 to 5 alphas 0.2, 0.4, 1, 0.4, 0.2, while index 0
    /// leaves only slots 3 to 5 visible.
    /// </summary>
    void InitDots()
    {
        dots[0].color = dots[0].color.SetAlpha(0);
        dots[1].color = dots[1].color.SetAlpha(index > 1 ? quarterAlpha : 0);
        dots[2].color = dots[2].color.SetAlpha(index > 0 ? halfAlpha : 0);
        dots[3].color = dots[3].color.SetAlpha(1);
        dots[4].color = dots[4].color.SetAlpha(index < numDots - 1 ? halfAlpha : 0);
        dots[5].color = dots[5].color.SetAlpha(index < numDots - 2 ? quarterAlpha : 0);
        dots[6].color = dots[6].color.SetAlpha(0);

        dots[0].rectTransform.localPosition = new Vector2(-dotMargin * 3, 0);
        dots[1].rectTransform.localPosition = new Vector2(-dotMargin * 2, 0);
        dots[2].rectTransform.localPosition = new Vector2(-dotMargin * 1, 0);
        dots[3].rectTransform.localPosition = new Vector2(0, 0);
        dots[4].rectTransform.localPosition = new Vector2(dotMargin * 1, 0);
        dots[5].rectTransform.localPosition = new Vector2(dotMargin * 2, 0);
        dots[6].rectTransform.localPosition = new Vector2(dotMargin * 3, 0);

        // The slot standing for the first page (3 minus index) gets the empty sprite and the
        // others the dot sprite.
        dots[0].sprite = dot;
        dots[1].sprite = index == 2 ? empty : dot;
        dots[2].sprite = index == 1 ? empty : dot;
        dots[3].sprite = index == 0 ? empty : dot;
    }

    public void MoveLeft()
    {
        CompleteTweens();
        InitDots();

        Mathf.Clamp(index--, 0, numDots - 1);

        // Fades use the already lowered index, so with numDots 5 going from 2 to 1, slot 0 fades
        // to 0, slot 1 to 0.4, slot 2 to 1, and slots 3 and 4 to 0.4 and 0.2.
        dots[0].DOFade(index > 1 ? quarterAlpha : 0, moveDur).SetEase(ease);
        dots[1].DOFade(index > 0 ? halfAlpha : 0, moveDur).SetEase(ease);
        dots[2].DOFade(1f, moveDur).SetEase(ease);
        dots[3].DOFade(index < numDots - 1 ? halfAlpha : 0, moveDur).SetEase(ease);
        dots[4].DOFade(index < numDots - 2 ? quarterAlpha : 0, moveDur).SetEase(ease);
        dots[5].DOFade(0, moveDur).SetEase(ease);

        // Slots 0 to 5 slide one margin right so slot 2 lands in the centre, while slot 6 stays
        // put at zero alpha.
        dots[0].rectTransform.DOLocalMoveX(-dotMargin * 2, moveDur).SetEase(ease);
        dots[1].rectTransform.DOLocalMoveX(-dotMargin * 1, moveDur).SetEase(ease);
        dots[2].rectTransform.DOLocalMoveX(0, moveDur).SetEase(ease);
        dots[3].rectTransform.DOLocalMoveX(dotMargin * 1, moveDur).SetEase(ease);
        dots[4].rectTransform.DOLocalMoveX(dotMargin * 2, moveDur).SetEase(ease);
        dots[5].rectTransform.DOLocalMoveX(dotMargin * 3, moveDur).SetEase(ease);

        dots[0].sprite = index == 2 ? empty : dot;
        dots[1].sprite = index == 1 ? empty : dot;
        dots[2].sprite = index == 0 ? empty : dot;
        dots[3].sprite = dot;
    }

    public void MoveRight()
    {
        CompleteTweens();
        InitDots();

        Mathf.Clamp(index++, 0, numDots - 1);

        // Mirror of MoveLeft: slots 1 to 6 fade and slide one margin left so slot 4 ends at the
        // centre, with alphas taken from the raised index.
        dots[1].DOFade(0, moveDur).SetEase(ease);
        dots[2].DOFade(index > 1 ? quarterAlpha : 0, moveDur).SetEase(ease);
        dots[3].DOFade(index > 0 ? halfAlpha : 0, moveDur).SetEase(ease);
        dots[4].DOFade(1f, moveDur).SetEase(ease);
        dots[5].DOFade(index < numDots - 1 ? halfAlpha : 0, moveDur).SetEase(ease);
        dots[6].DOFade(index < numDots - 2 ? quarterAlpha : 0, moveDur).SetEase(ease);

        dots[1].rectTransform.DOLocalMoveX(-dotMargin * 3, moveDur).SetEase(ease);
        dots[2].rectTransform.DOLocalMoveX(-dotMargin * 2, moveDur).SetEase(ease);
        dots[3].rectTransform.DOLocalMoveX(-dotMargin * 1, moveDur).SetEase(ease);
        dots[4].rectTransform.DOLocalMoveX(0, moveDur).SetEase(ease);
        dots[5].rectTransform.DOLocalMoveX(dotMargin * 1, moveDur).SetEase(ease);
        dots[6].rectTransform.DOLocalMoveX(dotMargin * 2, moveDur).SetEase(ease);
    }

    public void JumpToStart()
    {
        index = 0;
        CompleteTweens();
        InitDots();
    }

    public void JumpToEnd(int endIndex)
    {
        // The given index is used as is to drive the alphas and sprites InitDots sets.
        index = endIndex;
        CompleteTweens();
        InitDots();
    }

    /// <summary>
    /// Finishes every running fade and move on each dot at once, so InitDots sets alpha and
    /// position without a tween overwriting them afterwards.
    /// </summary>
    void CompleteTweens()
    {
        for(int i = 0; i < dots.Length; i++)
        {
            dots[i].DOComplete();
            dots[i].rectTransform.DOComplete();
        }
    }
}
