/*
 * Forces identity world rotation every frame, so parent rotation never turns this object.
 */
using DG.Tweening;
using UnityEngine;

public class IgnoreParentRotation : MonoBehaviour
{
    private void Update()
    {
        transform.rotation = Quaternion.identity;
    }
}
