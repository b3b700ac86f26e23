/*
 * Shows tab prompts in the lobby for players who are still choosing and have more than one hat
 * unlocked for their character. SetButtonPrompts gathers up to one eligible player per prompt slot
 * and counts each joystick hardware type only once. It hides the object when nobody qualifies and
 * pops it in with a scale tween when it reappears. A lone joystick player gets both left and right
 * prompts; otherwise each eligible player gets one right prompt and the spare slots are hidden.
 */
using System.Collections.Generic;
using DG.Tweening;
using Rewired;
using UnityEngine;

public class MultiButtonPrompt : MonoBehaviour
{
    public ButtonPrompt[] buttonPrompts;

    protected List<Rewired.Player> elligiblePlayers = new List<Rewired.Player>(2);

    public virtual void SetButtonPrompts(bool animate)
    {
        UIMenuLobby uImenu = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
        if (uImenu == null)
        {
            return;
        }
        // Deduplicates by controller hardware type, not by device, so two players with identical
        // pads yield a single prompt. Players without a valid joystick are not deduplicated.
        HashSet<System.Guid> hashSet = new HashSet<System.Guid>();
        elligiblePlayers.Clear();
        for (int i = 0; i < uImenu.uiPlayers.Length; i++)
        {
            if (elligiblePlayers.Count >= buttonPrompts.Length)
            {
                break;
            }
            // Skips players who are not in the Selecting state, who lack a Rewired player or a
            // character, or who have at most one hat unlocked.
            if (uImenu.uiPlayers[i].readyState != UILobbyPlayer.ReadyState.Selecting || uImenu.uiPlayers[i].rewiredPlayer == null || uImenu.uiPlayers[i].character == null || Singleton<GameManager>.Instance.NumHatsUnlockedForCharacter(uImenu.uiPlayers[i].character.characterType) <= 1)
            {
                continue;
            }
            if (Singleton<GameManager>.Instance.DoesPlayerHaveValidJoystick(uImenu.uiPlayers[i].rewiredPlayer))
            {
                if (hashSet.Contains(uImenu.uiPlayers[i].rewiredPlayer.controllers.Joysticks[0].hardwareTypeGuid))
                {
                    continue;
                }
                hashSet.Add(uImenu.uiPlayers[i].rewiredPlayer.controllers.Joysticks[0].hardwareTypeGuid);
            }
            elligiblePlayers.Add(uImenu.uiPlayers[i].rewiredPlayer);
        }
        if (elligiblePlayers.Count == 0)
        {
            base.gameObject.SetActive(value: false);
            return;
        }
        if (!base.gameObject.activeSelf)
        {
            base.gameObject.SetActive(value: true);
            if (animate)
            {
                // Finishing any running tween first lets the pop restart cleanly from 0.85 scale
                // up to 1 over 0.15 s.
                base.transform.DOComplete();
                base.transform.localScale = Vector3.one * 0.85f;
                base.transform.DOScale(1f, 0.15f).SetEase(Ease.OutBack);
            }
        }
        // This branch assumes at least two prompt slots and uses the first two for one player's
        // left and right tabs.
        if (elligiblePlayers.Count == 1 && Singleton<GameManager>.Instance.DoesPlayerHaveValidJoystick(elligiblePlayers[0]))
        {
            buttonPrompts[0].gameObject.SetActive(value: true);
            buttonPrompts[0].Init(elligiblePlayers[0], "UITabLeft");
            buttonPrompts[1].gameObject.SetActive(value: true);
            buttonPrompts[1].Init(elligiblePlayers[0], "UITabRight");
            return;
        }
        for (int j = 0; j < buttonPrompts.Length; j++)
        {
            if (j < elligiblePlayers.Count)
            {
                buttonPrompts[j].gameObject.SetActive(value: true);
                buttonPrompts[j].Init(elligiblePlayers[j], "UITabRight");
            }
            else
            {
                buttonPrompts[j].gameObject.SetActive(value: false);
            }
        }
    }
}
