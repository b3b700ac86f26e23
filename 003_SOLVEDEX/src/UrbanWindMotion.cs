/*
 * Sways a cloth mesh on clients by rewriting the vertices of a private copy of that mesh on each
 * visible frame. Prepare makes the copy once and swaps it into the MeshFilter. Pose bends each
 * vertex away from its rest position using per-vertex weights stored in the second UV channel, and
 * OnDestroy puts the original mesh back.
 */
using UnityEngine;

/// <summary>
/// Local wind deformation of a cloth mesh.
/// It writes only an instantiated copy of the renderer mesh, leaving the original mesh untouched.
/// </summary>
public sealed class UrbanWindMotion : MonoBehaviour
{
    public float amplitude = 0.22f;
    public float frequency = 2.3f;
    public MeshFilter cloth;

    Mesh original;
    Mesh animated;
    Vector3[] rest;
    Vector3[] posed;
    Vector2[] weights;
    Renderer clothRenderer;

    void Awake()
    {
        if (NetMode.IsServer) { enabled = false; return; }
        Prepare();
    }

    /// <summary>Creates the animated mesh copy once.</summary>
    bool Prepare()
    {
        // Fails without making a copy when the mesh is missing or uv2 lacks one entry per vertex;
        // Pose then retries on each call.
        if (animated != null) return true;
        if (cloth == null || cloth.sharedMesh == null) return false;
        original = cloth.sharedMesh;
        weights = original.uv2;
        rest = original.vertices;
        if (weights.Length != rest.Length) return false;

        animated = Object.Instantiate(original);
        animated.name = original.name + " (wind instance)";
        animated.hideFlags = HideFlags.DontSave;
        animated.MarkDynamic();
        posed = new Vector3[rest.Length];

        var bounds = original.bounds;
        // The copy keeps fixed bounds, so they are grown to cover displaced vertices and keep the
        // cloth from being culled too early.
        bounds.Expand(amplitude * 4f);
        animated.bounds = bounds;
        cloth.sharedMesh = animated;
        clothRenderer = cloth.GetComponent<Renderer>();
        return true;
    }

    void LateUpdate()
    {
        if (clothRenderer == null || clothRenderer.isVisible) Pose(Time.time);
    }

    /// <summary>Poses the cloth vertices for the given time.</summary>
    public void Pose(float seconds)
    {
        if (NetMode.IsServer || !Prepare()) return;
        var sheetLift = cloth.transform.InverseTransformVector(transform.TransformVector(Vector3.up));
        var gust = cloth.transform.InverseTransformVector(transform.TransformVector(Vector3.back));
        // World position shifts the phase so cloths at different spots do not sway in step.
        var phase = seconds * frequency + transform.position.x * 0.17f + transform.position.y * 0.11f;
        for (var i = 0; i < rest.Length; i++)
        {
            // uv2.x pins a vertex: 0 keeps it at rest and 1 gives full lift and gust; uv2.y
            // offsets its wave phase.
            var pin = Mathf.Clamp01(weights[i].x);
            var wave = Mathf.Sin(phase - pin * 5f + weights[i].y);
            posed[i] = rest[i]
                + sheetLift * (amplitude * pin * pin * wave)
                + gust * (amplitude * 0.45f * pin * Mathf.Sin(phase * 0.73f - pin * 3f));
        }
        animated.vertices = posed;
    }

    void OnDestroy()
    {
        if (cloth != null && cloth.sharedMesh == animated) cloth.sharedMesh = original;
        if (animated == null) return;
        if (Application.isPlaying) Destroy(animated);
        else DestroyImmediate(animated);
    }
}
