/*
 * Computes the current state's playback phase in [0, 1), shifted by the controller's IdleOffset
 * float when that parameter exists. Whether the parameter exists is cached per controller
 * reference. Because this is a struct, the cache persists only when called on a stored field, as
 * the smoothers do.
 */
using UnityEngine;

/// <summary>
/// Suivi allocation-free de `IdleOffset`; le scan des paramètres n'a lieu
/// qu'au plus une fois par RuntimeAnimatorController.
/// </summary>
internal struct IdleClipPhaseTracker
{
    private static readonly int IdleOffsetHash = Animator.StringToHash("IdleOffset");
    private RuntimeAnimatorController scannedController;
    private bool hasIdleOffset;

    public float ClipPhase(Animator animator, AnimatorStateInfo state)
    {
        RuntimeAnimatorController controller = animator.runtimeAnimatorController;
        if (!ReferenceEquals(controller, scannedController))
        {
            scannedController = controller;
            hasIdleOffset = false;
            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].nameHash == IdleOffsetHash)
                {
                    hasIdleOffset = true;
                    break;
                }
            }
        }
        float idleOffset = hasIdleOffset ? animator.GetFloat(IdleOffsetHash) : 0f;
        // For example, normalizedTime 2.9 with IdleOffset 0.3 gives 0.2.
        return Mathf.Repeat(state.normalizedTime + idleOffset, 1f);
    }
}
