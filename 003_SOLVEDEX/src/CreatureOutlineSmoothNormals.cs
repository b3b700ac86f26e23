using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Normales de contour lissees, cuites dans le canal TEXCOORD2 (UV3) du mesh.
///
/// Aux coutures (sommets de meme position portant des normales differentes), la normale de silhouette
/// se brise et le contour inverted-hull se fend. On remplace la normale utilisee par l'inverted-hull par
/// la moyenne des normales de vertex dont la POSITION est confondue : les faces opposees se
/// compensent sur l'axe de couture, et ailleurs la moyenne prolonge les memes normales adoucies.
/// Attribut de contour pur : n'affecte que l'outline.
/// </summary>
public static class CreatureOutlineSmoothNormals
{
    // 0,1 mm : taille de cellule de confusion des positions.
    private const float WeldEpsilon = 0.0001f;

    /// <summary>
    /// Writes into UV channel 2, the shader's TEXCOORD2, so only the outline reads these normals.
    /// The lighting normals are left unchanged.
    /// </summary>
    public static void Bake(Mesh mesh)
    {
        // A null or empty mesh writes nothing, so UV2 keeps whatever it held before.
        if (mesh == null || mesh.vertexCount == 0)
        {
            return;
        }
        var verts = mesh.vertices;
        var normals = mesh.normals;
        var smoothed = Calculer(verts, normals);
        if (smoothed != null)
        {
            mesh.SetUVs(2, smoothed);
        }
    }

    /// <summary>Normales cuites : somme pour chaque cellule de meme position quantifiee,
    /// puis renormalisation. Retourne null si les normales sont invalides (appelant : normales brutes).
    /// Lissage par CELLULES DE GRILLE. O(n), deterministe.</summary>
    public static List<Vector3> Calculer(Vector3[] verts, Vector3[] normals)
    {
        // On a length mismatch this returns null, and Bake then leaves UV2 unwritten.
        if (normals == null || normals.Length != verts.Length)
        {
            return null;
        }
        // Cells are 0.0001 m wide. A vertex at x = 0.00012 rounds to cell 1, and one at 0.00004
        // rounds to cell 0.
        float inv = 10000f; // 1 / WeldEpsilon (0,0001 m) : taille de cellule
        var sums = new Dictionary<long, Vector3>(verts.Length);
        for (int i = 0; i < verts.Length; i++)
        {
            long key = Key(verts[i], inv);
            if (sums.TryGetValue(key, out Vector3 acc))
            {
                sums[key] = acc + normals[i];
            }
            else
            {
                sums[key] = normals[i];
            }
        }
        var result = new List<Vector3>(verts.Length);
        for (int i = 0; i < verts.Length; i++)
        {
            // Every vertex in a cell reads the same sum, so duplicates along a seam get identical
            // outline normals.
            Vector3 sum = sums[Key(verts[i], inv)];
            // Opposite normals can cancel to almost zero; in that case the vertex keeps its own
            // normal.
            Vector3 outlineNormal = sum.sqrMagnitude > 1e-10f ? sum.normalized : normals[i];
            result.Add(outlineNormal);
        }
        return result;
    }

    /// <summary>Hachage des trois composantes entieres de cellule.</summary>
    private static long Key(Vector3 v, float inv)
    {
        long x = (long)Mathf.Round(v.x * inv);
        long y = (long)Mathf.Round(v.y * inv);
        long z = (long)Mathf.Round(v.z * inv);
        // Multiplies each cell index by its own constant and xors the three into one key.
        return x * 73856093L ^ y * 19349663L ^ z * 83492791L;
    }
}
