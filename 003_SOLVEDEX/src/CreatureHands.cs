using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Applique les mains BOOMERANG extraites du style régulier Refonte (Tools ▸ Bake Original Hands)
/// aux mains OpenPose-driven de chaque personnage. La main suit le bone bras dans l'IK existant ;
/// son échelle locale est re-calibrée pour rester à la taille voulue quel que soit
/// le facteur d'échelle du personnage.
/// </summary>
public static class CreatureHands
{
    public const string HandNameL = "OriginalHand_L";
    public const string HandNameR = "OriginalHand_R";
    public const string SocketNameR = "R_Boomerang_CTRL";
    public const string SocketNameL = "L_Boomerang_CTRL";

    private static Mesh meshL, meshR;
    private static Material handMaterial;
    private static readonly Dictionary<Texture, Color> tintCacheByTexture = new Dictionary<Texture, Color>();
    private static MaterialPropertyBlock tintBlockShared;

    public static void AttachToArms(CreatureAvatar avatar)
    {
        if (avatar == null) return;
        for (int i = 0; i < avatar.arms.Count; i++)
        {
            var arm = avatar.arms[i];
            if (arm == null || arm.hand == null) continue;
            Attach(arm.hand, arm.side);
        }
    }

    public static GameObject Attach(Transform handBone, int side)
    {
        if (handBone == null) return null;
        string name = side < 0 ? HandNameL : HandNameR;
        // Returns the existing child by name, so calling this again on the same bone never creates
        // a second hand and never rescales the one present.
        var existing = handBone.Find(name);
        if (existing != null) return existing.gameObject;

        var mesh = GetMesh(side);
        if (mesh == null)
        {
            Debug.LogWarning("[CreatureHands] Mesh de main introuvable (Resources/Refonte/OriginalHand_*) — lancer Tools ▸ Refonte ▸ Bake Original Hands");
            return null;
        }

        var go = new GameObject(name);
        go.transform.SetParent(handBone, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = GetMaterial();

        // Floor of 0.0001 avoids dividing by zero when a bone is collapsed to zero scale; a
        // negative (mirrored) x scale passes through and flips the resulting localScale sign.
        float s = EchelleNonNulle(handBone.lossyScale.x);
        // lossyScale of the new child equals the bone's world scale times localScale, so dividing
        // by the bone's x scale makes the hand's world size PreCalibrationRatio on x. With a bone
        // world scale of 2, localScale is 0.3158 and world scale stays 0.631579. Only x is read,
        // so non-uniform bone scale is not compensated on y or z.
        go.transform.localScale = Vector3.one * (PreCalibrationRatio / s);
        return go;
    }

    /// <summary>L'échelle x d'un os, de magnitude au moins 0.0001 et de même signe.</summary>
    private static float EchelleNonNulle(float x) => Mathf.Sign(x) * Mathf.Max(0.0001f, Mathf.Abs(x));

    /// <summary>
    /// Re-calibration post-charge-personnage : corrige l'échelle parent (le personnage est scalé à
    /// racine) pour que l'échelle monde de la main égale celle de la racine du personnage.
    /// </summary>
    public static void Recalibrate(CreatureAvatar avatar, Transform characterRoot)
    {
        if (avatar == null || characterRoot == null) return;
        // Read once before the loop; only the x axis of the root is used as the target.
        float rootS = characterRoot.lossyScale.x;
        for (int i = 0; i < avatar.arms.Count; i++)
        {
            var arm = avatar.arms[i];
            if (arm == null || arm.hand == null) continue;
            var go = arm.hand.Find(arm.side < 0 ? HandNameL : HandNameR);
            if (go == null) continue;
            float handS = EchelleNonNulle(arm.hand.lossyScale.x);
            // Same inverse-scale rule as in Attach, but the target world scale is the root's x
            // scale. With root 1.5 and bone 3, localScale is 0.5 and the hand ends at world scale
            // 1.5.
            go.localScale = Vector3.one * (rootS / handS);
        }
    }

    /// <summary>
    /// Variante pour les personnages PAS scalés depuis le standard (body_raw, ratio naturel) :
    /// scale = headTopY / 1.9.
    /// (Sur les personnages standardisés, préférer Recalibrate.)
    /// </summary>
    public static void ScaleForRawAvatar(CreatureAvatar avatar)
    {
        // Heights at or below 0.01 are treated as unset and leave every hand untouched.
        if (avatar == null || avatar.headTopY <= 0.01f) return;
        // With headTopY 3.8 the target world scale is 2; with 1.9 it is 1.
        float target = avatar.headTopY / 1.9f;
        for (int i = 0; i < avatar.arms.Count; i++)
        {
            var arm = avatar.arms[i];
            if (arm == null || arm.hand == null) continue;
            var go = arm.hand.Find(arm.side < 0 ? HandNameL : HandNameR);
            if (go == null) continue;
            float handS = EchelleNonNulle(arm.hand.lossyScale.x);
            go.localScale = Vector3.one * (target / handS);
        }
    }

    /// <summary>
    /// Anchor monde pour les slots de rituel (boomerang rituel, ZZZ preview). Retourne un Transform
    /// enfant de la hand nommé "R_Boomerang_CTRL"/"L_Boomerang_CTRL" ; le caller s'y parent.
    /// Décalage local : 0.095 vers l'extérieur (±X).
    /// </summary>
    public static Transform EnsureBoomerangSocket(GameObject handGo, int side)
    {
        if (handGo == null) return null;
        string socketName = side < 0 ? SocketNameL : SocketNameR;
        var t = handGo.transform.Find(socketName);
        if (t == null)
        {
            t = new GameObject(socketName).transform;
            t.SetParent(handGo.transform, false);
            // The offset is in the hand's local space, so it scales with the hand's own calibrated
            // scale.
            t.localPosition = new Vector3((side < 0 ? -1f : 1f) * SocketOutward, 0f, 0f);
            t.localRotation = Quaternion.identity;
            t.localScale = Vector3.one;
        }
        return t;
    }

    private const float SocketOutward = 0.095f;

    /// <summary>
    /// Teinte chaque main par la couleur moyenne du corps :
    ///  • si le body principal a une texture → moyenne GPU des pixels non transparents de la texture.
    ///  • sinon (mesh colorée par vertex) → moyenne des vertex colors body.
    /// Le résultat est ajusté en S/B pour rester dans la palette du style Refonte.
    /// Cache par texture pour éviter les resample GPU en boucle.
    /// Lancer APRÈS que le body soit finalisé (recolor sprite etc.).
    /// </summary>
    public static void ApplyCreatureTint(CreatureAvatar avatar)
    {
        if (avatar == null) return;
        Color tint = ComputeCreatureTint(avatar);
        // One block is reused for all renderers since SetPropertyBlock is applied immediately per
        // renderer.
        if (tintBlockShared == null) tintBlockShared = new MaterialPropertyBlock();

        for (int i = 0; i < avatar.arms.Count; i++)
        {
            var arm = avatar.arms[i];
            if (arm == null || arm.hand == null) continue;
            string handName = arm.side < 0 ? HandNameL : HandNameR;
            var go = arm.hand.Find(handName);
            if (go == null) continue;
            var mr = go.GetComponent<MeshRenderer>();
            if (mr == null) continue;
            // Reading the current block first keeps any other properties already set on the
            // renderer; only _Color is overwritten.
            mr.GetPropertyBlock(tintBlockShared);
            tintBlockShared.SetColor("_Color", tint);
            mr.SetPropertyBlock(tintBlockShared);
        }
    }

    public static Color ComputeCreatureTint(CreatureAvatar avatar)
    {
        if (avatar == null || avatar.bodyRenderer == null) return Color.white;

        // 1) Body a une texture → moyenne GPU de la texture.
        var mat = avatar.bodyRenderer.sharedMaterial;
        Texture mainTex = (mat != null && mat.HasProperty("_MainTex")) ? mat.mainTexture : null;
        if (mainTex != null)
        {
            // Cached results are keyed by texture, so a texture whose pixels change later keeps
            // its first tint.
            if (tintCacheByTexture.TryGetValue(mainTex, out var cached)) return cached;
            Color raw = SampleAverageColorGPU(mainTex);
            Color adj = AdjustForHandAccent(raw);
            tintCacheByTexture[mainTex] = adj;
            return adj;
        }

        // 2) Mesh colorée → moyenne vertex colors.
        var mesh = avatar.bodyRenderer.sharedMesh;
        // Vertex-colour averages are not cached and are recomputed on every call.
        if (mesh != null && mesh.colors != null && mesh.colors.Length > 0)
            return AdjustForHandAccent(AverageVertexColors(mesh.colors));

        return Color.white;
    }

    /// <summary>
    /// Sample rapide + robuste sur texture en GPU : Blit vers un RT 12×12 puis ReadPixels.
    /// Contourne les textures non-readable (compressed/sprite) sans toucher les assets.
    /// </summary>
    private static Color SampleAverageColorGPU(Texture tex)
    {
        // The 12×12 blit lets the GPU downsample, so only 144 pixels are read back whatever the
        // source size.
        var rt = RenderTexture.GetTemporary(12, 12, 0, RenderTextureFormat.ARGB32);
        // The active target is saved and restored around ReadPixels so whatever was bound before
        // this call stays bound.
        var prev = RenderTexture.active;
        Graphics.Blit(tex, rt);
        RenderTexture.active = rt;
        var tmp = new Texture2D(12, 12, TextureFormat.RGBA32, false);
        tmp.ReadPixels(new Rect(0, 0, 12, 12), 0, 0);
        tmp.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);
        var pixels = tmp.GetPixels32();
        Object.DestroyImmediate(tmp);

        float r = 0, g = 0, b = 0; int n = 0;
        for (int i = 0; i < pixels.Length; i++)
        {
            // Pixels with alpha below 10 out of 255 are skipped so transparent padding does not
            // darken the average toward black.
            if (pixels[i].a < 10) continue;
            r += pixels[i].r; g += pixels[i].g; b += pixels[i].b; n++;
        }
        // A fully transparent texture yields white rather than a division by zero.
        if (n == 0) return Color.white;
        return new Color(r / n / 255f, g / n / 255f, b / n / 255f, 1f);
    }

