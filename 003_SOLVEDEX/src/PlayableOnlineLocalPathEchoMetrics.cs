/// <summary>
/// One metric window of the local path echo: presented frames by source, exits by cause, the
/// acknowledged-tick errors and the seams where the presentation switched into or out of the echo.
/// </summary>
public sealed class PlayableOnlineLocalPathEchoMetrics
{
    private readonly int[] exitCounts = new int[32];
    private double ackPositionSum, ackRotationSum, ackVelocitySum;
    private double rawSeamPositionSum, rawSeamAngleSum, renderedSeamPositionSum, renderedSeamAngleSum;

    public int AuthorityFrames { get; private set; }
    public int EchoFrames { get; private set; }
    public int TotalPresentationFrames => AuthorityFrames + EchoFrames;
    public float EchoPercentage => TotalPresentationFrames == 0 ? 0f : EchoFrames * 100f / TotalPresentationFrames;
    public int TotalExits { get; private set; }
    public int AckSamples { get; private set; }
    public float AckPositionAverage => Average(ackPositionSum, AckSamples);
    public float AckPositionMaximum { get; private set; }
    public float AckRotationAverage => Average(ackRotationSum, AckSamples);
    public float AckRotationMaximum { get; private set; }
    public float AckVelocityAverage => Average(ackVelocitySum, AckSamples);
    public float AckVelocityMaximum { get; private set; }
    public int SeamSamples { get; private set; }
    public float RawSeamPositionAverage => Average(rawSeamPositionSum, SeamSamples);
    public float RawSeamPositionMaximum { get; private set; }
    public float RawSeamAngleAverage => Average(rawSeamAngleSum, SeamSamples);
    public float RawSeamAngleMaximum { get; private set; }
    public float RenderedSeamPositionAverage => Average(renderedSeamPositionSum, SeamSamples);
    public float RenderedSeamPositionMaximum { get; private set; }
    public float RenderedSeamAngleAverage => Average(renderedSeamAngleSum, SeamSamples);
    public float RenderedSeamAngleMaximum { get; private set; }

    public void ObservePresentation(bool echoFrame)
    {
        if (echoFrame) EchoFrames++;
        else AuthorityFrames++;
    }

    public void ObserveExit(PlayableOnlineLocalPathEchoExitCause cause)
    {
        TotalExits++;
        exitCounts[(int)cause]++;
    }

    public int ExitCount(PlayableOnlineLocalPathEchoExitCause cause)
    {
        int index = (int)cause;
        return index < exitCounts.Length ? exitCounts[index] : 0;
    }

    public void ObserveAck(float positionError, float rotationErrorDegrees, float velocityError)
    {
        AckSamples++;
        ackPositionSum += positionError;
        ackRotationSum += rotationErrorDegrees;
        ackVelocitySum += velocityError;
        if (positionError > AckPositionMaximum) AckPositionMaximum = positionError;
        if (rotationErrorDegrees > AckRotationMaximum) AckRotationMaximum = rotationErrorDegrees;
        if (velocityError > AckVelocityMaximum) AckVelocityMaximum = velocityError;
    }

    public void ObserveSeam(float rawPositionDelta, float rawAngleDelta, float renderedPositionDelta, float renderedAngleDelta)
    {
        SeamSamples++;
        rawSeamPositionSum += rawPositionDelta;
        rawSeamAngleSum += rawAngleDelta;
        renderedSeamPositionSum += renderedPositionDelta;
        renderedSeamAngleSum += renderedAngleDelta;
        if (rawPositionDelta > RawSeamPositionMaximum) RawSeamPositionMaximum = rawPositionDelta;
        if (rawAngleDelta > RawSeamAngleMaximum) RawSeamAngleMaximum = rawAngleDelta;
        if (renderedPositionDelta > RenderedSeamPositionMaximum) RenderedSeamPositionMaximum = renderedPositionDelta;
        if (renderedAngleDelta > RenderedSeamAngleMaximum) RenderedSeamAngleMaximum = renderedAngleDelta;
    }

    /// <summary>Starts a new window: every counter, sum and maximum goes back to zero.</summary>
    public void ResetWindow()
    {
        System.Array.Clear(exitCounts, 0, exitCounts.Length);
        AuthorityFrames = EchoFrames = TotalExits = AckSamples = SeamSamples = 0;
        ackPositionSum = ackRotationSum = ackVelocitySum = 0d;
        rawSeamPositionSum = rawSeamAngleSum = renderedSeamPositionSum = renderedSeamAngleSum = 0d;
        AckPositionMaximum = AckRotationMaximum = AckVelocityMaximum = 0f;
        RawSeamPositionMaximum = RawSeamAngleMaximum = RenderedSeamPositionMaximum = RenderedSeamAngleMaximum = 0f;
    }

    private static float Average(double sum, int count)
    {
        return count == 0 ? 0f : (float)(sum / count);
    }
}
