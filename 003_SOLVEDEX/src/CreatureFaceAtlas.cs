using UnityEngine;

// =============================================================================
// CreatureFaceAtlas — atlas runtime d'expressions des yeux 2D
// 4 styles d'yeux × 4 états de paupières rasterisés en RGBA32 mipmappé :
//   R = blanc de l'oeil (masqué par les paupières)
//   G = reflet de la pupille
//   B = iris + sourcils
//   A = couverture
//
// Grille 1024×1024 = 4 colonnes × 4 lignes de cellules 256×256.
// Colonne = état de paupières, ligne = style (style 0 en haut).
// =============================================================================
public static class CreatureFaceAtlas
{
    public const int AtlasSize = 1024;
    public const int CellSize = 256;
    public const int Columns = 4; // lid state index = column (0..3)
    public const int Rows = 4;    // face style index = row (top-down)

    // Lid states (column index, horizontal axis).
    public const int LidOpen = 0;
    public const int LidHalf = 1;
    public const int LidClosed = 2;
    public const int LidHappy = 3;

    // Style rows (from top).
    public const int StylePuppy = 0;
    public const int StyleAlmond = 1;
    public const int StyleBead = 2;
    public const int StyleSleepy = 3;

    static Texture2D atlas;

    // Singleton de l'atlas pour toutes les créatures (immuable, ~4 Mo).
    public static Texture2D Get()
    {
        // The atlas is built lazily on first access and shared by every caller; a destroyed
        // texture compares equal to null and gets rebuilt.
        if (atlas == null)
            atlas = Generate();
        return atlas;
    }

    // UV rect (xMin, yMin, xMax-xMin, yMax-yMin) d'une cellule (style, lid).
    // Marge de 3/256 par bord contre le saignement sous filtrage ;
    // v=0 en bas de la texture, donc le style 0 est sur la ligne du haut.
    public static Vector4 CellRect(int style, int lid)
    {
        float texel = 3f / CellSize;
        float w = 1f / Columns;
        float h = 1f / Rows;
        float u = lid * w;
        // Example for style 0: v = 1 - 0.25 = 0.75, the top quarter of the texture.
        float v = 1f - (style + 1) * h; // style 0 = ligne du haut
        // With texel = 3/256, each cell is inset by about 0.0117 of its own size on every side
        // before the width and height are subtracted.
        return new Vector4(u + texel, v + texel, w - 2f * texel, h - 2f * texel);
    }

    // =========================================================================
    // Generation
    // =========================================================================

    static Texture2D Generate()
    {
        // The last argument, linear = false, makes the texture sRGB.
        var tex = new Texture2D(AtlasSize, AtlasSize, TextureFormat.RGBA32, true, false);
        tex.name = "CreatureFaceAtlas";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;

        var px = new Color32[AtlasSize * AtlasSize];
        for (int c = 0; c < Columns; c++)
            for (int r = 0; r < Rows; r++)
                RasterizeCell(px, c, r);

        tex.SetPixels32(px);
        // Apply(true, true) builds mipmaps and then drops the CPU copy, so the pixels can no
        // longer be read or changed afterwards.
        tex.Apply(true, true); // mipmaps calculés, immuable ensuite
        return tex;
    }

