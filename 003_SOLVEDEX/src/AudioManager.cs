/*
 * Client-side FMOD audio hub: playback methods return at once on a server, handing back
 * invalidInstance where a handle is expected. Start creates and starts four snapshots, then
 * applies the saved SFX and music volumes, music filter 0 and time scale 1. One-shots are created,
 * started and released at once, while loops go back to the caller, who ends them with StopLooping.
 * Menu and gameplay music live in fields, each start stopping the other, and the gameplay track is
 * picked day or night from the level. PlaySting and Update hold a global sting parameter at 1 for
 * a short window.
 */
using System.Collections.Generic;
using UnityEngine;
using FMOD.Studio;
using FMODUnity;

public class AudioManager : Singleton<AudioManager>
{
    /// <summary>
    /// Per-event state for PlayOneShotCounter: how many plays came within cooldown of the one
    /// before. The cooldown is fixed by the first call for an event; later cooldown arguments are
    /// ignored.
    /// </summary>
    private class SoundCounter
    {
        public int count;
        public float timeLastPlayed;
        public float cooldown;

        public SoundCounter(float cooldown)
        {
            this.timeLastPlayed = Singleton<TimeKeeper>.Instance.CurrentTime;
            this.cooldown = cooldown;
        }
    }

    public enum GameplayMusicState { Match, RoundEnd }

    public Transform listener;
    /// <summary>
    /// Never assigned, so it stays a default handle; it is returned where no real instance is made,
    /// so callers can test isValid.
    /// </summary>
    private EventInstance invalidInstance;

    // Snapshot instances later used when setting global volumes
    private EventInstance sfxBusVolumeSnapshot;
    private EventInstance musicBusVolumeSnapshot;
    private EventInstance musicFilterSnapshot;
    private EventInstance timeScaleSnapshot;

    public EventInstance menuMusic;
    public EventInstance gameplayMusic;

    /// <summary>
    /// Holds at most one entry, the time of the latest PlaySting request; Update clears it once the
    /// window ends.
    /// </summary>
    [SerializeField] private List<float> stingRequestsTimestamps = new List<float>(1);
    private static float stingRequestDuration = 0.2f;

    private Dictionary<string, SoundCounter> soundEventCounters = new Dictionary<string, SoundCounter>();
    private string gameplayMusicEvent;
    private bool someoneHasWonThisMatch;

    void Start()
    {
        if (NetMode.IsServer) return;

        // Create and start global volume snapshots
        sfxBusVolumeSnapshot = RuntimeManager.CreateInstance("snapshot:/SFXVolume");
        sfxBusVolumeSnapshot.start();
        // Each Set call follows its start because the setters skip an invalid snapshot; on a
        // server none are created, so they stay invalid.
        SetSFXBusVolume(Singleton<SettingsManager>.Instance.GameOptions.sfxVolume);

        musicBusVolumeSnapshot = RuntimeManager.CreateInstance("snapshot:/MusicVolume");
        musicBusVolumeSnapshot.start();
        SetMusicBusVolume(Singleton<SettingsManager>.Instance.GameOptions.musicVolume);

        musicFilterSnapshot = RuntimeManager.CreateInstance("snapshot:/MusicFilter");
        musicFilterSnapshot.start();
        SetMusicFilter(0f);

        timeScaleSnapshot = RuntimeManager.CreateInstance("snapshot:/TimeScale");
        timeScaleSnapshot.start();
        SetTimeScale(1f);
    }

    void Update()
    {
        if (NetMode.IsServer) return;

        // Example: a sting requested at unscaled time 10.0 keeps "sting" at 1 until 10.2. On the
        // first frame after that, the list empties and it drops to 0, and Update then does nothing
        // until the next request.
        if (this.stingRequestsTimestamps.Count > 0)
        {
            if (Singleton<TimeKeeper>.Instance.TimeSinceUnscaled(this.stingRequestsTimestamps[0]) <= AudioManager.stingRequestDuration)
            {
                RuntimeManager.StudioSystem.setParameterByName("sting", 1f);
            }
            else
            {
                this.stingRequestsTimestamps.Clear();
                RuntimeManager.StudioSystem.setParameterByName("sting", 0f);
            }
        }
    }

    public void SetMusicBusVolume(float value)
    {
        if (this.musicBusVolumeSnapshot.isValid())
        {
            // A muted music setting forces 0 whatever value is passed; MusicIsMuted is false when
            // no SettingsManager exists.
            this.musicBusVolumeSnapshot.setParameterByName("musicBusVolume", MusicIsMuted() ? 0f : value);
        }
    }

