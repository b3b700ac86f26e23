/*
 * Runs one cell of the lobby character-select grid. It shows a base character, or its alternate
 * when that alternate is unlocked and toggled on, and tracks which lobby players are hovering or
 * readied on it. Scale and colours are animated with DOTween. SetupCharacter must run first: it
 * pools six player icons keyed by player ID, then derives colours through CheckAltCharacter and
 * UpdateColors and applies the lock tint. OnSelect, OnReady and OnDeselect keep
 * lobbyPlayersCurrentlySelecting and activePlayerIcons in step and lay the icons out by list
 * order. Fill and Empty instead show a team member's character in team colours and scale the cell
 * in or out.
 */
using CMF;
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UICharacterGridCell : MonoBehaviour
{
    public enum LockState
    {
        Unlocked,
        Locked,
    }

    public enum SelectionState
    {
        Hidden,
        Deselected,
        Selected,
        Ready,
    }

    public int                                      index;
    private Character                               character;
    public Character                                altCharacter;
    private bool                                    altCharacterSelected;
    public Color                                    borderColor;
    /// <summary>
    /// White at 20% alpha, so a locked character's sprite shows faded behind the padlock.
    /// </summary>
    private Color                                   lockedColor = new Color(1.0f, 1.0f, 1.0f, 0.20f);
    public static Color                             backgroundColorNeutral = new Color(0.85f, 0.85f, 0.85f, 1.0f);
    public Color                                    backgroundColorCharacter;
    /// <summary>
    /// Outline colour used only by SetTeamCharacter when the cell shows a team member.
    /// </summary>
    private Color                                   noBorder = new Color(0.9607f, 0.9411f, 0.9254f, 1.0f);
    public static float                             Selected_Scale = 1.15f;
    public static float                             Hidden_Scale = 0.5f;
    /// <summary>
    /// OnSelectAltCharacter slides the outline from (14,14) back to zero and the alternate
    /// background from (-21,-21) to (14,14).
    /// </summary>
    private static float                            altBackgroundOffset = 14.0f;
    /// <summary>
    /// Returns altCharacter only when it is set and toggled on by OnSelectAltCharacter; otherwise
    /// the base character, which SetTeamCharacter can set to null.
    /// </summary>
    public Character currentCharacter
    {
        get
        {
            if (altCharacter != null && altCharacterSelected)
            {
                return altCharacter;
            }
            else
            {
                return character;
            }
        }
    }

    public LockState                                lockState;
    public SelectionState                           selectionState = SelectionState.Deselected;

    public RectTransform                            container;
    public Image                                    background;
    public Image                                    outline;
    public Image                                    sprite;
    public GameObject                               padlock;
    public RectTransform                            altBackground;
    public Image                                    newHint;
    public TMPro.TextMeshProUGUI                    newHintText;
    private Sequence                                selectedTween;

    /// <summary>
    /// Players hovering or readied here, with no duplicates; an empty list means OnDeselect shrinks
    /// the cell and drops its outline.
    /// </summary>
    public List<UILobbyPlayer>                      lobbyPlayersCurrentlySelecting = new List<UILobbyPlayer>(6);
    /// <summary>
    /// Filled once by SetupCharacter; OnSelect, OnReady and OnDeselect index it by playerID, and
    /// UpdateColors by keys 0 to Count-1, so every key must be in that range.
    /// </summary>
    public Dictionary<int, UICharacterGridPlayerIcon> playerIconPool                 = new Dictionary<int, UICharacterGridPlayerIcon>(6);
    /// <summary>
    /// Order of arrival; each icon's index in this list picks its slot through SetPositionByIndex.
    /// </summary>
    public List<UICharacterGridPlayerIcon>          activePlayerIcons             = new List<UICharacterGridPlayerIcon>(6);

    public void SetupCharacter(Character character)
    {
        this.character      = character;
        sprite.enabled      = true;
        outline.enabled     = true;

        // Without a lobby menu, no icons are pooled, and the later per-player dictionary lookups
        // find no entry. Call this method once per cell: a second call would Add duplicate keys
        // and throw.
        UIMenuLobby lobbyMenu = UIManager.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;

        if (lobbyMenu != null)
        {
            // Create a Player Icon ahead of time in every possible configuration and add it to a pool to be activated/deactivated later
            for (int i = 0; i < 6; i++)
            {
                UICharacterGridPlayerIcon playerIconInstance = Instantiate(lobbyMenu.characterGridPlayerIconPrefab, container, false);
                // The loop index is passed as the player number, so one hidden icon is prepared
                // for each of six player slots.
                playerIconInstance.          SetPlayer(i, PlayerType.Human);

                playerIconPool.               Add(playerIconInstance.playerID, playerIconInstance);
                playerIconInstance.          SetActive(false);
            }
        }
        
        // CheckLockedState runs last, so its sprite tint and padlock are the final state after the
        // colours are derived.
        CheckAltCharacter();
        CheckLockedState();
    }

    public void CheckAltCharacter()
    {
        // Hides the alternate badge and its new-character hint when there is no alternate or it is
        // still locked.
        if ((altCharacter == null || !GameManager.Instance.IsCharacterUnlocked(altCharacter.characterType)) && altBackground != null)
        {
            altBackground.gameObject.SetActive(false);
            newHint.    gameObject.SetActive(false);
        }
        else
        {
            altBackground.gameObject.SetActive(true);
        }
        UpdateColors();
    }

    public void CheckLockedState()
    {
        // This only ever sets Locked; an unlocked character never clears a Locked state set
        // earlier.
        if (!GameManager.Instance.IsCharacterUnlocked(character.characterType))
        {
            lockState = LockState.Locked;
        }
        if (lockState == LockState.Locked)
        {
            sprite.color = lockedColor;
            padlock.SetActive(true);
        }
        else
        {
            sprite.color = Color.white;
            padlock.SetActive(false);
        }
    }

    public void UpdateColors()
    {
        sprite.sprite = currentCharacter.lobbySpriteIdle;
        HSBColor borderHSB = HSBColor.FromColor(currentCharacter.Color);
        // Saturated colours keep brighter borders than greyish ones. Example: s=0.6, b=1.0 gives
        // border b=0.88; s=0.1, b=0.9 gives border b=0.70.
        if (borderHSB.s > 0.25f)
        {
            borderHSB.b         = Mathf.Min(borderHSB.b, 0.88f);
        }
        else
        {
            borderHSB.b         = Mathf.Min(borderHSB.b, 0.70f);
        }
        borderColor             =  HSBColor.ToColor(borderHSB);
     
        // The background reuses the clamped border hue. Continuing s=0.6: the background becomes
        // s=0.25, b=0.97, a pale tint of the same hue.
        HSBColor bgHSB          = borderHSB;
        bgHSB.b                 = 0.97f;
        bgHSB.s                 = Mathf.Min(bgHSB.s, 0.25f);
        backgroundColorCharacter = HSBColor.ToColor(bgHSB);
        outline.enabled         = false;
        background.color        = backgroundColorNeutral;
        // Tints every pooled icon, shown or hidden, with the current character's border colour.
        for (int i = 0; i < playerIconPool.Count; i++)
        {
            playerIconPool[i].SetColor(borderColor);
        }
        // Re-applies the readied look after an alternate toggle, because the lines above reset the
        // outline, background and sprite.
        if (altCharacter != null && GameManager.Instance.IsCharacterUnlocked(altCharacter.characterType))
        {
            newHint.gameObject.SetActive(SettingsManager.Instance.UnlockedItems.newCharactersToHighlight.Contains(altCharacter.characterType));
            if (selectionState == SelectionState.Ready)
            {
                outline.enabled = false;
                background.color = backgroundColorCharacter;
                sprite.sprite = currentCharacter.lobbySpriteHappy;
                sprite.color = new Color(1.0f, 1.0f, 1.0f, 0.75f);
            }
        }
    }

    /// <summary>
    /// Overwrites the cell's base character with the player's character; a null player clears it.
    /// </summary>
    private void SetTeamCharacter(UILobbyPlayer lobbyPlayer)
    {
        if (lobbyPlayer == null)
        {
            character = null;
        }
        else
        {
            character = lobbyPlayer.character; 
        }
        
        // An empty slot shows the neutral background with no sprite and returns before
        // currentCharacter would be read.
        if (character == null)
        {
            outline.    enabled     = false;
            background.color        = backgroundColorNeutral;
            sprite.     enabled     = false;
            return;
        }
        else
        {
            sprite.enabled = true;
        }

        sprite.sprite       = currentCharacter.lobbySpriteIdle;
        sprite.color        = Color.white;
        HSBColor bgHSB      = HSBColor.FromColor(ColorManager.Instance.GetTeamColor(lobbyPlayer.team));
        bgHSB.b             = 0.97f;
        bgHSB.s             = Mathf.Min(bgHSB.s, 0.33f);

        outline.    color   = noBorder;
        background.color    = ColorManager.Instance.GetTeamBackgroundColor(lobbyPlayer.team);
    }

    public void OnSelect(UILobbyPlayer lobbyPlayer)
    {
        // Bounce in
        if (lockState == LockState.Unlocked)
        {
            // Don't bounce it in if the player(s) were already hovering it
            if (lobbyPlayersCurrentlySelecting.Count == 0)
            {
                // The count is checked before this player is added, so zero means the first
                // hoverer and the cell pops straight to 1.15. Otherwise it dips to 1 and pops
                // again so each new arrival is visible.
                container.DOScale(Selected_Scale, 0.1f).SetEase(Ease.OutBack);
            }
            else
            {
                DOTween.Sequence().
                    Append(container.DOScale(1.0f, 0.05f).SetEase(Ease.OutQuad)).
                    Append(container.DOScale(Selected_Scale, 0.1f).SetEase(Ease.OutBack));
            }
        }

        // Set even on locked cells, which skip the scale animation above.
        selectionState = SelectionState.Selected;

        // A null player gets only the state change and animation: no icon and no outline.
        if (lobbyPlayer == null) return;

        if (!lobbyPlayersCurrentlySelecting.Contains(lobbyPlayer))
        {
            lobbyPlayersCurrentlySelecting.Add(lobbyPlayer);
        }

        UICharacterGridPlayerIcon playerIcon = playerIconPool [lobbyPlayer.playerID];

        if (playerIcon != null)
        {
            playerIcon.SetActive(true);

            // The icon is appended only once, so a repeat select keeps its slot; positions are
            // recomputed only when the list changes.
            if (!activePlayerIcons.Contains(playerIcon))
            {
                activePlayerIcons.Add(playerIcon);
                UpdateAllPlayerIconPositions();
            }
            // Refreshed on every select so the icon reflects the player's current type.
            playerIcon.SetPlayer(lobbyPlayer.playerID, lobbyPlayer.playerType);
            playerIcon.StartBouncing();
        }
        if (lobbyPlayersCurrentlySelecting.Count > 0)
        {
            outline.color  = borderColor;
            outline.enabled = true;
        }
        background.color    = backgroundColorNeutral;
        sprite.sprite       = currentCharacter.lobbySpriteIdle;
    }

    public void OnReady(UILobbyPlayer lobbyPlayer)
    {
        gameObject.SetActive(true);
        selectionState          = SelectionState.Ready;
        // Overshoots to about 1.3225 (1.15 × 1.15) in 0.1s, then settles back at 1.15.
        DOTween.Sequence().
            Append(container.DOScale(Selected_Scale * 1.15f, 0.1f).SetEase(Ease.InQuad)).
            Append(container.DOScale(Selected_Scale,         0.1f).SetEase(Ease.OutQuad));
        if (lobbyPlayer == null) return;

        if (!lobbyPlayersCurrentlySelecting.Contains(lobbyPlayer))
        {
            lobbyPlayersCurrentlySelecting.Add(lobbyPlayer);
        }

        // Every other hovering player is sent to another cell, leaving only the readied player
        // here.
        BootAllOtherPlayersExceptMe(lobbyPlayer);

        UpdateAllPlayerIconPositions();

        // The readied look uses the happy sprite at 75% alpha on the character-tinted background;
        // UpdateColors repeats this for the Ready state.
        outline.        enabled     = false;
        background.     color       = backgroundColorCharacter;
        sprite.         sprite      = currentCharacter.lobbySpriteHappy;
        sprite.         color       = new Color(1.0f, 1.0f, 1.0f, 0.75f);

        // The readied player's icon stays still while the remaining hover icons keep bouncing.
        playerIconPool[ lobbyPlayer.playerID].StopBouncing();
    }

    public void OnDeselect(UILobbyPlayer lobbyPlayer)
    {
        if (lobbyPlayer == null) return;

        if (lobbyPlayersCurrentlySelecting.Contains(lobbyPlayer))
        {
            lobbyPlayersCurrentlySelecting.Remove(lobbyPlayer);
        }

        UICharacterGridPlayerIcon playerIcon = playerIconPool[lobbyPlayer.playerID];
        
        if (playerIcon != null)
        {
            playerIcon.SetActive(false);

            if (activePlayerIcons.Contains(playerIcon))
            {
                activePlayerIcons.Remove(playerIcon);
                UpdateAllPlayerIconPositions();
            }
        }

        // Only when the last player leaves does the cell return to scale 1 over 0.15s and lose its
        // outline.
        if (lobbyPlayersCurrentlySelecting.Count == 0)
        {
            selectionState = SelectionState.Deselected;
            container.DOScale(1.0f, 0.15f);
            outline.enabled = false;
        }

        background.color = backgroundColorNeutral;
        sprite.         sprite      = currentCharacter.lobbySpriteIdle;

        // Restores the lock fade, because OnReady may have set the sprite to 75% alpha.
        if (lockState == LockState.Locked)
        {
            sprite.color = lockedColor;
        }
        else
        {
            sprite.color = Color.white;
        }
    }

    public void Fill(UILobbyPlayer lobbyPlayer, bool tween = true)
    {
        if (lobbyPlayer == null) return;

        SetTeamCharacter(lobbyPlayer);
        background.enabled = true;

        // Finishes any running container tween at once, without callbacks, so a pending Empty
        // shrink cannot run HideCell and switch off the background enabled just above.
        container.DOComplete(false);
        if (tween)
        {
            // Grows from 0.5 to full size in 0.125s.
            container.localScale = Hidden_Scale * Vector3.one;
            container.DOScale(Vector3.one, 0.125f).SetEase(Ease.OutQuad);
        }
        else
        {
            container.localScale = Vector3.one;
        }
    }

    public void Empty(bool tween = true)
    {
        SetTeamCharacter(null);
        container.DOComplete(false);
        if (tween)
        {
            container.localScale = Vector3.one;
            // The background stays visible during the 0.05s shrink from 1 to 0.5 and is disabled
            // only when the tween completes.
            container.DOScale(Hidden_Scale, 0.05f).SetEase(Ease.InQuad).OnComplete(HideCell);
        }
        else
        {
            HideCell();
        }
    }

    private void HideCell()
    {
        background.enabled = false;
    }

    /// <summary>
    /// Nudges the container 8 units toward the direction and back to the local origin over 0.15s.
    /// Directions other than the four arrows leave a zero offset, so nothing visibly moves.
    /// </summary>
    public void JiggleInDirection(MoveDirection direction)
    {
        Vector2 offsetVector = Vector2.zero;
        switch (direction)
        {
            case MoveDirection.Left:
                offsetVector = new Vector2(-1.0f,  0.0f);
                break;
            case MoveDirection.Right:
                offsetVector = new Vector2( 1.0f,  0.0f);
                break;
            case MoveDirection.Up:
                offsetVector = new Vector2( 0.0f,  1.0f);
                break;
            case MoveDirection.Down:
                offsetVector = new Vector2( 0.0f, -1.0f);
                break;
            default:
                break;
        }

        DOTween.Sequence().
            Append(container.DOLocalMove(offsetVector * 8.0f, 0.05f)).
            Append(container.DOLocalMove(Vector3.zero       , 0.1f));
    }

    public void BootAllOtherPlayersExceptMe(UILobbyPlayer lobbyPlayer)
    {
        UILobbyPlayer[] players = new UILobbyPlayer[lobbyPlayersCurrentlySelecting.Count];

        // We need to grab this list because if we kick them out it'll mess with this list while iterating it
        for (int i = 0; i < players.Length; i++)
        {
            players[i] = lobbyPlayersCurrentlySelecting[i];
        }

        for (int i = 0; i < players.Length; i++)
        {
            if (players[i] != lobbyPlayer)
            {
                // Iterates the copy taken above, so this loop is not disturbed if moving a player
                // changes lobbyPlayersCurrentlySelecting.
                players[i].SelectClosestAvailableGridCell(this);
            }
        }
    }

    private void UpdateAllPlayerIconPositions()
    {
        // The slot index counts inactive entries too, so a hidden icon would leave a gap in the
        // layout.
        for (int i = 0; i < activePlayerIcons.Count; i++)
        {
            if (activePlayerIcons[i].isActive)
            {
                activePlayerIcons[i].SetPositionByIndex(this, i);
            }
        }
    }
    
    public void OnSelectAltCharacter()
    {
        if (altCharacter != null && GameManager.Instance.IsCharacterUnlocked(altCharacter.characterType))
        {
            // Only an unlocked alternate can be toggled; each call flips between base and
            // alternate.
            altCharacterSelected = !altCharacterSelected;
            if (SettingsManager.Instance.UnlockedItems.newCharactersToHighlight.Contains(altCharacter.characterType))
            {
                // Once the alternate has been viewed, its highlight is cleared, so the
                // UpdateColors call below hides the new hint.
                SettingsManager.Instance.UnlockedItems.newCharactersToHighlight.Remove(altCharacter.characterType);
            }
            // Runs before the sprite is set below, so currentCharacter and the border colour
            // already reflect the toggled character.
            UpdateColors();
            RectTransform outlineTransform = outline.GetComponent<RectTransform>();   
            // Completes any running slide first, so rapid toggles always restart from the offset
            // positions.
            outlineTransform.DOComplete(false);
            outlineTransform.anchoredPosition = Vector3.one * altBackgroundOffset;
            outlineTransform.DOAnchorPos(Vector3.zero, 0.2f).SetEase(Ease.OutQuad);
            if (altBackground != null)
            {
                altBackground.DOComplete(false);
                altBackground.    anchoredPosition = Vector3.one * -altBackgroundOffset * 1.5f;
                altBackground.DOAnchorPos(Vector2.one * altBackgroundOffset, 0.275f);
            }
            // An outline is shown only while someone is hovering, in the new character's border
            // colour.
            if (lobbyPlayersCurrentlySelecting.Count > 0)
            {
                outline.color = borderColor;
                outline.enabled = true;
            }
            background.color = backgroundColorNeutral;
            sprite.sprite = currentCharacter.lobbySpriteIdle;
        }
    }
}