    static void RasterizeCell(Color32[] px, int style, int lid)
    {
        int cellOriginX = lid * CellSize;
        // Style 0 goes to the highest Y band because texture rows count from the bottom; this must
        // agree with CellRect's v.
        int cellOriginY = AtlasSize - (style + 1) * CellSize; // style 0 = top row

        // Paramètres du style : rayons de l'oeil, pupille, iris, sourcils, fermeture minimale.
        float width, height, pupilRadius, irisRadius, browThickness, minClosure;
        switch (style)
        {
            case StyleAlmond:
                width = 0.78f; height = 0.62f; pupilRadius = 0.5f; irisRadius = 0.2f; browThickness = 0.1f; minClosure = 0.08f;
                break;
            case StyleBead:
                width = 0.66f; height = 0.7f; pupilRadius = 0.62f; irisRadius = 0.5f; browThickness = 0.06f; minClosure = 0f;
                break;
            case StyleSleepy:
                width = 0.75f; height = 0.66f; pupilRadius = 0.52f; irisRadius = 0.26f; browThickness = 0.12f; minClosure = 0.34f;
                break;
            default:
                width = 0.72f; height = 0.78f; pupilRadius = 0.58f; irisRadius = 0.3f; browThickness = 0.08f; minClosure = 0f;
                break;
        }

        float openness;
        bool happy = lid == LidHappy;
        switch (lid)
        {
            case LidHalf:
                openness = 0.45f;
                break;
            case LidClosed:
                openness = 1f;
                break;
            default:
                openness = 0f;
                break;
        }
        // Le style sleepy garde toujours les paupières en partie fermées.
        float creature = Mathf.Max(openness, minClosure);

        const float texel = 2f / CellSize;

        for (int y = 0; y < CellSize; y++)
            for (int x = 0; x < CellSize; x++)
            {
                // Coordonnées centrées dans [-1, 1].
                float X = ((x + 0.5f) / CellSize) * 2f - 1f;
                float Y = ((y + 0.5f) / CellSize) * 2f - 1f;

                float iris, mouth, anim, alpha;

                if (happy)
                {
                    // Arc seul, sur un fond transparent - pas d'iris/fond.
                    float arc = HappyArc(X, Y);
                    iris = 0f; mouth = 0f; anim = Smooth01(arc, texel); alpha = anim;
                }
                else
                {
                    // Contour de l'oeil : ellipse à rayons distincts (X = latéral, Y = vertical).
                    float surround = Ellipse(X, Y, width, height);
                    float surround01 = Smooth01(-surround, texel);
                    // Paupière du haut (toit) et du bas (plancher) selon la fermeture.
                    float roofY = Mathf.Lerp(height, -height, creature);
                    // The lower lid rises to at most -0.25·height, reached once creature is about
                    // 1.43 and clamped there, so at full closure it only goes 70% of the way.
                    float floorY = Mathf.Lerp(-height, -height * 0.25f, Mathf.Clamp01(creature * 0.7f));
                    float mask = surround01 * Smooth01(roofY - Y, texel * 2f) * Smooth01(Y - floorY, texel * 2f);

                    // Pupille - plus étirée pour le style almond.
                    float pupilX = X / (style == StyleAlmond ? 0.72f : 1f);
                    float pupilR = Mathf.Sqrt(pupilX * pupilX + Y * Y);
                    float pupilDist = pupilRadius;
                    float pupil01 = Smooth01(-(pupilR - pupilDist), texel) * mask;

                    float hlMask = 0f;
                    if (pupil01 > 0.001f)
                    {
                        // radius01 is 0 at the pupil centre and 1 at its edge; the Max guard only
                        // matters if pupilRadius is ever 0.
                        float radius01 = Mathf.Clamp01(pupilR / Mathf.Max(pupilDist, 0.0001f));
                        hlMask = Mathf.Lerp(1f, 0.35f, radius01 * radius01); // plus lumineux au centre
                        hlMask *= Smooth01(-(radius01 - 0.97f) * pupilDist, texel * 1.5f) * 0.9f + 0.1f;
                        // Reflet atténué vers le haut de la pupille.
                        float bottomBias = Mathf.InverseLerp(pupilDist * 0.15f, pupilDist * 0.75f, Y);
                        hlMask *= Mathf.Lerp(1f, 0.55f, bottomBias);
                        hlMask *= pupil01;
                    }

                    // Iris, masqué par les paupières.
                    float mouthX = X / (style == StyleAlmond ? 0.4f : 1f);
                    float mouthR = Mathf.Sqrt(mouthX * mouthX + Y * Y);
                    float iris01 = Smooth01(-(mouthR - irisRadius), texel) * mask;

                    // Sourcils - bande fine alignée au toit.
                    float brow01 = Smooth01(-(Mathf.Abs(Y - roofY) - browThickness), texel)
                                 * Smooth01(-surround + browThickness * 0.5f, texel * 2f);

                    // A fully closed lid leaves only the brow; iris and highlight are dropped so
                    // no sliver of eye shows under the roof.
                    if (creature >= 0.999f)
                    {
                        iris = 0f; mouth = 0f; anim = brow01; alpha = brow01;
                    }
                    else
                    {
                        iris = mask;
                        mouth = hlMask;
                        anim = Mathf.Max(iris01, brow01);
                        alpha = Mathf.Max(mask, brow01);
                    }
                }

                // Rows are written bottom-up from cellOriginY, which matches SetPixels32 order
                // where index 0 is the bottom-left pixel.
                int dst = (cellOriginY + y) * AtlasSize + cellOriginX + x;
                px[dst] = new Color32(
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(iris) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(mouth) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(anim) * 255f),
                    (byte)Mathf.RoundToInt(Mathf.Clamp01(alpha) * 255f));
            }
    }

    // Ellipse à rayons (rx = X, ry = Y) ; retourne la distance signée à l'ellipse.
    static float Ellipse(float x, float y, float rx, float ry)
    {
        float nx = x / rx; float ny = y / ry;
        // Scaling by min(rx, ry) turns the normalised distance into cell units, so Smooth01 widths
        // stay comparable on both axes.
        return (Mathf.Sqrt(nx * nx + ny * ny) - 1f) * Mathf.Min(rx, ry);
    }

    // Arc d'oeil rieur (haut d'un cercle centré sous la cellule).
    static float HappyArc(float x, float y)
    {
        Vector2 c = new Vector2(0f, -0.55f);
        float radius = 1.0f;
        float d = Vector2.Distance(new Vector2(x, y), c);
        float dist = Mathf.Abs(d - radius) - 0.09f;        // anneau de largeur 0.18 centré sur radius
        // The flat cut at y = 0.05 keeps only the upper part of the ring, so the lower half of the
        // circle never shows.
        if (y < 0.05f) dist = Mathf.Max(dist, 0.05f - y);  // coupé sous y = 0.05
        return -dist;
    }

    // Anti-aliasing de 1.5 px : map la distance signée (en unités centrées -1..1)
    // vers [0, 1]. Une distance nulle (bord) → 0.5 ; ±1.5 px-équiv → 0 / 1.
    static float Smooth01(float d, float texel)
    {
        // Example with texel = 2/256: the ramp spans 1.5 × 0.0078 ≈ 0.0117 units, about 1.5 px at
        // 256 px per 2 units.
        return Mathf.Clamp01(d / (texel * 1.5f) + 0.5f);
    }
}
