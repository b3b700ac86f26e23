namespace SOLVEDEX.Net.Skeleton
{
    public static class OnlinePowerupReplicationPolicy
    {
    }
}
