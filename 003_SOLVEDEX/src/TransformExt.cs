/*
 * Transform and debug-drawing helpers: an exact test for equal scale axes and a rectangle outline
 * drawn as four Debug.DrawLine segments.
 */
using UnityEngine;

public static class TransformExt
{
    /// <summary>
    /// Comparaison de valeur réel, pas mise en cache.
    /// </summary>
    public static bool IsUniformScale(this Transform tf)
    {
        // Exact float equality, so (1, 1, 1.0001) counts as non-uniform.
        if (tf.localScale.x == tf.localScale.y && tf.localScale.y == tf.localScale.z)
            return true;

        return false;
    }

    // Dessine un rectange avec Debug.DrawLine
    public static void DrawBox(Vector2 center, Vector2 size, Color color, float duration = 1f)
    {
        // Opposite corners are center ± half size. With center (0,0) and size (2,4) they are
        // (-1,-2) and (1,2), and the four lines run through the other two corners.
        Vector2 topLeft = center - (size * 0.5f);
        Vector2 bottomRight = center + (size * 0.5f);

        Debug.DrawLine(topLeft, new Vector2(topLeft.x, bottomRight.y), color, duration);
        Debug.DrawLine(new Vector2(topLeft.x, bottomRight.y), bottomRight, color, duration);
        Debug.DrawLine(bottomRight, new Vector2(bottomRight.x, topLeft.y), color, duration);
        Debug.DrawLine(new Vector2(bottomRight.x, topLeft.y), topLeft, color, duration);
    }
}
