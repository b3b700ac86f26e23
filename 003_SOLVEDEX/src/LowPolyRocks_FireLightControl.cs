/*
 * Makes a Light flicker: Start picks a random noise row, and Update samples it along Time.time and
 * blends between minIntensity and maxIntensity.
 */
using UnityEngine;

public class LowPolyRocks_FireLightControl : MonoBehaviour
{
    [Range(0.0f, 8.0f)]
    public float minIntensity = 1.5f;
    [Range(0.0f, 8.0f)]
    public float maxIntensity = 2.5f;

    private Light fireLight;
    private float randomValue;

    void Start()
    {
        fireLight = GetComponent<Light>();
        // A separate random row per instance keeps several fire lights from flickering in step.
        randomValue = Random.Range(0.0f, 65000);
    }

    void Update()
    {
        var noise = Mathf.PerlinNoise(randomValue, Time.time);
        fireLight.intensity = Mathf.Lerp(minIntensity, maxIntensity, noise);
    }

}
