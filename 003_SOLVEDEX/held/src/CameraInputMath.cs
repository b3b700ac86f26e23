public static class CameraInputMath
{
}
