/*
 * Turns this object every frame about its local x and y axes at the set degrees per second.
 */
using UnityEngine;

public class LowPolyRocks_SunControl : MonoBehaviour
{

    [Range(-10.0f, 10.0f)]
    public float sunRotationSpeed_x;
    [Range(-10.0f, 10.0f)]
    public float sunRotationSpeed_y;


    void Update()
    {
        gameObject.transform.Rotate(sunRotationSpeed_x * Time.deltaTime, sunRotationSpeed_y * Time.deltaTime, 0);
    }
}
