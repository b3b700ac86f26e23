/*
 * Calls Recycle on this object once its particle system has stopped playing, but only after the
 * object has been enabled.
 */
using UnityEngine;

public class RecycleParticle : MonoBehaviour
{
    ParticleSystem particle;
    bool particleStarted = false;

    void Start()
    {
        particle = GetComponent<ParticleSystem>();
    }

    void OnEnable()
    {
        particleStarted = true;
    }

    void Update()
    {
        if (particle.isPlaying == false && particleStarted)
        {
            particleStarted = false;
            gameObject.Recycle();
        }
    }
}
