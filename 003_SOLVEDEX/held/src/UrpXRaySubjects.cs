public static class UrpXRaySubjects
{
}
