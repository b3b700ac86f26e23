/*
 * Spins about each enabled local axis at speed degrees per second, adding to Euler angles cached
 * at Start.
 */
using UnityEngine;

public class AutoRotate : MonoBehaviour
{
    public float speed = 60;
    Vector3 angle;
    public bool rotateX;
    public bool rotateY = true;
    public bool rotateZ;

    void Start()
    {
        angle = transform.localEulerAngles;
    }

    void Update()
    {
        if (rotateX) angle.x += Time.deltaTime * speed;
        if (rotateY) angle.y += Time.deltaTime * speed;
        if (rotateZ) angle.z += Time.deltaTime * speed;
        transform.localEulerAngles = angle;
    }
}
