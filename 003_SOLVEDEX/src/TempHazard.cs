/*
 * Stores a bounds value and an enabled flag that starts true; it has no behaviour.
 */
using UnityEngine;

public class TempHazard : MonoBehaviour
{
    Bounds bounds;
    bool isEnabled = true;
}
