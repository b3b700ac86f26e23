using UnityEngine;

/// <summary>
/// Shaders de repli du pipeline URP quand le shader maison est absent du build : le premier
/// nom trouvé dans l'ordre donné.
/// </summary>
public static class UrpShaderFallbacks
{
    static readonly string[] Lit = { "Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit", "Standard" };
    static readonly string[] BillboardTransparent = { "Universal Render Pipeline/Unlit", "Sprites/Default", "Unlit/Transparent" };

    public static Shader FindLit()
    {
        return FindFirst(Lit);
    }

    public static Shader FindBillboardTransparent()
    {
        return FindFirst(BillboardTransparent);
    }

    static Shader FindFirst(string[] names)
    {
        for (int i = 0; i < names.Length; i++)
        {
            var shader = Shader.Find(names[i]);
            if (shader != null) return shader;
        }
        return null;
    }
}
