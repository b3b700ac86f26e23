public static class UrpScreenFxRuntime
{
}
