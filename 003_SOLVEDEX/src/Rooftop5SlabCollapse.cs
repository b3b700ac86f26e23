using System;
using UnityEngine;

/// <summary>
/// Presentation for the rooftop's collapsing slab. Concrete fragments and scaffold pieces are separate lists
/// with slightly different fall timing: concrete stays hidden until the collapse, the scaffold stands visible.
/// When Falling begins the intact floor art hides, every piece is thrown outward and drops along a procedural
/// arc, and the pieces disappear after the debris lifetime. Idle and Warning restore the rest pose.
///
/// LateUpdate runs after the floor's own update. Sound is a client-only one-shot FMOD event, played once when
/// the collapse starts.
/// </summary>
[DefaultExecutionOrder(110)]
[DisallowMultipleComponent]
public sealed class Rooftop5SlabCollapse : MonoBehaviour
{
    public const string ScaffoldSound = "event:/environment/rooftop_scaffold_break";
    public const float DebrisLifetime = 2.2f;

    public FallingFloor slab;
    /// <summary>The slab's concrete art: hidden while standing, each piece animated independently once Falling begins.</summary>
    public Transform[] fragments = Array.Empty<Transform>();
    /// <summary>The scaffold pieces: visible while standing, thrown slightly after the concrete.</summary>
    public Transform[] scaffoldPieces = Array.Empty<Transform>();

    private Piece[] concrete;
    private Piece[] steel;
    private Transform[] capturedFragments;
    private Transform[] capturedScaffold;
    private Renderer[] intact;
    private int lastPhase = -1;
    private float collapseTime;
    private bool started;

    private void OnEnable()
    {
        Initialize();
        lastPhase = -1;
        started = false;
    }

    private void Initialize()
    {
        if (slab == null)
        {
            slab = GetComponent<FallingFloor>();
        }
        // Recapturing when the array reference changes keeps the rest poses current after the
        // lists are replaced.
        if (concrete == null || capturedFragments != fragments)
        {
            concrete = Capture(fragments);
            capturedFragments = fragments;
        }
        if (steel == null || capturedScaffold != scaffoldPieces)
        {
            steel = Capture(scaffoldPieces);
            capturedScaffold = scaffoldPieces;
        }
        // The intact floor art hides the instant Falling begins.
        if (intact == null && slab != null && slab.floor != null)
        {
            // Captured once; renderers added later under the floor are not affected.
            intact = slab.floor.GetComponentsInChildren<Renderer>(true);
        }
    }

    private static Piece[] Capture(Transform[] transforms)
    {
        if (transforms == null)
        {
            return Array.Empty<Piece>();
        }
        Piece[] pieces = new Piece[transforms.Length];
        for (int i = 0; i < transforms.Length; i++)
        {
            Transform piece = transforms[i];
            if (piece != null)
            {
                pieces[i] = new Piece
                {
                    transform = piece,
                    position = piece.localPosition,
                    rotation = piece.localRotation,
                    renderer = piece.GetComponent<Renderer>()
                };
            }
        }
        return pieces;
    }

    private void LateUpdate()
    {
        if (!Application.isPlaying || NetMode.IsServer || slab == null)
        {
            return;
        }
        PresentPhase(slab.fallState, Time.time);
    }

    public void PresentPhase(FallingFloor.FallState phase, float now, bool playSound = true)
    {
        Initialize();
        if (phase == FallingFloor.FallState.Idle || phase == FallingFloor.FallState.Warning)
        {
            // Restoring only on entry or after a collapse avoids rewriting every piece each frame
            // while standing.
            if (lastPhase != (int)phase || started)
            {
                SampleCollapse(-1f);
            }
            started = false;
        }
        else if (phase == FallingFloor.FallState.Falling)
        {
            if (!started)
            {
                started = true;
                collapseTime = now;
                if (playSound && !NetMode.IsServer && steel.Length > 0 && Singleton<AudioManager>.InstanceExists)
                {
                    Singleton<AudioManager>.Instance.PlayOneShotAt(ScaffoldSound, transform.position);
                }
            }
            SampleCollapse(now - collapseTime);
        }
        else if (phase == FallingFloor.FallState.Fallen)
        {
            // Entering Fallen without having seen Falling jumps to the end, so the debris is
            // already hidden.
            SampleCollapse(started ? now - collapseTime : DebrisLifetime);
        }
        lastPhase = (int)phase;
    }

    /// <summary>Poses every piece for the given time since the collapse; a negative time restores the intact slab.</summary>
    public void SampleCollapse(float elapsed)
    {
        Initialize();
        if (intact != null)
        {
            foreach (Renderer renderer in intact)
            {
                if (renderer != null)
                {
                    renderer.enabled = elapsed < 0f;
                }
            }
        }
        SamplePieces(concrete, elapsed, false);
        SamplePieces(steel, elapsed, true);
    }

    private static void SamplePieces(Piece[] pieces, float elapsed, bool scaffold)
    {
        for (int i = 0; i < pieces.Length; i++)
        {
            Piece piece = pieces[i];
            if (piece == null || piece.transform == null)
            {
                continue;
            }
            if (piece.renderer != null)
            {
                // At rest the scaffold is visible and the concrete hidden; after the collapse
                // everything hides at DebrisLifetime.
                piece.renderer.enabled = elapsed < 0f ? scaffold : elapsed < DebrisLifetime;
            }
            if (elapsed < 0f)
            {
                piece.transform.localPosition = piece.position;
                piece.transform.localRotation = piece.rotation;
                continue;
            }
            // The scaffold starts slightly after the rubble; both stagger in groups of four.
            float fall = (scaffold ? 0.04f : 0f) + (i % 4) * 0.018f;
            // Time is frozen at DebrisLifetime, so the pieces stop moving where they are hidden.
            float d = Mathf.Max(0f, Mathf.Min(elapsed, DebrisLifetime) - fall);
            // Stepping by 137.508 degrees per index spreads successive pieces evenly around the
            // circle.
            float angle = (i * 137.508f + (scaffold ? 47f : 0f)) * Mathf.Deg2Rad;
            Vector3 sideways = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (scaffold ? 0.45f : 0.7f);
            // The drop goes along +Z; for concrete piece 0 at d = 0.5 it is 0.35 + 2.25 = 2.6
            // units.
            float drop = (scaffold ? 1.1f : 0.7f) * d + (9f + (i % 3)) * d * d;
            piece.transform.localPosition = piece.position + sideways * d + Vector3.forward * drop;
            Vector3 axis = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0.2f).normalized;
            piece.transform.localRotation = Quaternion.AngleAxis(
                d * (scaffold ? 44f + (i % 5) * 13f : 62f + (i % 4) * 17f), axis) * piece.rotation;
        }
    }

    private void OnDisable()
    {
        if (concrete != null)
        {
            SampleCollapse(-1f);
        }
        started = false;
        lastPhase = -1;
    }

    private sealed class Piece
    {
        public Transform transform;
        public Vector3 position;
        public Quaternion rotation;
        public Renderer renderer;
    }
}
