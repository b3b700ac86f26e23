/*
 * Loops an animator through five named states, holding each for its paired duration in scaled time
 * and logging every switch. At start it rebinds the animator, then collects named objects and
 * renderers anywhere under the animator's root, inactive ones included. It keeps them hidden by
 * re-applying that after every state change and in every LateUpdate, so anything earlier in the
 * frame that turns them back on is overridden before rendering.
 */
using UnityEngine;

public sealed class RM2FloxAnimationProof : MonoBehaviour
{
    public Animator animator;
    private static readonly string[] States = { "idle", "WalkZero", "WindUpMeleeRight", "MeleeRight", "DeathFall" };
    /// <summary>
    /// Seconds per state, matched to States by index; both arrays must keep the same length because
    /// Update indexes Durations with stateIndex.
    /// </summary>
    private static readonly float[] Durations = { 1.20f, 0.90f, 0.35f, 0.70f, 1.10f };
    private int stateIndex;
    private float stateTime;
    private GameObject[] hiddenObjects;
    private Renderer[] hiddenRenderers;

    void Start()
    {
        if (animator == null)
        {
            Debug.LogError("[RM2-Play] Animator manquant.");
            enabled = false;
            return;
        }
        animator.Rebind();
        CacheProofVisibility();
        EnforceProofVisibility();
        PlayState(0);
    }

    void Update()
    {
        stateTime += Time.deltaTime;
        // Scaled time, so setting Time.timeScale to 0 freezes the cycle; any overshoot past the
        // duration is dropped because PlayState resets stateTime to zero.
        if (stateTime < Durations[stateIndex]) return;
        // Wraps after the last state: from DeathFall at index 4, (4 + 1) % 5 = 0 plays idle again.
        PlayState((stateIndex + 1) % States.Length);
    }

    void LateUpdate()
    {
        EnforceProofVisibility();
    }

    private void PlayState(int index)
    {
        stateIndex = index;
        stateTime = 0f;
        // Layer 0 at normalized time 0 restarts the state from its first frame even if it is
        // already playing.
        animator.Play(States[stateIndex], 0, 0f);
        EnforceProofVisibility();
        Debug.Log("[RM2-Play] state=" + States[stateIndex] + " controller=" + (animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "null"));
    }

    void CacheProofVisibility()
    {
        // The topmost transform, so siblings of the animator's object and their children are
        // searched as well.
        Transform root = animator.transform.root;
        var objects = new System.Collections.Generic.List<GameObject>();
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "Squished" || t.name == "DeathSlice" || t.name == "DeathSliceExtra" || t.name == "DeathSliceExtra (1)" || t.name == "BoomerangL" || t.name == "BoomerangR") objects.Add(t.gameObject);
        }
        var renderers = new System.Collections.Generic.List<Renderer>();
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r.name == "Carrot_Death_BodyBottom" || r.name.StartsWith("Carrot_Leaf_", System.StringComparison.OrdinalIgnoreCase)) renderers.Add(r);
        }
        hiddenObjects = objects.ToArray();
        hiddenRenderers = renderers.ToArray();
    }

    void EnforceProofVisibility()
    {
        if (hiddenObjects != null)
        {
            foreach (GameObject o in hiddenObjects)
            {
                // Objects already inactive are skipped, and destroyed entries fail the null check
                // instead of throwing.
                if (o != null && o.activeSelf) o.SetActive(false);
            }
        }
        if (hiddenRenderers != null)
        {
            foreach (Renderer r in hiddenRenderers)
            {
                if (r != null) r.enabled = false;
            }
        }
    }
}
