/*
 * Prepares a hidden character preview with a chosen model, team and hat, then reveals it with a
 * pop-in scale, a small random tilt, a camera shake and a fade-in. SetupUIPlayer must run before
 * Show, because Show uses the RectTransform and CanvasGroup that SetupUIPlayer caches.
 */
using DG.Tweening;
using UnityEngine;

public class UIUnlockedPlayer : UIPlayer
{
    private CanvasGroup canvasGroup;
    private RectTransform rt;

    public void SetupUIPlayer(Character setCharacter, int team, HatType hatType = HatType.None)
    {
        SetupUIPlayer(0);
        rt = GetComponent<RectTransform>();
        canvasGroup = GetComponent<CanvasGroup>();
        SetCharacterModel(setCharacter);
        SetTeam(team);

        if (character != null)
        {
            character.actor = null;
            character.equippedHat = hatType;
            character.SetHat();
            gameObject.SetActive(false);
        }

        if (canvasGroup != null)
        {
            // Finishing running tweens first keeps a late fade from overwriting the zero alpha.
            canvasGroup.DOComplete();
            canvasGroup.alpha = 0;
        }
    }

    public void Show()
    {
        gameObject.SetActive(true);
        rt.DOComplete();
        rt.localScale = Vector3.one;
        rt.DOScale(Vector3.one * 0.1f, 0.4f).SetEase(Ease.OutBack).From();
        rt.DOPunchRotation(new Vector3(0, 0, Random.Range(4f, 6f)), 0.65f, 10);

        Singleton<UIManager>.Instance.CameraShake(new Vector2(0, 1), 10f, 0.15f);

        canvasGroup.DOFade(1, 0.15f);

        character.SetFacialExpression(FacialExpression.content, 600);
    }
}
