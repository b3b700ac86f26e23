/*
 * While a live owner is registered, each context render sets the _SOLVEDEXAdditionalLightsOptIn
 * global to 1. It also lifts the High quality tier's URP asset to 4 additional lights per object
 * if that asset was lower. Owners come from OnEnable or from external Acquire calls, and destroyed
 * objects are pruned from the set on each query. The end of the outermost context writes the
 * authored limit back and zeroes the global, so the asset holds the raised value only while
 * rendering.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Opts one scene into URP's larger per-object additional-light record while the
/// scene object exists, then restores the previous value without requiring a reload.
/// The opted-in quality tier's pipeline asset is raised for each rendering context
/// while any owner is enabled.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public sealed class SOLVEDEXAdditionalLightsOptIn : MonoBehaviour
{
    public const string GlobalPropertyName = "_SOLVEDEXAdditionalLightsOptIn";
    public const string OptedInQualityLevelName = "High";
    public const int OptedInPerObjectLimit = 4;

    private static readonly int s_GlobalId = Shader.PropertyToID(GlobalPropertyName);
    /// <summary>
    /// The set compares by managed reference rather than by Unity's overridden equality, which
    /// treats destroyed objects as null. Destroyed owners therefore stay distinct entries that
    /// PruneDeadOwners can find and remove.
    /// </summary>
    private static readonly HashSet<UnityEngine.Object> s_Owners =
        new HashSet<UnityEngine.Object>(ReferenceIdentity.Instance);
    /// <summary>
    /// This scratch list is reused so that dead owners are removed after the set has been
    /// enumerated, not during.
    /// </summary>
    private static readonly List<UnityEngine.Object> s_DeadOwners = new List<UnityEngine.Object>();

    private static bool s_Hooked;
    private static int s_RenderDepth;
    /// <summary>
    /// -2 means the level has not been looked up yet; -1 is the not-found result of Array.IndexOf.
    /// </summary>
    private static int s_OptedInQualityLevel = -2;
    private static UniversalRenderPipelineAsset s_RaisedAsset;
    private static int s_AuthoredLimit;

    private sealed class ReferenceIdentity : IEqualityComparer<UnityEngine.Object>
    {
        public static readonly ReferenceIdentity Instance = new ReferenceIdentity();

        public bool Equals(UnityEngine.Object x, UnityEngine.Object y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(UnityEngine.Object obj)
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }

    private void OnEnable()
    {
        Acquire(this);
    }

    private void OnDisable()
    {
        // Releasing does not touch the asset. The limit and the global change at the next context
        // begin or end.
        Release(this);
    }

    public static bool IsActive
    {
        get
        {
            PruneDeadOwners();
            return s_Owners.Count > 0;
        }
    }

    public static int OwnerCount
    {
        get
        {
            PruneDeadOwners();
            return s_Owners.Count;
        }
    }

    /// <summary>
    /// Duplicate Acquire calls add nothing, so one Release removes an owner however often it was
    /// acquired. A null owner is ignored.
    /// </summary>
    public static void Acquire(UnityEngine.Object owner)
    {
        if (ReferenceEquals(owner, null)) { return; }
        s_Owners.Add(owner);
        EnsureHooked();
    }

    public static void Release(UnityEngine.Object owner)
    {
        if (ReferenceEquals(owner, null)) { return; }
        s_Owners.Remove(owner);
    }

    /// <summary>
    /// Runs at the start of each play session. It drops the handlers, puts back any raised limit
    /// and resets the caches, but keeps surviving owners and re-hooks if any remain.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetForPlaySession()
    {
        RenderPipelineManager.beginContextRendering -= OnBeginContextRendering;
        RenderPipelineManager.endContextRendering -= OnEndContextRendering;
        s_Hooked = false;
        RestorePerObjectLimit();
        s_RaisedAsset = null;
        s_AuthoredLimit = 0;
        s_RenderDepth = 0;
        s_OptedInQualityLevel = -2;
        PruneDeadOwners();
        Shader.SetGlobalFloat(s_GlobalId, 0f);
        if (s_Owners.Count > 0) { EnsureHooked(); }
    }

    private static void EnsureHooked()
    {
        // With a null graphics device nothing renders, so the handlers are not attached.
        if (s_Hooked || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { return; }
        RenderPipelineManager.beginContextRendering += OnBeginContextRendering;
        RenderPipelineManager.endContextRendering += OnEndContextRendering;
        s_Hooked = true;
    }

    private static void OnBeginContextRendering(ScriptableRenderContext context,
        List<Camera> cameras)
    {
        // The depth is counted before the try so that the end handler's decrement stays matched
        // even if the body throws.
        s_RenderDepth++;
        try
        {
            bool active = IsActive;
            Shader.SetGlobalFloat(s_GlobalId, active ? 1f : 0f);
            if (active) { RaisePerObjectLimit(); }
            else { RestorePerObjectLimit(); }
        }
        catch (Exception error)
        {
            Debug.LogException(error);
            RestorePerObjectLimit();
            Shader.SetGlobalFloat(s_GlobalId, 0f);
        }
    }

    private static void OnEndContextRendering(ScriptableRenderContext context,
        List<Camera> cameras)
    {
        if (s_RenderDepth > 0) { s_RenderDepth--; }
        // On nested contexts, restore/zero only at the outermost one.
        if (s_RenderDepth > 0) { return; }
        RestorePerObjectLimit();
        Shader.SetGlobalFloat(s_GlobalId, 0f);
    }

    private static void RaisePerObjectLimit()
    {
        UniversalRenderPipelineAsset asset = GraphicsSettings.currentRenderPipeline
            as UniversalRenderPipelineAsset;
        if (s_RaisedAsset != null)
        {
            if (ReferenceEquals(s_RaisedAsset, asset) &&
                asset.maxAdditionalLightsCount == OptedInPerObjectLimit) { return; }
            // Unexpected pipeline replacement: restore the old one before adopting the new.
            RestorePerObjectLimit();
        }

        if (asset == null || !IsOptedInTierAsset(asset)) { return; }
        int authoredLimit = asset.maxAdditionalLightsCount;
        // A tier already at 4 or more is left alone and not recorded, so Restore has nothing to
        // undo.
        if (authoredLimit >= OptedInPerObjectLimit) { return; }
        s_RaisedAsset = asset;
        s_AuthoredLimit = authoredLimit;
        asset.maxAdditionalLightsCount = OptedInPerObjectLimit;
    }

    private static void RestorePerObjectLimit()
    {
        UniversalRenderPipelineAsset asset = s_RaisedAsset;
        s_RaisedAsset = null;
        // The authored value is written back only if the limit is still 4. A value changed
        // meanwhile by something else is kept.
        if (asset != null &&
            asset.maxAdditionalLightsCount == OptedInPerObjectLimit)
        {
            asset.maxAdditionalLightsCount = s_AuthoredLimit;
        }
    }

    private static bool IsOptedInTierAsset(UniversalRenderPipelineAsset asset)
    {
        if (s_OptedInQualityLevel == -2)
        {
            s_OptedInQualityLevel =
                Array.IndexOf(QualitySettings.names, OptedInQualityLevelName);
        }
        // Example: with quality names Low, Medium and High the index is 2, and the asset matches
        // only if it is the very object assigned to that tier. Without a High tier, nothing is
        // raised.
        return s_OptedInQualityLevel >= 0 &&
            ReferenceEquals(
                QualitySettings.GetRenderPipelineAssetAt(s_OptedInQualityLevel), asset);
    }

    private static void PruneDeadOwners()
    {
        s_DeadOwners.Clear();
        foreach (UnityEngine.Object owner in s_Owners)
        {
            if (owner == null) { s_DeadOwners.Add(owner); }
        }
        for (int i = 0; i < s_DeadOwners.Count; i++) { s_Owners.Remove(s_DeadOwners[i]); }
        s_DeadOwners.Clear();
    }
}
