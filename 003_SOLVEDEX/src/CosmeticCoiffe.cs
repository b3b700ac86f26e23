/*
 * Detects whether the top of a skinned body mesh already carries built-in headwear, and builds
 * height grids of that supporting top. TryMesurer and TryMesurerAvecEllipse sample the triangles
 * around an apex into a grid that keeps the highest y per cell. From that grid they find the
 * highest disk or ellipse footprint whose lowest cell clears a threshold. MesurerLaCoiffe chains
 * the disk test, the ellipse fallback and the footprint width from EmpriseDeLaCoiffe.
 * MesurerLaSurfacePorteusePasAPas builds a SurfacePorteuse by grey-scale opening of the height
 * grid, and TracerLaCarteBrutePasAPas builds a wider raw CarteBrute; both run as steps that yield,
 * so the work can be spread over frames. Results go into two 16-slot ring caches keyed by the pose
 * that LireLaCle reads, and each lookup refills a shared static key list, so the key is copied to
 * an array before it is stored or before the code yields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public static class CosmeticCoiffe
{
    /// <summary>
    /// Radius of the supporting disk as a fraction of fitRadius: at fitRadius 1 the disk radius is
    /// 0.45 u.
    /// </summary>
    public const float RayonPorteur = 0.45f;
    /// <summary>
    /// Minimum lift above the apex, as a fraction of fitRadius, for the top to count as built-in
    /// headwear: 0.10 u at fitRadius 1.
    /// </summary>
    public const float SeuilDeCoiffe = 0.10f;
    /// <summary>
    /// Cells across one disk radius: this sets the cell size to radius / 8 and the disk element's
    /// radius in cells.
    /// </summary>
    private const int CellulesParRayon = 8;

    /// <summary>
    /// Lowest allowed depth fraction for the ellipse; FractionDeProfondeur and ElementEllipse clamp
    /// into [0.5, 1].
    /// </summary>
    public const float PlancherDeProfondeur = 0.5f;
    /// <summary>
    /// Half-width of the surface grid and of the raw map, in fitRadius units.
    /// </summary>
    public const float EtendueDeLaSurface = 2f;

    /// <summary>
    /// Each coarse cell is split into 3 × 3 fine cells for the raw sampled grid.
    /// </summary>
    private const int Finesse = 3;
    /// <summary>
    /// Height above the on-axis top, in fitRadius units, that a fine sample must exceed to count
    /// toward the footprint overhang.
    /// </summary>
    public const float HauteurDuDepassement = 0.25f;

    /// <summary>
    /// Work allowed between yields in the erosion and dilation loops, counted as rows × cells per
    /// row × element size.
    /// </summary>
    private const int OperationsParPasDeLaPasse = 200000;
    /// <summary>
    /// Triangles processed between yields in the stepped passes.
    /// </summary>
    private const int TrianglesParPas = 1000;
    /// <summary>
    /// Slots in each ring cache; once a cache is full, each new store overwrites the oldest slot.
    /// </summary>
    private const int TailleDuMemo = 16;

    /// <summary>
    /// Counts overwrites of occupied surface slots, plus one for each full clear by
    /// OublierLesSurfaces.
    /// </summary>
    public static int SurfacesEvincees;

    /// <summary>
    /// Counts bakes done on the calling thread in one go: by SurfacePorteuseDe, or by CarteBruteDe
    /// when it actually traced a map.
    /// </summary>
    public static int CuissonsSynchrones;

    /// <summary>
    /// Sample budget after which the stepped surface pass yields, even if TrianglesParPas triangles
    /// have not been reached yet.
    /// </summary>
    private const int EchantillonsParPas = 30000;
    /// <summary>
    /// Next slot to write in the surface ring cache.
    /// </summary>
    private static int memoSuivant;
    /// <summary>
    /// Counts surfaces built after a bake, whether synchronous or stepped.
    /// </summary>
    public static int SurfacesCuites;
    /// <summary>
    /// Next slot to write in the raw-map ring cache.
    /// </summary>
    private static int memoCarteSuivante;

    /// <summary>
    /// Disk test with the default radius and threshold.
    /// </summary>
    public static bool TryMesurer(Vector3[] sommets, int[] triangles, Vector3 apex,
        float fitRadius, out float leve, out float brut, out string verdict)
    {
        return TryMesurer(sommets, triangles, apex, fitRadius, RayonPorteur, SeuilDeCoiffe,
            out leve, out brut, out verdict);
    }

    /// <summary>
    /// Samples the mesh into a grid of highest y per cell. For each centre within one disk radius
    /// of the axis it takes the lowest cell under the disk, then keeps the best of those minima.
    /// Returns false on missing input or when no disk sits over filled cells. Otherwise returns
    /// true, setting leve only when the result reaches seuil × fitRadius.
    /// </summary>
    public static bool TryMesurer(Vector3[] sommets, int[] triangles, Vector3 apex,
        float fitRadius, float rayonPorteur, float seuil,
        out float leve, out float brut, out string verdict)
    {
        // On every failing path leve stays 0 and brut stays NaN, so a caller can test leve > 0
        // alone.
        leve = 0f; brut = float.NaN;
        if (sommets == null || triangles == null || sommets.Length == 0 || fitRadius <= 1e-4f)
        {
            verdict = "coiffe non mesurée (mesh ou rayon de tête absent)";
            return false;
        }

        // Example with fitRadius 1 and the defaults: rayonMonde 0.45, cellule 0.05625, demi 18,
        // cote 37, etendue about 1.04 u. demi is two disk radii plus two cells, so a centre 8
        // cells off-axis plus an offset of 8 cells stays inside the grid.
        float rayonMonde = rayonPorteur * fitRadius;
        float cellule = rayonMonde / CellulesParRayon;
        int demi = 2 * CellulesParRayon + 2;
        int cote = 2 * demi + 1;
        float etendue = demi * cellule + 0.5f * cellule;

        // A cell no sample hits stays at negative infinity, so any disk that touches a hole gets a
        // minimum of −∞ and cannot win.
        float[] dessusAbs = new float[cote * cote];
        for (int k = 0; k < dessusAbs.Length; k++) dessusAbs[k] = float.NegativeInfinity;

        // Sampling at half a cell puts at least one sample in each cell the triangle crosses in
        // plan.
        float pas = 0.5f * cellule;
        // Vertices are taken relative to the apex, so stored heights are offsets above it; a
        // triangle whose plan bounding box lies wholly outside the grid is skipped.
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            Vector3 a = sommets[triangles[t]] - apex;
            Vector3 b = sommets[triangles[t + 1]] - apex;
            Vector3 c = sommets[triangles[t + 2]] - apex;
            if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) < -etendue) continue;
            if (Mathf.Min(a.x, Mathf.Min(b.x, c.x)) > etendue) continue;
            if (Mathf.Max(a.z, Mathf.Max(b.z, c.z)) < -etendue) continue;
            if (Mathf.Min(a.z, Mathf.Min(b.z, c.z)) > etendue) continue;

            // n is the number of subdivisions along the longest horizontal edge. The clamp to 256
            // bounds the (n+1)(n+2)/2 samples. A vertical triangle has zero plan length, gets n =
            // 1, and only its corners are sampled.
            int n = Mathf.CeilToInt(Mathf.Max(Plan(a - b), Mathf.Max(Plan(b - c), Plan(c - a))) / pas);
            n = Mathf.Clamp(n, 1, 256);
            for (int i = 0; i <= n; i++)
                for (int j = 0; i + j <= n; j++)
                {
                    // u, v ≥ 0 with u + v ≤ 1 walk barycentric points that cover the triangle,
                    // corners included.
                    float u = i / (float)n, v = j / (float)n;
                    Vector3 p = a + u * (b - a) + v * (c - a);
                    // Rounding to the nearest cell places the apex at the centre of cell (demi,
                    // demi).
                    int ix = Mathf.RoundToInt(p.x / cellule) + demi;
                    int iz = Mathf.RoundToInt(p.z / cellule) + demi;
                    if (ix < 0 || iz < 0 || ix >= cote || iz >= cote) continue;
                    int id = iz * cote + ix;
                    if (p.y > dessusAbs[id]) dessusAbs[id] = p.y;
                }
        }

        // Erosion is done only for centres inside the disk itself, and the best of those minima is
        // kept.
        int rayonCellules = CellulesParRayon;
        int r2 = rayonCellules * rayonCellules;
        float meilleur = float.NegativeInfinity;
        for (int dz = -rayonCellules; dz <= rayonCellules; dz++)
            for (int dx = -rayonCellules; dx <= rayonCellules; dx++)
            {
                if (dx * dx + dz * dz > r2) continue;
                float pire = float.PositiveInfinity;
                // The row loop stops once this centre's running minimum is no better than the best
                // so far, since the minimum can only fall further.
                for (int oz = -rayonCellules; oz <= rayonCellules && pire > meilleur; oz++)
                    for (int ox = -rayonCellules; ox <= rayonCellules; ox++)
                    {
                        if (ox * ox + oz * oz > r2) continue;
                        // Centre offset plus footprint offset spans −16..16, which stays within
                        // cells 2..34 of the 37.
                        float h = dessusAbs[(demi + dz + oz) * cote + (demi + dx + ox)];
                        if (h < pire) pire = h;
                    }
                if (pire > meilleur) meilleur = pire;
            }

        // Negative infinity means every candidate disk covered at least one empty cell.
        if (float.IsNegativeInfinity(meilleur) || float.IsNaN(meilleur))
        {
            verdict = "coiffe non mesurée (aucun disque de rayon " + rayonMonde.ToString("F4")
                + " u ne tient à l'aplomb de l'axe)";
            return false;
        }
        brut = meilleur;
        // Example at fitRadius 1: meilleur 0.12 reaches 0.10, so leve becomes 0.12. With meilleur
        // 0.05 the head is reported bare, leve stays 0, brut is 0.05, and the call still returns
        // true.
        if (meilleur >= seuil * fitRadius)
        {
            leve = meilleur;
            verdict = "COUVRE-CHEF INTÉGRÉ : dessus porteur " + meilleur.ToString("F4")
                + " u au-dessus de l'apex (" + (meilleur / fitRadius).ToString("F3") + " × hatFitRadius ≥ seuil "
                + seuil.ToString("F2") + ")";
        }
        else
        {
            verdict = "tête nue : dessus porteur " + meilleur.ToString("F4")
                + " u (" + (meilleur / fitRadius).ToString("F3") + " × hatFitRadius < seuil "
                + seuil.ToString("F2") + ") — rien de gravé";
        }
        return true;
    }

    /// <summary>
    /// Length in the x–z plane, ignoring y; sampling is sized from the plan footprint.
    /// </summary>
    private static float Plan(Vector3 d)
    {
        return Mathf.Sqrt(d.x * d.x + d.z * d.z);
    }

    /// <summary>
    /// Radius of the skull ellipse (semi-axes rayonsDuCrane.x and .z) along the horizontal cap, r =
    /// 1/√(cx²/a² + cz²/b²), as a fraction of fitRadius clamped to [0.5, 1]. Example: semi-axes 0.5
    /// and 0.4, cap (0,0,1), fitRadius 0.5 give r 0.4 and a fraction of 0.8. Returns 1, meaning no
    /// narrowing, on degenerate radii or a zero horizontal cap.
    /// </summary>
    public static float FractionDeProfondeur(Vector3 rayonsDuCrane, Vector3 cap, float fitRadius)
    {
        if (fitRadius <= 1e-4f || rayonsDuCrane.x <= 1e-4f || rayonsDuCrane.z <= 1e-4f) return 1f;
        Vector3 sortant = new Vector3(cap.x, 0f, cap.z);
        if (sortant.sqrMagnitude < 1e-8f) return 1f;
        sortant.Normalize();
        float inverse = sortant.x * sortant.x / (rayonsDuCrane.x * rayonsDuCrane.x)
            + sortant.z * sortant.z / (rayonsDuCrane.z * rayonsDuCrane.z);
        float rayon = 1f / Mathf.Sqrt(inverse);
        return Mathf.Clamp(rayon / fitRadius, PlancherDeProfondeur, 1f);
    }

    /// <summary>
    /// Runs the disk test first. The ellipse is tried only when the disk lifted nothing,
    /// assiseDeCoiffe is set, and the head is narrower along the cap than fitRadius.
    /// fractionDeProfondeur stays 0 unless it was the ellipse that lifted something.
    /// </summary>
    public static bool MesurerLaCoiffe(Vector3[] sommets, int[] triangles, Vector3 apex,
        float fitRadius, bool assiseDeCoiffe, Vector3 rayonsDuCrane, Vector3 cap,
        out float leve, out float fractionDeProfondeur, out float brut, out string verdict)
    {
        fractionDeProfondeur = 0f;
        bool mesuree = TryMesurer(sommets, triangles, apex, fitRadius, out leve, out brut, out verdict);
        if (leve > 0f || !assiseDeCoiffe) return mesuree;

        float fraction = FractionDeProfondeur(rayonsDuCrane, cap, fitRadius);
        // A fraction of 1 means the head is as deep as the disk, so there is no narrower footprint
        // to try.
        if (!(fraction < 1f)) return mesuree;

        // The ellipse always uses the default SeuilDeCoiffe.
        bool meme = TryMesurerAvecEllipse(sommets, triangles, apex, fitRadius, fraction, cap,
            SeuilDeCoiffe, out float levee, out float brutE, out string verdictE);
        if (levee > 0f)
        {
            leve = levee;
            brut = brutE;
            fractionDeProfondeur = fraction;
            // The ellipse verdict comes first, with the disk verdict kept after it in brackets.
            verdict = verdictE + " — le disque n'y voyait rien (" + verdict + ")";
            return true;
        }
        verdict = verdict + " ; " + verdictE;
        // True when either measurement ran, even if neither lifted anything.
        return mesuree || meme;
    }

    /// <summary>
    /// Adds the footprint width. Only when something was lifted, it builds the opened surface with
    /// the element that succeeded and reports that surface's equivalent radius.
    /// </summary>
    public static bool MesurerLaCoiffe(Vector3[] sommets, int[] triangles, Vector3 apex,
        float fitRadius, bool assiseDeCoiffe, Vector3 rayonsDuCrane, Vector3 cap,
        out float leve, out float fractionDeProfondeur, out float empriseDeLaCoiffe,
        out float brut, out string verdict)
    {
        bool coiffe = MesurerLaCoiffe(sommets, triangles, apex, fitRadius, assiseDeCoiffe, rayonsDuCrane,
            cap, out leve, out fractionDeProfondeur, out brut, out verdict);

        empriseDeLaCoiffe = 0f;
        if (leve > 0f)
        {
            SurfacePorteuse surface = MesurerLaSurfacePorteuse(sommets, triangles, apex, fitRadius,
                fractionDeProfondeur,
                fractionDeProfondeur > 0f ? cap : Vector3.zero);
            empriseDeLaCoiffe = EmpriseDeLaCoiffe(surface, fitRadius, out string verdictEmprise);
            verdict = verdict + " ; " + verdictEmprise;
        }

        return coiffe;
    }

    /// <summary>
    /// Returns a horizontal unit direction in the body renderer's local frame. The stored depth
    /// axis is used when the anchors carry a depth fraction; otherwise the face anchor's forward is
    /// converted into that frame. Returns zero when neither exists or the direction is vertical.
    /// </summary>
    public static Vector3 CapDeLaMesure(CosmeticAnchors ancres, SkinnedMeshRenderer corps)
    {
        if (ancres == null || corps == null) return Vector3.zero;
        Vector3 sortant;
        if (ancres.hatCarrierDepthFraction > 0f)
        {
            sortant = ancres.hatCarrierDepthAxis;
        }
        else if (ancres.faceFront != null)
        {
            sortant = corps.transform.InverseTransformDirection(ancres.faceFront.forward);
        }
        else return Vector3.zero;

        sortant.y = 0f;
        if (sortant.sqrMagnitude < 1e-8f) return Vector3.zero;
        sortant.Normalize();
        return sortant;
    }

    /// <summary>
    /// Runs the same search as TryMesurer with an elliptic element: half-width rho across the cap
    /// and rho × fraction along it. Returns true with leve set only when the result reaches seuil ×
    /// fitRadius.
    /// </summary>
    public static bool TryMesurerAvecEllipse(Vector3[] sommets, int[] triangles, Vector3 apex,
        float fitRadius, float fraction, Vector3 cap, float seuil,
        out float leve, out float brut, out string verdict)
    {
        leve = 0f; brut = float.NaN;
        if (sommets == null || triangles == null || sommets.Length == 0 || fitRadius <= 1e-4f)
        {
            verdict = "empreinte de tête non mesurée (mesh ou rayon de tête absent)";
            return false;
        }

        // Clamped here as well, so a fraction below 0.5 is measured and reported as 0.5.
        fraction = Mathf.Clamp(fraction, PlancherDeProfondeur, 1f);
        float rayonMonde = RayonPorteur * fitRadius;
        ElementEllipse(rayonMonde, fraction, cap,
            out float cellule, out List<int> dx, out List<int> dz, out int rayonX, out int rayonZ);
        // Example with fraction 0.8, cap (0,0,1) and fitRadius 1: cellule 0.045, the element spans
        // 10 cells in x and 8 in z, demi 22, cote 45.
        int demi = 2 * Mathf.Max(rayonX, rayonZ) + 2;
        int cote = 2 * demi + 1;
        float etendue = demi * cellule + 0.5f * cellule;

        float[] dessusAbs = new float[cote * cote];
        for (int k = 0; k < dessusAbs.Length; k++) dessusAbs[k] = float.NegativeInfinity;

        float pas = 0.5f * cellule;
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            Vector3 a = sommets[triangles[t]] - apex;
            Vector3 b = sommets[triangles[t + 1]] - apex;
            Vector3 c = sommets[triangles[t + 2]] - apex;
            if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) < -etendue) continue;
            if (Mathf.Min(a.x, Mathf.Min(b.x, c.x)) > etendue) continue;
            if (Mathf.Max(a.z, Mathf.Max(b.z, c.z)) < -etendue) continue;
            if (Mathf.Min(a.z, Mathf.Min(b.z, c.z)) > etendue) continue;

            int n = Mathf.CeilToInt(Mathf.Max(Plan(a - b), Mathf.Max(Plan(b - c), Plan(c - a))) / pas);
            // Up to 512 subdivisions here, against 256 in the disk test.
            n = Mathf.Clamp(n, 1, 512);
            for (int i = 0; i <= n; i++)
                for (int j = 0; i + j <= n; j++)
                {
                    float u = i / (float)n, v = j / (float)n;
                    Vector3 p = a + u * (b - a) + v * (c - a);
                    int ix = Mathf.RoundToInt(p.x / cellule) + demi;
                    int iz = Mathf.RoundToInt(p.z / cellule) + demi;
                    if (ix < 0 || iz < 0 || ix >= cote || iz >= cote) continue;
                    int id = iz * cote + ix;
                    if (p.y > dessusAbs[id]) dessusAbs[id] = p.y;
                }
        }

        // Each element offset acts both as a candidate centre (oz) and as a footprint cell (ox).
        // Centres are thus limited to the ellipse, as the disk test limits them to the disk. The
        // inner loop stops once this centre can no longer beat the best.
        int elements = dx.Count;
        float meilleur = float.NegativeInfinity;
        for (int oz = 0; oz < elements; oz++)
        {
            float pire = float.PositiveInfinity;
            for (int ox = 0; ox < elements && pire > meilleur; ox++)
            {
                // Centre plus footprint offset reaches at most twice the extent, two cells short
                // of demi.
                float h = dessusAbs[(demi + dz[oz] + dz[ox]) * cote + (demi + dx[oz] + dx[ox])];
                if (h < pire) pire = h;
            }
            if (pire > meilleur) meilleur = pire;
        }

        // The verdict is built before the check, so the failure message also carries the ellipse
        // size.
        verdict = "empreinte de tête (ellipse " + rayonMonde.ToString("F4") + " × "
            + (rayonMonde * fraction).ToString("F4") + " u, profondeur " + fraction.ToString("F3") + ")";
        if (float.IsNegativeInfinity(meilleur) || float.IsNaN(meilleur))
        {
            verdict += " non mesurée (aucune ellipse ne tient à l'aplomb de l'axe)";
            return false;
        }
        brut = meilleur;
        if (meilleur >= seuil * fitRadius)
        {
            leve = meilleur;
            verdict = "COUVRE-CHEF INTÉGRÉ par l'" + verdict
                + " : dessus porteur " + meilleur.ToString("F4") + " u au-dessus de l'apex ("
                + (meilleur / fitRadius).ToString("F3") + " × hatFitRadius ≥ seuil "
                + seuil.ToString("F2") + ")";
        }
        else
        {
            verdict += " : dessus porteur " + meilleur.ToString("F4") + " u ("
                + (meilleur / fitRadius).ToString("F3") + " × hatFitRadius < seuil " + seuil.ToString("F2")
                + ") — tête nue";
        }
        return true;
    }

    // L'élément discret d'une ellipse de profondeur fraction·rho portée par le cap horizontal.
    private static void ElementEllipse(float rho, float fraction, Vector3 cap,
        out float cellule, out List<int> dx, out List<int> dz, out int etendueX, out int etendueZ)
    {
        // Cell size shrinks with the fraction, so the semi-axis along the cap is always 8 cells.
        // The semi-axis across it becomes 8 / fraction cells, at most 16 at the 0.5 floor.
        fraction = Mathf.Clamp(fraction, PlancherDeProfondeur, 1f);
        cellule = rho * fraction / CellulesParRayon;
        Vector3 sortant = new Vector3(cap.x, 0f, cap.z);
        // A zero cap falls back to +x as the depth direction.
        if (sortant.sqrMagnitude < 1e-8f) sortant = Vector3.right;
        sortant.Normalize();

        float aTravers = rho / cellule;                  // demi-axe latéral, en cellules
        float vers = CellulesParRayon;                   // demi-axe dans le sens du cap, en cellules
        int englobante = Mathf.CeilToInt(aTravers);

        dx = new List<int>();
        dz = new List<int>();
        etendueX = 0;
        etendueZ = 0;
        // Example with fraction 0.8, rho 0.45 and cap (0,0,1): cellule 0.045, aTravers 10, sur =
        // cz, travers = cx. Offsets then span ±10 in x and ±8 in z, giving etendueX 10 and
        // etendueZ 8.
        for (int cz = -englobante; cz <= englobante; cz++)
            for (int cx = -englobante; cx <= englobante; cx++)
            {
                // sur and travers project the offset onto the cap and onto its perpendicular in
                // the plane; the ellipse inequality keeps only offsets inside.
                float sur = cx * sortant.x + cz * sortant.z;
                float travers = cx * sortant.z - cz * sortant.x;
                if (sur / vers * (sur / vers) + travers / aTravers * (travers / aTravers) > 1f) continue;
                dx.Add(cx);
                dz.Add(cz);
                // The extents give the bounding box that callers use to size their grids.
                if (Mathf.Abs(cx) > etendueX) etendueX = Mathf.Abs(cx);
                if (Mathf.Abs(cz) > etendueZ) etendueZ = Mathf.Abs(cz);
            }
    }

    /// <summary>
    /// Returns the equivalent radius of the held area, but only when some held sample rises more
    /// than 0.25 × fitRadius above the on-axis top. Otherwise it returns 0 with a message. A null
    /// surface returns 0.
    /// </summary>
    public static float EmpriseDeLaCoiffe(SurfacePorteuse surface, float fitRadius, out string verdict)
    {
        if (surface == null || fitRadius <= 1e-4f)
        {
            verdict = "emprise de la coiffe : surface non mesurée";
            return 0f;
        }
        surface.Enveloppe(HauteurDuDepassement * fitRadius, out float depassement, out float rayon);
        // The negated tests also reject NaN.
        if (!(depassement > 0f) || !(rayon > 0f))
        {
            verdict = "emprise de la coiffe : rien ne dépasse le dessus porteur de plus de "
                + HauteurDuDepassement.ToString("F2") + " × fr";
            return 0f;
        }
        verdict = "emprise de la coiffe " + (rayon / fitRadius).ToString("F3") + " × fr"
            + " (dépassement " + (depassement / fitRadius).ToString("F3") + " × fr)";
        return rayon;
    }

    /// <summary>
    /// Disk-element surface.
    /// </summary>
    public static SurfacePorteuse MesurerLaSurfacePorteuse(Vector3[] sommets, int[] triangles,
        Vector3 apex, float fitRadius)
    {
        return MesurerLaSurfacePorteuse(sommets, triangles, apex, fitRadius, 0f, Vector3.zero);
    }

    /// <summary>
    /// Runs the stepped pass to completion on the calling thread; the result is null on missing
    /// input.
    /// </summary>
    public static SurfacePorteuse MesurerLaSurfacePorteuse(Vector3[] sommets, int[] triangles,
        Vector3 apex, float fitRadius, float fractionDeProfondeur, Vector3 cap)
    {
        SurfaceMesuree sortie = new SurfaceMesuree();
        IEnumerator<bool> passe = MesurerLaSurfacePorteusePasAPas(sommets, triangles, apex, fitRadius,
            fractionDeProfondeur, cap, sortie);
        while (passe.MoveNext()) { }
        return sortie.surface;
    }

    /// <summary>
    /// Both 0 and 1 mean the disk: 0 is the "no ellipse" value these overloads pass, and fraction 1
    /// gives the same 8-cell disk.
    /// </summary>
    private static bool EstUneEllipse(float fractionDeProfondeur)
    {
        return fractionDeProfondeur > 0f && fractionDeProfondeur < 1f;
    }

    internal static IEnumerator<bool> MesurerLaSurfacePorteusePasAPas(Vector3[] sommets, int[] triangles,
        Vector3 apex, float fitRadius, SurfaceMesuree sortie)
    {
        // Disk-element stepped pass.
        return MesurerLaSurfacePorteusePasAPas(sommets, triangles, apex, fitRadius, 0f, Vector3.zero, sortie);
    }

    // La passe morcelée : le sondage fin, sa réduction à la grille du disque, puis l'érosion et la
    // dilatation par l'élément, chaque étape rendant la main par lots.
    internal static IEnumerator<bool> MesurerLaSurfacePorteusePasAPas(Vector3[] sommets, int[] triangles,
        Vector3 apex, float fitRadius, float fractionDeProfondeur, Vector3 cap, SurfaceMesuree sortie)
    {
        // Cleared first, so a caller that reads sortie after an early exit sees null.
        sortie.surface = null;
        if (sommets == null || triangles == null || sommets.Length == 0 || fitRadius <= 1e-4f) yield break;

        float cellule;
        List<int> dx, dz;
        int rayonX, rayonZ;
        if (EstUneEllipse(fractionDeProfondeur))
        {
            // With an ellipse, the element, the cell size and the extents all come from
            // ElementEllipse.
            ElementEllipse(RayonPorteur * fitRadius, fractionDeProfondeur, cap,
                out cellule, out dx, out dz, out rayonX, out rayonZ);
        }
        else
        {
            // Disk of radius 8 cells, with cell size radius / 8.
            cellule = RayonPorteur * fitRadius / CellulesParRayon;
            int r = CellulesParRayon;
            rayonX = r;
            rayonZ = r;
            dx = new List<int>();
            dz = new List<int>();
            for (int cz = -r; cz <= r; cz++)
                for (int cx = -r; cx <= r; cx++)
                    if (cx * cx + cz * cz <= r * r) { dx.Add(cx); dz.Add(cz); }
        }

        // Example for fitRadius 1 with the disk: cellule 0.05625, demi = ceil(35.6) = 36, cote 73.
        // The fine grid then has cells of 0.01875 u, demiFin 109 and coteFin 219; the extra fine
        // cell still rounds into the coarse edge.
        int demi = Mathf.CeilToInt(EtendueDeLaSurface * fitRadius / cellule);
        int cote = 2 * demi + 1;
        float etendue = demi * cellule + 0.5f * cellule;
        float celluleFine = cellule / Finesse;
        int demiFin = Finesse * demi + 1;
        int coteFin = 2 * demiFin + 1;
        float[] fin = new float[coteFin * coteFin];
        for (int k = 0; k < fin.Length; k++) fin[k] = float.NegativeInfinity;

        float pas = 0.5f * celluleFine;
        int echantillons = 0;
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            // Yields between triangles every 1000 triangles, or earlier once 30000 samples have
            // piled up; the sample counter restarts after each yield.
            if (t > 0 && (t % (3 * TrianglesParPas) == 0 || echantillons >= EchantillonsParPas))
            {
                echantillons = 0;
                yield return true;
            }
            Vector3 a = sommets[triangles[t]] - apex;
            Vector3 b = sommets[triangles[t + 1]] - apex;
            Vector3 c = sommets[triangles[t + 2]] - apex;
            // A triangle lying wholly at or below the apex height is ignored, so the surface sees
            // only geometry above the apex.
            if (a.y <= 0f && b.y <= 0f && c.y <= 0f) continue;
            if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) < -etendue) continue;
            if (Mathf.Min(a.x, Mathf.Min(b.x, c.x)) > etendue) continue;
            if (Mathf.Max(a.z, Mathf.Max(b.z, c.z)) < -etendue) continue;
            if (Mathf.Min(a.z, Mathf.Min(b.z, c.z)) > etendue) continue;

            int n = Mathf.CeilToInt(Mathf.Max(Plan(a - b), Mathf.Max(Plan(b - c), Plan(c - a))) / pas);
            n = Mathf.Clamp(n, 1, 512);
            echantillons += (n + 1) * (n + 2) / 2;
            for (int i = 0; i <= n; i++)
                for (int j = 0; i + j <= n; j++)
                {
                    float u = i / (float)n, v = j / (float)n;
                    Vector3 p = a + u * (b - a) + v * (c - a);
                    int fx = Mathf.RoundToInt(p.x / celluleFine) + demiFin;
                    int fz = Mathf.RoundToInt(p.z / celluleFine) + demiFin;
                    if (fx < 0 || fz < 0 || fx >= coteFin || fz >= coteFin) continue;
                    int id = fz * coteFin + fx;
                    if (p.y > fin[id]) fin[id] = p.y;
                }
        }

        float[] brut = new float[cote * cote];
        for (int k = 0; k < brut.Length; k++) brut[k] = float.NegativeInfinity;
        for (int fz = 0; fz < coteFin; fz++)
        {
            // Each fine cell feeds the coarse cell its offset rounds to, keeping the maximum. With
            // Finesse 3, fine offsets −1, 0 and 1 all map to coarse offset 0, and no offset falls
            // on a rounding tie.
            int cz = Mathf.RoundToInt((fz - demiFin) / (float)Finesse) + demi;
            if (cz < 0 || cz >= cote) continue;
            for (int fx = 0; fx < coteFin; fx++)
            {
                int cx = Mathf.RoundToInt((fx - demiFin) / (float)Finesse) + demi;
                if (cx < 0 || cx >= cote) continue;
                float h = fin[fz * coteFin + fx];
                int id = cz * cote + cx;
                if (h > brut[id]) brut[id] = h;
            }
        }

        int elements = dx.Count;
        // Example: 73 × 197 disk offsets = 14381, so 200000 / 14381 gives 13 rows per yield.
        int lignesParPas = Mathf.Max(1, OperationsParPasDeLaPasse / Mathf.Max(1, cote * elements));
        yield return true;

        // Erosion: each cell gets the lowest raw height under the element centred on it. A cell
        // whose element would leave the grid gets −∞, and the loop stops at the first −∞.
        float[] erode = new float[cote * cote];
        for (int iz = 0; iz < cote; iz++)
        {
            if (iz > 0 && iz % lignesParPas == 0) yield return true;
            for (int ix = 0; ix < cote; ix++)
            {
                float pire = float.PositiveInfinity;
                if (ix - rayonX < 0 || iz - rayonZ < 0 || ix + rayonX >= cote || iz + rayonZ >= cote)
                    pire = float.NegativeInfinity;
                for (int e = 0; e < elements && pire > float.NegativeInfinity; e++)
                {
                    float h = brut[(iz + dz[e]) * cote + ix + dx[e]];
                    if (h < pire) pire = h;
                }
                erode[iz * cote + ix] = pire;
            }
        }
        yield return true;

        // Dilation of the eroded grid by the same element completes a grey-scale opening. Each
        // cell gets the highest footprint top among the element placements covering it, which
        // removes peaks narrower than the element.
        float[] ouvert = new float[cote * cote];
        for (int iz = 0; iz < cote; iz++)
        {
            if (iz > 0 && iz % lignesParPas == 0) yield return true;
            for (int ix = 0; ix < cote; ix++)
            {
                float mieux = float.NegativeInfinity;
                for (int e = 0; e < elements; e++)
                {
                    int sx = ix + dx[e];
                    int sz = iz + dz[e];
                    if (sx < 0 || sz < 0 || sx >= cote || sz >= cote) continue;
                    float h = erode[sz * cote + sx];
                    if (h > mieux) mieux = h;
                }
                // Only tops strictly above the apex are kept. Anything else becomes −∞, the "not
                // held" value that TryHauteur and Enveloppe test with > 0.
                ouvert[iz * cote + ix] = mieux > 0f ? mieux : float.NegativeInfinity;
            }
        }

        // The fine grid passed along holds the unopened maximum of the samples.
        sortie.surface = new SurfacePorteuse(apex, cellule, demi, ouvert, demiFin, fin);
    }

    /// <summary>
    /// Clears both caches and resets both cursors; this counts as one eviction however many slots
    /// were filled.
    /// </summary>
    public static void OublierLesSurfaces()
    {
        for (int k = 0; k < TailleDuMemo; k++) { memoSurfaces[k] = null; memoCles[k] = null; memoMaillages[k] = 0; }
        memoSuivant = 0;
        SurfacesEvincees++;
        OublierLesCartes();
    }

    private static void OublierLesCartes()
    {
        for (int k = 0; k < TailleDuMemo; k++) { memoCartes[k] = null; memoCartesCles[k] = null; memoCartesMaillages[k] = 0; }
        memoCarteSuivante = 0;
    }

    /// <summary>
    /// Clears cle, then fills it with each input read here that affects the baked vertices. cle is
    /// one of the two static buffers, so its content holds only until the next lookup.
    /// </summary>
    private static void LireLaCle(SkinnedMeshRenderer corps, Mesh maillage, Vector3 apex,
        float fitRadius, List<float> cle)
    {
        cle.Clear();
        cle.Add(apex.x); cle.Add(apex.y); cle.Add(apex.z); cle.Add(fitRadius);
        Vector3 echelle = corps.transform.lossyScale;
        cle.Add(echelle.x); cle.Add(echelle.y); cle.Add(echelle.z);
        Vector3 position = corps.transform.position;
        Quaternion rotation = corps.transform.rotation;
        cle.Add(position.x); cle.Add(position.y); cle.Add(position.z);
        cle.Add(rotation.x); cle.Add(rotation.y); cle.Add(rotation.z); cle.Add(rotation.w);
        // Integer counts go into the same float list.
        cle.Add(maillage.vertexCount);
        cle.Add((int)corps.quality);
        for (int s = 0; s < maillage.subMeshCount; s++) cle.Add(maillage.GetIndexCount(s));

        // Tout os lu par le calcul, dans le repère de son mesh : une pose du buste ou du cou change
        // les sommets rendus bien que le repère du corps, lui, n'ait pas bougé.
        Matrix4x4 versLeCorps = corps.transform.worldToLocalMatrix;
        Transform[] os = corps.bones;
        for (int b = 0; b < os.Length; b++) AjouterLOs(cle, versLeCorps, os[b]);
        AjouterLOs(cle, versLeCorps, corps.rootBone);

        // Les formes de fond : les sommets que traverse le calcul viennent de là.
        for (int f = 0; f < maillage.blendShapeCount; f++) cle.Add(corps.GetBlendShapeWeight(f));
    }

    private static void AjouterLOs(List<float> cle, Matrix4x4 versLeCorps, Transform os)
    {
        // float.MaxValue marks a missing bone, so a missing bone still changes both the key's
        // length and its content.
        if (os == null) { cle.Add(float.MaxValue); return; }
        Matrix4x4 dansLeCorps = versLeCorps * os.localToWorldMatrix;
        cle.Add(dansLeCorps.m00); cle.Add(dansLeCorps.m01); cle.Add(dansLeCorps.m02); cle.Add(dansLeCorps.m03);
        cle.Add(dansLeCorps.m10); cle.Add(dansLeCorps.m11); cle.Add(dansLeCorps.m12); cle.Add(dansLeCorps.m13);
        cle.Add(dansLeCorps.m20); cle.Add(dansLeCorps.m21); cle.Add(dansLeCorps.m22); cle.Add(dansLeCorps.m23);
    }

    // L'élément n'entre dans la clé que s'il est une ellipse ; sinon la clé est celle du disque.
    private static void AjouterLElement(List<float> cle, float fractionDeProfondeur, Vector3 cap)
    {
        // For the disk, three zeros are appended, so every disk key has the same tail whatever cap
        // is passed.
        bool elliptique = EstUneEllipse(fractionDeProfondeur);
        cle.Add(elliptique ? fractionDeProfondeur : 0f);
        cle.Add(elliptique ? cap.x : 0f);
        cle.Add(elliptique ? cap.z : 0f);
    }

    /// <summary>
    /// Compares element by element with exact float equality. Keys of different lengths never
    /// match, and a key holding NaN never matches, so it is never found.
    /// </summary>
    private static bool MemeCle(float[] memo, List<float> cle)
    {
        if (memo == null || memo.Length != cle.Count) return false;
        for (int k = 0; k < memo.Length; k++) if (memo[k] != cle[k]) return false;
        return true;
    }

    public static SurfacePorteuse SurfacePorteuseDe(SkinnedMeshRenderer corps, Vector3 apex, float fitRadius)
    {
        return SurfacePorteuseDe(corps, apex, fitRadius, 0f, Vector3.zero);
    }

    /// <summary>
    /// Synchronous lookup or build. A hit needs the same mesh instance and an exact key. On a miss
    /// it bakes the current skinned pose into a temporary mesh and measures it with the shared
    /// mesh's triangles. The temporary mesh is destroyed even if measuring throws, and a copy of
    /// the key is cached.
    /// </summary>
    public static SurfacePorteuse SurfacePorteuseDe(SkinnedMeshRenderer corps, Vector3 apex, float fitRadius,
        float fractionDeProfondeur, Vector3 cap)
    {
        if (corps == null || corps.sharedMesh == null || !corps.sharedMesh.isReadable) return null;
        Mesh maillage = corps.sharedMesh;
        int id = maillage.GetInstanceID();

        LireLaCle(corps, maillage, apex, fitRadius, cleCourante);
        AjouterLElement(cleCourante, fractionDeProfondeur, cap);
        for (int k = 0; k < TailleDuMemo; k++)
            if (memoSurfaces[k] != null && memoMaillages[k] == id && MemeCle(memoCles[k], cleCourante))
                return memoSurfaces[k];

        Mesh cuit = new Mesh();
        SurfacePorteuse surface;
        try
        {
            corps.BakeMesh(cuit, false);
            surface = MesurerLaSurfacePorteuse(cuit.vertices, maillage.triangles, apex, fitRadius,
                fractionDeProfondeur, cap);
        }
        finally
        {
            // Destroy is deferred and works only in play mode, so edit mode uses DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(cuit);
            else UnityEngine.Object.DestroyImmediate(cuit);
        }
        SurfacesCuites++;
        CuissonsSynchrones++;
        // ToArray copies the key, since the next call refills cleCourante.
        if (surface != null) Memoriser(surface, cleCourante.ToArray(), id);
        return surface;
    }

    /// <summary>
    /// Cache lookup only: never bakes, returns null on a miss.
    /// </summary>
    public static SurfacePorteuse SurfacePorteuseAuMemo(SkinnedMeshRenderer corps, Vector3 apex,
        float fitRadius, float fractionDeProfondeur, Vector3 cap)
    {
        if (corps == null || corps.sharedMesh == null || !corps.sharedMesh.isReadable) return null;
        Mesh maillage = corps.sharedMesh;
        int id = maillage.GetInstanceID();

        LireLaCle(corps, maillage, apex, fitRadius, cleCourante);
        AjouterLElement(cleCourante, fractionDeProfondeur, cap);
        for (int k = 0; k < TailleDuMemo; k++)
            if (memoSurfaces[k] != null && memoMaillages[k] == id && MemeCle(memoCles[k], cleCourante))
                return memoSurfaces[k];
        return null;
    }

    /// <summary>
    /// Stores a surface built elsewhere under the key of the current pose, unless an entry with
    /// that key already exists.
    /// </summary>
    internal static void MemoriserUneSurfacePrecuite(SkinnedMeshRenderer corps, Vector3 apex,
        float fitRadius, float fractionDeProfondeur, Vector3 cap, SurfacePorteuse surface)
    {
        if (surface == null || corps == null) return;
        if (corps.sharedMesh == null || !corps.sharedMesh.isReadable) return;
        Mesh maillage = corps.sharedMesh;
        int id = maillage.GetInstanceID();

        LireLaCle(corps, maillage, apex, fitRadius, cleCourante);
        AjouterLElement(cleCourante, fractionDeProfondeur, cap);
        for (int k = 0; k < TailleDuMemo; k++)
            if (memoSurfaces[k] != null && memoMaillages[k] == id && MemeCle(memoCles[k], cleCourante))
                return;
        Memoriser(surface, cleCourante.ToArray(), id);
    }

    /// <summary>
    /// Lists the constants that shape surfaces and raw maps. The "R" format with the invariant
    /// culture gives round-trip text that does not depend on the locale.
    /// </summary>
    internal static string ConstantesDeLaSurface()
    {
        CultureInfo culture = CultureInfo.InvariantCulture;
        return "RayonPorteur=" + RayonPorteur.ToString("R", culture) + ";Etendue=" + EtendueDeLaSurface.ToString("R", culture)
            + ";Finesse=" + Finesse + ";CellulesParRayon=" + CellulesParRayon
            + ";PlancherDeProfondeur=" + PlancherDeProfondeur.ToString("R", culture)
            + ";CelluleDeLaCarteBrute=" + CelluleDeLaCarteBrute.ToString("R", culture)
            + ";ProfondeurDeLaCarteBrute=" + ProfondeurDeLaCarteBrute.ToString("R", culture);
    }

    /// <summary>
    /// Ring insertion: overwrites the slot at the cursor, counting an eviction when it was
    /// occupied, then advances the cursor modulo 16.
    /// </summary>
    private static void Memoriser(SurfacePorteuse surface, float[] cle, int idMaillage)
    {
        if (memoSurfaces[memoSuivant] != null) SurfacesEvincees++;
        memoSurfaces[memoSuivant] = surface;
        memoCles[memoSuivant] = cle;
        memoMaillages[memoSuivant] = idMaillage;
        memoSuivant = (memoSuivant + 1) % TailleDuMemo;
    }

    internal static IEnumerator<bool> PreparerLaSurfacePorteusePasAPas(SkinnedMeshRenderer corps, Vector3 apex,
        float fitRadius)
    {
        return PreparerLaSurfacePorteusePasAPas(corps, apex, fitRadius, 0f, Vector3.zero);
    }

    /// <summary>
    /// Stepped lookup or build. The key is read and copied before the first yield, because the pose
    /// and the shared buffer may change while the steps run; the entry is stored under that
    /// starting key. A cache hit ends without ever yielding.
    /// </summary>
    internal static IEnumerator<bool> PreparerLaSurfacePorteusePasAPas(SkinnedMeshRenderer corps, Vector3 apex,
        float fitRadius, float fractionDeProfondeur, Vector3 cap)
    {
        if (corps == null || corps.sharedMesh == null || !corps.sharedMesh.isReadable) yield break;
        Mesh maillage = corps.sharedMesh;
        int idMaillage = maillage.GetInstanceID();

        LireLaCle(corps, maillage, apex, fitRadius, cleCourante);
        AjouterLElement(cleCourante, fractionDeProfondeur, cap);
        for (int k = 0; k < TailleDuMemo; k++)
            if (memoSurfaces[k] != null && memoMaillages[k] == idMaillage && MemeCle(memoCles[k], cleCourante))
                yield break;
        float[] cle = cleCourante.ToArray();

        Mesh cuit = new Mesh();
        Vector3[] sommets;
        try
        {
            corps.BakeMesh(cuit, false);
            sommets = cuit.vertices;
        }
        finally
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(cuit);
            else UnityEngine.Object.DestroyImmediate(cuit);
        }
        int[] triangles = maillage.triangles;
        // One yield after the bake, then one for each step of the pass.
        yield return true;

        SurfaceMesuree sortie = new SurfaceMesuree();
        IEnumerator<bool> passe = MesurerLaSurfacePorteusePasAPas(sommets, triangles, apex, fitRadius,
            fractionDeProfondeur, cap, sortie);
        while (passe.MoveNext()) yield return true;
        // Counted as a bake, but not as a synchronous one.
        SurfacesCuites++;
        if (sortie.surface != null) Memoriser(sortie.surface, cle, idMaillage);
    }

    /// <summary>
    /// Runs the map tracing to completion. tracee stays false on a cache hit or missing input, so
    /// only a real trace counts as synchronous.
    /// </summary>
    public static CarteBrute CarteBruteDe(SkinnedMeshRenderer corps, Vector3 apex, float fitRadius)
    {
        CarteMesuree sortie = new CarteMesuree();
        IEnumerator<bool> passe = TracerLaCarteBrutePasAPas(corps, apex, fitRadius, sortie);
        while (passe.MoveNext()) { }
        if (sortie.tracee) CuissonsSynchrones++;
        return sortie.carte;
    }

    /// <summary>
    /// Cache lookup only, keyed without the element; returns null on a miss.
    /// </summary>
    public static CarteBrute CarteBruteAuMemo(SkinnedMeshRenderer corps, Vector3 apex, float fitRadius)
    {
        if (corps == null || corps.sharedMesh == null || !corps.sharedMesh.isReadable || fitRadius <= 1e-4f) return null;
        Mesh maillage = corps.sharedMesh;
        int id = maillage.GetInstanceID();

        LireLaCle(corps, maillage, apex, fitRadius, cleDeLaCarte);
        for (int k = 0; k < TailleDuMemo; k++)
            if (memoCartes[k] != null && memoCartesMaillages[k] == id && MemeCle(memoCartesCles[k], cleDeLaCarte))
                return memoCartes[k];
        return null;
    }

    internal static void MemoriserUneCartePrecuite(SkinnedMeshRenderer corps, Vector3 apex, float fitRadius,
        CarteBrute carte)
    {
        // CarteBruteAuMemo also refills cleDeLaCarte with the current key, which is copied below.
        // With a null body it returns null before touching the key, and the next check then
        // returns.
        if (carte == null || CarteBruteAuMemo(corps, apex, fitRadius) != null) return;
        if (corps == null || corps.sharedMesh == null || !corps.sharedMesh.isReadable || fitRadius <= 1e-4f) return;
        memoCartes[memoCarteSuivante] = carte;
        memoCartesCles[memoCarteSuivante] = cleDeLaCarte.ToArray();
        memoCartesMaillages[memoCarteSuivante] = corps.sharedMesh.GetInstanceID();
        memoCarteSuivante = (memoCarteSuivante + 1) % TailleDuMemo;
    }

    internal static IEnumerator<bool> PreparerLaCarteBrutePasAPas(SkinnedMeshRenderer corps, Vector3 apex,
        float fitRadius)
    {
        // The traced map is left only in the cache; the holder is discarded.
        return TracerLaCarteBrutePasAPas(corps, apex, fitRadius, new CarteMesuree());
    }

    /// <summary>
    /// Builds a raw highest-y map over a square of half-width 2 × fitRadius around the apex, with
    /// no opening. It works in the mesh's own coordinates rather than apex-relative ones.
    /// </summary>
    private static IEnumerator<bool> TracerLaCarteBrutePasAPas(SkinnedMeshRenderer corps, Vector3 apex,
        float fitRadius, CarteMesuree sortie)
    {
        sortie.carte = null;
        if (corps == null || corps.sharedMesh == null || !corps.sharedMesh.isReadable || fitRadius <= 1e-4f)
            yield break;
        Mesh maillage = corps.sharedMesh;
        int idMaillage = maillage.GetInstanceID();

        LireLaCle(corps, maillage, apex, fitRadius, cleDeLaCarte);
        for (int k = 0; k < TailleDuMemo; k++)
            if (memoCartes[k] != null && memoCartesMaillages[k] == idMaillage
                && MemeCle(memoCartesCles[k], cleDeLaCarte))
            {
                sortie.carte = memoCartes[k];
                yield break;
            }
        float[] cle = cleDeLaCarte.ToArray();

        // Example at fitRadius 1: cellule 0.02 u and cote = ceil(4 / 0.02) + 1, roughly 201 cells
        // a side.
        float etendue = EtendueDeLaSurface * fitRadius;
        float cellule = CelluleDeLaCarteBrute * fitRadius;
        int cote = Mathf.CeilToInt(2f * etendue / cellule) + 1;
        float x0 = apex.x - etendue;
        float z0 = apex.z - etendue;
        // A triangle lying entirely more than 3 × fitRadius below the apex is skipped.
        float plancher = apex.y - ProfondeurDeLaCarteBrute * fitRadius;
        float[] hauteurs = new float[cote * cote];
        for (int k = 0; k < hauteurs.Length; k++) hauteurs[k] = float.NegativeInfinity;

        Mesh cuit = new Mesh();
        Vector3[] sommets;
        try
        {
            corps.BakeMesh(cuit, false);
            sommets = cuit.vertices;
        }
        finally
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(cuit);
            else UnityEngine.Object.DestroyImmediate(cuit);
        }
        int[] triangles = maillage.triangles;
        yield return true;

        float pas = 0.5f * cellule;
        float xMax = x0 + cote * cellule;
        float zMax = z0 + cote * cellule;
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            // Yields every 1000 triangles; this pass has no sample budget.
            if (t > 0 && t % (3 * TrianglesParPas) == 0) yield return true;
            Vector3 a = sommets[triangles[t]];
            Vector3 b = sommets[triangles[t + 1]];
            Vector3 c = sommets[triangles[t + 2]];
            if (a.y < plancher && b.y < plancher && c.y < plancher) continue;
            if (Mathf.Max(a.x, Mathf.Max(b.x, c.x)) < x0) continue;
            if (Mathf.Min(a.x, Mathf.Min(b.x, c.x)) > xMax) continue;
            if (Mathf.Max(a.z, Mathf.Max(b.z, c.z)) < z0) continue;
            if (Mathf.Min(a.z, Mathf.Min(b.z, c.z)) > zMax) continue;

            int n = Mathf.CeilToInt(Mathf.Max(Plan(a - b), Mathf.Max(Plan(b - c), Plan(c - a))) / pas);
            n = Mathf.Clamp(n, 1, 512);
            for (int i = 0; i <= n; i++)
                for (int j = 0; i + j <= n; j++)
                {
                    Vector3 p = a + i / (float)n * (b - a) + j / (float)n * (c - a);
                    // Cells are floored from the corner (x0, z0), unlike the centred rounding of
                    // the surface grids; CarteBrute.TryHauteur indexes the same way.
                    int ix = Mathf.FloorToInt((p.x - x0) / cellule);
                    int iz = Mathf.FloorToInt((p.z - z0) / cellule);
                    if (ix < 0 || iz < 0 || ix >= cote || iz >= cote) continue;
                    int id = iz * cote + ix;
                    if (p.y > hauteurs[id]) hauteurs[id] = p.y;
                }
        }

        CarteBrute carte = new CarteBrute(x0, z0, cellule, cote, hauteurs);
        // Stored directly at the cursor, without the eviction count that Memoriser keeps.
        memoCartes[memoCarteSuivante] = carte;
        memoCartesCles[memoCarteSuivante] = cle;
        memoCartesMaillages[memoCarteSuivante] = idMaillage;
        memoCarteSuivante = (memoCarteSuivante + 1) % TailleDuMemo;
        sortie.carte = carte;
        sortie.tracee = true;
    }

    /// <summary>
    /// Surface cache as parallel arrays: slot k holds a surface, its key and the id of the mesh
    /// instance it was built from.
    /// </summary>
    private static readonly SurfacePorteuse[] memoSurfaces = new SurfacePorteuse[TailleDuMemo];
    private static readonly float[][] memoCles = new float[TailleDuMemo][];
    private static readonly int[] memoMaillages = new int[TailleDuMemo];
    /// <summary>
    /// Shared key buffer, refilled by every surface lookup.
    /// </summary>
    private static readonly List<float> cleCourante = new List<float>(4096);

    /// <summary>
    /// Depth below the apex, in fitRadius units, under which the raw map ignores triangles.
    /// </summary>
    private const float ProfondeurDeLaCarteBrute = 3f;

    /// <summary>
    /// Raw-map cache, with the same layout as the surface cache.
    /// </summary>
    private static readonly CarteBrute[] memoCartes = new CarteBrute[TailleDuMemo];
    private static readonly float[][] memoCartesCles = new float[TailleDuMemo][];
    private static readonly int[] memoCartesMaillages = new int[TailleDuMemo];
    private static readonly List<float> cleDeLaCarte = new List<float>(4096);

    /// <summary>
    /// Holds the opened coarse grid and the raw fine grid, both as heights relative to the apex and
    /// centred on it, and answers height queries in absolute coordinates.
    /// </summary>
    public sealed class SurfacePorteuse
    {
        private readonly float ax, ay, az;
        private readonly float cellule;
        private readonly int demi, cote;
        private readonly float[] hauteurs;
        private readonly int demiFin, coteFin;
        private readonly float[] fin;
        /// <summary>
        /// Opened height at the centre cell, relative to the apex; −∞ when that cell is not held.
        /// </summary>
        public readonly float aLAxe;

        internal SurfacePorteuse(Vector3 apex, float cellule, int demi, float[] hauteurs,
            int demiFin, float[] fin)
        {
            ax = apex.x; ay = apex.y; az = apex.z;
            this.cellule = cellule; this.demi = demi; cote = 2 * demi + 1;
            this.hauteurs = hauteurs;
            this.demiFin = demiFin; coteFin = 2 * demiFin + 1;
            this.fin = fin;
            aLAxe = hauteurs[demi * cote + demi];
        }

        /// <summary>
        /// Returns the stored arrays themselves, so writing through them changes this surface.
        /// </summary>
        internal void Exporter(out Vector3 apex, out float celluleRendue, out int demiRendu,
            out float[] hauteursRendues, out int demiFinRendu, out float[] finRendue)
        {
            apex = new Vector3(ax, ay, az);
            celluleRendue = cellule;
            demiRendu = demi;
            hauteursRendues = hauteurs;
            demiFinRendu = demiFin;
            finRendue = fin;
        }

        // La hauteur du dessus porteur en un point : la plus basse des deux grilles.
        public bool TryHauteur(float x, float z, out float h)
        {
            // Fails outside the coarse grid, on an unheld coarse cell, on a missing fine sample,
            // or when the lower value is not above the apex. Example: opened 0.12 and fine 0.10
            // give h = 0.10 + ay.
            int ix = Mathf.RoundToInt((x - ax) / cellule) + demi;
            int iz = Mathf.RoundToInt((z - az) / cellule) + demi;
            if (ix < 0 || iz < 0 || ix >= cote || iz >= cote) { h = float.NegativeInfinity; return false; }
            h = hauteurs[iz * cote + ix];
            if (float.IsNegativeInfinity(h)) return false;

            float celluleFine = cellule / Finesse;
            int fx = Mathf.RoundToInt((x - ax) / celluleFine) + demiFin;
            int fz = Mathf.RoundToInt((z - az) / celluleFine) + demiFin;
            float haut = Fin(fx, fz);
            if (float.IsNegativeInfinity(haut)) return false;
            if (haut < h) h = haut;

            if (!(h > 0f)) return false;
            h = h + ay;
            return true;
        }

        // La carène nue, lue sur la seule grille fine.
        public bool TryHauteurBrute(float x, float z, out float h)
        {
            // No lower bound here, so a height below the apex is returned as is.
            float celluleFine = cellule / Finesse;
            float haut = Fin(Mathf.RoundToInt((x - ax) / celluleFine) + demiFin,
                Mathf.RoundToInt((z - az) / celluleFine) + demiFin);
            if (float.IsNegativeInfinity(haut)) { h = float.NegativeInfinity; return false; }
            h = haut + ay;
            return true;
        }

        // La lecture de la grille fine ; hors de la grille, rien.
        private float Fin(int fx, int fz)
        {
            if (fx < 0 || fz < 0 || fx >= coteFin || fz >= coteFin) return float.NegativeInfinity;
            return fin[fz * coteFin + fx];
        }

        // L'enveloppe d'une coiffe rigide : le rayon équivalent de la surface tenue, et la plus
        // grande distance à l'axe où la carène dépasse de plus de la hauteur le dessus porteur à l'axe.
        internal void Enveloppe(float hauteur, out float depassement, out float coiffe)
        {
            int tenues = 0;
            for (int k = 0; k < hauteurs.Length; k++)
                if (hauteurs[k] > 0f) tenues++;
            // Radius of a disk with the same area as the held cells. Example: 197 held cells of
            // 0.05625 u give √(197/π) ≈ 7.92 cells ≈ 0.445 u.
            coiffe = Mathf.Sqrt(tenues / Mathf.PI) * cellule;

            // When aLAxe is −∞ the ceiling is −∞ as well, and every sampled fine cell over a held
            // coarse cell counts.
            float plafond = aLAxe + hauteur;
            float celluleFine = cellule / Finesse;
            float loin = 0f;
            for (int fz = 0; fz < coteFin; fz++)
            {
                int cz = Mathf.RoundToInt((fz - demiFin) / (float)Finesse) + demi;
                if (cz < 0 || cz >= cote) continue;
                for (int fx = 0; fx < coteFin; fx++)
                {
                    // A fine cell counts only if it rises above the ceiling and its coarse cell is
                    // held. Its distance is measured horizontally from the apex.
                    if (!(fin[fz * coteFin + fx] > plafond)) continue;
                    int cx = Mathf.RoundToInt((fx - demiFin) / (float)Finesse) + demi;
                    if (cx < 0 || cx >= cote || !(hauteurs[cz * cote + cx] > 0f)) continue;
                    float px = (fx - demiFin) * celluleFine;
                    float pz = (fz - demiFin) * celluleFine;
                    float d2 = px * px + pz * pz;
                    if (d2 > loin) loin = d2;
                }
            }
            depassement = Mathf.Sqrt(loin);
        }
    }

    /// <summary>
    /// Holder for the stepped pass's result; it stays null until the pass finishes a surface.
    /// </summary>
    internal sealed class SurfaceMesuree
    {
        public SurfacePorteuse surface;
    }

    /// <summary>
    /// Raw-map cell size in fitRadius units: 0.02 u at fitRadius 1.
    /// </summary>
    public const float CelluleDeLaCarteBrute = 0.02f;

    /// <summary>
    /// Grid of absolute heights anchored at corner (x0, z0); a cell with no sample stays −∞ and
    /// reads as a miss.
    /// </summary>
    public sealed class CarteBrute
    {
        private readonly float x0, z0, cellule;
        private readonly int cote;
        private readonly float[] hauteurs;

        internal CarteBrute(float x0, float z0, float cellule, int cote, float[] hauteurs)
        { this.x0 = x0; this.z0 = z0; this.cellule = cellule; this.cote = cote; this.hauteurs = hauteurs; }

        public bool TryHauteur(float x, float z, out float h)
        {
            int ix = Mathf.FloorToInt((x - x0) / cellule), iz = Mathf.FloorToInt((z - z0) / cellule);
            if (ix < 0 || iz < 0 || ix >= cote || iz >= cote) { h = float.NegativeInfinity; return false; }
            h = hauteurs[iz * cote + ix];
            return !float.IsNegativeInfinity(h);
        }

        internal void Exporter(out float x0Rendu, out float z0Rendu, out float celluleRendue,
            out int coteRendu, out float[] hauteursRendues)
        {
            x0Rendu = x0;
            z0Rendu = z0;
            celluleRendue = cellule;
            coteRendu = cote;
            hauteursRendues = hauteurs;
        }
    }

    /// <summary>
    /// Holder for a map result; tracee is true only when the map was traced rather than found in
    /// the cache.
    /// </summary>
    private sealed class CarteMesuree
    {
        public CarteBrute carte;
        public bool tracee;
    }
}
