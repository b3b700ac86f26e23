/*
 * Raises the border material's alpha when any player nears the level edge. Each frame, a player
 * counts as near when their position scaled by 1.33 about the world origin is out of
 * LevelManager's bounds; e.g. x 8 is tested as 10.64. Any near player sets the target to 0.6,
 * otherwise 0.2, and alpha eases toward it at rate 5 × deltaTime.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal; // For the universal pipeline

public class Border : MonoBehaviour
{
    Renderer borderRenderer;
    int playersNearBorder;
    float targetAlpha = .07f;
    float currentAlpha = .07f;

    private void Start()
    {
        borderRenderer = GetComponent<Renderer>();
    }

    void Update()
    {
        playersNearBorder = 0;

        // Check player distances
        for (int i = 0; i < Singleton<GameManager>.Instance.players.Count; i++)
        {
            if (!Singleton<LevelManager>.Instance.IsInBounds(Singleton<GameManager>.Instance.players[i].transform.position * 1.33f))
            {
                playersNearBorder++;
            }
        }
        
        // Set alpha
        if (playersNearBorder > 0)
        {
            targetAlpha = .6f;
        }
        else
        {
            targetAlpha = .2f;
        }

        // Lerp alpha
        if (currentAlpha != targetAlpha)
        {
            currentAlpha = Mathf.Lerp(currentAlpha, targetAlpha, 5f * Time.deltaTime);
            borderRenderer.material.SetAlpha(currentAlpha);
        }
    }
}
