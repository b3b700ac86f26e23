/*
 * Shows one level's map as a selectable toggle. SetLevelAsset caches the child images by path, so
 * it must run before any select or submit callback uses them. It sets the map sprite, and it shows
 * a lock and dims the map when the level's DLC is not unlocked. Selecting shows a highlight and a
 * scale pop, with a sound only for user-driven selection. Submitting a locked map shakes it
 * without toggling; an unlocked map toggles and plays an on or off sound.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIMapToggle : Toggle
{
    [SerializeField] public LevelAsset levelAsset;

    Image selectionImage,mapBackground,mapForeground;
		GameObject lockIcon;
    /// <summary>
    /// Queried from GameManager on every read, not cached, so it reflects the current DLC state.
    /// </summary>
    public bool IsUnlocked { get { return Singleton<GameManager>.Instance.IsDLCUnlocked(levelAsset.requiredDLC); } }

		public void SetLevelAsset(LevelAsset levelAsset)
		{
				this.levelAsset = levelAsset;

				// The prefab must contain these child paths; Find returns null otherwise and the
				// GetComponent call fails.
				selectionImage = transform.Find("Background/Selection").GetComponent<Image>();
				mapBackground = transform.Find("Background").GetComponent<Image>();
				mapForeground = transform.Find("Background/Graphic").GetComponent<Image>();
				lockIcon = transform.Find("Background/Lock").gameObject;

				if (levelAsset != null && levelAsset.mapSprite != null)
				{
						mapBackground.sprite = levelAsset.mapSprite;
						mapForeground.sprite = levelAsset.mapSprite;
				}

				// IsUnlocked is read only when a GameManager instance exists.
				if (levelAsset != null && Singleton<GameManager>.InstanceExists)
				{
						lockIcon.SetActive(!IsUnlocked);
						if (!IsUnlocked)
						{
							// Multiplies the sprite to half brightness at 60% opacity so locked
							// maps read as unavailable.
							mapBackground.color = new Color(0.5f,0.5f,0.5f,0.6f);
						}
				}
		}

    protected override void Start()
    {
        base.Start();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Finishing tweens first stops a leftover pop or shake from resuming, then z is reset to
        // 0.
        transform.DOComplete();

        transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, 0);
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        //revert appearance
        OnDeselect(null);
    }

    public override void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
    {
        base.OnSelect(eventData);

        selectionImage.enabled = true;
        selectionImage.color = Singleton<ColorManager>.Instance.buttonNormalSelectedColor;

        if (gameObject.activeInHierarchy)
        {
            transform.DOComplete();
            transform.localScale = Vector3.one;
            // From() animates the scale from 1.1 back to the 1 set just above, over 0.16 s.
            transform.DOScale(1.1f, 0.16f).From();
        }

        // A null eventData marks a programmatic selection, such as OnDisable's revert, and that
        // plays no sound.
        if (Singleton<UIManager>.Instance.UserChangedSelection && eventData != null)
        {
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/select");
        }
    }

    public override void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
    {
        base.OnDeselect(eventData);

        selectionImage.enabled = false;
    }

    public override void OnSubmit(UnityEngine.EventSystems.BaseEventData eventData)
    {
        // Returning before base.OnSubmit means a locked toggle's isOn never changes.
        if (!IsUnlocked)
        {
						// Handle locked DLC case
						if (gameObject.activeInHierarchy)
						{
								Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/shake");

								transform.DOComplete();
								// Punches 15 units left over 0.4 s with 15 vibrations.
								transform.DOPunchPosition(new Vector3(-15f, 0f, 0f), 0.4f, 15);
						}
						return;
				}

				base.OnSubmit(eventData);

        if (gameObject.activeInHierarchy)
        {
            transform.DOComplete();
            transform.localScale = Vector3.one;
            transform.DOScale(0.7f, 0.2f).From().SetEase(Ease.OutElastic);
        }

        selectionImage.color = selectionImage.color = Singleton<ColorManager>.Instance.buttonNormalSelectedColor;

        // isOn is read after base.OnSubmit, so it is the new state.
        if (isOn)
        {
            Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/on");
            return;
        }

        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/off");
    }
}
