/*
 * Plays throw, wind-up and aim animations on a dedicated overlay layer of a player animator while
 * the player is dashing, and keeps that layer at zero weight the rest of the time. Per-animator
 * state lives in static sets keyed by the animator's instance ID. Configure must first mark an
 * animator as supported. After that, TryPlay and TryStartWindup raise the layer to full weight and
 * cross-fade into a state. TryStopWindup fades back to the empty state and marks a pending
 * release, which UpdatePendingRelease finishes once the layer has settled on the empty state.
 * Release, Unregister and most refusal paths go through ForceRelease, which snaps the layer to
 * empty, zeroes its weight and clears the tracking sets.
 */
using SOLVEDEX.Net.Contracts;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gère l'overlay d'animation de lancer (Throw) pendant le dash, sur un calque dédié de l'animator du joueur.
/// Le calque n'a de poids que tant que l'overlay est actif.
/// </summary>
public static class DashThrowOverlayPresentation
{
    public const string LayerName = "DashThrowOverlay";
    public const string EmptyStateName = "Empty";
    public const string RightStateName = "DashThrowRight";
    public const string LeftStateName = "DashThrowLeft";
    public const string WindUpRightStateName = "DashWindUpRight";
    public const string WindUpLeftStateName = "DashWindUpLeft";
    public const string AimRightStateName = "DashAimRight";
    public const string AimLeftStateName = "DashAimLeft";
    public const string DisableCommandLineArgument = "-solvedex-no-dash-throw-overlay";

    public const string JointNeckPath = "Root_joint/Avo_Rig:Hips_joint/Avo_Rig:Neck_joint";
    public const string ControlNeckPath = "Root_CTRL/Avo_Rig:Hips_CTRL/Avo_Rig:Neck_CTRL";
    public const string LeftHandPath = "Root_joint/Avo_Rig:Hips_joint/Avo_Rig:Neck_joint/Avo_Rig:L_Shoulder_joint/Avo_Rig:L_Hand_joint";
    public const string RightHandPath = "Root_joint/Avo_Rig:Hips_joint/Avo_Rig:Neck_joint/Avo_Rig:R_Shoulder_joint/Avo_Rig:R_Hand_joint";

    public const float ThrowEntryFadeSeconds = 0.05f;
    public const float WindupEntryFadeSeconds = 0.06f;
    public const float ReleaseFadeSeconds = 0.12f;
    public const float ThrowExitFadeSeconds = 0.12f;
    public const float WindupToAimFadeSeconds = 0.08f;

    /// <summary>
    /// Read once from the process arguments when the type initializes. Setting it to false later
    /// makes the entry points release the layer instead of playing.
    /// </summary>
    public static bool Enabled { get; set; } = !HasCommandLineArgument(DisableCommandLineArgument);

    /// <summary>
    /// Each hash is built from the full path "layer.state", so it matches both HasState lookups and
    /// fullPathHash values read from this layer.
    /// </summary>
    private static readonly int EmptyStateHash = Animator.StringToHash(LayerName + "." + EmptyStateName);
    private static readonly int RightStateHash = Animator.StringToHash(LayerName + "." + RightStateName);
    private static readonly int LeftStateHash = Animator.StringToHash(LayerName + "." + LeftStateName);
    private static readonly int WindUpRightStateHash = Animator.StringToHash(LayerName + "." + WindUpRightStateName);
    private static readonly int WindUpLeftStateHash = Animator.StringToHash(LayerName + "." + WindUpLeftStateName);
    private static readonly int AimRightStateHash = Animator.StringToHash(LayerName + "." + AimRightStateName);
    private static readonly int AimLeftStateHash = Animator.StringToHash(LayerName + "." + AimLeftStateName);

    /// <summary>
    /// Animators that are in a wind-up started by TryStartWindup; TryStopWindup treats membership
    /// as proof that a fade-out is due.
    /// </summary>
    private static readonly HashSet<int> ActiveWindups = new HashSet<int>();
    /// <summary>
    /// Maps an animator to the frame on which TryPlay accepted a throw, so that a TryStopWindup in
    /// that same frame does not fade the throw out.
    /// </summary>
    private static readonly Dictionary<int, int> AcceptedThrowFrames = new Dictionary<int, int>();
    /// <summary>
    /// Animators that passed every check in Configure; TryPlay and TryStartWindup refuse all
    /// others.
    /// </summary>
    private static readonly HashSet<int> SupportedAnimators = new HashSet<int>();
    /// <summary>
    /// Animators for which the layer is currently held at full weight by this class.
    /// </summary>
    private static readonly HashSet<int> OverlayOwners = new HashSet<int>();
    /// <summary>
    /// Animators fading back to the empty state; the layer keeps weight 1 until
    /// UpdatePendingRelease sees that the fade has landed.
    /// </summary>
    private static readonly HashSet<int> FadingReleases = new HashSet<int>();

