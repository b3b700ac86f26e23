using UnityEngine;

/// <summary>
/// A colour as hue, saturation, brightness and alpha, each from 0 to 1.
/// </summary>
[System.Serializable]
public struct HSBColor
{
    public float h;
    public float s;
    public float b;
    public float a;

    public HSBColor(float h, float s, float b, float a)
    {
        this.h = h;
        this.s = s;
        this.b = b;
        this.a = a;
    }

    public static HSBColor FromColor(Color color)
    {
        HSBColor ret = new HSBColor(0f, 0f, 0f, color.a);

        float r = color.r;
        float g = color.g;
        float bl = color.b;

        float max = Mathf.Max(r, Mathf.Max(g, bl));
        if (max <= 0)
        {
            return ret;
        }

        float min = Mathf.Min(r, Mathf.Min(g, bl));
        float dif = max - min;

        if (max > min)
        {
            if (g == max)
            {
                ret.h = (bl - r) / dif * 60f + 120f;
            }
            else if (bl == max)
            {
                ret.h = (r - g) / dif * 60f + 240f;
            }
            else if (bl > g)
            {
                ret.h = (g - bl) / dif * 60f + 360f;
            }
            else
            {
                ret.h = (g - bl) / dif * 60f;
            }
            if (ret.h < 0)
            {
                ret.h = ret.h + 360f;
            }
        }
        else
        {
            ret.h = 0;
        }

        ret.h *= 1f / 360f;
        ret.s = (dif / max) * 1f;
        ret.b = max;

        return ret;
    }

    public static Color ToColor(HSBColor hsbColor)
    {
        float r = hsbColor.b;
        float g = hsbColor.b;
        float bl = hsbColor.b;
        if (hsbColor.s != 0)
        {
            float max = hsbColor.b;
            float dif = hsbColor.b * hsbColor.s;
            float min = hsbColor.b - dif;

            float h = hsbColor.h * 360f;

            if (h < 60f)
            {
                r = max;
                g = h * dif / 60f + min;
                bl = min;
            }
            else if (h < 120f)
            {
                r = -(h - 120f) * dif / 60f + min;
                g = max;
                bl = min;
            }
            else if (h < 180f)
            {
                r = min;
                g = max;
                bl = (h - 120f) * dif / 60f + min;
            }
            else if (h < 240f)
            {
                r = min;
                g = -(h - 240f) * dif / 60f + min;
                bl = max;
            }
            else if (h < 300f)
            {
                r = (h - 240f) * dif / 60f + min;
                g = min;
                bl = max;
            }
            else if (h <= 360f)
            {
                r = max;
                g = min;
                bl = -(h - 360f) * dif / 60 + min;
            }
            else
            {
                r = 0;
                g = 0;
                bl = 0;
            }
        }

        return new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(bl), hsbColor.a);
    }

    public Color ToColor()
    {
        return ToColor(this);
    }
}
