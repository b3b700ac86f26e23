public static class UrpShadowAdaptivity
{
}
