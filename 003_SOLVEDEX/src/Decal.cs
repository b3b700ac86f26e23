/*
 * Animates a pooled decal through a scale-in, hold and scale-out cycle, then hands it back to
 * DecalManager for recycling. OnEnable picks a random size and spin and starts the scale-in phase.
 * Update then moves on one phase each time the current duration runs out. The same timeElapsed and
 * transitionDuration fields serve whichever phase is running. Only x and y follow the curves while
 * animating; z keeps the value set in OnEnable or SetLocalScale.
 */
using UnityEngine;

public class Decal : MonoBehaviour
{
    public Transform decal;
    private Vector3 originalScale;
    public float minSize;
    public float maxSize;
    private float timeElapsed;
    protected float transitionDuration;
    public AnimationCurve scaleInCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public AnimationCurve scaleOutCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
    public float scaleInDuration = 1f;
    public float lifetime = 20f;
    public float scaleOutDuration = 0.5f;

    [SerializeField]
    private SplatState splatState;

    protected virtual void OnEnable()
    {
        // Picks one size in [minSize, maxSize] for both x and y, so the decal keeps its
        // proportions. Depth is fixed at 3.
        var scaleFactor = UnityEngine.Random.Range(minSize, maxSize);
        originalScale = new Vector3(scaleFactor, scaleFactor, 3);
        timeElapsed = 0;
        splatState = SplatState.TransitionIn;
        // Rotate is relative, so a pooled decal adds a random -90..90 degree turn on top of the
        // rotation it had when it was last used.
        transform.Rotate(0, 0, UnityEngine.Random.Range(-90f, 90f));
        transitionDuration = scaleInDuration;
        decal.transform.localScale = new Vector3(originalScale.x * scaleInCurve.Evaluate(0f), originalScale.y * scaleInCurve.Evaluate(0f), originalScale.z);
    }

    void Update()
    {
        switch (splatState)
        {
            case SplatState.TransitionIn:
                if (timeElapsed < transitionDuration)
                {
                    timeElapsed += Time.deltaTime;
                    // Progress is elapsed time over duration. With the default linear curve, 0.25
                    // s into a 1 s scale-in gives 0.25 times the chosen size.
                    decal.transform.localScale = new Vector3(originalScale.x * scaleInCurve.Evaluate(timeElapsed / transitionDuration), originalScale.y * scaleInCurve.Evaluate(timeElapsed / transitionDuration), originalScale.z);
                }
                else
                {
                    timeElapsed = 0;
                    // Multiplying the whole vector also scales z by the curve's end value, unlike
                    // the per-axis expressions used while animating.
                    decal.transform.localScale = originalScale * scaleInCurve.Evaluate(1f);
                    // A non-positive lifetime skips the hold and the scale-out. The decal stays at
                    // full size and this component never recycles it.
                    if (lifetime > 0)
                        splatState = SplatState.Playing;
                    else
                        splatState = SplatState.Stopped;
                }
                break;

            case SplatState.Playing:
                if (timeElapsed < lifetime)
                {
                    timeElapsed += Time.deltaTime;
                }
                else
                {
                    timeElapsed = 0;
                    // The out phase reuses transitionDuration, so scaleOutDuration only takes
                    // effect from here on.
                    transitionDuration = scaleOutDuration;
                    splatState = SplatState.TransitionOut;
                }
                break;

            case SplatState.TransitionOut:
                if (timeElapsed < transitionDuration)
                {
                    timeElapsed += Time.deltaTime;
                    decal.transform.localScale = new Vector3(originalScale.x * scaleOutCurve.Evaluate(timeElapsed / transitionDuration), originalScale.y * scaleOutCurve.Evaluate(timeElapsed / transitionDuration), originalScale.z);
                }
                else
                {
                    timeElapsed = 0;
                    decal.transform.localScale = originalScale * scaleOutCurve.Evaluate(1f);
                    splatState = SplatState.Stopped;
                    // DecalManager only recycles objects it still lists as active, so a decal
                    // already cleared there is not recycled again.
                    Singleton<DecalManager>.Instance.RecycleDecal(gameObject);
                }
                break;
        }
    }


    public void Init()
    {
        decal.transform.localScale = originalScale;
    }

    public void SetLocalScale(Vector3 size)
    {
        // Only stores the target size. The transform changes on the next animated frame or on a
        // call to Init.
        originalScale = size;
    }

    public void SetRotation(Quaternion rotation)
    {
        transform.rotation = rotation;
        transform.Rotate(0, 0, UnityEngine.Random.Range(-30f, 30f));
    }

    public void SetScaleInDuration(float duration)
    {
        // Sets the running phase's duration to 90–120% of the given value.
        transitionDuration = duration * UnityEngine.Random.Range(0.9f, 1.2f);
    }


    private enum SplatState
    {
        Stopped,
        TransitionIn,
        Playing,
        TransitionOut
    }
}
