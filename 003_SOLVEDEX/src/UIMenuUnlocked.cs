/*
 * Shows the reward screen for a newly unlocked character or hat. UnlockCharacter or UnlockHat
 * stores which item to show and fills the title's prize text, and then Init, run when the menu
 * opens, resets the screen and starts IntroAnimation. That coroutine plays the reveal on unscaled
 * time. Only at its end does it show the buttons and give back controller navigation, which Init
 * switched off. UIResponse_EquipNow puts the unlocked hat on the matching player and on the
 * match-end menu's preview, then closes the menu.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UIMenuUnlocked : UIMenuBase
{
    private static float shortWaitTime = 0.2f;
    private static float longWaitTime = 0.6f;

    public RectTransform headerRT;
    public TextMeshProUGUI unlockedTitle;
    public TextMeshProUGUI characterTitle;
    public I2.Loc.LocalizationParamsManager unlockedTitleLocalizationParams;
    public UIButton continueButton;
    public UIButton equipButton;

    /// <summary>
    /// Set by UnlockCharacter or UnlockHat before the menu opens; hatType stays HatType.None for a
    /// character unlock, which keeps the equip button hidden.
    /// </summary>
    [SerializeField]
    private CharacterType characterType;
    [SerializeField]
    private HatType hatType;

    public UIUnlockedPlayer uiPlayer;
    public Image background;
    public RectTransform[] backgroundCircles;
    public ParticleSystem appearPFX;

    public override void Init()
    {
        Singleton<TimeKeeper>.Instance.ResetTimeScale();

        // disable gameplay canvas 
        Singleton<UIManager>.Instance.DisableGameplayCanvas();

        // From UIManager.OpenMenu(), but we opened with AddOverlayMenu
        Singleton<UIManager>.Instance.SetSelectedGameObject(null);
        // Navigation stays off until IntroAnimation ends, so input cannot move the selection onto
        // buttons that are still hidden.
        Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;

        continueButton.gameObject.SetActive(false);
        equipButton.gameObject.SetActive(false);
        unlockedTitle.color = Color.white;

        // Character title
        characterTitle.text = I2.Loc.LocalizationManager.GetTranslation(Singleton<GameManager>.Instance.characterNames[characterType]);
        // The title colour comes from the character prefab's colour in HSB: with b 0.95 and s 0.8,
        // b is kept and s drops to 0.7, while b 0.5 and s 1.0 become b 0.925 and s 0.9.
        HSBColor hsbOgcolor = HSBColor.FromColor(Singleton<GameManager>.Instance.GetCharacterPrefab(characterType).Color);
        
        //If the color passed is too bright, darken it down
        if (hsbOgcolor.b > 0.85f)
        {
            hsbOgcolor.s -= 0.1f;
        }
        //Otherwise, make sure it's bright and still show its color
        else
        {
            hsbOgcolor.b = Mathf.Max(hsbOgcolor.b, 0.925f);
            hsbOgcolor.s = Mathf.Min(hsbOgcolor.s, 0.9f);
        }
        characterTitle.color = HSBColor.ToColor(hsbOgcolor);

        unlockedTitle.gameObject.SetActive(false);
        characterTitle.gameObject.SetActive(false);

        // The preview uses player index 0 and the stored hat, which is HatType.None for a
        // character unlock.
        uiPlayer.SetupUIPlayer(Singleton<GameManager>.Instance.GetCharacterPrefab(characterType), 0, hatType);

        for (int i = 0; i < backgroundCircles.Length; i++)
        {
            // Any tween left from a previous showing is completed before the scale is zeroed, or
            // its final step could overwrite the zero.
            backgroundCircles[i].DOComplete();
            backgroundCircles[i].localScale = Vector3.zero;
        }

        // The titles and buttons stay hidden until this coroutine reveals them.
        StartCoroutine(IntroAnimation());
    }

    public void UnlockHat(KeyValuePair<CharacterType, HatType> characterHatType)
    {
        Debug.Log($"Unlock hat {characterHatType.Value.ToString()} for {characterHatType.Key.ToString()}");
        // Key is the character that owns the hat and Value is the hat itself; both drive the
        // preview and the equip step.
        characterType = characterHatType.Key;
        hatType = characterHatType.Value;
        unlockedTitleLocalizationParams.SetParameterValue("prize", I2.Loc.LocalizationManager.GetTranslation("ui_hat"));
        Singleton<SettingsManager>.Instance.SaveUnlockedItems(null);
    }

    public void UnlockCharacter(CharacterType characterType)
    {
        Debug.Log($"Unlock character {characterType.ToString()}");
        this.characterType = characterType;
        hatType = HatType.None;
        unlockedTitleLocalizationParams.SetParameterValue("prize", I2.Loc.LocalizationManager.GetTranslation("ui_character"));
        Singleton<SettingsManager>.Instance.SaveUnlockedItems(null);
    }

    private IEnumerator IntroAnimation()
    {
        Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/unlock_item");
        //show particles
        appearPFX.Play();
        for (int i = 0; i < backgroundCircles.Length; i++)
        {
            backgroundCircles[i].localScale = Vector3.one;
            // Setting the scale to one and then using From() grows each circle from 0.001 to full
            // size; circle i takes (i + 1) * 1.5 seconds, so the rings finish at 1.5 s, 3 s, 4.5 s
            // and so on.
            backgroundCircles[i].DOScale(0.001f, (i + 1) * 1.5f).From().SetEase(Ease.OutExpo);
        }

        yield return new WaitForSecondsRealtime(shortWaitTime);

        unlockedTitle.gameObject.SetActive(true);
        characterTitle.gameObject.SetActive(true);

        //character appears
        headerRT.DOComplete();
        headerRT.localScale = Vector3.one;
        // The header pops from a quarter size to full over 0.4 s and overshoots slightly with
        // OutBack.
        headerRT.DOScale(Vector3.one * 0.25f, 0.4f).From().SetEase(Ease.OutBack);

        uiPlayer.Show();

        yield return new WaitForSecondsRealtime(1.5f);

        // The equip button appears only for a hat unlock, and only if a current player uses that
        // character; UIResponse_EquipNow repeats the same search.
        if (hatType != HatType.None)
        {
            for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
            {
                if (Singleton<GameManager>.Instance.players[i].character.characterType == characterType)
                {
                    equipButton.gameObject.SetActive(true);
                    break;
                }
            }
        }

        continueButton.gameObject.SetActive(true);
        continueButton.interactable = true;

        // From UIManager.OpenMenu(), but we opened with AddOverlayMenu
        Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
        // Continue gets the focus so a controller can dismiss the screen at once.
        Singleton<UIManager>.Instance.SetSelectedGameObject(continueButton.gameObject);
    }

    protected override void ZoomInWrapper()
    {
        if (wrapper != null)
        {
            wrapper.localScale = Vector3.one;
            // The wrapper zooms from 0.9 to full size in 0.2 s; without a wrapper nothing
            // animates.
            wrapper.DOScale(0.9f, 0.2f).From();
        }
    }

    public void UIResponse_EquipNow()
    {
        //changes equipped hat
        for(int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
        {
            // Only the first player using the unlocked character gets the hat.
            if(Singleton<GameManager>.Instance.players[i].character.characterType == characterType)
            {
                Singleton<GameManager>.Instance.players[i].character.equippedHat = hatType;
                break;
            }
        }

        //also show currently equipped hat in the victory menu
        UIMenuMatchEnd victoryMenu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.MatchEnd) as UIMenuMatchEnd;
        // The match-end menu may be absent; when it exists, its first active preview for this
        // character drops its old hat, takes the new one and plays the equip sound.
        if(victoryMenu != null)
        {
            for (int i = 0; i < victoryMenu.uiPlayers.Length; i++)
            {
                if (victoryMenu.uiPlayers[i].gameObject.activeSelf && victoryMenu.uiPlayers[i].character.characterType == characterType)
                {
                    victoryMenu.uiPlayers[i].character.RemoveCurrentHat();

                    victoryMenu.uiPlayers[i].character.equippedHat = hatType;
                    victoryMenu.uiPlayers[i].character.SetHat();
                    Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/equip_hat");
                    break;
                }
            }
        }

        // The menu closes whether or not a player matched.
        UIResponse_Close();
    }
}
