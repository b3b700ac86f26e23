/*
 * Easing curves that map progress t, normally 0 to 1, to an eased value. Most return exactly 0 at
 * t = 0 and 1 at t = 1, and the elastic curves overshoot in between.
 */
using UnityEngine;

public static class Easing
{
	public static float SmoothInOut(float t)
	{
		// Smoothstep has zero slope at both ends; t = 0.5 gives 0.25 * 2 = 0.5.
		return t * t * (3f - 2f * t);
	}

	public static float SmoothOutIn(float t)
	{
		// Mirror of smoothstep about y = t, computed as 2t minus smoothstep; t = 0.25 gives 0.25 +
		// (0.25 - 0.15625) = 0.34375.
		return t + (t - t * t * (3f - 2f * t));
	}

	public static float SubtleOutIn(float t)
	{
		// Blends 71.5% linear with 28.5% smoothstep; the weights sum to 1, so the endpoints stay
		// at 0 and 1.
		return (t * 7.15f + SmoothInOut(t) * 2.85f) * 0.1f;
	}

	public static float EaseIn(float t)
	{
		return 1f - Mathf.Cos(Mathf.PI / 2f * t);
	}

	public static float EaseOut(float t)
	{
		return Mathf.Sin(Mathf.PI / 2f * t);
	}

	public static float EaseInOut(float t)
	{
		return 0.5f * (1f - Mathf.Cos(Mathf.PI * t));
	}

	public static float SineInOut(float t)
	{
		return (0f - Mathf.Cos(Mathf.PI * t)) / 2f + 0.5f;
	}

	public static float CubicIn(float t)
	{
		return t * t * t;
	}

	public static float CubicOut(float t)
	{
		// Shifts t into -1..0 so the cube rises to 0, and adding 1 lands it at 1.
		t -= 1f;
		return 1f + t * t * t;
	}

	public static float CubicInOut(float t)
	{
		// Doubling t gives each half a full cubic scaled by 0.5; the second half is shifted to
		// -1..0 and lifted by 2, so t = 1 gives 0.5 * (0 + 2) = 1.
		t *= 2f;
		if (t < 1f)
		{
			return 0.5f * t * t * t;
		}
		t -= 2f;
		return 0.5f * (t * t * t + 2f);
	}

	public static float QuartIn(float t)
	{
		return t * t * t * t;
	}

	public static float QuartOut(float t)
	{
		t -= 1f;
		return 1f - t * t * t * t;
	}

	public static float QuartInOut(float t)
	{
		t *= 2f;
		if (t < 1f)
		{
			return 0.5f * t * t * t;
		}
		t -= 2f;
		return 0.5f * (t * t * t + 2f);
	}

	public static float ExpoIn(float t)
	{
		// 1024^(t-1) equals 2^(10(t-1)), which is still 1/1024 at t = 0, so an exact 0 is returned
		// there.
		if (t == 0f)
		{
			return 0f;
		}
		return Mathf.Pow(1024f, t - 1f);
	}

	public static float ExpoOut(float t)
	{
		// Without this branch t = 1 would give 1 - 1/1024 rather than exactly 1.
		if (t == 1f)
		{
			return 1f;
		}
		return 1f - Mathf.Pow(2f, -10f * t);
	}

	public static float ExpoInOut(float t)
	{
		if (t == 0f)
		{
			return 0f;
		}
		if (t == 1f)
		{
			return 1f;
		}
		t *= 2f;
		if (t < 1f)
		{
			return 0.5f * Mathf.Pow(1024f, t - 1f);
		}
		return 0.5f * (0f - Mathf.Pow(2f, -10f * (t - 1f)) + 2f);
	}

	public static float CircIn(float t)
	{
		// Quarter circle; for t outside -1..1 the square root gets a negative argument and
		// Mathf.Sqrt returns NaN.
		return 1f - Mathf.Sqrt(1f - t * t);
	}

	public static float CircOut(float t)
	{
		t -= 1f;
		return Mathf.Sqrt(1f - t * t);
	}

	public static float CircInOut(float t)
	{
		t *= 2f;
		if (t < 1f)
		{
			return -0.5f * (Mathf.Sqrt(1f - t * t) - 1f);
		}
		t -= 2f;
		return 0.5f * (Mathf.Sqrt(1f - t * t) + 1f);
	}

	public static float ElasticIn(float t)
	{
		if (t == 0f)
		{
			return 0f;
		}
		if (t == 1f)
		{
			return 1f;
		}
		float num = 0f;
		float num2 = 2f;
		float num3 = 10f;
		t -= 1f;
		return (num - Mathf.Pow(num2, num3 * t)) * Mathf.Sin((t - 0.1f) * Mathf.PI * 2f / 0.4f);
	}

	public static float ElasticOut(float t)
	{
		if (t == 0f)
		{
			return 0f;
		}
		if (t == 1f)
		{
			return 1f;
		}
		// Sine with period 0.3 whose amplitude 2^(-10t) decays, so the result swings above and
		// below 1 before settling there.
		return Mathf.Pow(2f, -10f * t) * Mathf.Sin((t - 0.075f) * Mathf.PI * 2f / 0.3f) + 1f;
	}

	public static float ElasticInOut(float t)
	{
		t *= 2f;
		if (t < 1f)
		{
			float num = -0.5f;
			float num2 = 2f;
			float num3 = 10f;
			t -= 1f;
			return num * Mathf.Pow(num2, num3 * t) * Mathf.Sin((t - 0.1f) * Mathf.PI * 2f / 0.4f);
		}
		float num4 = 2f;
		float num5 = -10f;
		t -= 1f;
		return Mathf.Pow(num4, num5 * t) * Mathf.Sin((t - 0.1f) * Mathf.PI * 2f / 0.4f) * 0.5f + 1f;
	}
}