    private static Color AverageVertexColors(Color[] colors)
    {
        float r = 0, g = 0, b = 0;
        for (int i = 0; i < colors.Length; i++)
        {
            r += colors[i].r; g += colors[i].g; b += colors[i].b;
        }
        // Max(1, …) guards the division; the caller already rejects empty arrays.
        int n = Mathf.Max(1, colors.Length);
        return new Color(r / n, g / n, b / n, 1f);
    }

    /// <summary>
    /// Ajuste S/B pour la palette main : teinte préservée, saturation boostée, brightness bornée pour
    /// que les mains restent au style Refonte (sombre) sans perdre l'identité du personnage.
    /// </summary>
    private static Color AdjustForHandAccent(Color raw)
    {
        var hsb = HSBColor.FromColor(raw);
        // Saturation 0.5 becomes 0.795; grey input at 0 still gains 0.12, so no hand ends fully
        // grey.
        hsb.s = Mathf.Clamp01(hsb.s * 1.35f + 0.12f);
        // Brightness 1.0 becomes 0.62 and 0.1 becomes 0.12, keeping every hand within that band
        // whatever the body colour.
        hsb.b = Mathf.Clamp(hsb.b * 0.72f, 0.12f, 0.62f);
        Color c = HSBColor.ToColor(hsb);
        c.a = 1f;
        return c;
    }

