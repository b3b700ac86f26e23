/*
 * Colours and fires ricochet particles scaled by strength, and recycles the object once lifetime
 * seconds pass after the latest Emit.
 */
using UnityEngine;

/// <summary>
/// VFX that plays on the obstacles when discs ricochete off of them
/// </summary>
public class VFXRico : MonoBehaviour
{
    [Tooltip("Order of particle systems: regular, spark, explosion")]
    public ParticleSystem[] particles;

    int numParticles;
    public float lifetime;
    float timer;

    /// <summary>
    /// Changes color and emits particle according to strength of disc when ricochets
    /// </summary>
    public void Emit(Color color, float strength)
    {
        timer = 0;
        var col = color;

        var main = particles[0].main;
        main.startColor = col;

        // Sparks appear from strength 20; their count eases from 0 up to 12 as strength nears 90.
        if (strength >= 20)
        {
            main = particles[1].main;
            main.startColor = col;
            var emission = particles[1].emission;
            particles[1].Emit(Mathf.RoundToInt(Mathf.Lerp(0f, 12f, Easing.EaseIn(Mathf.Clamp01(strength / 90f)))));
        }

        // Alpha drops by 1 - strength/90, clamped, so strength 45 removes 0.5 alpha and 90 or more
        // keeps it whole.
        col -= new Color(0, 0, 0, 1 - Mathf.Clamp01(strength / 90f));

        // particles needs at least three entries, since index 2 is touched on every call.
        if (strength >= 90)
        {
            particles[2].gameObject.SetActive(true);
            main = particles[2].main;
            main.startColor = col;
        }
        else
        {
            particles[2].gameObject.SetActive(false);
        }

        main = particles[0].main;
        main.startColor = color - new Color(0, 0, 0, 1 - Mathf.Clamp01(strength / 90f));
        particles[0].Play();
    }

    private void Update()
    {
        if (timer < lifetime)
        {
            timer += Time.deltaTime;
        }
        else
        {
            gameObject.Recycle();
        }
    }
}
