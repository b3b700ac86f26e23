namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlineMovingObstaclePresentationPolicy
    {
    }
}
