using UnityEngine;

public class AnimMeleeDisc : MonoBehaviour
{
    public Transform parentHand; 

    void Update()
    {
        transform.position = parentHand.position;
        // Copies the quaternion's raw components as though they were Euler angles.
        transform.rotation = Quaternion.Euler(transform.rotation.x, transform.rotation.y, parentHand.rotation.z);
    }
}
