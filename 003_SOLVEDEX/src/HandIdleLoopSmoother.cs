/*
 * Hides the pose jump of four named hand transforms when the idle clip wraps from its end back to
 * its start. Ensure finds the transforms under a character and allocates per-target arrays. Each
 * LateUpdate compares the clip phase with the previous frame's. On a wrap it snaps each hand back
 * to last frame's pose and stores the difference as an offset. That offset then decays toward zero
 * while being added on top of the animated pose, so the hands glide into the new loop instead of
 * popping.
 */
using UnityEngine;

/// <summary>
/// Lisse le saut des articulations de mains lorsque le clip Idle boucle.
/// </summary>
[DefaultExecutionOrder(79)]
public sealed class HandIdleLoopSmoother : MonoBehaviour
{
    private static readonly int IdleStateHash = Animator.StringToHash("idle");
    private static readonly string[] TargetNames =
    {
        "Avo_Rig:L_Hand_joint",
        "Avo_Rig:R_Hand_joint",
        "Avo_Rig:L_Hand_CTRL",
        "Avo_Rig:R_Hand_CTRL"
    };

    /// <summary>
    /// Time constant of the decay: with SpringEpsilon 4.6, about 1% of a wrap offset is left after
    /// 0.10 s, since exp(-4.6) ≈ 0.01.
    /// </summary>
    private const float SettleDuration = 0.10f;

    private Animator animator;
    private Transform[] targets;
    private Vector3[] previousWorldPos;
    private Quaternion[] previousWorldRot;
    private Vector3[] offsetPos;
    private Quaternion[] offsetRot;
    private float previousPhase;
    private bool hasIdleSample;
    private bool correcting;
    private IdleClipPhaseTracker clipPhase;

    public static HandIdleLoopSmoother Ensure(Character character)
    {
        if (character == null || character.anim == null)
        {
            return null;
        }
        // Names that are not found leave null entries, which the per-frame loops skip; a rig is
        // rejected only when none of the names is found.
        Transform[] found = new Transform[TargetNames.Length];
        int resolved = 0;
        for (int i = 0; i < TargetNames.Length; i++)
        {
            found[i] = FindDeep(character.transform, TargetNames[i]);
            if (found[i] != null)
            {
                resolved++;
            }
        }
        if (resolved == 0)
        {
            return null;
        }
        // Calling Ensure again reuses the component but rebuilds its arrays and clears its flags,
        // which drops any correction in progress.
        HandIdleLoopSmoother smoother = character.GetComponent<HandIdleLoopSmoother>();
        if (smoother == null)
        {
            smoother = character.gameObject.AddComponent<HandIdleLoopSmoother>();
        }
        smoother.animator = character.anim;
        smoother.targets = found;
        smoother.previousWorldPos = new Vector3[found.Length];
        smoother.previousWorldRot = new Quaternion[found.Length];
        smoother.offsetPos = new Vector3[found.Length];
        smoother.offsetRot = new Quaternion[found.Length];
        smoother.hasIdleSample = false;
        smoother.correcting = false;
        return smoother;
    }

    private static Transform FindDeep(Transform root, string name)
    {
        if (root == null)
        {
            return null;
        }
        if (root.name == name)
        {
            return root;
        }
        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindDeep(root.GetChild(i), name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private void LateUpdate()
    {
        if (animator == null || !animator.enabled || animator.runtimeAnimatorController == null || targets == null)
        {
            hasIdleSample = false;
            correcting = false;
            return;
        }
        float deltaTime = animator.updateMode == AnimatorUpdateMode.UnscaledTime
            ? Time.unscaledDeltaTime
            : Time.deltaTime;
        AnimatorStateInfo state = animator.GetCurrentAnimatorStateInfo(0);
        // Frames inside a transition count as non-idle, so a wrap is never detected across a
        // blend.
        bool idle = !animator.IsInTransition(0) && state.shortNameHash == IdleStateHash;
        float phase = clipPhase.ClipPhase(animator, state);

        // A wrap is a drop from above 0.75 to below 0.25 between two consecutive idle frames. For
        // example, 0.97 then 0.02 qualifies, while 0.6 then 0.1 does not.
        if (idle && hasIdleSample && previousPhase > 0.75f && phase < 0.25f)
        {
            for (int i = 0; i < targets.Length; i++)
            {
                Transform target = targets[i];
                if (target == null)
                {
                    offsetRot[i] = Quaternion.identity;
                    offsetPos[i] = Vector3.zero;
                    continue;
                }
                // The offset is chosen so that offsetRot times the animated rotation gives last
                // frame's rotation, and the animated position plus offsetPos gives last frame's
                // position.
                offsetRot[i] = previousWorldRot[i] * Quaternion.Inverse(target.rotation);
                offsetPos[i] = previousWorldPos[i] - target.position;
                target.SetPositionAndRotation(previousWorldPos[i], previousWorldRot[i]);
            }
            correcting = true;
        }
        else if (correcting)
        {
            // This is the frame-rate independent share of the offset removed this frame. At 60
            // fps, 1 − exp(−(1/60)·4.6/0.10) ≈ 0.535. A zero deltaTime removes nothing.
            float settle = deltaTime > 0f
                ? 1f - Mathf.Exp(-deltaTime * SpringEpsilon / SettleDuration)
                : 0f;
            bool stillCorrecting = false;
            for (int i = 0; i < targets.Length; i++)
            {
                Transform target = targets[i];
                if (target == null)
                {
                    continue;
                }
                offsetRot[i] = Quaternion.Slerp(offsetRot[i], Quaternion.identity, settle);
                offsetPos[i] = Vector3.Lerp(offsetPos[i], Vector3.zero, settle);
                if (Quaternion.Angle(offsetRot[i], Quaternion.identity) >= AngularEpsilonDeg ||
                    offsetPos[i].sqrMagnitude >= PositionEpsilonSqr)
                {
                    stillCorrecting = true;
                }
                // The decayed offset is applied in world space on top of the pose the Animator
                // wrote this frame.
                target.SetPositionAndRotation(
                    target.position + offsetPos[i],
                    offsetRot[i] * target.rotation);
            }
            // Correction ends once every offset is under 0.01° and 1e-4 units; that tiny remainder
            // is then dropped.
            correcting = stillCorrecting;
        }

        hasIdleSample = idle;
        previousPhase = phase;
        // The corrected pose is the one stored, so a later wrap snaps back to what was actually
        // shown.
        for (int i = 0; i < targets.Length; i++)
        {
            Transform target = targets[i];
            if (target == null)
            {
                continue;
            }
            previousWorldPos[i] = target.position;
            previousWorldRot[i] = target.rotation;
        }
    }

    private const float SpringEpsilon = 4.6f;
    private const float PositionEpsilonSqr = 1e-8f;
    private const float AngularEpsilonDeg = 0.01f;

    /// <summary>
    /// Clearing the flags stops a re-enabled component from treating its first frame as a wrap or
    /// applying a stale offset.
    /// </summary>
    private void OnDisable()
    {
        hasIdleSample = false;
        correcting = false;
    }
}
