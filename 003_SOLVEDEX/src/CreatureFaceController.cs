using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GLTFast;
using Refonte.Hermes;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;

/// <summary>
/// Le visage d'une créature : un patch maillé posé devant la tête, texturé par une cellule de
/// l'atlas d'expressions (face_atlas_v3, grille 4×4). Les réglages du joueur déplacent les yeux
/// et la bouche dans le patch ; les défauts du contrat éteignent des éléments.
/// </summary>
public class CreatureFaceController : MonoBehaviour
{
    /// <summary>Éléments du visage : 0 œil gauche, 1 œil droit, 2 bouche.</summary>
    public const int OeilGauche = 0, OeilDroit = 1, Bouche = 2;
    /// <summary>Décalage maximal d'un élément (réglage ±100), en UV du patch.</summary>
    public const float DecalageMaximalUV = 0.12f;
    const int Resolution = 8;

    /// <summary>Les éléments éteints quand le joueur ne les rallume pas.</summary>
    public struct DefautsDuVisage
    {
        public bool oeilGaucheEteint;
        public bool oeilDroitEteint;
        public bool boucheEteinte;
    }

    [Serializable]
    public class ElementDuMasque
    {
        /// <summary>[xMin, yMin, xMax, yMax] dans l'image de la cellule.</summary>
        public float[] rect;
    }

    [Serializable]
    public class ElementsDuMasque
    {
        public ElementDuMasque oeil_gauche_image;
        public ElementDuMasque oeil_droit_image;
        public ElementDuMasque bouche_image;
    }

    [Serializable]
    public class CelluleDuMasque
    {
        public string cellule;
        /// <summary>Échelle et décalage de la cellule dans l'atlas (x, y, z, w), facultatif.</summary>
        public float[] st;
        public ElementsDuMasque elements;
    }

    [Serializable]
    public class MasqueDuVisage
    {
        public CelluleDuMasque[] cellules;
    }

    /// <summary>La cellule affichée (une expression de l'atlas).</summary>
    public string currentCell = "content";
    /// <summary>Le patch est vu en miroir : gauche et droite des éléments s'échangent.</summary>
    public bool miroir;

    [SerializeField] Renderer faceRenderer;
    [SerializeField] Mesh faceMesh;
    [NonSerialized] Character character;
    [NonSerialized] Texture2D atlas;
    [NonSerialized] ReglagesDuVisageV30? reglages;
    [NonSerialized] DefautsDuVisage defauts;
    [NonSerialized] bool bouchePosee;
    [NonSerialized] Vector2 boucheDuContrat;
    [NonSerialized] float basDeTete;
    [NonSerialized] MaterialPropertyBlock bloc;

    static Dictionary<string, Vector4> cellST;
    static MasqueDuVisage masque;
    static Material overlay;
    static readonly int MainTex = Shader.PropertyToID("_MainTex");
    static readonly int MainTexST = Shader.PropertyToID("_MainTex_ST");
    static readonly int DecalagesYeux = Shader.PropertyToID("_DecalagesDesYeux");

    public Renderer Renderer { get { return faceRenderer; } }
    public Mesh FaceMesh { get { return faceMesh; } }
    public string CurrentCell { get { return currentCell; } }
    public DefautsDuVisage Defauts { get { return defauts; } }
    /// <summary>L'atlas posé par les récompenses ; null : l'atlas du matériau.</summary>
    public Texture2D AtlasDuVisage { get { return atlas; } }

    /// <summary>Vrai quand le patch porte une extension de bouche (canal UV1).</summary>
    public bool PossedeUneBoucheEtendue
    {
        get
        {
            var marques = SommetsDeLExtension(faceMesh);
            if (marques == null) return false;
            foreach (var m in marques) if (m) return true;
            return false;
        }
    }

    /// <summary>Cellule → échelle/décalage dans l'atlas : le lexique s'il les donne, sinon la grille.</summary>
    static Dictionary<string, Vector4> CellST
    {
        get
        {
            if (cellST == null)
            {
                var table = BuildFallbackGrid();
                var m = MasqueParDefaut();
                if (m != null && m.cellules != null)
                    foreach (var c in m.cellules)
                        if (c != null && !string.IsNullOrEmpty(c.cellule) && c.st != null && c.st.Length == 4)
                            table[c.cellule] = new Vector4(c.st[0], c.st[1], c.st[2], c.st[3]);
                cellST = table;
            }
            return cellST;
        }
    }

