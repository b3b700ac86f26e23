using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Rewired;

/// <summary>
/// Hands UI navigation to whichever joined Rewired player gives UI input, marking only that player
/// as playing.
/// </summary>
public class UIEventSystemPlayerSwapper : MonoBehaviour
{
    /// <summary>
    /// Rewired action ids; they must match the input configuration.
    /// </summary>
    private const int UISubmitAction = 18;
    private const int UICancelAction = 19;
    private const int UIHorizontalAction = 16;
    private const int UIVerticalAction = 17;

    private EventSystem eventSystem;
    [SerializeField] private List<Rewired.Player> potentialMasterPlayers = new List<Rewired.Player>(6); //these players are the players that have all joined the game, they CAN be assigned the event system master, but we can also be playing the game with zero of them playing, and one or more playing infect or something.
    
    [SerializeField] private float timeOfLastSystemPlayerInput;
    private static float minTimeBetweenControllerSwaps = 0.2f;

    [SerializeField] private int masterPlayerID = 0;

    private void Start()
    {
        eventSystem = EventSystem.current;

        AssignAllPlayersToEventSystem();
    }

    private void Update()
    {
        // While paused on the pause menu or no menu, ownership is left alone, except for restoring
        // a master when the list is empty.
        if (Singleton<GameManager>.Instance.gameState == GameManager.GameState.Paused)
        {
            // update system to track correct master player,
            // but don't do it when we're playing the game by itself
            UIMenuBase menu = Singleton<UIManager>.Instance.GetCurrentMenu();
            if (menu == null || menu.MenuID == UIMenuBase.MenuType.Pause)
            {
                // An empty list with navigation on means nobody owns the UI, so player 0 is forced
                // in.
                if (potentialMasterPlayers.Count == 0 && eventSystem.sendNavigationEvents)
                {
                    //this is for when a swap didn't happen fast enough in the end-of-round update
                    SwapFirstPlayerToEventSystem();
                }
                return;
            }
        }

        if (eventSystem != null && eventSystem.enabled)
        {
            if (potentialMasterPlayers.Count == 0 && eventSystem.sendNavigationEvents)
            {
                //this is for when a swap didn't happen fast enough in the end-of-round update
                SwapFirstPlayerToEventSystem();
            }

            for (int i = 0; i < potentialMasterPlayers.Count; i++)
            {
                if (potentialMasterPlayers[i] != null)
                {
                    // Input from the current master only refreshes the timestamp, which also
                    // delays a swap to another player.
                    if (potentialMasterPlayers[i].isPlaying)
                    {
                        //if a player is currently playing, wait until they give input to swap back to em:
                        if (GetAnyUIButtonOrAxisInput(potentialMasterPlayers[i]))
                        {
                            timeOfLastSystemPlayerInput = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
                            return;
                        }
                    }
                    else
                    {
                        //if a player is NOT currently playing, always set the event system to listen to that player if they give input:
                        if (Singleton<TimeKeeper>.Instance.TimeSinceUnscaled(timeOfLastSystemPlayerInput) > minTimeBetweenControllerSwaps && GetAnyUIButtonOrAxisInput(potentialMasterPlayers[i]))
                        {
                            SwapEventSystemMasterPlayer(potentialMasterPlayers[i]);
                            timeOfLastSystemPlayerInput = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the first listed player marked playing, else Rewired player 0, else null when there
    /// are no players; masterPlayerID is updated as a side effect.
    /// </summary>
    public Rewired.Player GetCurrentMasterPlayer()
    {
        for (int i = 0; i < potentialMasterPlayers.Count; i++)
        {
            // Entries are not null-checked here, unlike in Update.
            if (potentialMasterPlayers[i].isPlaying)
            {
                masterPlayerID = potentialMasterPlayers[i].id;
                return potentialMasterPlayers[i];
            }
        }

        if (ReInput.players.playerCount > 0)
        {
            masterPlayerID = 0;
            return ReInput.players.Players[0];
        }
        else
        {
            masterPlayerID = -1;
            return null;
        }
    }

    private Rewired.Player GetFirstPlayerPressingAnyButton()
    {
        if (potentialMasterPlayers.Count == 0)
        {
            return null;
        }

        for (int p = 0; p < potentialMasterPlayers.Count; p++)
        {
            // get the rewired player
            if (potentialMasterPlayers[p] != null)
            {
                // one of the player's controllers has a button pressed?
                foreach (Controller controller in potentialMasterPlayers[p].controllers.Controllers)
                {
                    if (controller.GetAnyButtonDown())
                    {
                        return potentialMasterPlayers[p];
                    }
                }
            }
        }

        return null;
    }

    private void SwapEventSystemMasterPlayer(Rewired.Player masterPlayer)
    {
        // get the existing master if we have one
        Rewired.Player oldMaster = GetCurrentMasterPlayer();

        // only the new master player is marked as playing
        foreach (Rewired.Player player in ReInput.players.Players)
        {
            // Passing null marks every player as not playing.
            if (masterPlayer != null && player == masterPlayer)
            {
                player.isPlaying = true;
            }
            else
            {
                player.isPlaying = false;
            }
        }

        // update master player in UIMenuBase if we are actively viewing a menu
        if (oldMaster == null || masterPlayer == null || oldMaster != masterPlayer)
        {
            UIMenuBase menu = Singleton<UIManager>.Instance.GetCurrentMenu();
            if (menu != null)
            {
                menu.UpdateMasterButtonPrompts();
            }
        }
    }

    public bool GetAnyUIButtonOrAxisInput(Rewired.Player rwPlayer)
    {
        return (rwPlayer.GetButtonDown(UISubmitAction)
             || rwPlayer.GetButtonDown(UICancelAction)
             || Mathf.Abs(rwPlayer.GetAxis(UIHorizontalAction)) > 0
             || Mathf.Abs(rwPlayer.GetAxis(UIVerticalAction)) > 0);
    }

    private void SwapFirstPlayerToEventSystem()
    {
        if (ReInput.players.Players.Count > 0)
        {
            SwapEventSystemMasterPlayer(ReInput.players.Players[0]);
        }
    }

    /// <summary>
    /// Swaps before clearing so every player ends up not playing.
    /// </summary>
    public void ClearAllPlayersFromEventSystem()
    {
        SwapEventSystemMasterPlayer(null);
        potentialMasterPlayers.Clear();
    }

    public void SwapFirstPlayerPressingAnyButtonToEventSystem()
    {
        Rewired.Player playerPressingAnyButton = GetFirstPlayerPressingAnyButton();
        if (playerPressingAnyButton != null)
        {
            SwapEventSystemMasterPlayer(playerPressingAnyButton);
        }
    }

    public void AssignAllPlayersToEventSystem()
    {
        // Rebuilds from all Rewired players, then makes player 0 the master.
        potentialMasterPlayers.Clear();
        foreach (Rewired.Player player in ReInput.players.Players)
        {
            potentialMasterPlayers.Add(player);
        }

        SwapFirstPlayerToEventSystem();
    }

    public void ForceSpecificPlayerToMasterPlayer(Rewired.Player rwPlayer)
    {
        AssignSpecificPlayerToEventSystem(rwPlayer);

        SwapEventSystemMasterPlayer(rwPlayer);
    }

    public void AssignSpecificPlayerToEventSystem(Rewired.Player rwPlayer)
    {
        // Prevents duplicates, which would make a player be checked twice per frame.
        if (!potentialMasterPlayers.Contains(rwPlayer))
        {
            potentialMasterPlayers.Add(rwPlayer);
        }
    }

    public void RemoveSpecificPlayerFromEventSystem(Rewired.Player rwPlayer)
    {
        if (potentialMasterPlayers.Contains(rwPlayer))
        {
            potentialMasterPlayers.Remove(rwPlayer);
        }
    }
}
