/*
 * Turns the object each frame to face the Camera3D singleton's position.
 */
using UnityEngine;

public class Billboard : MonoBehaviour
{

    void Update()
    {
        transform.LookAt(Singleton<Camera3D>.Instance.transform.position, Vector3.up);
    }
}