    /// <summary>La grille 4×4 : les 16 expressions numérotées, ligne par ligne depuis le haut.</summary>
    static Dictionary<string, Vector4> BuildFallbackGrid()
    {
        var table = new Dictionary<string, Vector4>(StringComparer.Ordinal);
        for (int i = 0; i < 16; i++)
        {
            string nom = ((FacialExpression)i).ToString();
            table[nom] = new Vector4(0.25f, 0.25f, (i % 4) * 0.25f, 0.75f - (i / 4) * 0.25f);
        }
        return table;
    }

    /// <summary>L'échelle/décalage d'une cellule ; inconnue : refus si <paramref name="exiger"/>, sinon « content ».</summary>
    public static Vector4 GetCellST(string cellule, bool exiger)
    {
        Vector4 st;
        if (cellule != null && CellST.TryGetValue(cellule, out st)) return st;
        if (exiger) throw new KeyNotFoundException("cellule de visage inconnue : " + cellule);
        return CellST["content"];
    }

    /// <summary>Le lexique de l'atlas (Resources/Refonte/Face/face_atlas_v3), lu une fois.</summary>
    public static MasqueDuVisage MasqueParDefaut()
    {
        if (masque == null)
        {
            var texte = Resources.Load<TextAsset>("Refonte/Face/face_atlas_v3");
            masque = texte != null ? JsonUtility.FromJson<MasqueDuVisage>(texte.text) : null;
            if (masque == null || masque.cellules == null) masque = new MasqueDuVisage { cellules = new CelluleDuMasque[0] };
        }
        return masque;
    }

    /// <summary>Le matériau d'overlay du visage, chargé ou créé une fois.</summary>
    public static Material LoadOrCreateOverlayMaterial()
    {
        if (overlay == null)
        {
            overlay = Resources.Load<Material>("Refonte/Face/CreatureFaceOverlay");
            if (overlay == null)
            {
                var shader = Shader.Find("UU/Refonte/CreatureToon");
                if (shader == null) shader = UrpShaderFallbacks.FindLit();
                overlay = new Material(shader) { name = "CreatureFaceOverlay" };
                overlay.mainTexture = Resources.Load<Texture2D>("Refonte/Face/face_atlas_v3");
            }
        }
        return overlay;
    }

    /// <summary>Les sommets de l'extension faciale (UV1.x &gt; 0.5) ; null sans ce canal.</summary>
    public static bool[] SommetsDeLExtension(Mesh mesh)
    {
        if (mesh == null) return null;
        var uv1 = new List<Vector2>();
        mesh.GetUVs(1, uv1);
        if (uv1.Count == 0 || uv1.Count != mesh.vertexCount) return null;
        var marques = new bool[uv1.Count];
        for (int i = 0; i < marques.Length; i++) marques[i] = uv1[i].x > 0.5f;
        return marques;
    }

    /// <summary>L'empreinte de l'atlas du visage et de son lexique (SHA-256).</summary>
    public static string EmpreinteDeLAtlas()
    {
        var texture = Resources.Load<Texture2D>("Refonte/Face/face_atlas_v3");
        Color32[] texels = null;
        if (texture != null)
        {
            try { texels = texture.GetPixels32(); }
            catch (Exception) { texels = null; }
        }
        return Empreinte(texture, texels);
    }

    /// <summary>La même empreinte, texels lus sans bloquer et hachés hors du fil principal.</summary>
    public static async Task<string> EmpreinteDeLAtlasAsync()
    {
        var texture = Resources.Load<Texture2D>("Refonte/Face/face_atlas_v3");
        Color32[] texels = texture != null ? await HermesImagesEnFond.LireTexels(texture, texture.width, texture.height) : null;
        return await Task.Run(() => Empreinte(texture, texels));
    }

