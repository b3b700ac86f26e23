/*
 * Marks a scenery object whose magnetism becomes its camera target influence.
 */
using UnityEngine;

public class CameraMagnet : MonoBehaviour
{
    [Range(0, 0.9f)]
    public float cameraMagnetism;
}
