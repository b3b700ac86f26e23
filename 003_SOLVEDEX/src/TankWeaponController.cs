using UnityEngine;

public class TankWeaponController : MonoBehaviour
{
    public TankProjectile ProjectilePrefab;
    public Transform Nozzle;

    private Animation _animation;

    void Awake ()
    {
        // Animation from the same GameObject, null if there is none.
        _animation = GetComponent<Animation>();
    }

    // Update is called once per frame
    void Update ()
    {
    }
}
