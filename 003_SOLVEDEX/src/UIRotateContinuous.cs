/*
 * Spins the object around Z by clockwiseSpeed degrees per real (unscaled) second. Rotation pauses
 * while a parent CanvasGroup exists and has zero alpha.
 */
using UnityEngine;

public class UIRotateContinuous : MonoBehaviour
{
    public float clockwiseSpeed;

    private Quaternion initRotation;

    private Transform tf;
    private CanvasGroup canvasGroup;
    private bool hasCanvasGroup;

    void Start()
    {
        tf = transform;
        initRotation = tf.rotation;
        canvasGroup = GetComponentInParent<CanvasGroup>();

        if(canvasGroup)
        {
            hasCanvasGroup = true;
        }
    }

    void Update()
    {
        if (!hasCanvasGroup || canvasGroup.alpha > 0)
        {
            tf.Rotate(new Vector3(0, 0, clockwiseSpeed * Time.unscaledDeltaTime));
        }
    }
}
