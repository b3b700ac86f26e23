/*
 * Shows a short label bar pinned over one player's screen position: either a text alert (lead,
 * join, disconnect, kill streak, player label) or a powerup name with its color and icon. Init
 * binds the bar to a player and stores it on that player, and Update then tracks the player only
 * while currentAlert or currentPowerup is set. ShowAlert and ShowPowerup fill in the text and
 * colors, fire the Animator's Show trigger and, for a positive duration, call HideAlert, whose
 * pause-aware coroutine fires Hide and clears both fields. Each show or hide calls
 * StopAllCoroutines, so the latest call cancels any pending hide or delayed alert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SOLVEDEX.UI2;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AlertBar : MonoBehaviour
{
    /// <summary>
    /// Inspector entry pairing a legacy powerup with its bar color and icon; lookups take the first
    /// entry whose powerupType matches.
    /// </summary>
    [Serializable]
    public class PowerupColor
    {
        public PowerupType powerupType;
        public Sprite sprite;
        public Color color = Color.white;
    }

    public enum AlertType
    {
        None, InTheLead, Joined, Disconnected, DoubleKill, TripleKill, MultiKill, PlayerID
    }

    public AlertType currentAlert = AlertType.None;
    public PowerupType currentPowerup = PowerupType.None;
    public Player player;
    public Image bg;
    public TextMeshProUGUI text;
    public Animator anim;
    public Image icon;
    public Image chevron;

    /// <summary>
    /// Cached in Start; FollowPlayer converts screen points into this parent's local space.
    /// </summary>
    private RectTransform parentRect;
    public List<PowerupColor> powerupColors = new List<PowerupColor>();

    private void Start()
    {
        parentRect = transform.parent.GetComponent<RectTransform>();
    }

    /// <summary>
    /// Resets scale, state, text color and icon so a reused bar starts blank, and registers itself
    /// as the player's alertBar.
    /// </summary>
    public void Init(Player player)
    {
        this.player = player;
        player.alertBar = this;
        gameObject.GetComponent<RectTransform>().localScale = Vector3.one;
        currentAlert = AlertType.None;
        currentPowerup = PowerupType.None;
        text.color = Color.black;
        SetBackgroundToPlayerColor();
        icon.gameObject.SetActive(false);
    }

    /// <summary>
    /// Powerups recognised by PowerupReworkPresentation take its color; others scan powerupColors
    /// for the first match, or log and return white when none matches.
    /// </summary>
    public Color GetPowerupColor(PowerupType powerupType)
    {
        if (PowerupReworkPresentation.IsNewPower(powerupType))
        {
            return PowerupReworkPresentation.ColorFor(powerupType);
        }

        for (int i = 0; i < powerupColors.Count; i++)
        {
            if (powerupColors[i].powerupType == powerupType)
            {
                return powerupColors[i].color;
            }
        }

        Debug.Log("Powerup color not found");
        return Color.white;
    }

    /// <summary>
    /// Same lookup order as GetPowerupColor; a null result makes ShowPowerup leave the icon as it
    /// was.
    /// </summary>
    private Sprite GetPowerupSprite(PowerupType powerupType)
    {
        if (PowerupReworkPresentation.IsNewPower(powerupType))
        {
            return PowerupReworkPresentation.Icon(powerupType);
        }

        for (int i = 0; i < powerupColors.Count; i++)
        {
            if (powerupColors[i].powerupType == powerupType)
            {
                return powerupColors[i].sprite;
            }
        }

        Debug.Log("Powerup sprite not found");
        return null;
    }

    /// <summary>
    /// Tracking stops once HideAlertAfterDelay clears both fields, so an idle bar stays where it
    /// was last placed.
    /// </summary>
    private void Update()
    {
        if (currentAlert != AlertType.None || currentPowerup != PowerupType.None)
        {
            FollowPlayer();
        }
    }

    /// <summary>
    /// Projects the player's world position to screen space with the game camera, then into
    /// parentRect's local space with that same camera, and places the bar there.
    /// </summary>
    private void FollowPlayer()
    {
        if (player != null)
        {
            Vector2 screenPos = Singleton<Camera3D>.Instance.gameCamera.WorldToScreenPoint(player.transform.position);
            Vector2 rectLocalPos = new Vector2();
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, screenPos, Singleton<Camera3D>.Instance.gameCamera, out rectLocalPos);
            this.transform.localPosition = rectLocalPos;
        }
    }

    /// <summary>
    /// Keeps the player's hue, forces brightness to 1 and caps saturation at 0.75; e.g. saturation
    /// 0.9 and brightness 0.4 become 0.75 and 1. With no player, bg keeps its color.
    /// </summary>
    private void SetBackgroundToPlayerColor()
    {
        if (player == null)
        {
            return;
        }

        HSBColor hsbColor = HSBColor.FromColor(player.character.Color);
        hsbColor.b = 1f;
        hsbColor.s = Mathf.Min(hsbColor.s, 0.75f);
        bg.color = HSBColor.ToColor(hsbColor);
    }

    private void SetBackgroundToPowerupColor(PowerupType powerupType)
    {
        bg.color = GetPowerupColor(powerupType);
    }
    
    /// <summary>
    /// Example: with no served name, playerID 2 yields the translated ui_player_prefix followed by
    /// "3".
    /// </summary>
    public static string EtiquetteDuJoueur(int playerID)
    {
        // Le nom servi en partie, s'il est connu, sinon "Player N" localise
        // comme le reste du jeu.
        string nomServi = SOLVEDEX.UI2.UI2GameBridge.NomServiEnPartie(playerID);
        if (!string.IsNullOrEmpty(nomServi))
        {
            return nomServi;
        }
        return I2.Loc.LocalizationManager.GetTranslation("ui_player_prefix") + (playerID + 1).ToString();
    }

    /// <summary>
    /// The alert is dropped while the player isn't alive, while a powerup is shown, or in trailer
    /// mode. A positive delay hands off to ShowAlertAfterDelay, which calls back here with delay 0,
    /// so these checks run again when it fires. A positive duration schedules the hide; otherwise
    /// the alert stays until HideAlert is called.
    /// </summary>
    public void ShowAlert(AlertType alertType, float duration = 1.5f, float delay = 0.1f)
    {
        if (player.actorState != Actor.ActorState.Alive || currentPowerup != PowerupType.None || Singleton<SettingsManager>.Instance.trailerMode)
        {
            return;
        }

        player.playerInput.HideCurrentHint();

        if (delay > 0f)
        {
            StartCoroutine(ShowAlertAfterDelay(alertType, duration, delay));
            return;
        }

        icon.gameObject.SetActive(false);
        SetBackgroundToPlayerColor();

        // Cancels a pending hide or delayed alert so it cannot close or replace this one.
        StopAllCoroutines();
        FollowPlayer();
        
        text.color = Color.black;

        switch (alertType)
        {
            case AlertType.InTheLead:
                text.text = I2.Loc.LocalizationManager.GetTranslation("alert_inthelead");
                break;
            
            case AlertType.Joined:
                text.text = EtiquetteDuJoueur(player.playerID);
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show_alert");
                break;
            
            case AlertType.Disconnected:
                // The player label and the translated suffix are joined with no separator added
                // here.
                text.text = EtiquetteDuJoueur(player.playerID) + I2.Loc.LocalizationManager.GetTranslation("alert_disconnected");
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show_alert");
                break;

            case AlertType.DoubleKill:
                text.text = I2.Loc.LocalizationManager.GetTranslation("alert_doublekill");
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show_alert");
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/doublekill");
                break;

            // TripleKill and MultiKill reuse the doublekill sound; only their text differs.
            case AlertType.TripleKill:
                text.text = I2.Loc.LocalizationManager.GetTranslation("alert_triplekill");
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show_alert");
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/doublekill");
                break;

            case AlertType.MultiKill:
                text.text = I2.Loc.LocalizationManager.GetTranslation("alert_killingspree");
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show_alert");
                Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/doublekill");
                break;

            case AlertType.PlayerID:
                // A PlayerAI component marks a bot, which gets the bot label instead of a player
                // name.
                if (player.GetComponent<PlayerAI>())
                {
                    text.text = I2.Loc.LocalizationManager.GetTranslation("ui_bot");
                }
                else
                {
                    text.text = EtiquetteDuJoueur(player.playerID);
                }
                break;
        }

        currentAlert = alertType;

        anim.ResetTrigger("Hide");
        anim.SetTrigger("Show");

        if (duration > 0)
        {
            HideAlert(duration);
        }
    }

    /// <summary>
    /// Waits in real time, so time scale doesn't stretch the delay, then holds while the game is
    /// paused.
    /// </summary>
    private IEnumerator ShowAlertAfterDelay(AlertType alertType, float duration, float delay)
    {
        yield return new UnityEngine.WaitForSecondsRealtime(delay);

        while (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Paused)
        {
            yield return null;
        }

        ShowAlert(alertType, duration, 0f);
    }

    /// <summary>
    /// Unlike ShowAlert, this overrides a visible alert. It sets currentPowerup, so later ShowAlert
    /// calls are refused until the hide runs.
    /// </summary>
    public void ShowPowerup(PowerupType powerupType, float duration = 2f)
    {
        if (player.actorState == Actor.ActorState.Alive && !Singleton<SettingsManager>.Instance.trailerMode)
        {
            text.color = Color.white;
            SetBackgroundToPowerupColor(powerupType);
            Sprite powerupSprite = GetPowerupSprite(powerupType);
            
            if (powerupSprite != null)
            {
                icon.gameObject.SetActive(true);
                icon.sprite = powerupSprite;
            }

            StopAllCoroutines();
            FollowPlayer();
            
            text.text = Powerup.GetPowerupNameString(powerupType);
            currentPowerup = powerupType;

            anim.ResetTrigger("Hide");
            anim.SetTrigger("Show");

            if (duration > 0)
            {
                HideAlert(duration);
            }
        }


    }

    /// <summary>
    /// Does nothing when nothing is shown; otherwise it restarts the countdown, so the most recent
    /// delay wins.
    /// </summary>
    public void HideAlert(float delay = 0f)
    {
        if (currentAlert != AlertType.None || currentPowerup != PowerupType.None)
        {
            StopAllCoroutines();
            StartCoroutine(HideAlertAfterDelay(delay));
        }
    }

    /// <summary>
    /// Counts unscaled time only on frames that aren't paused, so slow motion doesn't stretch the
    /// countdown and a pause freezes it. A 1.5 s delay with a 3 s pause in between still needs 1.5
    /// s of unpaused play. With delay 0 the loop is skipped and the bar hides at once.
    /// </summary>
    private IEnumerator HideAlertAfterDelay(float delay)
    {
        float t = 0;

        while (t < delay)
        {
            if (Singleton<GameManager>.Instance.gameState != GameManager.GameState.Paused)
            {
                t += Time.unscaledDeltaTime;
            }

            yield return null;
        }

        anim.ResetTrigger("Show");
        anim.SetTrigger("Hide");
        currentAlert = AlertType.None;
        currentPowerup = PowerupType.None;
        yield return new UnityEngine.WaitForSecondsRealtime(0.2f);
    }
}
