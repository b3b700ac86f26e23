// Stand-in for Character Movement Fundamentals: the controller base its character components share.
using UnityEngine;

namespace CMF
{
    public abstract class Controller : MonoBehaviour
    {
        public abstract Vector3 GetVelocity();
        public abstract Vector3 GetMovementVelocity();
        public abstract bool IsGrounded();
    }
}
