/*
 * Fills a slot on Start by hiding the placeholder and spawning a random LevelManager chunk as a
 * child at this transform. It then rotates this transform, turning the child with it.
 */
using UnityEngine;

public class LevelRandomChunk : MonoBehaviour
{
    public GameObject placeholder;
    public enum ChunkRotation
    {
        None,
        BottomLeft,
        TopLeft,
        TopRight,
        BottomRight
    }
    public ChunkRotation chunkRotation = ChunkRotation.None;

    // Randomly adds a level chunk prefab from the list of chunks in the level manager, then rotates based on the chunk rotation selection
    private void Start()
    {

        placeholder.SetActive(false);
        Instantiate(Singleton<LevelManager>.Instance.levelChunks[Random.Range(0, Singleton<LevelManager>.Instance.levelChunks.Length)], transform.position, transform.rotation, transform);
        var rotation = 0.0f;
        switch (chunkRotation)
        {
            case ChunkRotation.None:
                // Random.Range(0, 4) yields 0 to 3, giving 0, -90, -180 or -270 degrees. The other
                // cases fix the angle.
                rotation = -90.0f * Random.Range(0, 4);
                break;
            case ChunkRotation.BottomLeft:
                rotation = 0.0f;
                break;
            case ChunkRotation.TopLeft:
                rotation = -90.0f;
                break;
            case ChunkRotation.TopRight:
                rotation = -180.0f;
                break;
            case ChunkRotation.BottomRight:
                rotation = -270.0f;
                break;
        }

        transform.Rotate(new Vector3(0, 0, rotation));
    }
}