    static string Empreinte(Texture2D texture, Color32[] texels)
    {
        var lexique = Resources.Load<TextAsset>("Refonte/Face/face_atlas_v3");
        using (var sha = SHA256.Create())
        {
            var octets = new List<byte>();
            octets.AddRange(Encoding.UTF8.GetBytes((texture != null ? texture.width + "x" + texture.height : "sans-atlas") + "|"));
            if (texels != null)
                foreach (var t in texels) { octets.Add(t.r); octets.Add(t.g); octets.Add(t.b); octets.Add(t.a); }
            octets.AddRange(Encoding.UTF8.GetBytes("|"));
            if (lexique != null) octets.AddRange(lexique.bytes);
            var h = sha.ComputeHash(octets.ToArray());
            var sb = new StringBuilder(64);
            foreach (var b in h) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>Monte le patch du visage sous <paramref name="racine"/>, devant la tête.</summary>
    public static CreatureFaceController Mount(GameObject racine, CreatureAvatar avatar, CosmeticAnchors anchors)
    {
        if (racine == null) return null;
        Transform devant = anchors != null && anchors.faceFront != null ? anchors.faceFront
            : (avatar != null ? avatar.headBone : null);
        if (devant == null) return null;
        float rayon = anchors != null && anchors.faceFitRadius > 0f ? anchors.faceFitRadius : CosmeticAnchors.DonorFaceFitRadius;

        // Le patch est posé en coordonnées monde (ses lecteurs les lisent ainsi) : l'objet reste à l'origine.
        var go = new GameObject("CreatureFace");
        go.transform.SetParent(racine.transform, true);
        var mesh = Patch(rayon, Matrix4x4.TRS(devant.position, devant.rotation, Vector3.one));
        var face = go.AddComponent<CreatureFaceController>();
        face.faceMesh = mesh;
        Transform tete = avatar != null ? avatar.headBone : null;
        if (tete != null)
        {
            var skinned = go.AddComponent<SkinnedMeshRenderer>();
            var poids = new BoneWeight[mesh.vertexCount];
            for (int i = 0; i < poids.Length; i++) { poids[i].boneIndex0 = 0; poids[i].weight0 = 1f; }
            mesh.boneWeights = poids;
            mesh.bindposes = new[] { tete.worldToLocalMatrix * go.transform.localToWorldMatrix };
            skinned.bones = new[] { tete };
            skinned.rootBone = tete;
            skinned.sharedMesh = mesh;
            face.faceRenderer = skinned;
        }
        else
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            face.faceRenderer = go.AddComponent<MeshRenderer>();
        }
        face.faceRenderer.sharedMaterial = LoadOrCreateOverlayMaterial();
        face.SetCell("content");
        return face;
    }

    /// <summary>Le même montage, une tranche de l'agent avant et après.</summary>
    public static async Task<CreatureFaceController> MountAsync(GameObject racine, CreatureAvatar avatar, CosmeticAnchors anchors,
        IDeferAgent agent, Action<string, double> mesurer)
    {
        var tranches = new HermesWorkSlices(agent, mesurer);
        await tranches.Point("visage-avant-montage", false);
        var face = Mount(racine, avatar, anchors);
        tranches.Finir("visage-montage");
        return face;
    }

    /// <summary>Une calotte de (Resolution+1)² sommets, UV 0..1, légèrement bombée vers l'avant, posée par <paramref name="pose"/>.</summary>
    static Mesh Patch(float rayon, Matrix4x4 pose)
    {
        int n = Resolution + 1;
        var sommets = new Vector3[n * n];
        var uv = new Vector2[n * n];
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = x / (float)Resolution, v = y / (float)Resolution;
                float px = (u - 0.5f) * 2f * rayon, py = (v - 0.5f) * 2f * rayon;
                // The patch faces +z; its edges fall back toward the head.
                float pz = -0.35f * (px * px + py * py) / Mathf.Max(rayon, 1e-4f);
                sommets[y * n + x] = pose.MultiplyPoint3x4(new Vector3(px, py, pz));
                uv[y * n + x] = new Vector2(u, v);
            }
        var triangles = new int[Resolution * Resolution * 6];
        int t = 0;
        for (int y = 0; y < Resolution; y++)
            for (int x = 0; x < Resolution; x++)
            {
                int a = y * n + x, b = a + 1, c = a + n, d = c + 1;
                triangles[t++] = a; triangles[t++] = c; triangles[t++] = b;
                triangles[t++] = b; triangles[t++] = c; triangles[t++] = d;
            }
        var mesh = new Mesh { name = "CreatureFacePatch" };
        mesh.vertices = sommets;
        mesh.uv = uv;
        mesh.triangles = triangles;
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    public void Bind(Character personnage)
    {
        character = personnage;
    }

    public void SetExpression(FacialExpression expression)
    {
        string cellule;
        switch (expression)
        {
            case FacialExpression.idle: cellule = "content"; break;
            case FacialExpression.blink: cellule = "blinkcontent"; break;
            default: cellule = expression.ToString(); break;
        }
        SetCell(cellule);
    }

    public void SetCell(string cellule)
    {
        currentCell = cellule != null && CellST.ContainsKey(cellule) ? cellule : "content";
        Appliquer();
    }

    public void PoserLAtlas(Texture2D nouvelAtlas)
    {
        atlas = nouvelAtlas;
        Appliquer();
    }

    public void PoserLesReglages(ReglagesDuVisageV30 nouveaux)
    {
        reglages = nouveaux;
        Appliquer();
    }

    /// <summary>Les défauts du contrat : la bouche éteinte tant que le joueur ne la rallume pas.</summary>
    public void PoserLesDefautsDuContrat(bool boucheEteinte)
    {
        defauts.boucheEteinte = boucheEteinte;
        Appliquer();
    }

    /// <summary>La bouche jugée par le contrat v5 : posée à sa place, ou nulle ; bas de la tête en UV.</summary>
    public void PoserLaSourceDeBoucheDuContrat(bool posee, Vector2 bouche, float basDeLaTete)
    {
        bouchePosee = posee;
        boucheDuContrat = bouche;
        basDeTete = basDeLaTete;
    }

    /// <summary>Sans bouche posée, la bouche est éteinte ; sinon elle se centre sur la bouche du contrat.</summary>
    public async Task PreparerLaBoucheDuContratAsync(bool appliquer, IDeferAgent agent, SkinnedMeshRenderer corps, Action<string, double> mesurer)
    {
        var tranches = new HermesWorkSlices(agent, mesurer);
        await tranches.Point("visage-bouche", false);
        if (!bouchePosee) defauts.boucheEteinte = true;
        if (appliquer) Appliquer();
        tranches.Finir("visage-bouche");
    }

    /// <summary>Le fantôme reprend l'état complet du visage source.</summary>
    public void RecopierLeVisageDe(CreatureFaceController source)
    {
        if (source == null) return;
        currentCell = source.currentCell;
        miroir = source.miroir;
        atlas = source.atlas;
        reglages = source.reglages;
        defauts = source.defauts;
        bouchePosee = source.bouchePosee;
        boucheDuContrat = source.boucheDuContrat;
        basDeTete = source.basDeTete;
        if (faceRenderer != null && source.faceRenderer != null) faceRenderer.sharedMaterial = source.faceRenderer.sharedMaterial;
        Appliquer();
    }

    /// <summary>Les décalages des deux yeux (UV du patch) ; faux sans réglages posés.</summary>
    public bool DecalagesDesYeux(out Vector2 gauche, out Vector2 droit)
    {
        gauche = Decalage(OeilGauche);
        droit = Decalage(OeilDroit);
        return reglages.HasValue;
    }

    /// <summary>Les centres des deux yeux de la cellule courante, en UV du patch.</summary>
    public bool PivotsDesYeux(out Vector2 gauche, out Vector2 droit)
    {
        Rect g, d;
        bool ok = ZoneDeLElement(OeilGauche, out g) & ZoneDeLElement(OeilDroit, out d);
        gauche = ok ? g.center : Vector2.zero;
        droit = ok ? d.center : Vector2.zero;
        return ok;
    }

    /// <summary>Le centre monde d'un élément (avec son décalage).</summary>
    public bool TryCentreDElementMonde(int element, out Vector3 centre)
    {
        centre = Vector3.zero;
        Rect zone;
        if (!ZoneDeLElement(element, out zone)) return false;
        var points = new Vector3[1];
        if (!TryPointsDuPatchMonde(new[] { Borner(zone.center + Decalage(element)) }, points)) return false;
        centre = points[0];
        return true;
    }

    /// <summary>Vrai quand le réglage pousse l'élément hors du patch et qu'il est retenu au bord.</summary>
    public bool DecalageRetenuAuBord(int element)
    {
        Rect zone;
        if (!reglages.HasValue || !ZoneDeLElement(element, out zone)) return false;
        Vector2 d = Decalage(element);
        return zone.xMin + d.x < 0f || zone.xMax + d.x > 1f || zone.yMin + d.y < 0f || zone.yMax + d.y > 1f;
    }

    /// <summary>Les points monde des UV donnés, par les triangles du patch dans sa pose courante.</summary>
    public bool TryPointsDuPatchMonde(Vector2[] uv, Vector3[] points)
    {
        if (faceMesh == null || faceRenderer == null || uv == null || points == null || points.Length < uv.Length) return false;
        Vector3[] sommets;
        var skinned = faceRenderer as SkinnedMeshRenderer;
        if (skinned != null)
        {
            var cuit = new Mesh();
            try { skinned.BakeMesh(cuit, false); sommets = cuit.vertices; }
            finally { Destroy(cuit); }
        }
        else sommets = faceMesh.vertices;
        var coords = faceMesh.uv;
        var triangles = faceMesh.triangles;
        if (coords == null || coords.Length != sommets.Length) return false;
        var versMonde = faceRenderer.transform.localToWorldMatrix;
        for (int k = 0; k < uv.Length; k++)
        {
            bool trouve = false;
            for (int t = 0; t < triangles.Length && !trouve; t += 3)
            {
                Vector3 b;
                if (!Barycentre(uv[k], coords[triangles[t]], coords[triangles[t + 1]], coords[triangles[t + 2]], out b)) continue;
                Vector3 local = sommets[triangles[t]] * b.x + sommets[triangles[t + 1]] * b.y + sommets[triangles[t + 2]] * b.z;
                points[k] = versMonde.MultiplyPoint3x4(local);
                trouve = true;
            }
            if (!trouve) return false;
        }
        return true;
    }

    /// <summary>Les visages morts du personnage (mêmes matériau) reçoivent l'atlas courant.</summary>
    public void AppliquerAuxVisagesMorts()
    {
        Material materiau = faceRenderer != null ? faceRenderer.sharedMaterial : null;
        if (materiau == null) return;
        Transform racine = character != null ? character.transform : transform.root;
        var bloc = new MaterialPropertyBlock();
        foreach (var rendu in racine.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (rendu == null || rendu.sharedMaterial != materiau || rendu.GetComponent<CreatureFaceController>() != null) continue;
            rendu.GetPropertyBlock(bloc);
            if (atlas != null) bloc.SetTexture(MainTex, atlas);
            else if (materiau.mainTexture != null) bloc.SetTexture(MainTex, materiau.mainTexture);
            rendu.SetPropertyBlock(bloc);
        }
    }

    Vector2 Decalage(int element)
    {
        if (!reglages.HasValue) return Vector2.zero;
        var r = reglages.Value;
        float x = r.Valeur(element, 1) / 100f * DecalageMaximalUV;
        float y = r.Valeur(element, 2) / 100f * DecalageMaximalUV;
        return new Vector2(miroir ? -x : x, y);
    }

    /// <summary>La zone d'un élément dans la cellule courante, en UV du patch (masque retourné sur les deux axes).</summary>
    bool ZoneDeLElement(int element, out Rect zone)
    {
        zone = default(Rect);
        var m = MasqueParDefaut();
        CelluleDuMasque cellule = null;
        foreach (var c in m.cellules) if (c != null && c.cellule == currentCell) { cellule = c; break; }
        if (cellule == null) foreach (var c in m.cellules) if (c != null && c.cellule == "content") { cellule = c; break; }
        if (cellule == null || cellule.elements == null) return false;
        if (miroir && element != Bouche) element = element == OeilGauche ? OeilDroit : OeilGauche;
        var e = element == OeilGauche ? cellule.elements.oeil_gauche_image
            : element == OeilDroit ? cellule.elements.oeil_droit_image : cellule.elements.bouche_image;
        if (e == null || e.rect == null || e.rect.Length != 4) return false;
        zone = Rect.MinMaxRect(1f - e.rect[2], 1f - e.rect[3], 1f - e.rect[0], 1f - e.rect[1]);
        return true;
    }

    static Vector2 Borner(Vector2 uv)
    {
        return new Vector2(Mathf.Clamp01(uv.x), Mathf.Clamp01(uv.y));
    }

    static bool Barycentre(Vector2 p, Vector2 a, Vector2 b, Vector2 c, out Vector3 poids)
    {
        poids = Vector3.zero;
        Vector2 v0 = b - a, v1 = c - a, v2 = p - a;
        float den = v0.x * v1.y - v1.x * v0.y;
        if (Mathf.Abs(den) < 1e-12f) return false;
        float v = (v2.x * v1.y - v1.x * v2.y) / den;
        float w = (v0.x * v2.y - v2.x * v0.y) / den;
        float u = 1f - v - w;
        const float e = -1e-5f;
        if (u < e || v < e || w < e) return false;
        poids = new Vector3(u, v, w);
        return true;
    }

    /// <summary>Pose la cellule, l'atlas et les décalages des yeux sur le rendu du patch.</summary>
    void Appliquer()
    {
        if (faceRenderer == null) return;
        if (bloc == null) bloc = new MaterialPropertyBlock();
        faceRenderer.GetPropertyBlock(bloc);
        bloc.SetVector(MainTexST, GetCellST(currentCell, false));
        if (atlas != null) bloc.SetTexture(MainTex, atlas);
        Vector2 g, d;
        DecalagesDesYeux(out g, out d);
        bloc.SetVector(DecalagesYeux, new Vector4(g.x, g.y, d.x, d.y));
        faceRenderer.SetPropertyBlock(bloc);
    }
}
