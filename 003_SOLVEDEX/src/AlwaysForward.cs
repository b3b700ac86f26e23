/*
 * Each frame, moves Speed units forward and turns yRotation degrees about up, not scaled by time.
 */
using UnityEngine;

public class AlwaysForward : MonoBehaviour
{

    public float Speed;
    public float yRotation;


    
    void Update()
    {
        transform.position += transform.forward * Speed;
        transform.Rotate(Vector3.up, yRotation);

    }
}
