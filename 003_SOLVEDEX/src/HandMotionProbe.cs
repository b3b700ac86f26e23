using UnityEngine;

/// <summary>
/// Sonde de diagnostic : journalise les mouvements brusques des mains après le LateUpdate
/// de l'animator, avec l'état d'animation courant. N'existe que si NetMode.VerboseNetworkLogging est actif.
/// </summary>
[DefaultExecutionOrder(20000)]
public sealed class HandMotionProbe : MonoBehaviour
{
    /// <summary>
    /// A hand is logged if it turns by at least 1.5 degrees or moves at least 0.02 world units
    /// between two frames; either condition is enough.
    /// </summary>
    private const float AngleThresholdDegrees = 1.5f;
    private const float PositionThreshold = 0.02f;
    private Character character;
    private Transform left, right;
    private Quaternion previousLeftRot, previousRightRot;
    private Vector3 previousLeftPos, previousRightPos;
    private bool hasSample;

    /// <summary>It gets or adds the probe on the character when verbose network logging is on.</summary>
    public static HandMotionProbe Ensure(Character character)
    {
        if (!NetMode.VerboseNetworkLogging || character == null) return null;
        var p = character.GetComponent<HandMotionProbe>();
        if (p == null) p = character.gameObject.AddComponent<HandMotionProbe>();
        p.character = character;
        p.left = character.leftHandJoint;
        p.right = character.rightHandJoint;
        // Resetting the baseline stops the first frame after a rebind from being compared with an
        // old pose.
        p.hasSample = false;
        return p;
    }

    private void LateUpdate()
    {
        if (left == null || right == null) return;
        if (!hasSample)
        {
            // The first frame only records a baseline and logs nothing.
            Capture();
            return;
        }

        Report("L", left, previousLeftRot, previousLeftPos);
        Report("R", right, previousRightRot, previousRightPos);
        // The baseline is taken again every frame, so each report covers one frame of motion, not
        // the total drift.
        Capture();
    }

    /// <summary>It logs a hand whose rotation or position changed beyond the thresholds since the last frame.</summary>
    private void Report(string side, Transform hand, Quaternion previousRot, Vector3 previousPos)
    {
        float angle = Quaternion.Angle(previousRot, hand.rotation);
        float travel = (hand.position - previousPos).magnitude;
        if (angle < AngleThresholdDegrees && travel < PositionThreshold) return;

        Animator anim = character != null ? character.anim : null;
        string state = "?";
        float phase = -1f;
        if (anim != null && anim.isActiveAndEnabled && anim.runtimeAnimatorController != null)
        {
            AnimatorStateInfo info = anim.GetCurrentAnimatorStateInfo(0);
            // Layer 0 only. The state is logged as a short-name hash unless it is one of the two
            // named states.
            state = info.shortNameHash.ToString();
            // Looping states give normalizedTime above 1; Repeat keeps only the phase, so 2.35
            // becomes 0.35.
            phase = Mathf.Repeat(info.normalizedTime, 1f);
            if (info.IsName("idle")) state = "idle";
            else if (info.IsName("Telekinesis")) state = "Telekinesis";
        }

        Debug.Log("[SOLVEDEXNet] HAND_JITTER side=" + side
            + " angle=" + angle.ToString("F2")
            + " travel=" + travel.ToString("F3")
            + " state=" + state
            + " phase=" + phase.ToString("F3")
            + " frame=" + Time.frameCount);
    }

    /// <summary>It records the current hand pose and position as the baseline for the next frame's comparison.</summary>
    private void Capture()
    {
        previousLeftRot = left.rotation;
        previousRightRot = right.rotation;
        previousLeftPos = left.position;
        previousRightPos = right.position;
        hasSample = true;
    }
}