    private static bool MusicIsMuted()
    {
        return Singleton<SettingsManager>.InstanceExists && Singleton<SettingsManager>.Instance.MusicMuted;
    }

    public void SetSFXBusVolume(float value)
    {
        if (this.sfxBusVolumeSnapshot.isValid())
        {
            this.sfxBusVolumeSnapshot.setParameterByName("sfxBusVolume", value);
        }
    }

    public void SetMusicFilter(float value)
    {
        if (this.musicFilterSnapshot.isValid())
        {
            this.musicFilterSnapshot.setParameterByName("musicFilter", value);
        }
    }

    public void PlayOneShotAttached(string eventName, GameObject go)
    {
        if (NetMode.IsServer) return;
        RuntimeManager.PlayOneShotAttached(eventName, go);
    }

    public void PlayOneShotAt(string eventName, Vector3 pos)
    {
        if (NetMode.IsServer) return;
        RuntimeManager.PlayOneShot(eventName, pos);
    }

    /// <summary>
    /// Releasing right after start lets FMOD free the instance once it finishes, so the returned
    /// handle may later stop being valid. An invalid instance is returned without being started.
    /// </summary>
    public EventInstance PlayOneShot(string eventName)
    {
        if (NetMode.IsServer) return invalidInstance;
        EventInstance eventInstance = RuntimeManager.CreateInstance(eventName);

        if (eventInstance.isValid())
        {
            eventInstance.start();
            eventInstance.release();
        }

        return eventInstance;
    }

    /// <summary>
    /// The caller owns the started loop and must pass it to StopLooping to stop and release it.
    /// </summary>
    public EventInstance PlayLooping(string eventName, Transform tf = null)
    {
        if (NetMode.IsServer) return invalidInstance;
        EventInstance eventInstance = CreateLoop(eventName, tf);
        eventInstance.start();

        return eventInstance;
    }

    /// <summary>
    /// Creates the instance without starting it. With a transform, the instance gets that
    /// transform's 3D position and is attached so it follows it; without one, no 3D attributes are
    /// set. Empty names log a warning and return invalidInstance.
    /// </summary>
    public EventInstance CreateLoop(string eventName, Transform tf = null)
    {
        if (NetMode.IsServer) return invalidInstance;
        if (string.IsNullOrEmpty(eventName))
        {
            Debug.LogWarning(eventName + " is null or empty!");
            return invalidInstance;
        }

        EventInstance loopInstance = RuntimeManager.CreateInstance(eventName);

        if (loopInstance.isValid() && tf != null)
        {
            loopInstance.set3DAttributes(RuntimeUtils.To3DAttributes(tf));
        }

        if (tf != null)
        {
            RuntimeManager.AttachInstanceToGameObject(loopInstance, tf, null);
        }

        return loopInstance;
    }

    /// <summary>
    /// Fixed-position variant: 3D attributes are set once and the instance isn't attached to
    /// anything.
    /// </summary>
    public EventInstance CreateLoop(string eventName, Vector3 pos)
    {
        if (NetMode.IsServer) return invalidInstance;
        if (string.IsNullOrEmpty(eventName))
        {
            Debug.LogWarning(eventName + " is null or empty!");
            return invalidInstance;
        }

        EventInstance loopInstance = RuntimeManager.CreateInstance(eventName);

        if (loopInstance.isValid())
        {
            loopInstance.set3DAttributes(RuntimeUtils.To3DAttributes(pos));
        }

        return loopInstance;
    }

    /// <summary>
    /// Invalid handles are ignored, so stopping an already-reset field does nothing; StopMenuMusic
    /// and StopGameplayMusic reset their fields to default afterwards.
    /// </summary>
    public void StopLooping(EventInstance instance, bool allowFadeOut = true)
    {
        if (instance.isValid())
        {
            instance.stop(allowFadeOut ? FMOD.Studio.STOP_MODE.ALLOWFADEOUT : FMOD.Studio.STOP_MODE.IMMEDIATE);
            instance.release();
        }
    }

    /// <summary>
    /// Sets the event's "counter" parameter to the number of back-to-back plays. Example with
    /// cooldown 3: the first call creates the entry with count 0, calls 1 s and 2 s later give 1
    /// and 2, and a call 5 s after that resets to 0. Each call is measured from the previous call,
    /// not from the first.
    /// </summary>
    public void PlayOneShotCounter(string eventName, float cooldown = 3f, Transform tf = null)
    {
        if (NetMode.IsServer) return;

        if (string.IsNullOrEmpty(eventName))
        {
            return;
        }

        EventInstance eventInstance = RuntimeManager.CreateInstance(eventName);

        if (!eventInstance.isValid())
        {
            return;
        }

        if (tf != null)
        {
            eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(tf));
        }

