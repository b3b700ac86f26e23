using System.Collections.Generic;
using SOLVEDEX;
using UnityEngine;

/// <summary>
/// Mesures des pièces cosmétiques (calotte, silhouette basse) : données cuites
/// d'abord, sinon sommets des meshes lisibles, sinon boîte englobante des
/// meshes. Chaque repli est signalé une fois au lieu d'être masqué.
///
/// <para>Le repli de dernier ressort est la boîte des <c>bounds</c> des meshes
/// ramenée dans le repère de la racine — jamais l'enveloppe de rendu des
/// renderers.</para>
/// </summary>
public static class CosmeticPieceSamples
{
    public enum Source
    {
        Aucune,

        /// <summary>Lu depuis les octets cuits (voie normale).</summary>
        Cuite,

        /// <summary>Lu depuis les sommets en mémoire du mesh (pièce non cuite,
        /// mais lisible).</summary>
        Sommets,

        /// <summary>Boîte englobante des renderers : l'ultime recours de
        /// fonctionnement, annoncé comme REPLI — jamais une voie normale.</summary>
        Boite,
    }

    public const int ResolutionSilhouette = 64;

    /// <summary>
    /// This counts open sessions. The vertex cache is active only while it is above zero.
    /// </summary>
    private static int sessionsDeSommets;

    private static Dictionary<int, Vector3[]> tableDuCalculDecoupe;

    /// <summary>
    /// Ouvre une session : les lectures de sommets passent alors par la table
    /// adoptée du calcul de découpe, ou à défaut par le cache de la session.
    /// </summary>
    public static void OuvrirUneSessionDeSommets()
    {
        sessionsDeSommets++;
    }

    public static void FermerUneSessionDeSommets()
    {
        // Sessions can nest. The cache is cleared only when the last one closes. The counter is
        // reset to 0 so that an extra close cannot leave it negative.
        if (--sessionsDeSommets <= 0)
        {
            sessionsDeSommets = 0;
            sommetsDeLaSession.Clear();
        }
    }

    internal static void AdopterLaTableDuCalculDecoupe(
        Dictionary<int, Vector3[]> table)
    {
        tableDuCalculDecoupe = table;
    }

    /// <summary>
    /// Les sommets du mesh. Hors session, lecture directe ; sous session, la
    /// table adoptée ou le cache mémoire, rempli à la première lecture.
    /// </summary>
    public static Vector3[] SommetsDe(Mesh mesh)
    {
        // Outside any session, every call reads mesh.vertices again and nothing is cached.
        if (sessionsDeSommets <= 0) return mesh.vertices;
        // When a cut-calculation table has been adopted, it is used instead of the session cache,
        // and new reads are written into it. Closing the last session clears only the session
        // cache, never the adopted table.
        var table = tableDuCalculDecoupe ?? sommetsDeLaSession;
        int id = mesh.GetInstanceID();
        // The cached array is reused only if its length still matches the mesh's vertex count. If
        // the count changed under the same instance id, the vertices are read again and replace
        // the entry.
        if (table.TryGetValue(id, out var sommets) && sommets.Length == mesh.vertexCount)
            return sommets;
        sommets = mesh.vertices;
        table[id] = sommets;
        return sommets;
    }

    public static string NomDeSource(Source source)
    {
        switch (source)
        {
        case Source.Cuite: return "cuite";
        case Source.Sommets: return "sommets";
        case Source.Boite: return "boite-englobante";
        }
        return "aucune";
    }

    /// <summary>
    /// Rayon de calotte de la pièce : l'octet cuit en voie normale, sinon la
    /// mesure sur les sommets lisibles, avec son verdict — jamais de repli
    /// muet. Sans cuisson ni meshes lisibles, la calotte n'est pas dérivée.
    /// </summary>
    public static bool TryCalotte(
        GameObject pieceRoot, out float rayon, out Source source, out string verdict)
    {
        rayon = 0f;
        source = Source.Aucune;
        verdict = "aucune pièce";
        if (pieceRoot == null) return false;

        var cuite = pieceRoot.GetComponent<CosmeticPieceBake>();
        if (cuite != null && cuite.EstAJour)
        {
            source = Source.Cuite;
            rayon = cuite.calotteRayon;
            verdict = "CUITE — " +
                (string.IsNullOrEmpty(cuite.calotteVerdict) ? "(sans verdict)" : cuite.calotteVerdict);
            // A baked piece is trusted even if its radius was not measured. In that case this
            // returns false, but the source stays Cuite, and it does not fall back to reading
            // vertices.
            return cuite.calotteMesuree && rayon > 0.0001f;
        }

        // This branch needs every carried mesh to be readable, not just one of them. A single
        // unreadable mesh sends the whole piece to the bounding-box fallback.
        if (ToutEstLisible(pieceRoot))
        {
            source = Source.Sommets;
            return CosmeticHatCrown.TryMeasureCrownRadius(pieceRoot, out rayon, out verdict);
        }

        // The crown radius has no box-based estimate. Source Boite here only marks that the
        // fallback was reached, and the method always returns false.
        source = Source.Boite;
        verdict = "calotte NON dérivable : pièce sans cuisson et meshes non lisibles";
        JournaliserRepliUneFois(pieceRoot, "calotte", verdict);
        return false;
    }

