/*
 * Each frame, either faces the camera position with an inverted up vector or copies the camera's
 * forward direction.
 */
using UnityEngine;

public class BillboardUI : MonoBehaviour
{
    public bool lookAtCamera;

    void Update()
    {
        if (lookAtCamera)
        {
            transform.LookAt(Singleton<Camera3D>.Instance.transform.position, -Vector3.up);
        }
        else
        {
            transform.forward = Singleton<Camera3D>.Instance.transform.forward;
        }
    }
}