    private static Mesh GetMesh(int side)
    {
        // Any negative side is left; zero and positive values are right, matching the name choice
        // in Attach.
        if (side < 0)
        {
            if (meshL == null) meshL = Resources.Load<Mesh>("Refonte/OriginalHand_L");
            return meshL;
        }
        if (meshR == null) meshR = Resources.Load<Mesh>("Refonte/OriginalHand_R");
        return meshR;
    }

    private static Material GetMaterial()
    {
        if (handMaterial == null)
        {
            // Toon (UU/Refonte/CreatureToon) : les mains doivent porter la même DA que le reste de la
            // peau — sinon elles tranchent en "3D" alors que la tête/body sont toon. Fallback Lit.
            var shader = Shader.Find("UU/Refonte/CreatureToon");
            if (shader == null) shader = UrpShaderFallbacks.FindLit();
            handMaterial = new Material(shader);
            handMaterial.name = "m_original_hand";
            // The material stays white so per-renderer property blocks alone carry each
            // character's tint, while every hand shares one material.
            if (handMaterial.HasProperty("_Color")) handMaterial.SetColor("_Color", Color.white);
        }
        return handMaterial;
    }

    // Échelle monde initiale de la main avant re-calibration.
    private const float PreCalibrationRatio = 0.631579f;
}