    public static bool Configure(Animator animator, Character.CharacterMode mode)
    {
        if (animator == null)
        {
            return false;
        }

        int animatorId = animator.GetInstanceID();
        int layerIndex = animator.GetLayerIndex(LayerName);
        // A controller without the overlay layer loses all tracking, including support.
        if (layerIndex < 0)
        {
            Forget(animatorId, true);
            return false;
        }

        // Removing support first means that a reconfigure which fails its checks leaves the
        // animator unsupported, instead of keeping an earlier approval.
        ForceRelease(animator, layerIndex, true);
        // Requires all of these: the overlay is enabled, the mode is Gameplay, the rig bones are
        // found, the controller overrides non-empty MeleeRight and MeleeLeft clips, and the layer
        // has the Empty, Right and Left states. Wind-up and aim states are not checked here;
        // TryStartWindup checks them on each call.
        bool supported = Enabled
            && mode == Character.CharacterMode.Gameplay
            && HasCompatibleRig(animator)
            && HasThrowOverrides(animator.runtimeAnimatorController)
            && animator.HasState(layerIndex, EmptyStateHash)
            && animator.HasState(layerIndex, RightStateHash)
            && animator.HasState(layerIndex, LeftStateHash);
        if (supported)
        {
            SupportedAnimators.Add(animatorId);
        }
        animator.SetLayerWeight(layerIndex, 0f);
        return supported;
    }

    public static bool TryPlay(Animator animator, string acceptedVerb, bool isDashing)
    {
        if (animator == null)
        {
            return false;
        }

        int overlayStateHash;
        // Only the exact verbs "ThrowRight" and "ThrowLeft" play. Any other verb drops an overlay
        // that this class was holding for the animator.
        if (acceptedVerb == "ThrowRight")
        {
            overlayStateHash = RightStateHash;
        }
        else if (acceptedVerb == "ThrowLeft")
        {
            overlayStateHash = LeftStateHash;
        }
        else
        {
            TryReleaseOverlayOwnership(animator);
            return false;
        }

        if (!Enabled || !isDashing)
        {
            TryReleaseOverlayOwnership(animator);
            return false;
        }

        int layerIndex = animator.GetLayerIndex(LayerName);
        int animatorId = animator.GetInstanceID();
        if (layerIndex < 0)
        {
            Forget(animatorId, true);
            return false;
        }

        if (!SupportedAnimators.Contains(animatorId) || !animator.HasState(layerIndex, overlayStateHash))
        {
            TryReleaseOverlayOwnership(animator);
            return false;
        }

        // Cancels a pending fade-out so that UpdatePendingRelease cannot zero the weight under the
        // new throw. Accepting a throw also ends any tracked wind-up.
        FadingReleases.Remove(animatorId);
        animator.SetLayerWeight(layerIndex, 1f);
        OverlayOwners.Add(animatorId);
        ActiveWindups.Remove(animatorId);
        // Stamps the acceptance frame that TryStopWindup checks against Time.frameCount.
        AcceptedThrowFrames[animatorId] = Time.frameCount;
        animator.CrossFadeInFixedTime(overlayStateHash, ThrowEntryFadeSeconds, layerIndex, 0f);
        return true;
    }

    public static bool TryStartWindup(Animator animator, bool leftHand, bool isDashing)
    {
        if (animator == null)
        {
            return false;
        }
        // Wind-up needs four overrides of its own (WindUpRight, WindUpLeft, AimRight, AimLeft),
        // and they are re-checked on every call.
        if (!Enabled || !isDashing || !HasWindupOverrides(animator.runtimeAnimatorController))
        {
            TryReleaseOverlayOwnership(animator);
            return false;
        }

        int layerIndex = animator.GetLayerIndex(LayerName);
        int windupStateHash = leftHand ? WindUpLeftStateHash : WindUpRightStateHash;
        int aimStateHash = leftHand ? AimLeftStateHash : AimRightStateHash;
        int animatorId = animator.GetInstanceID();
        if (layerIndex < 0)
        {
            Forget(animatorId, true);
            return false;
        }
        // The aim state for the chosen hand must also exist on the layer, even though this method
        // only cross-fades into the wind-up state.
        if (!SupportedAnimators.Contains(animatorId)
            || !animator.HasState(layerIndex, windupStateHash)
            || !animator.HasState(layerIndex, aimStateHash))
        {
            TryReleaseOverlayOwnership(animator);
            return false;
        }

        FadingReleases.Remove(animatorId);
        animator.SetLayerWeight(layerIndex, 1f);
        OverlayOwners.Add(animatorId);
        // Clears any throw stamp so that a later stop in this frame is not suppressed.
        AcceptedThrowFrames.Remove(animatorId);
        ActiveWindups.Add(animatorId);
        animator.CrossFadeInFixedTime(windupStateHash, WindupEntryFadeSeconds, layerIndex, 0f);
        return true;
    }

