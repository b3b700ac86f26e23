/*
 * Static registry that hooks the render pipeline's context and camera callbacks while at least one
 * cloud volume is registered. Before each camera it pushes a snapshot of six shader globals,
 * clears the atmosphere flag, and then writes the palette of the first registered volume that
 * claims the camera and supplies one. After that camera the snapshot is popped and written back.
 * At the end of the outermost context, or at the start of a context when none is open, every
 * leftover snapshot is restored. Removing the last owner detaches every callback.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Presents a volume's local palette only inside its own camera's rendering
/// scope. Play, the editor Game view and Unity's editor camera may render in
/// the same Update, so one current palette would change unrelated frames.
/// The shader globals are captured before each camera and restored after it.
/// </summary>
public static class RooftopAtmosphereRenderScope
{
    /// <summary>
    /// A set, so registering a volume twice stores it once; destroyed volumes stay until they are
    /// unregistered and are skipped by the null check in BeforeCamera.
    /// </summary>
    private static readonly HashSet<Rooftop5CloudVolume> Owners = new HashSet<Rooftop5CloudVolume>();
    /// <summary>
    /// Snapshots in camera-start order, so nested cameras restore the innermost one first.
    /// </summary>
    private static readonly Stack<Frame> Frames = new Stack<Frame>();
    private static readonly int Enabled = Shader.PropertyToID("_SOLVEDEXRooftopAtmosphereEnabled");
    private static readonly int Key = Shader.PropertyToID("_SOLVEDEXRooftopLightColor");
    private static readonly int Ambient = Shader.PropertyToID("_SOLVEDEXRooftopAmbientColor");
    private static readonly int Lit = Shader.PropertyToID("_SOLVEDEXRooftopLitColor");
    private static readonly int Shade = Shader.PropertyToID("_SOLVEDEXRooftopShadeColor");
    private static readonly int Haze = Shader.PropertyToID("_SOLVEDEXRooftopHazeColor");
    /// <summary>
    /// Prevents subscribing a second time, which would run each handler twice per event.
    /// </summary>
    private static bool hooked;
    /// <summary>
    /// Number of open render contexts; a full unwind happens only when this count is 0.
    /// </summary>
    private static int contexts;

    public static void Register(Rooftop5CloudVolume owner)
    {
        if (owner == null) return;
        Owners.Add(owner);
        if (hooked) return;
        RenderPipelineManager.beginCameraRendering += BeforeCamera;
        RenderPipelineManager.endCameraRendering += AfterCamera;
        RenderPipelineManager.beginContextRendering += BeforeContext;
        RenderPipelineManager.endContextRendering += AfterContext;
        hooked = true;
    }

    public static void Unregister(Rooftop5CloudVolume owner)
    {
        Owners.Remove(owner);
        // If the set ends up empty the hooks are dropped and the captured globals are restored.
        if (Owners.Count == 0) Unhook();
    }

    private static void BeforeContext(ScriptableRenderContext context, List<Camera> cameras)
    {
        // A failed frame can skip camera/context closers. Restore any
        // leftover captured scope before the next batch starts.
        if (contexts == 0) Unwind();
        // Counting nested contexts means only the outermost end triggers the catch-all unwind.
        contexts++;
    }

    private static void AfterContext(ScriptableRenderContext context, List<Camera> cameras)
    {
        // Clamped so an unmatched end event cannot drive the count below zero and block later
        // unwinds.
        contexts = Mathf.Max(0, contexts - 1);
        if (contexts == 0) Unwind();
    }

    private static void BeforeCamera(ScriptableRenderContext context, Camera camera)
    {
        // Captured before any write, so a flag of 1 left by an outer camera comes back as 1
        // afterwards.
        Frames.Push(Frame.Capture(camera));
        // Defaults to off, so a camera that no volume claims renders without a palette instead of
        // inheriting one from another camera.
        Shader.SetGlobalFloat(Enabled, 0f);
        foreach (Rooftop5CloudVolume owner in Owners)
        {
            if (owner == null || !owner.OwnsAtmosphereCamera(camera)
                || !owner.TryGetAtmospherePalette(out Rooftop5CloudVolume.AtmospherePalette palette)) continue;
            Shader.SetGlobalColor(Key, palette.key);
            Shader.SetGlobalColor(Ambient, palette.ambient);
            Shader.SetGlobalColor(Lit, palette.lit);
            Shader.SetGlobalColor(Shade, palette.shade);
            Shader.SetGlobalColor(Haze, palette.haze);
            Shader.SetGlobalFloat(Enabled, 1f);
            // The first match wins, and HashSet enumeration order is unspecified, so when two
            // volumes claim one camera the winner does not follow registration order.
            break;
        }
    }

    private static void AfterCamera(ScriptableRenderContext context, Camera camera)
    {
        // Pops only when the top snapshot belongs to this camera; out-of-order ends are left for
        // the context-level Unwind.
        if (Frames.Count > 0 && Frames.Peek().camera == camera) Frames.Pop().Restore();
    }

    private static void Unwind()
    {
        while (Frames.Count > 0) Frames.Pop().Restore();
    }

    private static void Unhook()
    {
        RenderPipelineManager.beginCameraRendering -= BeforeCamera;
        RenderPipelineManager.endCameraRendering -= AfterCamera;
        RenderPipelineManager.beginContextRendering -= BeforeContext;
        RenderPipelineManager.endContextRendering -= AfterContext;
        // Globals are restored before the counter is cleared, so none keeps a palette after the
        // last volume is removed.
        Unwind();
        contexts = 0;
        hooked = false;
    }

    /// <summary>
    /// Value copy of the six globals plus the camera it was taken for, which AfterCamera uses to
    /// pair each end with its begin.
    /// </summary>
    private struct Frame
    {
        public Camera camera;
        public float enabled;
        public Color key, ambient, lit, shade, haze;

        public static Frame Capture(Camera camera) => new Frame
        {
            camera = camera,
            enabled = Shader.GetGlobalFloat(Enabled),
            key = Shader.GetGlobalColor(Key),
            ambient = Shader.GetGlobalColor(Ambient),
            lit = Shader.GetGlobalColor(Lit),
            shade = Shader.GetGlobalColor(Shade),
            haze = Shader.GetGlobalColor(Haze),
        };

        public void Restore()
        {
            Shader.SetGlobalFloat(Enabled, enabled);
            Shader.SetGlobalColor(Key, key);
            Shader.SetGlobalColor(Ambient, ambient);
            Shader.SetGlobalColor(Lit, lit);
            Shader.SetGlobalColor(Shade, shade);
            Shader.SetGlobalColor(Haze, haze);
        }
    }
}
