using UnityEngine;

public class AnimMeleeDisc : MonoBehaviour
{
    public Transform parentHand; 

    void Update()
    {
        transform.position = parentHand.position;
        // Keeps the disc's own x and y Euler angles and takes the hand's z Euler angle.
        transform.rotation = Quaternion.Euler(transform.eulerAngles.x, transform.eulerAngles.y, parentHand.eulerAngles.z);
    }
}
