/*
 * Before base.Init runs, decides which spawn pods the tutorial uses. Each kept pod adds its
 * PlayerSpawn child to playerSpawnPoints, and the others are deactivated.
 */
using System.Collections.Generic;
using UnityEngine;

public class LevelTutorial : Level
{
    public List<GameObject> playerSpawnPods;

    public override void Init(int spawnPointOffset)
    {

        for (int i = 0; i < playerSpawnPods.Count; i++)
        {
            if (GameManager.Instance.players.Count <= 2)
            {

                // A pod is kept when offset plus i is even and i minus offset is at most the
                // player count. For example, with 2 players and 4 pods, offset 0 keeps pods 0 and
                // 2, and offset 1 keeps pods 1 and 3.
                if ((spawnPointOffset + i) % 2 == 0 && (i - spawnPointOffset) <= GameManager.Instance.players.Count)
                {
                    playerSpawnPoints.Add(playerSpawnPods[i].transform.Find("PlayerSpawn"));
                }
                else
                {
                    playerSpawnPods[i].SetActive(false);
                }

            }
            else
            {
                
                // The first player-count pods are kept, in order.
                if (i < GameManager.Instance.players.Count)
                {
                    playerSpawnPoints.Add(playerSpawnPods[i].transform.Find("PlayerSpawn"));
                }
                else
                {
                    playerSpawnPods[i].SetActive(false);
                }

            }
        }

        base.Init(spawnPointOffset);

    }
}
