/*
 * Extension methods that replace only a color's alpha, for a Color value or a material's color.
 */
using UnityEngine;

public static class ColorExt
{
    public static void SetAlpha(this Material material, float value)
    {
        material.color = SetAlpha(material.color, value);
    }

    public static Color SetAlpha (this Color color, float value)
    {
        return new Color(color.r, color.g, color.b, value);
    }

}
