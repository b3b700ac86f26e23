/*
 * While an enabled owner exists, each context render copies one owner's fog colour and strength
 * scale into shader globals and sets the _SOLVEDEXHeightFogOverride flag to 1. Components register
 * in a static set on enable and leave it on disable, and the begin handler picks which owner
 * applies. The flag is written back to 0 at the end of the outermost context, on a failure, or
 * when the last owner leaves. Only the flag is reset; the colour and strength globals keep their
 * last values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Scoped height-fog look for decorative scenes. This class changes only shader globals
/// when a rendering context begins: a presentation scene can recolour or scale the fog,
/// and the override is zeroed again when the outermost context ends.
///
/// The owner set survives overlapping scene unloads, restart, pooled disable/enable and
/// a direct OnDisable ordering where a later owner leaves before the earlier one.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
[AddComponentMenu("SOLVEDEX/Height Fog Scene Override")]
public sealed class SOLVEDEXHeightFogSceneOverride : MonoBehaviour
{
    public const string OverrideProperty = "_SOLVEDEXHeightFogOverride";
    public const string ColorProperty = "_SOLVEDEXHeightFogColorOverride";
    public const string StrengthProperty = "_SOLVEDEXHeightFogStrengthScale";

    private static readonly HashSet<UnityEngine.Object> s_Owners = new HashSet<UnityEngine.Object>();
    private static bool s_Hooked;
    private static int s_RenderDepth;
    /// <summary>
    /// These IDs are not readonly because ResetForPlaySession looks them up again.
    /// </summary>
    private static int s_OverrideId = Shader.PropertyToID(OverrideProperty);
    private static int s_ColorId = Shader.PropertyToID(ColorProperty);
    private static int s_StrengthId = Shader.PropertyToID(StrengthProperty);

    [Tooltip("Couleur vers laquelle la brume fond en profondeur, pour CETTE scene. " +
             "Les materiaux gardent leur couleur de jour.")]
    [ColorUsage(false, true)]
    public Color fogColor = new Color(0.05f, 0.07f, 0.15f, 1f);

    [Tooltip("Multiplie la force de brume des materiaux. 1 = inchangee, 0 = aucune brume.")]
    [Range(0f, 1f)]
    public float strengthScale = 1f;

    private void OnEnable()
    {
        s_Owners.Add(this);
        EnsureHooked();
    }

    private void OnDisable()
    {
        s_Owners.Remove(this);
        // The flag is cleared at once only when the last owner leaves. Otherwise the next context
        // begin picks one of the remaining owners.
        if (s_Owners.Count == 0) { Clear(); }
    }

    private void OnValidate()
    {
        // Makes sure the handlers are attached while the component is enabled, including in edit
        // mode.
        if (isActiveAndEnabled) { EnsureHooked(); }
    }

    /// <summary>
    /// Returns the first enabled owner in the set's enumeration order. A HashSet does not define
    /// that order, so with several enabled owners the winner does not follow enable order.
    /// Destroyed entries are pruned, while disabled live ones are kept.
    /// </summary>
    private static SOLVEDEXHeightFogSceneOverride Active()
    {
        SOLVEDEXHeightFogSceneOverride result = null;
        List<UnityEngine.Object> dead = null;
        foreach (UnityEngine.Object owner in s_Owners)
        {
            SOLVEDEXHeightFogSceneOverride candidate = owner as SOLVEDEXHeightFogSceneOverride;
            // The as-cast plus Unity's null check catches destroyed components.
            if (candidate == null) { (dead ?? (dead = new List<UnityEngine.Object>())).Add(owner); continue; }
            if (result == null && candidate.isActiveAndEnabled) { result = candidate; }
        }
        if (dead != null) { foreach (UnityEngine.Object owner in dead) { s_Owners.Remove(owner); } }
        return result;
    }

    private static void EnsureHooked()
    {
        if (s_Hooked || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) { return; }
        RenderPipelineManager.beginContextRendering += OnBeginContextRendering;
        RenderPipelineManager.endContextRendering += OnEndContextRendering;
        s_Hooked = true;
    }

    private static void OnBeginContextRendering(ScriptableRenderContext context,
        List<Camera> cameras)
    {
        s_RenderDepth++;
        try
        {
            SOLVEDEXHeightFogSceneOverride active = Active();
            // With no enabled owner, only the override flag is zeroed.
            if (active == null) { Clear(); return; }
            Shader.SetGlobalColor(s_ColorId, active.fogColor);
            Shader.SetGlobalFloat(s_StrengthId, active.strengthScale);
            Shader.SetGlobalFloat(s_OverrideId, 1f);
        }
        catch (Exception error)
        {
            Debug.LogException(error);
            Clear();
        }
    }

    private static void OnEndContextRendering(ScriptableRenderContext context,
        List<Camera> cameras)
    {
        // The depth is clamped at zero so an unmatched end cannot make it negative. Only the
        // outermost end clears the flag.
        s_RenderDepth = Mathf.Max(0, s_RenderDepth - 1);
        if (s_RenderDepth == 0) { Clear(); }
    }

    private static void Clear()
    {
        Shader.SetGlobalFloat(s_OverrideId, 0f);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetForPlaySession()
    {
        RenderPipelineManager.beginContextRendering -= OnBeginContextRendering;
        RenderPipelineManager.endContextRendering -= OnEndContextRendering;
        // Owners are emptied here, so only components enabled afterwards register again through
        // OnEnable.
        s_Owners.Clear();
        s_Hooked = false;
        s_RenderDepth = 0;
        s_OverrideId = Shader.PropertyToID(OverrideProperty);
        s_ColorId = Shader.PropertyToID(ColorProperty);
        s_StrengthId = Shader.PropertyToID(StrengthProperty);
        Clear();
        Active();
        if (s_Owners.Count > 0) { EnsureHooked(); }
    }
}
