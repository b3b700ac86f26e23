using UnityEngine;

/// <summary>
/// Posée sur un effet de base : reporte la couleur de départ du système principal sur ses
/// sous-systèmes, pour que tout l'effet prenne la teinte du joueur.
/// </summary>
public class TeinteDEffetDeBase : MonoBehaviour
{
	public ParticleSystem[] sousSystemes;

	public void Appliquer()
	{
		ParticleSystem principal = GetComponent<ParticleSystem>();
		if (principal == null || sousSystemes == null)
		{
			return;
		}
		ParticleSystem.MinMaxGradient teinte = principal.main.startColor;
		for (int i = 0; i < sousSystemes.Length; i++)
		{
			if (sousSystemes[i] != null && sousSystemes[i] != principal)
			{
				ParticleSystem.MainModule main = sousSystemes[i].main;
				main.startColor = teinte;
			}
		}
	}
}