    /// <summary>
    /// Silhouette basse de la pièce dans le repère de la racine : les cellules
    /// cuites du jeu courant, sinon les sommets lus, sinon les 25 points de la
    /// boîte — chaque recours est annoncé. Retourne aussi le sommet le plus
    /// haut, cuit quand il existe.
    /// </summary>
    public static bool TrySilhouetteBasse(
        GameObject pieceRoot, List<Vector3> points, out Vector3 sommetHaut,
        out Source source, out string verdict)
    {
        sommetHaut = UnityEngine.Vector3.zero;
        source = Source.Aucune;
        verdict = "aucune pièce";
        if (pieceRoot == null || points == null) return false;
        points.Clear();

        var cuite = pieceRoot.GetComponent<CosmeticPieceBake>();
        // Baked data counts only if it is up to date and its silhouette holds at least one cell.
        // Otherwise the piece goes on to vertices or the box, even if it carries a bake component.
        if (cuite != null && cuite.EstAJour && cuite.silhouetteBasse != null &&
            cuite.silhouetteBasse.Length > 0)
        {
            points.AddRange(cuite.silhouetteBasse);
            sommetHaut = cuite.sommetHaut;
            source = Source.Cuite;
            verdict = "silhouette CUITE (" + points.Count + " cellules)";
            return true;
        }

        if (ToutEstLisible(pieceRoot))
        {
            CollectVerticesRootLocal(pieceRoot, points);
            source = Source.Sommets;
            verdict = "sommets lus directement (" + points.Count + ")";
            sommetHaut = PlusHaut(points);
            return points.Count > 0;
        }

        source = Source.Boite;
        if (!TryBoiteRacine(pieceRoot, out var boite))
        {
            verdict = "ni cuisson, ni sommets lisibles, ni boîte englobante";
            JournaliserRepliUneFois(pieceRoot, "silhouette", verdict);
            return false;
        }
        // The box gives 25 points, all at the box's minimum y. The returned contacts are therefore
        // a flat plane.
        RemplirDepuisLaBoite(boite, points);
        // In box mode, the highest point is the centre of the top face, not a real vertex.
        sommetHaut = new Vector3(boite.center.x, boite.max.y, boite.center.z);
        verdict = "REPLI boîte englobante (pièce sans cuisson et meshes non lisibles)";
        JournaliserRepliUneFois(pieceRoot, "silhouette", verdict);
        return points.Count > 0;
    }

    /// <summary>
    /// Vrai seulement si AU MOINS un mesh est porté ET tous les meshes portés
    /// sont lisibles.
    /// </summary>
    public static bool ToutEstLisible(GameObject pieceRoot)
    {
        if (pieceRoot == null) return false;
        bool auMoinsUn = false;

        var filtres = pieceRoot.GetComponentsInChildren<MeshFilter>(true);
        for (int i = 0; i < filtres.Length; i++)
        {
            var mesh = filtres[i] != null ? filtres[i].sharedMesh : null;
            if (mesh == null) continue;
            // One unreadable mesh makes the whole piece unreadable straight away. Null filters and
            // null meshes are skipped and do not count toward "at least one".
            if (!mesh.isReadable) return false;
            auMoinsUn = true;
        }

        var skinnes = pieceRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int i = 0; i < skinnes.Length; i++)
        {
            var mesh = skinnes[i] != null ? skinnes[i].sharedMesh : null;
            if (mesh == null) continue;
            if (!mesh.isReadable) return false;
            auMoinsUn = true;
        }

