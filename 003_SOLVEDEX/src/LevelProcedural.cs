/*
 * Builds a random arena each time the level is initialised, with Init running the base setup first
 * and then GenerateNewLevel. GenerateNewLevel flips the arena, shuffles the chunk prefabs and lays
 * six of them in a three-by-two grid under the arena, removing the spawn points from the middle
 * column. It then switches every active Hazard- or Ice-tagged object between two states and
 * rebuilds the inherited spawn point list from the remaining SpawnPoint tags. Last, it turns the
 * level 45 degrees.
 */
using UnityEngine;

public class LevelProcedural : Level
{
    [Header("Procedural stuff")]
	public GameObject[] chunkPrefabs;
    public GameObject arena;
    private GameObject nextChunk;
    GameObject[] hazards;
    GameObject[] ices;

    public override void Init(int spawnOffset)
    {
        base.Init(spawnOffset);
        GenerateNewLevel();
    }


    public void GenerateNewLevel()
    {
        // Integer Random.Range excludes the upper bound, so this is 0 or 1 and the arena turns 0
        // or 180 degrees.
        int arenaRotation = Random.Range(0, 2);
        arena.transform.Rotate(new Vector3(0, 0, 180 * arenaRotation));

        // Grid cells are 14 units apart, so the top row sits at x = -21, -7, 7 with y = 14, and
        // the bottom row uses the same x with y = 0.
        Vector2 placementPosition = new Vector2(-21, 14);
        float rotation = 0;

        // Shuffle the chunks with a Fisher-Yates shuffle
        for (int i = 0; i < chunkPrefabs.Length; i++)
        {
            var tempChunk = chunkPrefabs[i];
            var randomIndex = Random.Range(i, chunkPrefabs.Length);
            chunkPrefabs[i] = chunkPrefabs[randomIndex];
            chunkPrefabs[randomIndex] = tempChunk;
        }

        // Place and rotate the level chunks in a 3x2 grid
        for (int i = 0; i < 6; i++)
        {
            // Values 0 to 2 give 0, -90 or -180 degrees.
            rotation = -90.0f * Random.Range(0, 3);
            // Only indices 0 to 5 are used, so chunkPrefabs needs at least six entries.
            nextChunk = Instantiate(chunkPrefabs[i], placementPosition, Quaternion.identity);
            // The pivot is 7 right and 7 down from the placement point, which is the middle of its
            // 14-unit cell.
            nextChunk.transform.RotateAround(placementPosition + new Vector2(7, -7), Vector3.forward, rotation);
            nextChunk.transform.SetParent(arena.transform);
            if(i != 2)
            {
                placementPosition.x += 14;
            }
            else if(i == 2)
            {
                placementPosition.x = -21;
                placementPosition.y = 0;
            }
            // Delete spawn points, will be applied later
            if (i == 1|| i == 4)
            {
                // DestroyImmediate removes it now, because a deferred Destroy would still leave it
                // for the SpawnPoint tag search below. Chunks 1 and 4 form the middle column, and
                // each needs a SpawnPoint child or this line throws.
                DestroyImmediate(nextChunk.transform.Find("SpawnPoint").gameObject);
            }

        }

        // These scene-wide searches return only active objects, including any outside the arena.
        hazards = GameObject.FindGameObjectsWithTag("Hazard");
        ices = GameObject.FindGameObjectsWithTag("Ice");
        // Enable or disable hazards
        for (int i = 0; i < hazards.Length; i++)
        {
            if (Chance.PercentageTrue(50))
            {
                DisableHazard(hazards[i]);
            }
            else
            {
                EnableHazard(hazards[i]);
            }
        }
        for (int i = 0; i < ices.Length; i++)
        {
            if (Chance.PercentageTrue(50))
            {
                DisableHazard(ices[i]);
            }
            else
            {
                EnableHazard(ices[i]);
            }
        }

        // Drops whatever base.Init or an earlier generation put in the inherited list.
        playerSpawnPoints.Clear();

        // Get spawn points from tagged objects and add their transform to spawn point list
        GameObject[] spawnPoints = GameObject.FindGameObjectsWithTag("SpawnPoint");
        // With two or fewer players the spawn points keep the order returned by the tag search.
        if(GameManager.Instance.players.Count > 2)
        {
            // Shuffle spawn points if there are more than 2
            for (int i = 0; i < spawnPoints.Length; i++)
            {
                var tempSpawnPoint = spawnPoints[i];
                var randomIndex = Random.Range(i, spawnPoints.Length);
                spawnPoints[i] = spawnPoints[randomIndex];
                spawnPoints[randomIndex] = tempSpawnPoint;
            }
        }
        for (int i = 0; i < spawnPoints.Length; i++)
        {
            playerSpawnPoints.Add(spawnPoints[i].transform);
        }
        // Rotate entire level
        transform.Rotate(0, 0, 45);
    }

    /// <summary>
    /// Moves the Floor child to the hazard's grandparent before deactivating the hazard, so the
    /// floor tile stays in the level. Without a Floor child it only logs.
    /// </summary>
    private void DisableHazard(GameObject hazard)
    {
        Transform floorTransform = hazard.transform.Find("Floor");
        GameObject tempFloor = floorTransform != null ? floorTransform.gameObject : null;
        if(tempFloor != null)
        {
            tempFloor.transform.SetParent(hazard.transform.parent.parent);
            hazard.SetActive(false);
        }
        else
        {
            Debug.Log("ALERT: Hazard had no child floor tile!");
        }
    }
    /// <summary>
    /// Keeps the hazard active and deactivates its Floor child, the reverse of DisableHazard.
    /// Without a Floor child it only logs.
    /// </summary>
    private void EnableHazard(GameObject hazard)
    {
        Transform floorTransform = hazard.transform.Find("Floor");
        GameObject tempFloor = floorTransform != null ? floorTransform.gameObject : null;
        if (tempFloor != null)
        {
            tempFloor.SetActive(false);
        }
        else
        {
            Debug.Log("ALERT: Hazard had no child floor tile!");
        }
    }

}
