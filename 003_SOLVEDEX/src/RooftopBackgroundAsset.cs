using UnityEngine;
using SOLVEDEX.NewDA;

/// <summary>
/// Prefab-side switch for rooftop background objects that should only be
/// visible at night. Follows the day/night mode of the containing map, or
/// the preview flag when there is none.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public sealed class RooftopBackgroundAsset : MonoBehaviour
{
    [Tooltip("Windows, beacons and billboard glow visible only at night.")]
    public GameObject[] nightObjects = System.Array.Empty<GameObject>();

    [Tooltip("Preview the night variant when this asset has no containing rooftop map.")]
    public bool previewNight;

    SOLVEDEXDayNightMode owner;
    bool? appliedNight;

    void OnEnable() => RefreshContext();
    void OnTransformParentChanged() => RefreshContext();
    /// <summary>
    /// Clearing the cache forces the next Refresh to reapply after inspector edits to the list or
    /// preview flag.
    /// </summary>
    void OnValidate() { appliedNight = default; }
    public void RefreshContext()
    {
        owner = GetComponentInParent<SOLVEDEXDayNightMode>();
        appliedNight = default;
        Refresh();
    }

    void Update()
    {
        // Retries the lookup each frame so an asset placed before its map component appears still
        // finds it.
        if (owner == null) owner = GetComponentInParent<SOLVEDEXDayNightMode>();
        Refresh();
    }

    public void Refresh()
    {
        bool night = owner != null ? owner.IsNight : previewNight;
        // Nullable cache: null means never applied, so the first Refresh always runs even when
        // night is false.
        if (appliedNight == night) return;
        foreach (GameObject target in nightObjects)
            if (target != null && target != gameObject && target.activeSelf != night)
                target.SetActive(night);
        appliedNight = night;
    }
}
