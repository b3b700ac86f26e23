public static class OnlineTimeEffects
{
}
