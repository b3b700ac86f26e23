namespace Rewired
{
    public static class BindingsVivants
    {
    }
}
