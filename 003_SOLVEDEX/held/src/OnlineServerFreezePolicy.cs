public static class OnlineServerFreezePolicy
{
}
