/*
 * Writes the chosen event name into Level on Awake, then on clients shapes the velocity parameter
 * of Level's running ambience instance in each LateUpdate. Age restarts whenever that instance
 * changes or is invalid, so each fresh loop fades in linearly over fadeInSeconds. A sine gust then
 * lowers the level by up to gustAmount.
 */
using UnityEngine;
using FMOD.Studio;

/// <summary>
/// Sustained rooftop bed through the ordinary ambience route: Level owns the
/// FMOD loop, and this script selects the event and drives its
/// <c>velocity</c> parameter with a fade-in and slow gusts.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Level))]
public sealed class RooftopWindAmbience : MonoBehaviour
{
    [Tooltip("Looping FMOD-shim event, selected when the map loads. Clouds is the wind bed with a quiet rain layer.")]
    public string windEvent = "event:/atmos/clouds";

    [Range(0f, 1f), Tooltip("Per-map gain, multiplied by the player's SFX volume. Zero mutes wind.")]
    public float volume = 0.16f;

    [Min(0f), Tooltip("Seconds to ease in when Level starts a fresh ambience loop.")]
    public float fadeInSeconds = 2f;

    [Range(0f, 0.5f), Tooltip("Slow variation below the chosen maximum volume; zero is steady wind.")]
    public float gustAmount = 0.12f;

    [Min(1f)]
    public float gustPeriod = 17f;

    Level owner;
    EventInstance observed;
    float age;

    void Awake()
    {
        owner = GetComponent<Level>();
        // This runs in Awake, before any Start, so the event name is in Level before other
        // scripts' Start methods run.
        owner.ambientSound = windEvent;
    }

    void OnEnable() => age = 0f;

    void LateUpdate()
    {
        if (NetMode.IsServer || owner == null) return;
        EventInstance current = owner.ambientSoundInstance;
        if (!current.isValid()) { age = 0f; return; }
        // The handle is compared by value, so a newly started loop resets age and fades in again.
        if (!current.Equals(observed)) { observed = current; age = 0f; }
        // Capped at 0.1 s per frame so that a hitch cannot skip most of the fade.
        age += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        float appear = fadeInSeconds > 0f ? Mathf.Clamp01(age / fadeInSeconds) : 1f;
        // With gustAmount 0.12 the factor swings between 1 and 0.88 once every gustPeriod seconds,
        // which is 17 by default.
        float gust = 1f - Mathf.Clamp01(gustAmount)
                         * (0.5f + 0.5f * Mathf.Sin(age * (Mathf.PI * 2f / Mathf.Max(1f, gustPeriod))));
        current.setParameterByName("velocity", Mathf.Clamp01(volume) * appear * gust, false);
    }

    void OnDisable()
    {
        // Leaves the loop running but silent by setting velocity to zero.
        if (owner != null && owner.ambientSoundInstance.isValid())
            owner.ambientSoundInstance.setParameterByName("velocity", 0f, false);
    }
}
