/*
 * Removes the visual pop of the hat joint when the idle clip wraps. On a wrap it puts the joint
 * back at the previous frame's world pose. It then eases the joint's local pose toward the local
 * pose captured at initialization, ending with an exact snap. Between corrections the Animator
 * alone drives the joint. The work lives in ApplyAfterAnimator, so it can run from LateUpdate or
 * right after a manual Animator evaluation.
 */
using UnityEngine;

/// <summary>
/// Lisse les derniers millimetres de flottement visuel du chapeau equipe en Idle.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class HatIdleLoopSmoother : MonoBehaviour
{
    private static readonly int IdleStateHash = Animator.StringToHash("idle");
    private const float SettleDuration = 0.10f;

    private Animator animator;
    private Transform hatJoint;
    private Vector3 restLocalPosition;
    private Quaternion restLocalRotation;
    private Vector3 previousWorldPosition;
    private Quaternion previousWorldRotation;
    private float previousPhase;
    private bool hasIdleSample;
    private bool correcting;
    private IdleClipPhaseTracker clipPhase;

    public static HatIdleLoopSmoother Ensure(Character character)
    {
        if (character == null || character.hatJoint == null)
        {
            return null;
        }

        HatIdleLoopSmoother smoother = character.GetComponent<HatIdleLoopSmoother>();
        if (smoother == null)
        {
            smoother = character.gameObject.AddComponent<HatIdleLoopSmoother>();
        }
        // When the character has no anim reference, the first Animator in its children is used,
        // inactive ones included.
        smoother.Initialize(
            character.hatJoint,
            character.anim != null ? character.anim : character.GetComponentInChildren<Animator>(true));
        return smoother;
    }

    private void Initialize(Transform target, Animator targetAnimator)
    {
        // With the same joint and animator, the rest pose and any correction in progress are kept;
        // only the wrap history is dropped.
        if (hatJoint == target && animator == targetAnimator)
        {
            hasIdleSample = false;
            return;
        }

        hatJoint = target;
        animator = targetAnimator;
        // The rest pose is whatever local pose the joint holds at this moment, and every later
        // correction eases back to it.
        restLocalPosition = hatJoint.localPosition;
        restLocalRotation = hatJoint.localRotation;
        hasIdleSample = false;
        correcting = false;
    }

    private void LateUpdate()
    {
        float deltaTime = animator != null && animator.updateMode == AnimatorUpdateMode.UnscaledTime
            ? Time.unscaledDeltaTime
            : Time.deltaTime;
        ApplyAfterAnimator(deltaTime);
    }

    /// <summary>
    /// Applique le même leger tamponnement en ordonnancement Unity normal
    /// (`LateUpdate`) ou après l'évaluation explicite d'un Animator Unscaled.
    /// </summary>
    public void ApplyAfterAnimator(float deltaTime)
    {
        // This also bails out when the joint has no children. RestoreImmediately then puts back
        // the rest pose only if a correction was under way.
        if (hatJoint == null || animator == null || !animator.enabled ||
            animator.runtimeAnimatorController == null || hatJoint.childCount == 0)
        {
            RestoreImmediately();
            return;
        }
        AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
        bool idle = !animator.IsInTransition(0) && state.shortNameHash == IdleStateHash;
        float phase = clipPhase.ClipPhase(animator, state);

        if (idle && hasIdleSample && previousPhase > 0.75f && phase < 0.25f)
        {
            hatJoint.SetPositionAndRotation(previousWorldPosition, previousWorldRotation);
            correcting = true;
        }
        else if (correcting)
        {
            // This is an exponential ease that closes about 53% of the remaining gap per frame at
            // 60 fps. A zero deltaTime closes none of it.
            float blend = deltaTime > 0f
                ? 1f - Mathf.Exp(-deltaTime * 4.6f / SettleDuration)
                : 0f;
            hatJoint.localPosition = Vector3.Lerp(hatJoint.localPosition, restLocalPosition, blend);
            hatJoint.localRotation = Quaternion.Slerp(hatJoint.localRotation, restLocalRotation, blend);
            // Once within 1e-4 units and 0.01°, the joint is snapped exactly to rest and
            // correction stops.
            if (Vector3.SqrMagnitude(hatJoint.localPosition - restLocalPosition) < 1e-8f &&
                Quaternion.Angle(hatJoint.localRotation, restLocalRotation) < 0.01f)
            {
                hatJoint.localPosition = restLocalPosition;
                hatJoint.localRotation = restLocalRotation;
                correcting = false;
            }
        }

        hasIdleSample = idle;
        previousPhase = phase;
        previousWorldPosition = hatJoint.position;
        previousWorldRotation = hatJoint.rotation;
    }

    private void RestoreImmediately()
    {
        if (hatJoint != null && correcting)
        {
            hatJoint.localPosition = restLocalPosition;
            hatJoint.localRotation = restLocalRotation;
        }
        hasIdleSample = false;
        correcting = false;
    }

    private void OnDisable()
    {
        RestoreImmediately();
    }
}