    public static bool TryStopWindup(Animator animator)
    {
        if (animator == null)
        {
            return false;
        }
        int layerIndex = animator.GetLayerIndex(LayerName);
        int animatorId = animator.GetInstanceID();
        if (layerIndex < 0)
        {
            Forget(animatorId, true);
            return false;
        }
        if (!Enabled)
        {
            // When disabled, the layer drops at once without a fade, and support is kept.
            ForceRelease(animator, layerIndex, false);
            return false;
        }
        int acceptedFrame;
        // The stamp is consumed on the first check. For example, with a throw accepted on frame
        // 500, a stop on frame 500 returns false and leaves the throw playing. A stop on frame 501
        // removes the stamp and goes on; since TryPlay cleared the wind-up and the layer is in a
        // throw state, it then returns false at the wasActive check.
        if (AcceptedThrowFrames.TryGetValue(animatorId, out acceptedFrame))
        {
            AcceptedThrowFrames.Remove(animatorId);
            if (acceptedFrame == Time.frameCount)
            {
                return false;
            }
        }
        // A release that is already fading makes a second stop a no-op.
        if (FadingReleases.Contains(animatorId))
        {
            return false;
        }

        // The fade proceeds if a wind-up was tracked, or if the layer is in, or moving into, any
        // wind-up or aim state.
        bool wasActive = ActiveWindups.Remove(animatorId);
        AnimatorStateInfo currentState = animator.GetCurrentAnimatorStateInfo(layerIndex);
        bool currentIsWindupOrAim = IsWindupOrAimState(currentState.fullPathHash);
        if (animator.IsInTransition(layerIndex))
        {
            currentIsWindupOrAim |= IsWindupOrAimState(animator.GetNextAnimatorStateInfo(layerIndex).fullPathHash);
        }
        if (!wasActive && !currentIsWindupOrAim)
        {
            return false;
        }

        // Without an Empty state there is nothing to fade to, so the layer is released at once and
        // support is dropped.
        if (!animator.HasState(layerIndex, EmptyStateHash))
        {
            ForceRelease(animator, layerIndex, true);
            return false;
        }
        // Ownership moves from OverlayOwners to FadingReleases. The weight stays at 1 through this
        // 0.12 s fade.
        animator.CrossFadeInFixedTime(EmptyStateHash, ReleaseFadeSeconds, layerIndex, 0f);
        FadingReleases.Add(animatorId);
        OverlayOwners.Remove(animatorId);
        return true;
    }

    /// <summary>
    /// Returns true only when a pending fade finishes during this call, either because the overlay
    /// was disabled or because the layer reached Empty.
    /// </summary>
    public static bool UpdatePendingRelease(Animator animator)
    {
        if (animator == null)
        {
            return false;
        }
        int animatorId = animator.GetInstanceID();
        if (!FadingReleases.Contains(animatorId))
        {
            return false;
        }
        int layerIndex = animator.GetLayerIndex(LayerName);
        if (layerIndex < 0)
        {
            Forget(animatorId, true);
            return false;
        }
        if (!Enabled)
        {
            ForceRelease(animator, layerIndex, false);
            return true;
        }
        // While the layer is still in transition, or not yet on Empty, the weight stays at 1 and
        // the release remains pending.
        if (animator.IsInTransition(layerIndex) || animator.GetCurrentAnimatorStateInfo(layerIndex).fullPathHash != EmptyStateHash)
        {
            return false;
        }

        animator.SetLayerWeight(layerIndex, 0f);
        // Support is kept, so the animator can play again without calling Configure.
        Forget(animatorId, false);
        return true;
    }

    /// <summary>
    /// Clears the overlay but keeps support; Unregister also drops support, so Configure is then
    /// needed again.
    /// </summary>
    public static bool Release(Animator animator)
    {
        return ForceRelease(animator, false);
    }

    public static bool Unregister(Animator animator)
    {
        return ForceRelease(animator, true);
    }

