/*
 * Recycled impact effect. Play tints each particle system's start colour and restarts the timer;
 * Update then manually simulates the first system by real elapsed time for duration seconds and
 * finally recycles the object.
 */
using UnityEngine;

public class ImpactLine : MonoBehaviour
{
    public ParticleSystem[] particles;
    public float startWidth;
    public float finishWidth;
    public float duration;

    private float timer;

    private Vector3 scale;

    private double lastTime;

    public void Play(Color startColor)
    {
        lastTime = Time.realtimeSinceStartup;

        timer = 0;
        for (int i = 0; i < particles.Length; i++)
        {
            var main = particles[i].main;
            main.startColor = startColor;
        }
    }

    void Update()
    {
        if (timer < duration)
        {
            timer += Time.unscaledDeltaTime;

            var dt = Time.realtimeSinceStartup - (float)lastTime;
            // Advances by measured real time without restarting, independent of time scale; the
            // other systems in the array are only recoloured.
            particles[0].Simulate(dt, true, false);
            lastTime = Time.realtimeSinceStartup;
        }
        else
        {
            gameObject.Recycle();
        }
    }
}
