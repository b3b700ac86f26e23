/*
 * Logs to the console whenever this component is enabled or disabled.
 */
using UnityEngine;

public class SetActiveTester : MonoBehaviour
{
    void OnEnable() {
        Debug.Log("Tester ON");
    }

    void OnDisable() {
        Debug.Log("Tester OFF");
    }
}
