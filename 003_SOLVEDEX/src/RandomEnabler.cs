/*
 * Each time this component is enabled, exactly one entry of gameObjects, picked at random, stays
 * active.
 */
using UnityEngine;

public class RandomEnabler : MonoBehaviour
{
    public GameObject[] gameObjects;
    void OnEnable()
    {
        int idx=Random.Range(0, gameObjects.Length);
        for(int i = 0; i < gameObjects.Length; i++)
        {
            gameObjects[i].SetActive(i==idx);
        }
    }
}
