/*
 * Spins the object every frame at rotateVector degrees per second. rotateSpace chooses whether it
 * turns about its own axes or the world axes.
 */
using UnityEngine;

namespace EpicToonFX
{
    public class ETFXRotation : MonoBehaviour

    {

        public enum spaceEnum { Local, World };

        [Header("Rotate axises by degrees per second")]
        public Vector3 rotateVector = Vector3.zero;

        public spaceEnum rotateSpace;


        void Start()
        {
        }

        void Update()
        {
            if (rotateSpace == spaceEnum.Local)
            {
                transform.Rotate(rotateVector * Time.deltaTime);
            }
            if (rotateSpace == spaceEnum.World)
            {
                // Space.World turns about the world axes, while the overload without it (Local
                // case) turns about the object's own axes.
                transform.Rotate(rotateVector * Time.deltaTime, Space.World);
            }
        }
    }
}
