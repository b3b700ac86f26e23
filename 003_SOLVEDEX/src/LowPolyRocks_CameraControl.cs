/*
 * Moves this object each frame by the three speeds times Time.deltaTime, so each speed is in units
 * per second along the object's own axes.
 */
using UnityEngine;

public class LowPolyRocks_CameraControl : MonoBehaviour
{

    [Range(-10.0f, 10.0f)]
    public float cameraMoveSpeed_x;
    [Range(-10.0f, 10.0f)]
    public float cameraMoveSpeed_y;
    [Range(-10.0f, 10.0f)]
    public float cameraMoveSpeed_z;

    void Update()
    {
        gameObject.transform.Translate(cameraMoveSpeed_x * Time.deltaTime, cameraMoveSpeed_y * Time.deltaTime, cameraMoveSpeed_z * Time.deltaTime);
    }
}
