/*
 * Builds a per-creature set of four colours from a palette byte and a random generator. Every
 * colour is chosen in HSV and turned into bytes by HsvToColor32. Belly, accent and extremity hues
 * are all derived from the one base hue, so a single palette byte gives related colours. The
 * random values are drawn in a fixed order, so the same generator state and palette byte always
 * give the same palette.
 */
using UnityEngine;

/// <summary>Palette de chaque individu : derivee d'un indice genetique et du generateur fourni.</summary>
public struct CreaturePalette
{
    public Color32 baseColor;
    public Color32 bellyColor;
    public Color32 accentColor;
    public Color32 extremityColor;

    public static CreaturePalette Derive(SplitMix64 rng, byte paletteId)
    {
        // The palette byte picks the centre of one of 256 equal hue slots, for example 0 gives
        // 0.5/256 ≈ 0.002, and then jitters it by up to ±0.035. Wrap01 keeps a negative result on
        // the hue circle.
        float hueFamily = Wrap01((paletteId + 0.5f) / 256f + rng.Range(-0.035f, 0.035f));
        float saturation = rng.Range(0.38f, 0.58f);
        float value = rng.Range(0.80f, 0.96f);
        float bellyHue = Wrap01(hueFamily + rng.Range(-0.02f, 0.05f));
        float bellySat = saturation * rng.Range(0.22f, 0.38f);
        float bellyVal = Mathf.Min(1f, value + rng.Range(0.06f, 0.16f));
        float accentForward = rng.Range(0.30f, 0.60f);
        // The accent starts on the opposite hue and moves 30–60% of the shortest way toward hue
        // 0.06.
        float accentHue = LerpHueShortest(Wrap01(hueFamily + 0.5f), 0.06f, accentForward);
        float accentSat = rng.Range(0.45f, 0.70f);
        float accentVal = rng.Range(0.50f, 0.95f);
        float extremityScale = rng.Range(0.50f, 0.62f);
        // Keeps the accent at least 0.28 apart in value from the base. For example, value 0.85 and
        // accent 0.70 differ by 0.15, so the accent becomes max(0.32, 0.51) = 0.51.
        if (Mathf.Abs(accentVal - value) < 0.28f)
        {
            accentVal = value >= 0.62f ? Mathf.Max(0.32f, value - 0.34f) : Mathf.Min(1f, value + 0.34f);
        }

        return new CreaturePalette
        {
            baseColor = HsvToColor32(hueFamily, saturation, value, 255),
            bellyColor = HsvToColor32(bellyHue, bellySat, bellyVal, 0),
            accentColor = HsvToColor32(accentHue, accentSat, accentVal, 0),
            extremityColor = HsvToColor32(hueFamily, Mathf.Min(1f, saturation * 1.15f), value * extremityScale, 0),
        };
    }

    public static float Wrap01(float h)
    {
        // Keeps only the fractional part, so -0.1 becomes 0.9 and 1.25 becomes 0.25.
        return h - Mathf.Floor(h);
    }

    public static float LerpHueShortest(float from, float to, float t)
    {
        float delta = to - from;
        // Moves delta into [-0.5, 0.5) so the blend goes the short way round. For example, from
        // 0.9 to 0.06 gives delta -0.84, which becomes 0.16, and t = 0.5 then gives 0.98.
        delta -= Mathf.Floor(delta + 0.5f);
        return Wrap01(from + delta * t);
    }

    public static Color32 HsvToColor32(float h, float s, float v, byte alpha)
    {
        h = Wrap01(h);
        s = Mathf.Clamp01(s);
        v = Mathf.Clamp01(v);
        float hSix = h * 6f;
        // A hue just below 1 can round to exactly 6 when multiplied by 6, so the sector is capped
        // at 5.
        int sector = (int)hSix;
        if (sector > 5)
        {
            sector = 5;
        }
        float f = hSix - sector;
        float p = v * (1f - s);
        float q = v * (1f - s * f);
        float t = v * (1f - s * (1f - f));
        float r, g, b;
        switch (sector)
        {
            case 0: r = v; g = t; b = p; break;
            case 1: r = q; g = v; b = p; break;
            case 2: r = p; g = v; b = t; break;
            case 3: r = p; g = q; b = v; break;
            case 4: r = t; g = p; b = v; break;
            default: r = v; g = p; b = q; break;
        }
        return new Color32(FloatToByte(r), FloatToByte(g), FloatToByte(b), alpha);
    }

    private static byte FloatToByte(float value)
    {
        return (byte)Mathf.Clamp(Mathf.RoundToInt(value * 255f), 0, 255);
    }
}
