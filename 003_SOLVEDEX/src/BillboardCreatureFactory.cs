using UnityEngine;

/// <summary>
/// Construit un Creature vivant billboard à partir d'un script du roster et
/// d'une texture chargée depuis Resources. Réutilise entièrement <see cref="CreatureInterpreter"/>
/// (même actor, même physique) puis substitue l'apparence : attache un quad vertical sprite + une
/// ellipse au sol (ombre, rest pose z — §8.5) sous le body, et un <see cref="BillboardCreature"/>
/// qui masque les renderers du corps 3D.
/// </summary>
public static class BillboardCreatureFactory
{
    private const string ResourceFolder = "Refonte/Billboard/";

    private static Shader cachedShader;

    public static GameObject Build(int rosterIndex, ulong seed, string spriteResourceName, float worldHeight = 1.2f)
    {
        CreatureScript script = CreatureRoster.ScriptFor(rosterIndex);
        if (script == null) { Debug.LogWarning($"[BillboardCreatureFactory] Roster vide — aucun script à {rosterIndex}"); return null; }

        // Reusing the full interpreter build keeps the same actor, physics and collision; only the
        // visuals are swapped afterwards.
        GameObject creature = CreatureInterpreter.Build(script, seed, out _);
        if (creature == null) return null;

        CreatureAvatar avatar = creature.GetComponentInChildren<CreatureAvatar>(true);
        // Every failure after the creature exists destroys it, so callers get either a complete
        // billboard creature or null, never a half-built object.
        if (avatar == null) { Object.Destroy(creature); return null; }

        // Texture via Resources.Load<Texture2D>() (Maillage §8.1 : les sprites billboard sont de
        // vrais Texture2D, pas des sprite sheets Multiple).
        Texture2D tex = Resources.Load<Texture2D>(ResourceFolder + spriteResourceName);
        if (tex == null) { Debug.LogError($"[BillboardCreatureFactory] Texture introuvable : {ResourceFolder + spriteResourceName}"); Object.Destroy(creature); return null; }

        // The height floor of 1 avoids division by zero. A 256×128 texture gives aspect 2, so with
        // the default height 1.2 the quad is 2.4 wide.
        float aspect = (float)tex.width / Mathf.Max(1, tex.height);
        float worldW = worldHeight * aspect;

        Transform body = creature.transform;
        // Sprite and shadow are placed at the model root's offset so they line up with where the
        // 3D body was drawn.
        Vector3 modelOffset = avatar.root != null ? avatar.root.localPosition : Vector3.zero;

        GameObject spriteGo = new("BillboardSprite");
        spriteGo.transform.SetParent(body, false);
        spriteGo.transform.localPosition = modelOffset;
        var spriteMf = spriteGo.AddComponent<MeshFilter>();
        spriteMf.sharedMesh = BuildQuadMesh(worldW, worldHeight);
        var spriteMr = spriteGo.AddComponent<MeshRenderer>();
        spriteMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        spriteMr.receiveShadows = false;
        // Each creature gets its own material, because BillboardCreature fades its alpha
        // individually.
        Material spriteMat = new Material(GetShader())
        {
            mainTexture = tex,
        };
        spriteMr.material = spriteMat;

        // Ellipse au sol à plat sous le divot (ombre) : sous ses pieds sur le sol,
        // jamais extrudée, z = plan de terre (rest pose — règle §8.5).
        GameObject shadowGo = new("BillboardShadow");
        shadowGo.transform.SetParent(body, false);
        // The shadow ellipse's radii follow the sprite width: for a 2.4 wide sprite they are about
        // 1.0 by 0.58.
        shadowGo.AddComponent<MeshFilter>().sharedMesh = BuildShadowEllipseMesh(worldW * 0.42f, worldW * 0.24f, 16);
        var shadowMr = shadowGo.AddComponent<MeshRenderer>();
        shadowMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        shadowMr.receiveShadows = false;
        Material shadowMat = new Material(GetShader())
        {
            mainTexture = null,
            color = new Color(0f, 0f, 0f, 0.35f),
        };
        shadowMr.material = shadowMat;
        // The -0.01 Z offset separates the shadow from the ground plane by a small distance, which
        // can avoid depth fighting.
        shadowGo.transform.localPosition = modelOffset + new Vector3(0f, 0f, -0.01f);

        BillboardCreature bb = creature.AddComponent<BillboardCreature>();
        bb.Setup(spriteGo.transform, spriteMr, shadowGo.transform, shadowMr);

        return creature;
    }

    private static Shader GetShader()
    {
        // The shader lookup is cached statically and retried only while it is still null.
        if (cachedShader == null) cachedShader = UrpShaderFallbacks.FindBillboardTransparent();
        return cachedShader;
    }

    // Quad centré-bas (ancré au pivot du model, sortant vers y+) pour que l'échelle sx > 0 / sx < 0
    // flippe symétriquement.
    private static Mesh BuildQuadMesh(float width, float height)
    {
        Mesh m = new() { name = "BillboardQuad" };
        float hw = width * 0.5f;
        m.vertices = new[]
        {
            new Vector3(-hw, 0f, 0f), new Vector3(hw, 0f, 0f),
            new Vector3(hw, height, 0f), new Vector3(-hw, height, 0f),
        };
        m.uv = new[]
        {
            new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f),
        };
        // The winding order sets which side faces front. Reordering the indices would flip the
        // face and its recalculated normal.
        m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }

    // Ellipse grossière (éventail depuis le centre) avec un dégradé d'alpha du centre vers le bord.
    private static Mesh BuildShadowEllipseMesh(float radiusX, float radiusY, int segments = 16)
    {
        Mesh m = new() { name = "BillboardShadowEllipse" };
        var verts = new Vector3[segments + 1];
        var cols = new Color[segments + 1];
        verts[0] = Vector3.zero;
        cols[0] = new Color(1f, 1f, 1f, 1f);
        for (int i = 0; i < segments; i++)
        {
            float a = ((float)i / segments) * Mathf.PI * 2f;
            verts[i + 1] = new Vector3(Mathf.Cos(a) * radiusX, Mathf.Sin(a) * radiusY, 0f);
            // Centre alpha 1 and rim alpha 0 rely on the shader using vertex colour to make the
            // gradient. The material colour's 0.35 alpha is the shadow's overall strength.
            cols[i + 1] = new Color(1f, 1f, 1f, 0f);
        }
        var tris = new int[segments * 3];
        for (int i = 0; i < segments; i++)
        {
            tris[i * 3] = 0;
            tris[i * 3 + 1] = 1 + i;
            // The modulo closes the fan: the last triangle connects back to the first rim vertex.
            tris[i * 3 + 2] = 1 + (i + 1) % segments;
        }
        m.vertices = verts;
        m.colors = cols;
        m.triangles = tris;
        m.RecalculateNormals();
        m.RecalculateBounds();
        return m;
    }
}
