/*
 * Drives one player's card on the match end screen. Start caches the animator, the Avatar child
 * and the rank text, and it must run before AssignCandidate uses them. AssignCandidate resets the
 * card for a character, player and team and tints it from the character colour, and AddAward
 * queues awards. The ShowAwards coroutine reveals the awards tile by tile, sets the winner pose
 * from GameManager.matchWinners and, outside team matches, shows the rank from
 * GameManager.matchScores.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MatchEndPlayer : MonoBehaviour
{
    public Character character;
    public int playerID;

    public int team;
    public bool isWinner = false;
    public GameObject rank;

    public List<MatchAward> awardsReceived = new List<MatchAward>();
    /// <summary>
    /// Award i goes on tile i, so awardsReceived must hold no more awards than there are tiles.
    /// </summary>
    public GameObject[] awardTiles = new GameObject[3];

    private TextMeshProUGUI rankText;
    private Color lightColor;
    private Animator candidateAnimator;
    private GameObject avatar;

    public void Start()
    {
        candidateAnimator = GetComponent<Animator>();
        avatar = transform.Find("Avatar").gameObject;
        rankText = rank.GetComponentInChildren<TextMeshProUGUI>();
        rank.SetActive(false);
    }

    public void AssignCandidate(Character setCharacter, int setPlayerID, int setTeam)
    {
        awardsReceived.Clear();
        for (int i = 0; i < awardTiles.Length; i++)
        {
            awardTiles[i].SetActive(false);
        }
        rank.SetActive(false);

        character = setCharacter;
        playerID = setPlayerID;
        team = setTeam;

        candidateAnimator.SetBool("IsWinner", false);

        UpdateAppearance();
    }

    public void AddAward(MatchAward award)
    {
        awardsReceived.Add(award);
    }

    public IEnumerator ShowAwards()
    {
        for (int i = 0; i < awardsReceived.Count; i++)
        {
            if (i < awardsReceived.Count)
            {
                // WaitForSecondsRealtime ignores Time.timeScale, so the reveal still advances
                // while the game is paused.
                yield return new WaitForSecondsRealtime(0.2f);

                // Winner state is set only with the first award, so with no awards neither it nor
                // the rank appears. Team matches look up the team in matchWinners, and other
                // matches look up the player id.
                if (i == 0)
                {
                    if ((!Singleton<SettingsManager>.Instance.teamMatch && Singleton<GameManager>.Instance.matchWinners.Contains(playerID))
                        || (Singleton<SettingsManager>.Instance.teamMatch && Singleton<GameManager>.Instance.matchWinners.Contains(team)))
                    {
                        candidateAnimator.SetBool("IsWinner", true);
                        avatar.GetComponent<Image>().sprite = character.lobbySpriteHappy;
                    }
                    else
                    {
                        candidateAnimator.SetBool("IsWinner", false);
                    }
                }

                awardTiles[i].SetActive(true);
                awardTiles[i].GetComponentInChildren<Image>().color = lightColor;
                awardTiles[i].GetComponentInChildren<TextMeshProUGUI>().text = awardsReceived[i].Description;
            }

            // Runs after every tile, so the rank is re-shown with another 0.2 second wait each
            // time.
            if (!Singleton<SettingsManager>.Instance.teamMatch)
            {
                yield return new WaitForSecondsRealtime(0.2f);

                rank.SetActive(true);
                rankText.text = Singleton<GameManager>.Instance.matchScores[playerID].Rank.ToString();
            }
        }
    }

    private void UpdateAppearance()
    {
        HSBColor lightHSB = HSBColor.FromColor(character.Color);

        // Desaturate very bright colors
        if (lightHSB.b > 0.85f)
        {
            // For example, brightness 0.9 with saturation 0.8 becomes saturation 0.7. Brightness
            // from 0.75 to 0.85 leaves the colour unchanged.
            lightHSB.s -= 0.1f;
        }

        // Brighten very dark colors
        if (lightHSB.b < 0.75f)
        {
            // For brightness under 0.75 this always yields 0.925, so brightness 0.5 with
            // saturation 0.95 becomes brightness 0.925 with saturation 0.9.
            lightHSB.b = Mathf.Max(lightHSB.b, 0.925f);
            lightHSB.s = Mathf.Min(lightHSB.s, 0.9f);
        }

        lightColor = HSBColor.ToColor(lightHSB);

        avatar.GetComponent<Image>().sprite = character.lobbySpriteIdle;
        // Color subtraction lowers only alpha here, so an opaque colour ends at alpha 0.5.
        transform.Find("Glow").GetComponent<Image>().color = lightColor - new Color(0, 0, 0, 0.5f);
        rankText.transform.parent.GetComponent<Image>().color = lightColor;
    }
}
