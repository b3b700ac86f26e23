/*
 * Toggle for one powerup that adds selection feedback. Selecting it shows a highlight image tinted
 * by its on state, pops its scale, and slides in a shared label with the powerup's name at the
 * toggle's height; deselecting or disabling hides both. Submitting lets the base Toggle flip isOn,
 * then squashes the toggle, recolours the highlight and plays the on or off sound.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UIPowerupToggle : Toggle
{
    [SerializeField]
    public PowerupType powerupType;
    [SerializeField]
    public TextMeshProUGUI powerupLabel;

    private Image selectionImage;

    protected override void Awake()
    {
        base.Awake();
        // The highlight image must exist at Background/Selection under this toggle; otherwise
        // GetComponent is called on a null result and throws.
        this.selectionImage = this.transform.Find("Background/Selection").GetComponent<Image>();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        this.transform.DOComplete();
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        // A disabled toggle hides its highlight and label as if it had been deselected.
        this.OnDeselect(null);
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        selectionImage.enabled = true;
        selectionImage.color = isOn ? Singleton<ColorManager>.Instance.buttonNormalSelectedColor : Singleton<ColorManager>.Instance.buttonNormalColor;

        if (gameObject.activeInHierarchy)
        {
            transform.DOComplete();
            transform.localScale = Vector3.one;
            // Tweens run only while the toggle is active in the hierarchy; the scale pops from 1.1
            // back to 1 in 0.16 s.
            transform.DOScale(1.1f, 0.16f).From();
        }

        if (powerupLabel != null)
        {
            powerupLabel.gameObject.SetActive(true);
            powerupLabel.text = Powerup.GetPowerupNameString(powerupType);
            powerupLabel.rectTransform.DOComplete();
            // The label takes this toggle's y position, then slides from x = -10 to its own x in
            // 0.2 s.
            powerupLabel.rectTransform.anchoredPosition = new Vector2(powerupLabel.rectTransform.anchoredPosition.x, (this.transform as RectTransform).anchoredPosition.y);
            powerupLabel.rectTransform.DOAnchorPos(new Vector2(-10, powerupLabel.rectTransform.anchoredPosition.y), 0.2f)
                .SetEase(Ease.OutSine)
                .From();
        }

        // A null eventData, as in calls made from code, keeps the selection silent.
        if(Singleton<UIManager>.Instance.UserChangedSelection && eventData != null)
        {
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/select");
        }
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);

        selectionImage.enabled = false;
        if (powerupLabel != null)
        {
            powerupLabel.gameObject.SetActive(false);
        }
    }

    public override void OnSubmit(BaseEventData eventData)
    {
        base.OnSubmit(eventData);
        if (gameObject.activeInHierarchy)
        {
            transform.DOComplete();
            transform.localScale = Vector3.one;
            transform.DOScale(0.7f, 0.2f).From().SetEase(Ease.OutBack);
        }

        // isOn is read after base.OnSubmit, so the colour and sound follow the new state.
        selectionImage.color = isOn ? Singleton<ColorManager>.Instance.buttonNormalSelectedColor : Singleton<ColorManager>.Instance.buttonNormalColor;

        if(isOn)
        {
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/on");
        }
        else
        {
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/off");
        }
    }
}