        if (!this.soundEventCounters.ContainsKey(eventName))
        {
            this.soundEventCounters.Add(eventName, new SoundCounter(cooldown));
        }
        else
        {
            if (Singleton<TimeKeeper>.Instance.TimeSinceUnscaled(this.soundEventCounters[eventName].timeLastPlayed) < this.soundEventCounters[eventName].cooldown)
            {
                this.soundEventCounters[eventName].count++;
            }
            else
            {
                this.soundEventCounters[eventName].count = 0;
            }

            this.soundEventCounters[eventName].timeLastPlayed = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
        }

        eventInstance.setParameterByName("counter", this.soundEventCounters[eventName].count);

        eventInstance.start();
        eventInstance.release();
    }

    /// <summary>
    /// Sets the parameter before start so the event begins with that value; the transform only sets
    /// a starting 3D position and isn't attached.
    /// </summary>
    public void PlayOneShotAndSetParameter(string eventName, string parameterName, float value, Transform tf = null)
    {
        if (NetMode.IsServer) return;

        if (string.IsNullOrEmpty(eventName))
        {
            return;
        }

        EventInstance eventInstance = RuntimeManager.CreateInstance(eventName);
        if (eventInstance.isValid())
        {
            eventInstance.setParameterByName(parameterName, value);

            if (tf != null)
            {
                eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(tf));
            }

            eventInstance.start();
            eventInstance.release();
        }
    }

    public void PlayOneShotAndSetParameterAt(string eventName, string parameterName, float value, Vector3 position)
    {
        if (NetMode.IsServer) return;

        if (!string.IsNullOrEmpty(eventName))
        {
            EventInstance eventInstance = RuntimeManager.CreateInstance(eventName);
            if (eventInstance.isValid())
            {
                eventInstance.setParameterByName(parameterName, value);
                eventInstance.set3DAttributes(RuntimeUtils.To3DAttributes(position));
                eventInstance.start();
                eventInstance.release();
            }
        }
    }

    public void SetEventInstanceParameter(EventInstance eventInstance, string name, float value)
    {
        if (!string.IsNullOrEmpty(name) && eventInstance.isValid())
        {
            eventInstance.setParameterByName(name, value);
        }
    }

    /// <summary>
    /// Gameplay music always stops first. Menu music that is already playing is kept, and the
    /// victory flag is then ignored; otherwise a fresh loop starts in musicSection 1 for victory or
    /// 0.
    /// </summary>
    public void PlayMenuMusic(bool victory = false)
    {
        if (NetMode.IsServer) return;

        // Stop previous music
        StopGameplayMusic();

        if (menuMusic.isValid())
        {
            menuMusic.getPlaybackState(out PLAYBACK_STATE playbackState);

            if (playbackState == PLAYBACK_STATE.PLAYING)
            {
                return;
            }
        }

        StopMenuMusic();

        menuMusic = CreateLoop("event:/music/menu");
        menuMusic.setParameterByName("musicSection", victory ? 1 : 0);

        menuMusic.start();
    }

    /// <summary>
    /// Returns the menu loop to musicSection 0 without restarting it, e.g. after
    /// PlayMenuMusic(true) chose 1.
    /// </summary>
    public void ProgressMenuMusic()
    {
        if (menuMusic.isValid())
        {
            menuMusic.setParameterByName("musicSection", 0);
        }
    }

    public void StopMenuMusic()
    {
        StopLooping(menuMusic);
        // Reset to default so isValid is false and PlayMenuMusic creates a new loop next time.
        menuMusic = default;
    }

    public void PlayGameplayMusic()
    {
        if (NetMode.IsServer) return;

        // Stop menu music
        StopMenuMusic();
        StopGameplayMusic();
        // Cleared per match so WinMatch can act once in the new match.
        someoneHasWonThisMatch = false;

        // Day / night pick: the level's own flag, unless an active day/night
        // script on the level takes charge of it.
        StartGameplayMusicForLevel(CurrentMusicLevel());
    }

    private static Level CurrentMusicLevel()
    {
        return Singleton<LevelManager>.InstanceExists ? Singleton<LevelManager>.Instance.level : null;
    }

    /// <summary>
    /// Night is the level's isDarkLevel flag, unless an active SOLVEDEXDayNightMode with
    /// overrideLevelRandomNight supplies IsNight. A null level gives the day track.
    /// </summary>
    internal static string GameplayMusicEventFor(Level level)
    {
        bool isNight = level != null && level.isDarkLevel;
        if (level != null)
        {
            SOLVEDEX.NewDA.SOLVEDEXDayNightMode daySwitch = level.GetComponent<SOLVEDEX.NewDA.SOLVEDEXDayNightMode>();
            if (daySwitch != null && daySwitch.isActiveAndEnabled && daySwitch.overrideLevelRandomNight)
            {
                isNight = daySwitch.IsNight;
            }
        }
        return isNight ? "event:/music/gameplay_night" : "event:/music/gameplay_day";
    }

    private void StartGameplayMusicForLevel(Level level)
    {
        // The stored event name lets RefreshGameplayMusicForLevel tell whether the day/night pick
        // changed.
        gameplayMusicEvent = GameplayMusicEventFor(level);
        gameplayMusic = PlayLooping(gameplayMusicEvent);
        if (gameplayMusic.isValid())
        {
            gameplayMusic.setParameterByName("musicSection", 0);
        }
    }

    // Restarts the gameplay music only when the level's day/night pick now
    // calls for a different track; otherwise the running track is kept.
    internal void RefreshGameplayMusicForLevel(Level level)
    {
        // A null gameplayMusicEvent means StopGameplayMusic ran and nothing is playing, so no
        // music is started here outside a match.
        if (NetMode.IsServer || gameplayMusicEvent == null || gameplayMusicEvent == GameplayMusicEventFor(level))
        {
            return;
        }
        StopGameplayMusic();
        StartGameplayMusicForLevel(level);
    }

    public void GameplayMusicVictory()
    {
        if (NetMode.IsServer) return;

        // musicSection goes from 0 at start to 1 here and to 2 in GameplayMusicEnd.
        gameplayMusic.setParameterByName("musicSection", 1);
    }

    public void GameplayMusicEnd()
    {
        if (NetMode.IsServer) return;

        gameplayMusic.setParameterByName("musicSection", 2);
    }

    public void StopGameplayMusic()
    {
        StopLooping(gameplayMusic);
        gameplayMusic = default;
        // Clearing the event name also keeps RefreshGameplayMusicForLevel from restarting music.
        gameplayMusicEvent = null;
    }
    
    public void PlaySting()
    {
        if (NetMode.IsServer) return;

        // Underlying player count doesn't matter, simply count how many sting calls since last update
        if (this.stingRequestsTimestamps.Count > 0)
        {
            // Repeated calls just move the window's start, keeping the list at one entry.
            this.stingRequestsTimestamps[0] = Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled;
        }
        else
        {
            this.stingRequestsTimestamps.Add(Singleton<TimeKeeper>.Instance.CurrentTimeUnscaled);
        }
    }

    public void SetGameplayMusicState(GameplayMusicState state)
    {
        switch (state)
        {
            case GameplayMusicState.Match:
                // Un-request the round end, then re-apply the level's own
                // day/night pick.
                RefreshGameplayMusicForLevel(CurrentMusicLevel());
                // Runs after the refresh so the value lands on the instance that keeps playing if
                // the track was restarted.
                if (gameplayMusic.isValid()) gameplayMusic.setParameterByName("roundEnd", 0);
                break;

            case GameplayMusicState.RoundEnd:
                if (gameplayMusic.isValid()) gameplayMusic.setParameterByName("roundEnd", 1);
                break;
        }
    }

    public void SetTimeScale(float t)
    {
        if (NetMode.IsServer) return;

        // A global parameter on the Studio system, not on the timeScaleSnapshot instance.
        RuntimeManager.StudioSystem.setParameterByName("timeScale", t);
    }

    public void StopAllWorldSounds()
    {
        if (NetMode.IsServer) return;

        // Only the Diegetic and Atmos SFX buses are stopped, with fade-out; other buses are left
        // alone.
        FMOD.Studio.Bus busDiegetic = RuntimeManager.GetBus("bus:/SFX/Diegetic");
        if (busDiegetic.isValid())
        {
            busDiegetic.stopAllEvents(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        }

        FMOD.Studio.Bus busAtmos = RuntimeManager.GetBus("bus:/SFX/Atmos");
        if (busAtmos.isValid())
        {
            busAtmos.stopAllEvents(FMOD.Studio.STOP_MODE.ALLOWFADEOUT);
        }
    }

    /// <summary>
    /// someoneHasWonThisMatch ensures only the first win per match plays the wipe sound and swaps
    /// to victory menu music.
    /// </summary>
    public void WinMatch()
    {
        if (!this.someoneHasWonThisMatch)
        {
            PlayOneShot("event:/ui/circlewipe_victory");
            StopGameplayMusic();
            PlayMenuMusic(true);
            this.someoneHasWonThisMatch = true;
        }
    }
}