        return auMoinsUn;
    }

    /// <summary>
    /// Tous les sommets des renderers porteurs, ramenés dans le repère local de
    /// la racine. Ne lit jamais un buffer non lisible.
    /// </summary>
    public static void CollectVerticesRootLocal(
        GameObject pieceRoot, List<Vector3> points)
    {
        CollectVerticesRootLocal(pieceRoot, points, false);
    }

    /// <summary>
    /// Comme <see cref="CollectVerticesRootLocal(GameObject, List{Vector3})"/>,
    /// en plus : quand <paramref name="ignorerLaLisibilite"/> est vrai et que
    /// l'appel vient de l'éditeur, les meshes non lisibles sont lus aussi.
    /// </summary>
    public static void CollectVerticesRootLocal(
        GameObject pieceRoot, List<Vector3> points, bool ignorerLaLisibilite)
    {
        if (pieceRoot == null || points == null) return;
        // Unreadable meshes are read only when both the flag is set and the code runs inside the
        // editor. In a player build the flag has no effect.
        bool lireLsAMalgreLaLisibilite =
            ignorerLaLisibilite && Application.isEditor;
        var worldToLocal = pieceRoot.transform.worldToLocalMatrix;

        var filtres = pieceRoot.GetComponentsInChildren<MeshFilter>(true);
        for (int f = 0; f < filtres.Length; f++)
        {
            var mesh = filtres[f] != null ? filtres[f].sharedMesh : null;
            if (mesh == null || !(lireLsAMalgreLaLisibilite || mesh.isReadable)) continue;
            // This combines the child's local-to-world matrix with the root's world-to-local
            // matrix, so each vertex ends up in the root's space. Moving the root as a whole does
            // not change the result.
            var toRoot = worldToLocal * filtres[f].transform.localToWorldMatrix;
            var sommets = SommetsDe(mesh);
            // The list grows once per mesh instead of resizing repeatedly inside the vertex loop.
            if (points.Capacity < points.Count + sommets.Length)
                points.Capacity = points.Count + sommets.Length;
            for (int s = 0; s < sommets.Length; s++)
                points.Add(toRoot.MultiplyPoint3x4(sommets[s]));
        }

        var skinnes = pieceRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int r = 0; r < skinnes.Length; r++)
        {
            var mesh = skinnes[r] != null ? skinnes[r].sharedMesh : null;
            if (mesh == null || !(lireLsAMalgreLaLisibilite || mesh.isReadable)) continue;
            var toRoot = worldToLocal * skinnes[r].transform.localToWorldMatrix;
            var sommets = SommetsDe(mesh);
            if (points.Capacity < points.Count + sommets.Length)
                points.Capacity = points.Count + sommets.Length;
            for (int s = 0; s < sommets.Length; s++)
                points.Add(toRoot.MultiplyPoint3x4(sommets[s]));
        }
    }

    /// <summary>
    /// Boîte englobante des renderers porteurs, ramenée à un englobant en repère
    /// local de la racine, calculée depuis les 8 coins des <c>bounds</c> de
    /// chaque mesh. Repli de dernier ressort, jamais l'enveloppe de rendu.
    /// </summary>
    public static bool TryBoiteRacine(GameObject pieceRoot, out Bounds boite)
    {
        boite = default;
        if (pieceRoot == null) return false;
        var worldToLocal = pieceRoot.transform.worldToLocalMatrix;
        bool fait = false;

        var rendus = pieceRoot.GetComponentsInChildren<Renderer>(true);
        for (int r = 0; r < rendus.Length; r++)
        {
            var mesh = MeshDe(rendus[r]);
            if (mesh == null) continue;
            var toRoot = worldToLocal * rendus[r].transform.localToWorldMatrix;
            var b = mesh.bounds;
            var center = b.center;
            var ex = b.extents;
            // Bits 0, 1 and 2 of c pick the minus or plus side on x, y and z. For example, c = 5
            // is (+x, -y, +z). The box therefore encloses all eight transformed corners, and a
            // rotated child makes it larger.
            for (int c = 0; c < 8; c++)
            {
                var coin = new Vector3(
                    center.x + ((c & 1) == 0 ? -ex.x : ex.x),
                    center.y + ((c & 2) == 0 ? -ex.y : ex.y),
                    center.z + ((c & 4) == 0 ? -ex.z : ex.z));
                var enRacine = toRoot.MultiplyPoint3x4(coin);
                // The first corner sets up the box with zero size. Starting from default would
                // wrongly include the origin.
                if (!fait)
                {
                    boite = new Bounds(enRacine, Vector3.zero);
                    fait = true;
                }
                else boite.Encapsulate(enRacine);
            }
        }
        return fait;
    }

    // Le mesh porté par un rendu, quel que soit son genre : skinné ou statique.
    private static Mesh MeshDe(Renderer rendu)
    {
        // A skinned renderer carries its own mesh. Any other renderer is looked up through the
        // MeshFilter on the same object. A renderer with neither one returns null and is skipped.
        var skinne = rendu as SkinnedMeshRenderer;
        if (skinne != null) return skinne.sharedMesh;
        var filtre = rendu != null ? rendu.GetComponent<MeshFilter>() : null;
        return filtre != null ? filtre.sharedMesh : null;
    }

    /// <summary>
    /// Réduit des points arbitraires en grille XZ à une carte des contacts les
    /// plus bas. Chaque cellule garde son point minimal : cet appel ne résume
    /// jamais une forme arbitraire en rectangle.
    /// </summary>
    public static void ReduireEnSilhouetteBasse(
        List<Vector3> tous, int resolution, out Vector3[] silhouette,
        out UnityEngine.Vector3 sommetHaut)
    {
        silhouette = new Vector3[0];
        sommetHaut = UnityEngine.Vector3.zero;
        if (tous == null || tous.Count == 0) return;

        // A resolution of zero or less is treated as 1, so the whole set collapses to one cell
        // holding the single lowest point.
        int resolutionUtile = Mathf.Max(1, resolution);
        float minX = float.MaxValue;
        float maxX = float.MinValue;
        float minZ = float.MaxValue;
        float maxZ = float.MinValue;
        float yMax = float.MinValue;
        for (int i = 0; i < tous.Count; i++)
        {
            var v = tous[i];
            if (v.x < minX) minX = v.x;
            if (v.x > maxX) maxX = v.x;
            if (v.z < minZ) minZ = v.z;
            if (v.z > maxZ) maxZ = v.z;
            if (v.y > yMax) { yMax = v.y; sommetHaut = v; }
        }
        // The floor of 1e-6 avoids a divide by zero when every point shares the same x or z. In
        // that case every point falls in column 0 or row 0.
        float largeur = Mathf.Max(1e-6f, maxX - minX);
        float profondeur = Mathf.Max(1e-6f, maxZ - minZ);
        var index = new int[resolutionUtile * resolutionUtile];
        for (int i = 0; i < index.Length; i++) index[i] = -1;

        for (int p = 0; p < tous.Count; p++)
        {
            var v = tous[p];
            // Example with resolution 64 and a width of 2: a point at minX + 1 falls in cell 32. A
            // point at maxX would compute 64, so the clamp moves it to 63 and the far edge stays
            // in the last cell.
            int cx = Mathf.Clamp((int)((v.x - minX) / largeur * resolutionUtile), 0, resolutionUtile - 1);
            int cz = Mathf.Clamp((int)((v.z - minZ) / profondeur * resolutionUtile), 0, resolutionUtile - 1);
            int cell = cz * resolutionUtile + cx;
            // A cell keeps the index of its lowest point. If two points have the same y, the first
            // one in the list stays, because the test is strict.
            if (index[cell] < 0 || v.y < tous[index[cell]].y)
                index[cell] = p;
        }

        var bas = new List<Vector3>();
        for (int i = 0; i < index.Length; i++)
            if (index[i] >= 0) bas.Add(tous[index[i]]);
        silhouette = bas.ToArray();
    }

    private static Vector3 PlusHaut(List<Vector3> points)
    {
        // For an empty list this returns Vector3.zero.
        var haut = Vector3.zero; float yMax = float.MinValue;
        for (int i = 0; i < points.Count; i++)
            if (points[i].y > yMax) { yMax = points[i].y; haut = points[i]; }
        return haut;
    }

    /// <summary>
    /// 25 points d'une grille 5×5 posée sur la face basse de la boîte, coins et
    /// bords compris.
    /// </summary>
    private static void RemplirDepuisLaBoite(Bounds boite, List<Vector3> points)
    {
        var min = boite.min; var max = boite.max;
        // n = 5 gives steps of 0, 0.25, 0.5, 0.75 and 1 along x and along z, so corners and edges
        // are included.
        const int n = 5;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                points.Add(new Vector3(
                    Mathf.Lerp(min.x, max.x, i / (float)(n - 1)), min.y,
                    Mathf.Lerp(min.z, max.z, j / (float)(n - 1))));
    }

    private static readonly HashSet<string> repliJournalise = new HashSet<string>();

    private static void JournaliserRepliUneFois(
        GameObject pieceRoot, string mesure, string verdict)
    {
        string piece = pieceRoot != null ? pieceRoot.name : "?";
        string cle = piece + "/" + mesure;
        // The key is the piece name plus the measurement. Two pieces with the same name therefore
        // log only once, and the set is never emptied for the rest of the run.
        if (!repliJournalise.Add(cle)) return;
        Debug.LogWarning($"[Cosmetiques] COSMETIC_PIECE_SANS_CUISSON piece={piece} mesure={mesure} consequence={verdict} correctif=rejouer Tools/Refonte/Cosmetiques/Cuire les pieces Hat");
    }

    private static readonly Dictionary<int, Vector3[]> sommetsDeLaSession =
        new Dictionary<int, Vector3[]>();
}
