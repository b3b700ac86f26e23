/*
 * On start, Chance.PercentageTrue(50) picks a side: A objects become active when it returns true,
 * B objects otherwise.
 */
using UnityEngine;
public class ABTester : MonoBehaviour
{
    public GameObject[] AObjects, BObjects;

    void Start()
    {
        bool aChosen = Chance.PercentageTrue(50);
        if (AObjects != null) { foreach (GameObject g in AObjects) g.SetActive(aChosen); }
        if (BObjects != null) { foreach (GameObject g in BObjects) g.SetActive(!aChosen); }
    }
}
