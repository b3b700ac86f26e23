/*
 * Cycles an animator through five named states on a per-state timer in unscaled time, logging each
 * switch with the slot id. At start it rebinds the animator and caches objects and renderers to
 * hide from the animator's root hierarchy. These are chosen by inspector selectors together with
 * built-in name rules. EnforceProofVisibility then turns them off after every state change and
 * again in each LateUpdate. Selectors without a slash match a transform name, and selectors with a
 * slash match the path below the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class RM3Wave1AnimationProof : MonoBehaviour
{
    public string slotId;
    public Animator animator;
    /// <summary>
    /// An entry without '/' matches a transform name exactly; an entry with '/' must equal the full
    /// path below the root, such as "Body/Arm".
    /// </summary>
    public string[] hiddenObjectNames = Array.Empty<string>();
    public string[] hiddenRendererNames = Array.Empty<string>();
    private static readonly string[] States = { "idle", "WalkZero", "WindUpMeleeRight", "MeleeRight", "DeathFall" };
    private static readonly float[] Durations = { 1.20f, 0.90f, 0.35f, 0.70f, 1.10f };
    private int stateIndex;
    private float stateTime;
    private GameObject[] hiddenObjects;
    private Renderer[] hiddenRenderers;

    void Start()
    {
        if (animator == null)
        {
            Debug.LogError("[RM3W1-Play] Animator manquant pour " + SafeSlotId() + ".");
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
        // Unscaled time keeps the cycle advancing while Time.timeScale is zero.
        stateTime += Time.unscaledDeltaTime;
        if (stateTime >= Durations[stateIndex])
        {
            PlayState((stateIndex + 1) % States.Length);
        }
    }

    void LateUpdate()
    {
        EnforceProofVisibility();
    }

    private void PlayState(int index)
    {
        stateIndex = index;
        stateTime = 0f;
        animator.Play(States[stateIndex], 0, 0f);
        EnforceProofVisibility();
        Debug.Log("[RM3W1-Play] slot=" + SafeSlotId() + " state=" + States[stateIndex] + " controller=" + (animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "null"));
    }

    void CacheProofVisibility()
    {
        Transform root = animator.transform.root;
        // A null array is treated as having no selectors, so the loops below cannot throw on it.
        string[] hiddenObjectSelectors = hiddenObjectNames ?? Array.Empty<string>();
        string[] hiddenRendererSelectors = hiddenRendererNames ?? Array.Empty<string>();
        var objects = new List<GameObject>();
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
        {
            // A selector match or a built-in name is enough; each transform is visited once, so no
            // object is listed twice.
            if (MatchesAnySelector(t, root, hiddenObjectSelectors) || IsGenericHiddenObject(t.name)) objects.Add(t.gameObject);
        }
        var renderers = new List<Renderer>();
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers match on their own transform's name or path, and any renderer whose name
            // contains "_Death" is hidden even without a selector.
            if (MatchesAnySelector(r.transform, root, hiddenRendererSelectors) || IsGenericHiddenRenderer(r.name)) renderers.Add(r);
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

    private static bool IsGenericHiddenObject(string name)
    {
        return name == "Squished" ||
            name == "DeathSlice" ||
            name == "DeathSliceExtra" ||
            name == "DeathSliceExtra (1)" ||
            name == "BoomerangL" ||
            name == "BoomerangR";
    }

    private static bool IsGenericHiddenRenderer(string name)
    {
        // Case-insensitive substring test: "Carrot_Death_BodyBottom" and "arm_death" both match.
        return name.IndexOf("_Death", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool MatchesAnySelector(Transform transform, Transform root, string[] selectors)
    {
        foreach (string selector in selectors)
        {
            // A slash-free selector compares the name only, so it can hide several transforms at
            // different depths.
            if (selector.IndexOf('/') < 0)
            {
                if (transform.name == selector) return true;
                continue;
            }

            // The path is rebuilt for each slash selector: the root itself yields an empty path,
            // which never equals a selector containing '/'.
            if (RelativeHierarchyPath(transform, root) == selector) return true;
        }
        return false;
    }

    private static string RelativeHierarchyPath(Transform transform, Transform root)
    {
        var names = new List<string>();
        Transform current = transform;
        // Walks upward collecting names leaf-first and stops at the root, which is excluded, or at
        // the top of the hierarchy.
        while (current != null && current != root)
        {
            names.Add(current.name);
            current = current.parent;
        }
        // Reaching null means the transform is not under root; the empty result then matches no
        // slash selector.
        if (current != root) return string.Empty;
        // Restores root-first order, so a child "Blade" under "Arm" gives "Arm/Blade".
        names.Reverse();
        return string.Join("/", names.ToArray());
    }

    private string SafeSlotId()
    {
        // Label for log lines when slotId is null or empty.
        return string.IsNullOrEmpty(slotId) ? "unknown" : slotId;
    }
}
