using UnityEngine;

/// <summary>D'où vient la pose locale présentée cette frame.</summary>
public enum PlayableOnlinePresentationPoseSource : byte
{
    None,
    RemoteInterpolated,
    PredictedDisplay,
    LocalPathEcho,
    Teleport
}

/// <summary>La pose rendue d'une frame et ce qui a changé depuis la précédente.</summary>
public struct PlayableOnlinePresentationContinuityResult
{
    public Vector2 position;
    public float rotationDegrees;
    public PlayableOnlinePresentationPoseSource source;
    public PlayableOnlinePresentationPoseSource previousSource;
    public bool sourceChanged;
    public bool reset;
    public float rawPositionDelta;
    public float rawAngleDelta;
    public float renderedPositionDelta;
    public float renderedAngleDelta;
}

/// <summary>
/// Continuité de la pose locale quand sa source change (interpolée, prédite, écho) : l'écart entre
/// la dernière pose rendue et la nouvelle pose brute devient un décalage qui s'efface avec le
/// temps, au lieu d'un saut. Une téléportation ou une remise à zéro rend la pose brute telle quelle.
/// </summary>
public sealed class PlayableOnlinePresentationContinuity
{
    /// <summary>Constante de temps de l'effacement du décalage, en secondes.</summary>
    public const float DecaySeconds = 0.1f;
    /// <summary>Au-delà de cet écart, la couture est un saut voulu : pas de lissage.</summary>
    public const float MaximumBlendDistance = 3f;

    private bool hasPrevious;
    private Vector2 previousRaw;
    private float previousRawRotation;
    private Vector2 previousRendered;
    private float previousRenderedRotation;
    private Vector2 offset;
    private float rotationOffset;

    public PlayableOnlinePresentationPoseSource Source { get; private set; } = PlayableOnlinePresentationPoseSource.None;

    public void Clear()
    {
        hasPrevious = false;
        offset = Vector2.zero;
        rotationOffset = 0f;
        Source = PlayableOnlinePresentationPoseSource.None;
    }

    /// <summary>Une correction visible, absorbée par le même effacement.</summary>
    public void InjectOffset(Vector2 positionDelta, float rotationDelta)
    {
        offset += positionDelta;
        rotationOffset += rotationDelta;
    }

    public PlayableOnlinePresentationContinuityResult Step(
        Vector2 rawPosition,
        float rawRotationDegrees,
        PlayableOnlinePresentationPoseSource source,
        float deltaTime,
        bool forceReset)
    {
        var result = new PlayableOnlinePresentationContinuityResult
        {
            source = source,
            previousSource = Source,
            sourceChanged = hasPrevious && source != Source
        };
        if (hasPrevious)
        {
            result.rawPositionDelta = (rawPosition - previousRaw).magnitude;
            result.rawAngleDelta = Mathf.Abs(Mathf.DeltaAngle(previousRawRotation, rawRotationDegrees));
        }
        bool reset = !hasPrevious || forceReset || source == PlayableOnlinePresentationPoseSource.Teleport;
        if (!reset && result.sourceChanged)
        {
            // The seam is carried as an offset from the new raw pose to the last rendered one.
            Vector2 seam = previousRendered - rawPosition;
            if (seam.magnitude > MaximumBlendDistance)
                reset = true;
            else
            {
                offset = seam;
                rotationOffset = Mathf.DeltaAngle(rawRotationDegrees, previousRenderedRotation);
            }
        }
        if (reset)
        {
            offset = Vector2.zero;
            rotationOffset = 0f;
        }
        else
        {
            float keep = deltaTime > 0f ? Mathf.Exp(-deltaTime / DecaySeconds) : 1f;
            offset *= keep;
            rotationOffset *= keep;
        }
        result.reset = reset && hasPrevious;
        result.position = rawPosition + offset;
        result.rotationDegrees = rawRotationDegrees + rotationOffset;
        if (hasPrevious)
        {
            result.renderedPositionDelta = (result.position - previousRendered).magnitude;
            result.renderedAngleDelta = Mathf.Abs(Mathf.DeltaAngle(previousRenderedRotation, result.rotationDegrees));
        }
        previousRaw = rawPosition;
        previousRawRotation = rawRotationDegrees;
        previousRendered = result.position;
        previousRenderedRotation = result.rotationDegrees;
        hasPrevious = true;
        Source = source;
        return result;
    }
}
