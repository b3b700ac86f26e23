using UnityEngine;

/// <summary>
/// The cloud volume of a rooftop level: while it is enabled, its camera renders with its own
/// atmosphere palette (RooftopAtmosphereRenderScope sets and restores the shader globals).
/// </summary>
public class Rooftop5CloudVolume : MonoBehaviour
{
	public struct AtmospherePalette
	{
		public Color key;
		public Color ambient;
		public Color lit;
		public Color shade;
		public Color haze;
	}

	public Camera atmosphereCamera;
	public Color keyColor = Color.white;
	public Color ambientColor = Color.gray;
	public Color litColor = Color.white;
	public Color shadeColor = Color.gray;
	public Color hazeColor = Color.white;

	void OnEnable()
	{
		RooftopAtmosphereRenderScope.Register(this);
	}

	void OnDisable()
	{
		RooftopAtmosphereRenderScope.Unregister(this);
	}

	public bool OwnsAtmosphereCamera(Camera camera)
	{
		return camera != null && camera == atmosphereCamera;
	}

	public bool TryGetAtmospherePalette(out AtmospherePalette palette)
	{
		palette = new AtmospherePalette
		{
			key = keyColor,
			ambient = ambientColor,
			lit = litColor,
			shade = shadeColor,
			haze = hazeColor
		};
		return isActiveAndEnabled;
	}
}
