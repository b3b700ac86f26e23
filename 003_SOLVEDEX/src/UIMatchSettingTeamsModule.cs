/*
 * Runs the team-selection step of match settings. It mirrors each ready lobby player into one of
 * three lists, for no team (0), team one (1) and team two (2), and draws each list into its own
 * grid of character cells. It plays join feedback and can move bots onto teams in a coroutine that
 * blocks UI navigation while it runs. It shows the continue button only after every player is on a
 * team and both teams have at least one member. Enable has to run before the other methods,
 * because it looks up the lobby menu and the arrows they use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using I2.Loc;
using UnityEngine;

public class UIMatchSettingTeamsModule : UIMatchSettingModule
{
	private UIMenuLobby uiMenuLobby;

	public GameObject continueButton;

	private IEnumerator showContinueButtonRoutine;

	public GameObject arrowPrompts;

	private UIArrow leftArrow;

	private UIArrow rightArrow;

	/// <summary>
	/// The three member lists are reached by team number through GetTeamMembers, and list order
	/// decides which grid cell each player fills.
	/// </summary>
	[SerializeField]
	private List<UILobbyPlayer> noTeamMembers = new List<UILobbyPlayer>(6);

	[SerializeField]
	private List<UILobbyPlayer> teamOneMembers = new List<UILobbyPlayer>(6);

	[SerializeField]
	private List<UILobbyPlayer> teamTwoMembers = new List<UILobbyPlayer>(6);

	public UICharacterGridCell[] noTeamCharacterGridCells;

	public UICharacterGridCell[] teamOneCharacterGridCells;

	public UICharacterGridCell[] teamTwoCharacterGridCells;

	/// <summary>
	/// When true, bots are spread between both teams; when false, AssignBotsToTeams puts every bot
	/// on team 2.
	/// </summary>
	public bool botsJoinBothTeams = true;

	public GameObject botsJoinTeamPrompt;

	public TMPro.TextMeshProUGUI botsJoinTeamPromptLabel;

	private IEnumerator assignBotsToTeamsRoutine;

	public override void Enable()
	{
		base.Enable();
		// The cast gives null if the menu is not a UIMenuLobby, and most methods then return
		// early.
		uiMenuLobby = Singleton<UIManager>.Instance.GetMenu(UIMenuBase.MenuType.Lobby) as UIMenuLobby;
		if (arrowPrompts != null)
		{
			// These need children named exactly ARW_Left and ARW_Right; later code calls the
			// arrows without null checks.
			leftArrow = arrowPrompts.transform.Find("ARW_Left").GetComponent<UIArrow>();
			rightArrow = arrowPrompts.transform.Find("ARW_Right").GetComponent<UIArrow>();
		}
		if (uiMenuLobby != null)
		{
			// UpdateBotsJoinTeamPrompt, called at the end of Enable, writes this label again, so
			// its choice of text is the one left showing.
			botsJoinTeamPrompt.SetActive(uiMenuLobby.GetNumBotUIPlayers() > 0);
			if (botsJoinBothTeams)
			{
				botsJoinTeamPromptLabel.text = LocalizationManager.GetTranslation("ui_bots_join_blue_team");
			}
			else
			{
				botsJoinTeamPromptLabel.text = LocalizationManager.GetTranslation("ui_bots_join_both_teams");
			}
		}
		// The lists are rebuilt first so that the team counts checked next match the lobby.
		CheckWhoIsOnWhichTeam();
		CheckIfAllPlayersAreOnATeam();
		UpdateBotsJoinTeamPrompt();
	}

	public override void Disable()
	{
		// AssignBotsToTeams turns navigation off and turns it back on only when it finishes, so
		// navigation is restored here if that routine is still pending.
		if (assignBotsToTeamsRoutine != null)
		{
			assignBotsToTeamsRoutine = null;
			Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
		}
		base.Disable();
	}

	private void CheckWhoIsOnWhichTeam()
	{
		if (uiMenuLobby == null)
		{
			return;
		}
		// The lists are rebuilt from scratch from ready players only, and updateBotTeams is false
		// so the rebuild never starts bot reassignment.
		noTeamMembers.Clear();
		teamOneMembers.Clear();
		teamTwoMembers.Clear();
		for (int i = 0; i < uiMenuLobby.uiPlayers.Length; i++)
		{
			if (uiMenuLobby.uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready)
			{
				AssignPlayerToTeam(uiMenuLobby.uiPlayers[i], false);
			}
		}
	}

	private void CheckIfAllPlayersAreOnATeam()
	{
		if (uiMenuLobby == null)
		{
			return;
		}
		bool flag = uiMenuLobby.AreAllPlayersOnATeam();
		// Every player on a team is not enough: three ready players all on team 1 still keep the
		// button hidden. The arrows depend on flag alone.
		if (flag && teamOneMembers.Count > 0 && teamTwoMembers.Count > 0)
		{
			if (showContinueButtonRoutine != null)
			{
				StopCoroutine(showContinueButtonRoutine);
			}
			// Any pending reveal is restarted, so only one delayed reveal runs at a time.
			showContinueButtonRoutine = ShowContinueButton();
			StartCoroutine(showContinueButtonRoutine);
		}
		else
		{
			continueButton.gameObject.SetActive(false);
		}
		leftArrow.SetVisible(!flag);
		rightArrow.SetVisible(!flag);
	}

	private IEnumerator ShowContinueButton()
	{
		yield return new WaitForSecondsRealtime(0.3f);
		// The conditions are checked again after the 0.3 s real-time delay, because teams may have
		// changed meanwhile.
		if (uiMenuLobby.AreAllPlayersOnATeam() && teamOneMembers.Count > 0 && teamTwoMembers.Count > 0)
		{
			Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/show");
			continueButton.SetActive(true);
			continueButton.transform.DOKill();
			continueButton.transform.localScale = Vector3.one;
			// DOKill and the reset to scale 1 make the From tween grow from 0.6 to full size over
			// 0.1 s, even after an interrupted earlier pop.
			continueButton.transform.DOScale(0.6f, 0.1f).SetEase(Ease.OutBack).From();
		}
		yield break;
	}

	private void UpdateBotsJoinTeamPrompt()
	{
		if (uiMenuLobby != null)
		{
			botsJoinTeamPrompt.SetActive(uiMenuLobby.GetNumBotUIPlayers() > 0);
			if (botsJoinBothTeams)
			{
				botsJoinTeamPromptLabel.text = LocalizationManager.GetTranslation("ui_bots_join_both_teams");
			}
			else
			{
				botsJoinTeamPromptLabel.text = LocalizationManager.GetTranslation("ui_bots_join_blue_team");
			}
		}
	}

	public void AssignPlayerToTeam(UILobbyPlayer lobbyPlayer, bool updateBotTeams = true)
	{
		if (lobbyPlayer == null)
		{
			return;
		}
		// The target team is lobbyPlayer.team. The player is first taken out of the other two
		// lists, and a team outside 0 to 2 clears the player from every list and then returns at
		// the null check.
		for (int i = 0; i < 3; i++)
		{
			if (i != lobbyPlayer.team)
			{
				RemovePlayerFromTeam(lobbyPlayer, i);
			}
		}
		List<UILobbyPlayer> teamMembers = GetTeamMembers(lobbyPlayer.team);
		UICharacterGridCell[] teamGridCells = GetTeamGridCells(lobbyPlayer.team);
		if (teamMembers == null || teamGridCells == null)
		{
			return;
		}
		// A duplicate join logs and returns before any sound or arrow nudge.
		if (teamMembers.Contains(lobbyPlayer))
		{
			Debug.Log("team already contains player");
			return;
		}
		teamMembers.Add(lobbyPlayer);
		if (lobbyPlayer.team == 1)
		{
			leftArrow.NudgeLeft();
			Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/join_team_one", "playerID", lobbyPlayer.playerID);
		}
		else if (lobbyPlayer.team == 2)
		{
			rightArrow.NudgeRight();
			Singleton<AudioManager>.Instance.PlayOneShotAndSetParameter("event:/ui/join_team_two", "playerID", lobbyPlayer.playerID);
		}
		UICharacterGridCell animatedCell = null;
		// The first empty cell is the one the appended member will fill: with cells 0 and 1
		// filled, the new member is index 2 and cell 2 animates. Joining no team never animates.
		if (lobbyPlayer.team != 0)
		{
			for (int j = 0; j < teamGridCells.Length; j++)
			{
				if (teamGridCells[j].currentCharacter == null)
				{
					animatedCell = teamGridCells[j];
					break;
				}
			}
		}
		UpdateTeamGridCells(lobbyPlayer.team, animatedCell);
		// Only a human joining team 1 or 2 goes on; a bot's own assignment stops here, so it never
		// starts the bot routine.
		if (lobbyPlayer.playerType != PlayerType.Human || lobbyPlayer.team == 0)
		{
			return;
		}
		if ((uiMenuLobby != null && uiMenuLobby.GetNumBotUIPlayers() > 0) & updateBotTeams)
		{
			// The button stays hidden until the routine ends, because the routine then calls
			// CheckIfAllPlayersAreOnATeam itself.
			continueButton.SetActive(false);
			if (assignBotsToTeamsRoutine != null)
			{
				StopCoroutine(assignBotsToTeamsRoutine);
			}
			assignBotsToTeamsRoutine = AssignBotsToTeams();
			StartCoroutine(assignBotsToTeamsRoutine);
		}
		else
		{
			CheckIfAllPlayersAreOnATeam();
		}
	}

	public void RemovePlayerFromTeam(UILobbyPlayer lobbyPlayer, int team)
	{
		if (lobbyPlayer == null)
		{
			return;
		}
		List<UILobbyPlayer> teamMembers = GetTeamMembers(team);
		UICharacterGridCell[] teamGridCells = GetTeamGridCells(team);
		if (teamMembers != null && teamGridCells != null)
		{
			UICharacterGridCell animatedCell = null;
			if (teamMembers.Contains(lobbyPlayer))
			{
				teamMembers.Remove(lobbyPlayer);
			}
			// The grid is redrawn even when the player was not a member; animatedCell stays null,
			// so removals never animate.
			UpdateTeamGridCells(team, animatedCell);
		}
	}

	private void UpdateTeamGridCells(int team, UICharacterGridCell animatedCell)
	{
		List<UILobbyPlayer> teamMembers = GetTeamMembers(team);
		UICharacterGridCell[] teamGridCells = GetTeamGridCells(team);
		if (teamGridCells == null)
		{
			return;
		}
		for (int i = 0; i < teamGridCells.Length; i++)
		{
			bool isAnimated = false;
			if (animatedCell != null && teamGridCells[i] == animatedCell)
			{
				isAnimated = true;
			}
			// Cell i shows member i, and cells past the member count are emptied. For team 0 those
			// cells are also hidden, so the unassigned area grows and shrinks with its members.
			if (i >= teamMembers.Count)
			{
				teamGridCells[i].Empty(isAnimated);
				if (team == 0)
				{
					teamGridCells[i].gameObject.SetActive(false);
				}
			}
			else if (teamMembers[i] != null)
			{
				if (team == 0)
				{
					teamGridCells[i].gameObject.SetActive(true);
				}
				teamGridCells[i].Fill(teamMembers[i], isAnimated);
			}
		}
	}

	private List<UILobbyPlayer> GetTeamMembers(int team)
	{
		if (team == 0)
		{
			return noTeamMembers;
		}
		if (team == 1)
		{
			return teamOneMembers;
		}
		// Team numbers other than 0, 1 and 2 give null; GetTeamGridCells maps the same way.
		if (team != 2)
		{
			return null;
		}
		return teamTwoMembers;
	}

	private UICharacterGridCell[] GetTeamGridCells(int team)
	{
		if (team == 0)
		{
			return noTeamCharacterGridCells;
		}
		if (team == 1)
		{
			return teamOneCharacterGridCells;
		}
		if (team != 2)
		{
			return null;
		}
		return teamTwoCharacterGridCells;
	}

	private bool CanPlayerJoinTeam(UILobbyPlayer lobbyPlayer, int team)
	{
		return true;
	}

	public void ToggleBotTeams()
	{
		Singleton<AudioManager>.Instance.PlayOneShot("event:/ui/off");
		botsJoinBothTeams = !botsJoinBothTeams;
		UpdateBotsJoinTeamPrompt();
		continueButton.SetActive(false);
		if (assignBotsToTeamsRoutine != null)
		{
			StopCoroutine(assignBotsToTeamsRoutine);
		}
		assignBotsToTeamsRoutine = AssignBotsToTeams();
		StartCoroutine(assignBotsToTeamsRoutine);
	}

	private IEnumerator AssignBotsToTeams()
	{
		// Navigation is off while bots move and comes back on only at the end of this routine.
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = false;
		for (int i = 0; i < uiMenuLobby.uiPlayers.Length; i++)
		{
			if (uiMenuLobby.uiPlayers[i].readyState == UILobbyPlayer.ReadyState.Ready && uiMenuLobby.uiPlayers[i].playerType == PlayerType.Bot)
			{
				if (botsJoinBothTeams)
				{
					// Each ready bot goes to the smaller team as the lists stand at that step. The
					// 0.25 s wait happens only for a bot not yet on a team, which staggers new
					// arrivals.
					if (teamOneMembers.Count > teamTwoMembers.Count)
					{
						if (uiMenuLobby.uiPlayers[i].team == 0)
						{
							yield return new WaitForSecondsRealtime(0.25f);
						}
						uiMenuLobby.uiPlayers[i].SetTeam(2);
					}
					else if (teamOneMembers.Count < teamTwoMembers.Count)
					{
						if (uiMenuLobby.uiPlayers[i].team == 0)
						{
							yield return new WaitForSecondsRealtime(0.25f);
						}
						uiMenuLobby.uiPlayers[i].SetTeam(1);
					}
					else if (uiMenuLobby.uiPlayers[i].team == 0)
					{
						int numHumansOnTeamOne = 0;
						int numHumansOnTeamTwo = 0;
						for (int j = 0; j < teamOneMembers.Count; j++)
						{
							if (teamOneMembers[j].playerType == PlayerType.Human)
							{
								numHumansOnTeamOne++;
							}
						}
						for (int k = 0; k < teamTwoMembers.Count; k++)
						{
							if (teamTwoMembers[k].playerType == PlayerType.Human)
							{
								numHumansOnTeamTwo++;
							}
						}
						yield return new WaitForSecondsRealtime(0.2f);
						if (numHumansOnTeamOne > numHumansOnTeamTwo)
						{
							uiMenuLobby.uiPlayers[i].SetTeam(2);
						}
						else if (numHumansOnTeamOne < numHumansOnTeamTwo)
						{
							uiMenuLobby.uiPlayers[i].SetTeam(1);
						}
						else
						{
							uiMenuLobby.uiPlayers[i].SetTeam(2);
						}
					}
				}
				else
				{
					// In one-team mode every bot goes to team 2, and the 0.2 s wait happens only
					// for a bot that is actually moving.
					if (uiMenuLobby.uiPlayers[i].team != 2)
					{
						yield return new WaitForSecondsRealtime(0.2f);
					}
					uiMenuLobby.uiPlayers[i].SetTeam(2);
				}
			}
		}
		Singleton<UIManager>.Instance.eventSystem.sendNavigationEvents = true;
		assignBotsToTeamsRoutine = null;
		CheckIfAllPlayersAreOnATeam();
		yield break;
	}
}
