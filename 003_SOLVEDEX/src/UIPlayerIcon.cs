/*
 * Small per-player marker. SetPlayer picks the label from the player type, and SetActive shows or
 * hides the icon through alpha. A looping scale tween makes it bounce until it is stopped,
 * disabled or hidden.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIPlayerIcon : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Image background;
    public RectTransform rt;
    public CanvasGroup canvasGroup;
    public bool isActive;

    public int playerID;
    public PlayerType playerType;

    private Sequence bounceTween;

    public void SetPlayer(int playerID, PlayerType playerType)
    {
        this.playerID = playerID;
        this.playerType = playerType;

        if (playerType == PlayerType.Human)
        {
            if (Singleton<SettingsManager>.Instance.GameOptions.xinput)
            {
                text.text = AlertBar.EtiquetteDuJoueur(playerID);
            }
            else
            {
                // Human players get a single space instead of a label when xinput is off.
                text.text = " ";
            }
        }
        else
        {
            text.text = I2.Loc.LocalizationManager.GetTranslation("ui_bot");
        }
    }

    public void SetActive(bool setActive)
    {
        // Hiding by alpha leaves the object active and its RectTransform in place.
        canvasGroup.alpha = setActive ? 1 : 0;
        isActive = setActive;

        if(!isActive)
        {
            StopBouncing();
        }
    }

    public void SetAnchoredPosition(Vector2 pos)
    {
        rt.anchoredPosition = pos;
    }

    public void SetColor(Color color)
    {
        if(background != null)
            background.color = color;
    }

    public void StartBouncing()
    {
        // kills bounce to avoid double tween
        StopBouncing();
        // Loops forever: 0.4 s up to 1.1, then 0.4 s back to 1.0, an 0.8 s cycle that runs until
        // StopBouncing kills it.
        bounceTween = DOTween.Sequence().Append(rt.DOScale(1.1f, 0.4f).SetEase(Ease.InOutSine)).Append(rt.DOScale(1.0f, 0.4f).SetEase(Ease.InOutSine)).SetLoops(-1);
    }

    void OnDisable() // if disable while bounce, it get's stuck on
    {
        StopBouncing();
    }

    public void StopBouncing()
    {
        if (bounceTween != null)
        {
            bounceTween.Kill();
        }

        // The scale is reset even when there is no tween, so a killed bounce never leaves the icon
        // enlarged.
        rt.localScale = Vector3.one;
    }
}
