/*
 * Rocks the object back and forth around Z. A timer runs between 0 and duration and reverses at
 * each end, and an AnimationCurve maps the timer to an angle. Like the continuous rotator, it
 * pauses while a parent CanvasGroup is fully transparent.
 */
using UnityEngine;

public class UIRotateSeeSaw : MonoBehaviour
{
    public float duration;
    public float angleArc;
    public AnimationCurve curve;

    private float timer = 0.5f;
    private bool forwards = true;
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

        forwards = true;
        // The timer is in seconds, so with a duration of 1 the swing starts halfway through its
        // arc.
        timer = 0.5f;
    }

    void Update()
    {
        if (!hasCanvasGroup || canvasGroup.alpha > 0)
        {
            if (forwards)
                timer += Time.unscaledDeltaTime;
            else
                timer -= Time.unscaledDeltaTime;

            // Clamping at each bound and flipping direction turns the timer into a ping-pong
            // between 0 and duration.
            if (timer < 0)
            {
                forwards = !forwards;
                timer = 0f;
            }
            else if (timer > duration)
            {
                forwards = !forwards;
                timer = duration;
            }

            // With a curve running 0 to 1 and angleArc 30, the angle goes from -15 to +15 degrees,
            // centred on zero.
            tf.rotation = Quaternion.Euler(0, 0, curve.Evaluate(timer / duration) * angleArc - 0.5f * angleArc);
        }
    }
}
