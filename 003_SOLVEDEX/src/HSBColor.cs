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

	public HSBColor(float h, float s, float b, float a = 1f)
	{
		this.h = h;
		this.s = s;
		this.b = b;
		this.a = a;
	}

	public static HSBColor FromColor(Color color)
	{
		float max = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
		float min = Mathf.Min(color.r, Mathf.Min(color.g, color.b));
		float delta = max - min;
		HSBColor result = new HSBColor(0f, 0f, max, color.a);
		if (max > 0f)
		{
			result.s = delta / max;
		}
		if (delta > 0f)
		{
			float hue;
			if (max == color.r)
			{
				hue = (color.g - color.b) / delta;
			}
			else if (max == color.g)
			{
				hue = 2f + (color.b - color.r) / delta;
			}
			else
			{
				hue = 4f + (color.r - color.g) / delta;
			}
			hue /= 6f;
			if (hue < 0f)
			{
				hue += 1f;
			}
			result.h = hue;
		}
		return result;
	}

	/// <summary>
	/// Saturation and brightness are clamped to 0..1; the hue wraps around.
	/// </summary>
	public static Color ToColor(HSBColor hsb)
	{
		float s = Mathf.Clamp01(hsb.s);
		float v = Mathf.Clamp01(hsb.b);
		float h = Mathf.Repeat(hsb.h, 1f) * 6f;
		int sector = Mathf.FloorToInt(h) % 6;
		float f = h - Mathf.Floor(h);
		float p = v * (1f - s);
		float q = v * (1f - s * f);
		float t = v * (1f - s * (1f - f));
		switch (sector)
		{
			case 0: return new Color(v, t, p, hsb.a);
			case 1: return new Color(q, v, p, hsb.a);
			case 2: return new Color(p, v, t, hsb.a);
			case 3: return new Color(p, q, v, hsb.a);
			case 4: return new Color(t, p, v, hsb.a);
			default: return new Color(v, p, q, hsb.a);
		}
	}

	public Color ToColor()
	{
		return ToColor(this);
	}
}