    /// <summary>
    /// Forces a release only when some state is tracked for the animator, so refusals on an idle
    /// animator leave its layer untouched.
    /// </summary>
    private static bool TryReleaseOverlayOwnership(Animator animator)
    {
        int animatorId = animator.GetInstanceID();
        if (!OverlayOwners.Contains(animatorId)
            && !FadingReleases.Contains(animatorId)
            && !ActiveWindups.Contains(animatorId)
            && !AcceptedThrowFrames.ContainsKey(animatorId))
        {
            return false;
        }
        return ForceRelease(animator, false);
    }

    private static bool ForceRelease(Animator animator, bool removeSupport)
    {
        if (animator == null)
        {
            return false;
        }
        int animatorId = animator.GetInstanceID();
        int layerIndex = animator.GetLayerIndex(LayerName);
        if (layerIndex < 0)
        {
            Forget(animatorId, true);
            return false;
        }
        return ForceRelease(animator, layerIndex, removeSupport);
    }

    private static bool ForceRelease(Animator animator, int layerIndex, bool removeSupport)
    {
        int animatorId = animator.GetInstanceID();
        // The return value reports whether any tracked state existed; the layer is reset either
        // way.
        bool hadOwnership = OverlayOwners.Contains(animatorId) || FadingReleases.Contains(animatorId) || ActiveWindups.Contains(animatorId) || AcceptedThrowFrames.ContainsKey(animatorId);
        if (animator.HasState(layerIndex, EmptyStateHash))
        {
            // Play, not a cross-fade, so the layer snaps to Empty at time 0 before its weight is
            // zeroed.
            animator.Play(EmptyStateHash, layerIndex, 0f);
        }
        animator.SetLayerWeight(layerIndex, 0f);
        Forget(animatorId, removeSupport);
        return hadOwnership;
    }

    private static void Forget(int animatorId, bool removeSupport)
    {
        ActiveWindups.Remove(animatorId);
        AcceptedThrowFrames.Remove(animatorId);
        OverlayOwners.Remove(animatorId);
        FadingReleases.Remove(animatorId);
        if (removeSupport)
        {
            SupportedAnimators.Remove(animatorId);
        }
    }

    private static bool HasCompatibleRig(Animator animator)
    {
        // All three transforms (both hand joints and the neck control) must be found under the
        // animator's transform.
        return animator.transform.Find(LeftHandPath) != null
            && animator.transform.Find(RightHandPath) != null
            && animator.transform.Find(ControlNeckPath) != null;
    }

    private static bool HasThrowOverrides(RuntimeAnimatorController runtimeController)
    {
        return HasOverrides(runtimeController, "MeleeRight", "MeleeLeft");
    }

    private static bool HasWindupOverrides(RuntimeAnimatorController runtimeController)
    {
        return HasOverrides(runtimeController, "WindUpRight", "WindUpLeft", "AimRight", "AimLeft");
    }

    /// <summary>
    /// Each required name must appear as the original clip name of an override whose replacement is
    /// non-null and not empty. Matching is ordinal and case-sensitive. A controller that is not an
    /// AnimatorOverrideController fails. For example, if MeleeRight is replaced but MeleeLeft maps
    /// to null, seen[1] stays false and the result is false.
    /// </summary>
    private static bool HasOverrides(RuntimeAnimatorController runtimeController, params string[] requiredNames)
    {
        AnimatorOverrideController controller = runtimeController as AnimatorOverrideController;
        if (controller == null)
        {
            return false;
        }

        // The list is sized from overridesCount, and GetOverrides fills it with original and
        // replacement pairs.
        List<KeyValuePair<AnimationClip, AnimationClip>> overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>(controller.overridesCount);
        controller.GetOverrides(overrides);
        bool[] seen = new bool[requiredNames.Length];
        for (int i = 0; i < overrides.Count; i++)
        {
            AnimationClip original = overrides[i].Key;
            AnimationClip replacement = overrides[i].Value;
            if (original == null || replacement == null || replacement.empty)
            {
                continue;
            }
            for (int j = 0; j < requiredNames.Length; j++)
            {
                if (string.Equals(original.name, requiredNames[j], StringComparison.Ordinal))
                {
                    seen[j] = true;
                    break;
                }
            }
        }
        for (int i = 0; i < seen.Length; i++)
        {
            if (!seen[i])
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsWindupOrAimState(int fullPathHash)
    {
        return fullPathHash == WindUpRightStateHash
            || fullPathHash == WindUpLeftStateHash
            || fullPathHash == AimRightStateHash
            || fullPathHash == AimLeftStateHash;
    }

    private static bool HasCommandLineArgument(string expected)
    {
        foreach (string argument in SolvedexArgumentsDuProcessus.Lire())
        {
            // The switch is matched case-insensitively, so "-SOLVEDEX-No-Dash-Throw-Overlay" also
            // disables the overlay.
            if (string.Equals(argument, expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
