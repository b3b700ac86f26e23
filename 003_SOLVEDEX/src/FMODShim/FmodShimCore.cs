/*
 * Plays FMOD Studio-style event instances through pooled Unity AudioSource voices, addressed by
 * integer handles, with an optional injected backend standing in for the direct AudioSource and
 * AudioClip calls. A hidden singleton is created on first use. The static entry points resolve a
 * handle to a Voice and forward to instance methods. Each frame, Tick drives every voice's state
 * machine (clip loading, loop re-triggering, layers, section music and fade-out), and
 * ApplyVoiceDsp pushes pan, gain, pitch and lowpass onto every source the voice owns. Snapshot
 * instances have no source: their parameters set bus volumes, the music filter amount or nothing.
 * Sources and layer objects return to pools when a voice stops, and a released voice leaves the
 * handle table once it is silent.
 */
using System;
using System.Collections.Generic;
using FMOD;
using FMOD.Studio;
using UnityEngine;

// Simulation-audio shim: plays FMOD Studio events through pooled
// UnityEngine.AudioSource voices, addressed by integer handles.

namespace FMODShim
{
    internal sealed class FmodShimCore : MonoBehaviour
    {
        /// <summary>
        /// Number of sources created up front in Awake; AcquireSource creates more when the stack
        /// is empty, so this is a starting size, not a limit.
        /// </summary>
        private const int InitialPoolSize = 24;
        /// <summary>
        /// Duration of every fade in this class (voice stop, layer fade-out, section fade and
        /// main-clip fade), used as the divisor of each per-tick step.
        /// </summary>
        private const float FadeOutSeconds = 0.35f;
        /// <summary>
        /// Caps the dt used by each fade step, so a long frame cannot skip most of a fade. With dt
        /// = 0.2 the step is 0.05 / 0.35 ≈ 0.143, so a fade from 1 still takes at least 7 ticks.
        /// </summary>
        private const float MaxFadeStepSeconds = 0.05f;

        // Stereo-pan width: the horizontal offset from the listener that
        // maps to the pan extreme.
        private const float PanWidthUnits = 12f;

        // Distance-gain curve: flat up to AttenStartDistance, then a linear
        // roll-off over AttenRangeUnits that never drops below AttenFloor.
        private const float AttenStartDistance = 10f;
        /// <summary>
        /// Example: at distance 32.5 the gain is 1 - (32.5 - 10) / 45 = 0.5.
        /// </summary>
        private const float AttenRangeUnits = 45f;
        /// <summary>
        /// At distance 50 the curve gives 1 - 40/45 ≈ 0.11, which is clamped up to 0.35, so far
        /// voices never go quieter than this.
        /// </summary>
        private const float AttenFloor = 0.35f;

        // Music-bus lowpass: the cutoff follows a straight lerp from
        // LowPassMaxHz down to LowPassMinHz as the musicFilter snapshot
        // value goes from 0 to 1.
        private const float LowPassMaxHz = 22000f;
        /// <summary>
        /// Example: a musicFilter value of 0.5 gives a cutoff of Lerp(22000, 800, 0.5) = 11400 Hz.
        /// </summary>
        private const float LowPassMinHz = 800f;

        // Volume parameters are authored on a 0..10 scale; the normalized
        // value is squared to give the bus's linear gain.
        private const float VolumeParameterMaximum = 10f;

        /// <summary>
        /// When set, parameter writes that have no audible effect are logged.
        /// </summary>
        internal static bool VerboseLogs;
        /// <summary>
        /// Lazily created singleton. The static entry points treat null as "no shim running".
        /// </summary>
        private static FmodShimCore instance;
        /// <summary>
        /// Set once the application starts quitting, so GetOrCreate no longer spawns a new core
        /// during teardown.
        /// </summary>
        private static bool quitting;

        // Injectable audio output; when null, falls back to direct
        // AudioSource calls (normal game path).
        internal IShimAudioBackend Backend;

        // Named bus tree mirroring FMOD's bus hierarchy.
        private ShimBusTree buses;

        // Event registry: resolves event paths to definitions and clips and
        // keeps the one-time warnings.
        private ShimEventRegistry registry;

        // Script-global float parameters set through GlobalSetParameter.
        private readonly Dictionary<string, float> globalParams = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Handles start at 1 and only grow, so 0 stays free as the invalid handle that Find and
        /// CreateInstance use.
        /// </summary>
        private int nextHandle = 1;

        // Pitch multiplier from the global `timeScale` parameter (clamped to
        // 0.1..3), applied to voices on the diegetic bus.
        private float timeScalePitchMul = 1f;

        // Current value of the `musicFilter` snapshot parameter (0 = unfiltered,
        // 1 = fully lowpassed).
        private float musicFilter01;

        // ---- creation -----------------------------------------------------

        internal static bool IsQuitting { get { return quitting; } }

        // Multiplier applied to the Music bus volume so music sits below SFX.
        internal const float MusicBusMixTrim = 0.2f;

        // Runtime parameter selecting the music section (0 normal, 1 victory, 2 ending).
        internal const string SectionParameter = "musicSection";
        /// <summary>
        /// Section values compared with SectionApplied and LayerVoice.Section. SectionNormal also
        /// marks ordinary armed layers, the ones tied to the main clip.
        /// </summary>
        private const int SectionNormal = 0;
        private const int SectionVictory = 1;
        private const int SectionEnding = 2;

        // Minimum headroom between now and the end of the intro for the loop
        // clip to be scheduled.
        private const double MinScheduleLeadSeconds = 0.1;

        // How far before its scheduled DSP time the next loop source counts as
        // started.
        private const double AdoptToleranceSeconds = 0.05;

        // Resets the statics on every domain reload.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at the start of play mode, so a reference to a core from an earlier session
            // does not survive into the new one.
            instance = null;
            quitting = false;
        }

        private static FmodShimCore GetOrCreate()
        {
            // Lazy singleton. A null return (quitting, or not in play mode) makes the callers
            // return 0 or an error code instead of touching audio.
            if (instance != null) return instance;
            if (quitting || !Application.isPlaying) return null;
            GameObject go = new GameObject("FMODShimCore");
            // Hidden, unsaved and persistent across scene loads. Pooled voice objects are parented
            // under this object, so they share its lifetime.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<FmodShimCore>();
            return instance;
        }

        private void Awake()
        {
            // The bus tree and the registry must exist before any entry point runs, because
            // CreateInstanceInternal and the section code use them right away.
            buses = new ShimBusTree();
            registry = new ShimEventRegistry();
            registry.Load();

            // Pre-populate pool
            for (int i = 0; i < InitialPoolSize; i++)
            {
                // Prefilling the pool means the first voices skip GameObject creation.
                sourcePool.Push(CreatePooledSource());
            }

            // Both handlers are unsubscribed in OnDestroy.
            Application.quitting += OnAppQuitting;

            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigChanged;
        }

        /// <summary>
        /// Two quit hooks set the same flag, so GetOrCreate refuses to recreate the core however
        /// the shutdown arrives.
        /// </summary>
        private void OnAppQuitting() { quitting = true; }

        private void OnApplicationQuit() { quitting = true; }

        private void OnDestroy()
        {
            Application.quitting -= OnAppQuitting;
            AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigChanged;
            // Clears the static only when this object is the current singleton.
            if (instance == this) instance = null;
        }

        /// <summary>
        /// This method and the ones below route each playback, load-state, DSP-clock and
        /// sample-position query through Backend when one is injected, and otherwise call the Unity
        /// API directly. The rest of the class uses only these wrappers for source playback.
        /// </summary>
        private bool SourceIsPlaying(AudioSource source)
        {
            if (Backend != null) return Backend.IsPlaying(source);
            return source.isPlaying;
        }

        private void PlaySource(AudioSource source)
        {
            if (Backend == null) source.Play();
            else Backend.Play(source);
        }

        private void StopSource(AudioSource source)
        {
            if (Backend == null) source.Stop();
            else Backend.Stop(source);
        }

        private void PauseSource(AudioSource source)
        {
            if (Backend == null) source.Pause();
            else Backend.Pause(source);
        }

        private void UnPauseSource(AudioSource source)
        {
            if (Backend == null) source.UnPause();
            else Backend.UnPause(source);
        }

        private AudioDataLoadState LoadStateOf(AudioClip clip)
        {
            if (Backend != null) return Backend.LoadState(clip);
            return clip.loadState;
        }

        private void RequestLoad(AudioClip clip)
        {
            if (Backend == null) clip.LoadAudioData();
            else Backend.LoadAudioData(clip);
        }

        private double DspNow()
        {
            return Backend != null ? Backend.DspTime : AudioSettings.dspTime;
        }

        private int TimeSamplesOf(AudioSource source)
        {
            return Backend != null ? Backend.TimeSamples(source) : source.timeSamples;
        }

        private void PlayScheduledSource(AudioSource source, double dspTime)
        {
            if (Backend == null) source.PlayScheduled(dspTime);
            else Backend.PlayScheduled(source, dspTime);
        }

        // Stops a source and returns it to the pool in pristine state.
        private void RecycleSource(AudioSource source, AudioLowPassFilter lowPass)
        {
            // Resets the source to neutral pan, pitch and volume with no clip, so its next owner
            // starts from defaults. The lowpass component stays on the object, disabled, and
            // ApplyLowPass finds it again with GetComponent.
            StopSource(source);
            source.clip = null;
            source.loop = false;
            source.panStereo = 0f;
            source.pitch = 1f;
            source.volume = 1f;
            if (lowPass != null) lowPass.enabled = false;
            sourcePool.Push(source);
        }

        // ---- control ------------------------------------------------------

        internal bool IsAudible(Voice v)
        {
            // A paused main clip counts as audible, so InstanceRelease does not destroy a voice
            // that is waiting on an ending pause.
            if (v.Source != null && SourceIsPlaying(v.Source)) return true;
            return v.HasLiveLayers || v.MainPaused;
        }

        /// <summary>
        /// Re-arms every event voice whose main source or begun layers should be playing but are
        /// not. Marking them PendingPlay makes Tick replay them once their clip reports Loaded.
        /// </summary>
        internal void OnAudioConfigChanged(bool deviceWasChanged)
        {
            // The loop runs backwards to match the other passes over activeVoices.
            for (int i = activeVoices.Count - 1; i >= 0; i--)
            {
                Voice v = activeVoices[i];
                if (v.Snapshot != SnapshotKind.None) continue;
                if (v.Source == null) continue;

                // A pending scheduled source is cancelled after a device change.
                if (v.NextSource != null) CancelScheduledLoop(v);

                // Only a main clip that was started and is not meant to be silent is re-armed.
                // Ended, paused, already-pending and fading voices are left alone.
                if (v.Started && !v.MainEnded && !v.MainPaused && !v.PendingPlay
                    && !v.Stopping && !SourceIsPlaying(v.Source))
                {
                    AudioClip mainClip = v.Source.clip;
                    if (mainClip != null)
                    {
                        if (LoadStateOf(mainClip) == AudioDataLoadState.Unloaded)
                            mainClip.LoadAudioData();
                        v.PendingPlay = true;
                    }
                }

                if (v.Layers != null && v.Started && !v.Stopping)
                {
                    for (int j = 0; j < v.Layers.Count; j++)
                    {
                        LayerVoice l = v.Layers[j];
                        // Layers still in their delay, already waiting on a load, or without a
                        // source are skipped. TickLayers handles them.
                        if (!l.Begun || l.PendingPlay || l.Source == null) continue;
                        if (SourceIsPlaying(l.Source)) continue;
                        if (l.Clip != null)
                        {
                            if (LoadStateOf(l.Clip) == AudioDataLoadState.Unloaded)
                                l.Clip.LoadAudioData();
                            l.PendingPlay = true;
                        }
                    }
                }
            }
        }

        private void Update()
        {
            Tick(Time.unscaledDeltaTime);
        }

        // Advances voice/layer state machines by dt. Update() calls this every
        // frame.
        internal void Tick(float dt)
        {
            // Listener position, falling back to Camera.main.
            Vector3 listenerPos;
            // Looked up once per tick and shared by every voice. Without a listener, voices get
            // centre pan and full gain.
            bool hasListener = TryGetListenerPosition(out listenerPos);

            // Backwards iteration, because StopNow can destroy a released voice and remove it from
            // activeVoices during the loop.
            for (int i = activeVoices.Count - 1; i >= 0; i--)
            {
                Voice v = activeVoices[i];
                // Snapshot voices have no Source.
                if (v.Snapshot != SnapshotKind.None || v.Source == null) continue;

                // While the clip loads, the rest of the tick (end detection, attach tracking,
                // fade-out) is skipped for this voice.
                if (v.PendingPlay)
                {
                    AudioClip pendingClip = v.Source.clip;
                    if (pendingClip == null || LoadStateOf(pendingClip) == AudioDataLoadState.Failed)
                    {
                        // Failed intro clip: never stall the main loop behind it.
                        if (v.IntroPlaying && v.MainClip != null)
                        {
                            // Skips the intro and goes straight to the main clip, so a broken
                            // intro does not silence the whole event.
                            v.IntroPlaying = false;
                            PlayMainClip(v);
                            ApplyVoiceDsp(v, hasListener, listenerPos);
                        }
                        else
                        {
                            UnityEngine.Debug.LogWarning("[FMODShim] Échec de chargement audio : " + v.Path);
                            // For a released voice, StopNow also removes it from the handle table.
                            StopNow(v);
                        }
                    }
                    else
                    {
                        if (LoadStateOf(pendingClip) == AudioDataLoadState.Loaded)
                        {
                            v.PendingPlay = false;
                            PlaySource(v.Source);
                            // Layers are held back until the main clip actually plays. Ticking
                            // them with dt 0 begins any delay-0 layers in the same frame.
                            if (v.Layers != null) TickLayers(v, 0f);
                        }
                        else if (LoadStateOf(pendingClip) == AudioDataLoadState.Unloaded)
                        {
                            RequestLoad(pendingClip);
                        }
                        // Re-apply DSP each frame while the clip is still loading so
                        // positioning lands the instant it transitions to Loaded.
                        ApplyVoiceDsp(v, hasListener, listenerPos);
                    }
                    continue;
                }

                // Layers tick before the end check below, so HasLiveLayers reflects this frame's
                // layer state.
                if (v.Layers != null) TickLayers(v, dt);

                // When TickSections returns true it has already pushed DSP this frame, so the end
                // check, attach tracking and fade-out are skipped for this tick.
                if (v.Def.HasSections && TickSections(v, dt, hasListener, listenerPos)) continue;

                // The main source is not playing even though the voice is started, not fading and
                // not paused, so it has finished or was stopped from outside.
                if (v.Started && !v.Stopping && !v.MainPaused && !SourceIsPlaying(v.Source))
                {
                    if (!v.MainEnded)
                    {
                        // A looping event whose source stopped anyway is re-queued through
                        // PendingPlay, not treated as ended.
                        if (v.Def != null && v.Def.loop)
                        {
                            AudioClip loopClip = v.Source.clip;
                            if (loopClip != null)
                            {
                                if (LoadStateOf(loopClip) == AudioDataLoadState.Unloaded)
                                    loopClip.LoadAudioData();

                                // Re-trigger loop.
                                v.PendingPlay = true;
                                ApplyVoiceDsp(v, hasListener, listenerPos);
                                continue;
                            }
                        }
                        // A one-shot main clip is done. The voice stays alive only as long as
                        // layers are still sounding.
                        v.MainEnded = true;
                    }

                    if (!v.HasLiveLayers)
                    {
                        StopNow(v);
                        continue;
                    }
                }

                // ReferenceEquals checks whether a transform was ever attached. Unity's overloaded
                // != then tells whether it has since been destroyed. A destroyed transform is
                // dropped, and the voice keeps its last position.
                if (!ReferenceEquals(v.Attach, null))
                {
                    if (v.Attach != null)
                        v.Pos3D = v.Attach.position;
                    else
                        v.Attach = null;
                }

                // Fade-out: reaches 0 over FadeOutSeconds.
                if (v.Stopping)
                {
                    // Example: at 60 fps (dt ≈ 0.0167), FadeMul falls by about 0.048 per tick, so
                    // it reaches 0 in about 21 frames, roughly FadeOutSeconds.
                    v.FadeMul -= Mathf.Min(dt, MaxFadeStepSeconds) / FadeOutSeconds;
                    if (v.FadeMul <= 0f)
                    {
                        StopNow(v);
                        continue;
                    }
                }

                ApplyVoiceDsp(v, hasListener, listenerPos);
            }
        }

        // Applies 3D pan and attenuation, bus volume, time-scale pitch and the
        // music lowpass to the voice's source, its pending loop source and its
        // layers. Layers scale their volume by their parameter gain and follow
        // the main clip's fade only in the normal section.
        private void ApplyVoiceDsp(Voice v, bool hasListener, Vector3 listenerPos)
        {
            // Snapshot voices and voices that have not picked a clip have no source, so there is
            // nothing to apply.
            if (v.Source == null) return;

            float pan = 0f;
            float atten = 1f;
            if (v.Has3D && hasListener)
            {
                Vector3 delta = v.Pos3D - listenerPos;
                // Pan covers only half the stereo range. delta.x = 6 gives 6/12 * 0.5 = 0.25, and
                // delta.x = -30 clamps to -1, giving -0.5.
                pan = Mathf.Clamp(delta.x / PanWidthUnits, -1f, 1f) * 0.5f;
                float d = delta.magnitude;
                // Distance attenuation uses the full 3D distance, not only the horizontal offset
                // that sets pan.
                atten = Mathf.Clamp(1f - Mathf.Max(0f, d - AttenStartDistance) / AttenRangeUnits, AttenFloor, 1f);
            }

            // EffectiveVolume comes from the bus tree. Voices with no bus play at unity bus gain.
            float busVol = v.Bus != null ? v.Bus.EffectiveVolume() : 1f;
            v.Source.panStereo = pan;
            // The product is clamped to 0..1 before MainFade, so a section fade scales the clamped
            // gain.
            v.Source.volume = Mathf.Clamp01(v.Def.volume * v.VelocityVol * v.FadeMul * busVol * atten);
            if (v.MainFade < 1f) v.Source.volume *= v.MainFade;

            // Only voices on the Diegetic bus or its descendants follow the global timeScale pitch
            // multiplier. PitchParam applies to every voice.
            bool timeScaleAffectsMusic = v.Bus != null && v.Bus.IsSelfOrDescendantOf(buses.Diegetic);
            float playbackPitch = v.PitchParam * (timeScaleAffectsMusic ? timeScalePitchMul : 1f);
            v.Source.pitch = playbackPitch;

            bool musicBus = v.Bus != null && v.Bus.IsSelfOrDescendantOf(buses.Music);
            ApplyLowPass(v.Source, ref v.LowPass, musicBus);

            if (v.NextSource != null)
            {
                v.NextSource.panStereo = pan;
                // The scheduled loop source copies the main source's final volume, MainFade
                // included, so the intro-to-loop handover keeps the same level.
                v.NextSource.volume = v.Source.volume;
                v.NextSource.pitch = playbackPitch;
                ApplyLowPass(v.NextSource, ref v.NextLowPass, musicBus);
            }

            if (v.Layers != null)
            {
                for (int i = 0; i < v.Layers.Count; i++)
                {
                    LayerVoice l = v.Layers[i];
                    if (l.Source == null) continue;
                    l.Source.panStereo = pan;
                    // Layer gain is the event volume times the layer's own volume and its
                    // parameter gain, with the same velocity, stop fade, bus and distance factors
                    // as the main source.
                    l.Source.volume = Mathf.Clamp01(
                        v.Def.volume * l.Def.volume * l.ParamGain * v.VelocityVol * v.FadeMul * busVol * atten);
                    // Section layers (victory, ending) ignore MainFade, so they stay up while the
                    // main clip fades under them.
                    if (v.MainFade < 1f && l.Section == SectionNormal) l.Source.volume *= v.MainFade;
                    l.Source.pitch = playbackPitch;
                    ApplyLowPass(l.Source, ref l.LowPass, musicBus);
                }
            }
        }

        // Enables and tunes a lowpass filter on music-bus sources while
        // `musicFilter01` is non-zero; disables it otherwise.
        private void ApplyLowPass(AudioSource source, ref AudioLowPassFilter filter, bool music)
        {
            // Values at or below 0.001 count as off, which disables the filter and avoids a cutoff
            // barely below 22000 Hz.
            if (music && musicFilter01 > 0.001f)
            {
                if (filter == null)
                {
                    // Reuse a filter component already on the source before adding one.
                    filter = source.GetComponent<AudioLowPassFilter>();
                    if (filter == null)
                    {
                        filter = source.gameObject.AddComponent<AudioLowPassFilter>();
                    }
                }
                filter.enabled = true;
                // The filter reference is kept through the ref parameter on the voice or layer, so
                // GetComponent runs only once per owner.
                filter.cutoffFrequency = Mathf.Lerp(LowPassMaxHz, LowPassMinHz, musicFilter01);
            }
            else if (filter != null)
            {
                filter.enabled = false;
            }
        }

        private bool TryGetListenerPosition(out Vector3 pos)
        {
            // The FMOD Studio listener takes priority, then the main camera. With neither, the
            // caller treats the listener as absent.
            FMODUnity.StudioListener sl = FMODUnity.StudioListener.Current;
            if (sl != null) { pos = sl.Position; return true; }

            Camera cam = Camera.main;
            if (cam != null) { pos = cam.transform.position; return true; }

            pos = Vector3.zero;
            return false;
        }

        // ---- handle table -------------------------------------------------

        private readonly Dictionary<int, Voice> voicesByHandle = new Dictionary<int, Voice>();

        // AudioSource management

        private readonly List<Voice> activeVoices = new List<Voice>();

        /// <summary>
        /// Idle AudioSources shared by main voices, scheduled loop sources and layers. Each one
        /// returned here has been stopped and reset.
        /// </summary>
        private readonly Stack<AudioSource> sourcePool = new Stack<AudioSource>();

        /// <summary>
        /// Recycled LayerVoice objects, cleared with Reset before being pushed.
        /// </summary>
        private readonly Stack<LayerVoice> layerPool = new Stack<LayerVoice>();

        private AudioSource CreatePooledSource()
        {
            GameObject go = new GameObject("Voice");
            // Parented under the core so the hidden, persistent flags apply and the pool moves
            // with it.
            go.transform.SetParent(transform, false);
            AudioSource src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Fully 2D output. Pan and distance gain are computed by hand in ApplyVoiceDsp instead
            // of Unity's 3D audio.
            src.spatialBlend = 0f;
            return src;
        }

        private AudioSource AcquireSource()
        {
            // Pops a pooled source or creates one, so acquisition never fails.
            if (sourcePool.Count > 0) return sourcePool.Pop();
            return CreatePooledSource();
        }

        private void ReturnSourceToPool(Voice v)
        {
            // Layers and any scheduled loop source go first, because both hold pooled sources that
            // must return alongside the main one.
            if (v.Layers != null) ReleaseLayers(v);
            if (v.NextSource != null) CancelScheduledLoop(v);
            if (v.Source == null) return;
            StopSource(v.Source);
            v.Source.clip = null;
            v.Source.loop = false;
            v.Source.panStereo = 0f;
            v.Source.pitch = 1f;
            v.Source.volume = 1f;
            if (v.LowPass != null) v.LowPass.enabled = false;
            // The voice drops its Source and LowPass references, so a later StartVoice acquires a
            // fresh source.
            sourcePool.Push(v.Source);
            v.Source = null;
            v.LowPass = null;
        }

        private static Voice Find(int handle)
        {
            // Handle 0 and a missing core both resolve to no voice, so every entry point returns
            // ERR_INVALID_HANDLE instead of throwing.
            if (handle == 0 || instance == null) return null;
            Voice v;
            instance.voicesByHandle.TryGetValue(handle, out v);
            return v;
        }

        private void StartVoice(Voice v)
        {
            // Clears any stop or fade state, so restarting a voice that is fading out makes it
            // audible again at full gain.
            v.Stopping = false;
            v.FadeMul = 1f;
            v.MainEnded = false;
            v.Started = true;
            // Snapshots only record that they started. InstanceGetPlaybackState reports PLAYING
            // from this flag.
            if (v.Snapshot != SnapshotKind.None) return;
            if (v.Layers != null) ReleaseLayers(v); // defensive second-start path
            // Variant selection reads the voice's stored parameters as they are at start time.
            // Changing them later does not swap the clip.
            List<string> pool = v.Def.HasVariants ? ResolveVariantClips(v) : v.Def.clips;
            AudioClip picked = PickFrom(pool);
            // A variant whose clips fail to load falls back to the base clips.
            if (picked == null && pool != v.Def.clips) picked = PickFrom(v.Def.clips);
            if (picked == null)
            {
                // A restart that finds no usable clip gives back the source acquired by the
                // earlier start.
                if (v.Source != null) StopNow(v); // recycle a previously acquired source
                v.Started = false;
                return;
            }
            // A restarted voice keeps its existing source. Only a first start acquires one.
            if (v.Source == null) v.Source = AcquireSource();
            v.Source.clip = picked;
            v.Source.loop = v.Def.loop;
            // BeginSections may replace Source.clip with the intro, which is why the clip to load
            // is read back from the source below.
            if (v.Def.HasSections) BeginSections(v, picked);
            Vector3 p;
            // DSP is applied before Play, so the first audible samples already have the right pan
            // and gain.
            ApplyVoiceDsp(v, TryGetListenerPosition(out p), p);
            AudioClip clipToCheck = v.Source.clip;
            if (LoadStateOf(clipToCheck) == AudioDataLoadState.Loaded)
            {
                v.PendingPlay = false;
                PlaySource(v.Source);
            }
            else
            {
                // Not loaded yet: Tick's PendingPlay branch starts playback once the load
                // completes.
                clipToCheck.LoadAudioData();
                v.PendingPlay = true;
            }
            if (v.Def.HasLayers)
            {
                ArmLayers(v);
                if (v.Layers != null)
                {
                    // Delay-0 layers begin now only if the main clip is already playing. Otherwise
                    // Tick starts them when the main clip loads.
                    if (!v.PendingPlay) TickLayers(v, 0f);
                    Vector3 p2;
                    // Applied again so the sources of any layers begun just now get their pan and
                    // gain at once.
                    ApplyVoiceDsp(v, TryGetListenerPosition(out p2), p2);
                }
            }
        }

        // Reads a per-instance parameter stored by SetVoiceParameter.
        private static bool TryReadParam(Voice v, string name, out float value)
        {
            // Voices without stored parameters, and missing keys, both read as 0 with a false
            // return. Several callers ignore that return and use 0 as the value.
            if (v.StoredParams != null && v.StoredParams.TryGetValue(name, out value)) return true;
            value = 0f;
            return false;
        }

        // First matching variant wins.
        private static List<string> ResolveVariantClips(Voice v)
        {
            // Variants are checked in list order, with 0 for an unset parameter. If none matches,
            // the base clip list is used.
            List<ShimVariantDef> variants = v.Def.variants;
            for (int i = 0; i < variants.Count; i++)
            {
                float value;
                TryReadParam(v, variants[i].param, out value);
                if (variants[i].Matches(value)) return variants[i].clips;
            }
            return v.Def.clips;
        }

        // Target gain of a parameter-driven layer before smoothing.
        private static float ParamTarget(Voice v, ShimLayerDef def)
        {
            // A stored value wins, then paramDefault. With neither, the layer targets 0 and stays
            // silent until the parameter is set.
            float value;
            if (!TryReadParam(v, def.volumeParam, out value))
            {
                if (!def.paramDefault.HasValue) return 0f; // key absent -> off until set
                value = def.paramDefault.Value;
            }
            return def.ParamPosition(value);
        }

        // Moves the layer gain towards its target (unclamped), smoothed by
        // paramSmooth; reaches a constant target exactly, never overshoots.
        private static void StepParamGain(Voice v, LayerVoice l, float dt)
        {
            // Example: with paramSmooth 0.5 and dt 0.05, the gain moves at most 0.1 per tick. A
            // paramSmooth of 0 jumps to the target at once.
            float target = ParamTarget(v, l.Def);
            l.ParamGain = l.Def.paramSmooth > 0f
                ? Mathf.MoveTowards(l.ParamGain, target, Mathf.Min(dt, MaxFadeStepSeconds) / l.Def.paramSmooth)
                : target;
        }

        /// <summary>
        /// Tries every entry once, starting at a random index and wrapping. With 3 clips and start
        /// 2, the order is 2, 0, 1. Null means no entry resolved to a clip.
        /// </summary>
        private AudioClip PickFrom(List<string> clips)
        {
            int n = clips.Count;
            // An empty list gives n = 0, so the loop never runs and the method returns null.
            int start = n > 1 ? UnityEngine.Random.Range(0, n) : 0;
            for (int i = 0; i < n; i++)
            {
                AudioClip c = registry.GetClip(clips[(start + i) % n]);
                if (c != null) return c;
            }
            return null;
        }

        // Arms the event's layers: gates and chance are evaluated at arm time
        // only, and each layer begins once its delay has counted down.
        private void ArmLayers(Voice v)
        {
            // Layer definitions that are null or have no clips are skipped. So are those whose
            // gate parameter is out of range or that fail the chance roll.
            List<ShimLayerDef> defs = v.Def.layers;
            for (int i = 0; i < defs.Count; i++)
            {
                ShimLayerDef d = defs[i];
                if (d == null || !d.HasClips) continue;
                if (d.HasGate)
                {
                    float gateValue;
                    TryReadParam(v, d.param, out gateValue);
                    if (!ShimParam.InRange(gateValue, d.min, d.max)) continue;
                }
                if (d.chance < 1f && !d.Joue(UnityEngine.Random.value)) continue;
                AudioClip clip = PickFrom(d.clips);
                if (clip == null) continue;
                // The definition count presizes the layer list so it never grows while arming.
                AddLayer(v, d, clip, d.BoucleAvec(v.Def.loop), defs.Count);
            }
        }

        // One allocation point for both layer creation routes (armed
        // layers and section layers).
        private LayerVoice AddLayer(Voice v, ShimLayerDef def, AudioClip clip, bool loop, int capacity)
        {
            // Loading starts at arm time, so a layer's delay countdown overlaps its clip load.
            if (LoadStateOf(clip) != AudioDataLoadState.Loaded) clip.LoadAudioData();
            LayerVoice l = layerPool.Count > 0 ? layerPool.Pop() : new LayerVoice();
            l.Def = def;
            l.Clip = clip;
            // Delay in seconds, counted down by TickLayers before the layer gets a source.
            l.Remaining = def.delay;
            l.Loop = loop;
            // Param gain starts at the target so smoothing can't fade in
            // from 0.
            l.ParamGain = def.HasVolumeParam ? ParamTarget(v, def) : 1f;
            if (v.Layers == null) v.Layers = new List<LayerVoice>(capacity);
            v.Layers.Add(l);
            return l;
        }

        /// <summary>
        /// Backwards iteration, because EndLayer removes the layer at index i.
        /// </summary>
        private void TickLayers(Voice v, float dt)
        {
            List<LayerVoice> layers = v.Layers;
            for (int i = layers.Count - 1; i >= 0; i--)
            {
                LayerVoice l = layers[i];
                // Parameter smoothing runs first. A fading layer then has its gain pulled towards
                // 0 at the fade rate.
                if (l.Def.HasVolumeParam) StepParamGain(v, l, dt);
                if (l.FadingOut)
                {
                    l.ParamGain = Mathf.MoveTowards(l.ParamGain, 0f, Mathf.Min(dt, MaxFadeStepSeconds) / FadeOutSeconds);
                    // The layer ends only once its gain reaches 0, so the fade completes before
                    // the source is recycled.
                    if (l.ParamGain <= 0f) { EndLayer(v, i); continue; }
                }
                else if (l.Section != SectionNormal && l.ParamGain < 1f)
                {
                    l.ParamGain = Mathf.MoveTowards(l.ParamGain, 1f, Mathf.Min(dt, MaxFadeStepSeconds) / FadeOutSeconds);
                }
                if (!l.Begun)
                {
                    // Parent stopped before the layer began: never start it.
                    if (v.Stopping) { EndLayer(v, i); continue; }
                    l.Remaining -= dt;
                    // Once the countdown expires, BeginLayer gets a source. The layer plays on a
                    // later tick if its clip is still loading.
                    if (l.Remaining <= 0f) BeginLayer(v, l);
                    continue;
                }
                if (l.PendingPlay) // clip-load wait, independent of the countdown
                {
                    AudioClip lc = l.Clip;
                    // A stopping parent ends layers that are still loading instead of starting
                    // them mid fade-out.
                    if (v.Stopping) { EndLayer(v, i); continue; }
                    if (lc == null || LoadStateOf(lc) == AudioDataLoadState.Failed)
                    {
                        // The key includes the clip name, so each failing clip warns once however
                        // many voices use it.
                        registry.WarnOnce("couche:" + (lc != null ? lc.name : v.Path),
                            "[FMODShim] Échec de chargement d'une couche audio : " + v.Path);
                        EndLayer(v, i);
                        continue;
                    }
                    if (LoadStateOf(lc) == AudioDataLoadState.Loaded)
                    {
                        l.PendingPlay = false;
                        PlaySource(l.Source);
                        continue;
                    }
                    if (LoadStateOf(lc) == AudioDataLoadState.Unloaded) RequestLoad(lc);
                    continue;
                }
                // While the parent is fading out, a finished layer is left in place, and StopNow
                // releases it later.
                if (!SourceIsPlaying(l.Source) && !v.Stopping)
                {
                    if (l.Loop && l.Clip != null)
                    {
                        // Loop re-trigger: the parent's loop re-trigger rule,
                        // applied to layers.
                        if (LoadStateOf(l.Clip) == AudioDataLoadState.Unloaded) l.Clip.LoadAudioData();
                        l.PendingPlay = true;
                    }
                    else
                    {
                        EndLayer(v, i);
                    }
                }
            }
        }

        private void BeginLayer(Voice v, LayerVoice l)
        {
            // Begun is set first so the TickLayers countdown never runs again for this layer.
            l.Begun = true;
            l.Source = AcquireSource();
            l.Source.clip = l.Clip;
            l.Source.loop = l.Loop;
            Vector3 p;
            // DSP is pushed through the parent, since layer gain depends on the parent's bus, fade
            // and distance.
            ApplyVoiceDsp(v, TryGetListenerPosition(out p), p);
            if (LoadStateOf(l.Clip) == AudioDataLoadState.Loaded)
            {
                l.PendingPlay = false;
                PlaySource(l.Source);
            }
            else
            {
                l.Clip.LoadAudioData();
                l.PendingPlay = true;
            }
        }

        private void EndLayer(Voice v, int index)
        {
            // The layer is removed from the list before its source is reset, so a concurrent pass
            // never sees a layer without a source.
            LayerVoice l = v.Layers[index];
            v.Layers.RemoveAt(index);
            AudioSource src = l.Source;
            if (src != null)
            {
                StopSource(src);
                src.clip = null;
                src.loop = false;
                src.panStereo = 0f;
                src.pitch = 1f;
                src.volume = 1f;
                // The source is reset the same way RecycleSource does it, so pooled sources are
                // interchangeable between main voices and layers.
                if (l.LowPass != null) l.LowPass.enabled = false;
                sourcePool.Push(src);
            }
            l.Reset();
            // The reset layer object goes back to layerPool for AddLayer to reuse.
            layerPool.Push(l);
        }

        // Voice recycling / pooling

        private void ReleaseLayers(Voice v)
        {
            // Ends every layer, last to first, returning each source and LayerVoice to its pool.
            for (int i = v.Layers.Count - 1; i >= 0; i--) EndLayer(v, i);
        }

        private bool HasPlayingLayer(Voice v)
        {
            // Layers still in their delay or waiting on a load do not count as playing.
            if (v.Layers == null) return false;
            for (int i = 0; i < v.Layers.Count; i++)
            {
                LayerVoice l = v.Layers[i];
                if (l.Begun && !l.PendingPlay && l.Source != null && SourceIsPlaying(l.Source)) return true;
            }
            return false;
        }

        private void StopVoice(Voice v, bool allowFadeOut)
        {
            // A snapshot just stops. If it was already released, it also leaves the handle table.
            if (v.Snapshot != SnapshotKind.None)
            {
                v.Started = false;
                if (v.Released) DestroyVoice(v);
                return;
            }
            // The scheduled loop is settled first, so the playing check below looks at whichever
            // source is actually audible.
            if (v.NextSource != null) SettleScheduledLoop(v); // adopt when its DSP time has passed; otherwise cancel
            bool voicePlaying = v.Source != null && SourceIsPlaying(v.Source);
            // Nothing audible means there is nothing to fade, so the voice stops at once even when
            // a fade-out was requested.
            if (!voicePlaying && !HasPlayingLayer(v))
            {
                StopNow(v);
                return;
            }
            if (allowFadeOut)
            {
                // From here Tick lowers FadeMul each frame and calls StopNow when it reaches 0.
                v.Stopping = true;
            }
            else
            {
                StopNow(v);
            }
        }

        private void StopNow(Voice v)
        {
            // Every flag goes back to its initial value. A voice that is not released stays in the
            // handle table and can be started again with InstanceStart.
            v.Stopping = false;
            v.Started = false;
            v.PendingPlay = false;
            v.MainEnded = false;

            // Section music state dies with the voice: pooled reuse must start
            // from a clean main-clip source.
            v.IntroPlaying = false;
            v.MainClip = null;
            v.SectionApplied = 0;
            v.MainFade = 1f;
            v.MainFadeTarget = 1f;
            v.PauseParamOn = false;
            v.PauseWanted = false;
            v.MainPaused = false;
            v.PauseElapsed = 0f;
            v.ScheduleRefused = false;

            v.FadeMul = 1f; // pooled voice reuse: no bleed-through fade
            ReturnSourceToPool(v);
            // Only a released voice is destroyed. Its handle then becomes invalid.
            if (v.Released) DestroyVoice(v);
        }

        private void DestroyVoice(Voice v)
        {
            // ReturnSourceToPool skips the source when it is already null, so calling this after
            // StopNow does no harm.
            ReturnSourceToPool(v);
            voicesByHandle.Remove(v.Handle);
            activeVoices.Remove(v);
        }

        // ---- shim entry points --------------------------------------------

        internal static int CreateInstance(string path)
        {
            // Returns 0 when no core can exist (quitting or edit mode) or the path is empty.
            // Callers get a handle that every entry point rejects.
            FmodShimCore core = GetOrCreate();
            if (core == null || string.IsNullOrEmpty(path)) return 0;
            return core.CreateInstanceInternal(path);
        }

        private int CreateInstanceInternal(string path)
        {
            // Paths starting with "snapshot:" (any case) create mixer-control voices instead of
            // clip playback.
            if (path.StartsWith("snapshot:", StringComparison.OrdinalIgnoreCase))
                return CreateSnapshotInstance(path);

            registry.RechargerSiLaVoieAChange();
            ShimEventDef def = registry.Resolve(path);
            if (def == null || !def.HasClips)
            {
                registry.WarnOnce("event:" + path, "[FMODShim] Événement inconnu ou sans clips : " + path);
                // The warning key includes the path, so each unknown event path warns once however
                // often it is requested.
                return 0; // invalid handle -> clean no-op on release/stop
            }
            if (def.ResolvedBus == null)
            {
                // Resolved once per definition and cached, so later instances of the same event
                // skip the bus lookup. An empty bus name, or one that does not resolve, falls back
                // to DefaultBusForEvent.
                def.ResolvedBus = string.IsNullOrEmpty(def.bus) ? null : buses.Resolve(def.bus, true);
                if (def.ResolvedBus == null) def.ResolvedBus = buses.DefaultBusForEvent(path);
            }
            // A new voice only exists in the tables. Nothing plays until InstanceStart.
            Voice v = new Voice { Handle = nextHandle++, Path = path, Def = def, Bus = def.ResolvedBus };
            voicesByHandle.Add(v.Handle, v);
            activeVoices.Add(v);
            return v.Handle;
        }

        private int CreateSnapshotInstance(string path)
        {
            // Example: "snapshot:/MusicVolume/" becomes "MusicVolume". Names outside the four
            // known ones become SnapshotKind.Other.
            string name = path.Substring("snapshot:".Length).Trim('/');
            SnapshotKind kind;
            if (name.Equals("MusicVolume", StringComparison.OrdinalIgnoreCase)) kind = SnapshotKind.MusicVolume;
            else if (name.Equals("SFXVolume", StringComparison.OrdinalIgnoreCase)) kind = SnapshotKind.SfxVolume;
            else if (name.Equals("MusicFilter", StringComparison.OrdinalIgnoreCase)) kind = SnapshotKind.MusicFilter;
            else if (name.Equals("TimeScale", StringComparison.OrdinalIgnoreCase)) kind = SnapshotKind.TimeScale;
            else kind = SnapshotKind.Other;
            // Snapshot voices have no Def, Bus or Source. Tick and the DSP code skip them.
            Voice v = new Voice { Handle = nextHandle++, Path = path, Snapshot = kind };
            voicesByHandle.Add(v.Handle, v);
            activeVoices.Add(v);
            return v.Handle;
        }

        internal static bool InstanceIsValid(int handle)
        {
            return Find(handle) != null;
        }

        internal static FMOD.RESULT InstanceStart(int handle)
        {
            Voice v = Find(handle);
            if (v == null) return FMOD.RESULT.ERR_INVALID_HANDLE;
            // A non-null result from Find implies the instance exists, so instance is safe to use
            // here.
            instance.StartVoice(v);
            return FMOD.RESULT.OK;
        }

        internal static FMOD.RESULT InstanceStop(int handle, STOP_MODE mode)
        {
            Voice v = Find(handle);
            if (v == null) return FMOD.RESULT.ERR_INVALID_HANDLE;
            // Any mode other than ALLOWFADEOUT stops immediately.
            instance.StopVoice(v, mode == STOP_MODE.ALLOWFADEOUT);
            return FMOD.RESULT.OK;
        }

        internal static FMOD.RESULT InstanceRelease(int handle)
        {
            Voice v = Find(handle);
            if (v == null) return FMOD.RESULT.ERR_INVALID_HANDLE;
            v.Released = true;
            // An audible, fading or still-loading voice is not destroyed here. StopNow removes it
            // once playback ends, because Released is now set.
            if (!instance.IsAudible(v) && !v.Stopping && !v.PendingPlay) instance.DestroyVoice(v);
            return FMOD.RESULT.OK;
        }

        internal static FMOD.RESULT InstanceSetParameter(int handle, string name, float value)
        {
            Voice v = Find(handle);
            if (v == null) return FMOD.RESULT.ERR_INVALID_HANDLE;
            if (string.IsNullOrEmpty(name)) return FMOD.RESULT.ERR_INVALID_PARAM;
            instance.SetVoiceParameter(v, name, value);
            return FMOD.RESULT.OK;
        }

        internal static FMOD.RESULT InstanceSet3DAttributes(int handle, ATTRIBUTES_3D attributes)
        {
            Voice v = Find(handle);
            if (v == null) return FMOD.RESULT.ERR_INVALID_HANDLE;
            // Snapshots accept the call but ignore it. Only the position is copied; the rest of
            // the 3D attributes are unused.
            if (v.Snapshot == SnapshotKind.None)
            {
                v.Has3D = true;
                v.Pos3D = new Vector3(attributes.position.x, attributes.position.y, attributes.position.z);
            }
            return FMOD.RESULT.OK;
        }

        internal static FMOD.RESULT InstanceGetPlaybackState(int handle, out PLAYBACK_STATE state)
        {
            Voice v = Find(handle);
            if (v == null) { state = PLAYBACK_STATE.STOPPED; return FMOD.RESULT.ERR_INVALID_HANDLE; }
            if (v.Snapshot != SnapshotKind.None)
            {
                // A snapshot reports PLAYING from Start until Stop.
                state = v.Started ? PLAYBACK_STATE.PLAYING : PLAYBACK_STATE.STOPPED;
            }
            else if (v.Stopping) state = PLAYBACK_STATE.STOPPING;
            else if (v.PendingPlay) state = PLAYBACK_STATE.PLAYING;
            else if (instance.IsAudible(v)) state = PLAYBACK_STATE.PLAYING;
            else state = PLAYBACK_STATE.STOPPED;
            return FMOD.RESULT.OK;
        }

        internal static void InstanceAttachTransform(int handle, Transform t)
        {
            Voice v = Find(handle);
            // A null transform and snapshot voices are ignored. Tick then copies the attached
            // position each frame.
            if (v == null || t == null || v.Snapshot != SnapshotKind.None) return;
            v.Attach = t;
            v.Has3D = true;
            v.Pos3D = t.position;
        }

        private void SetVoiceParameter(Voice v, string name, float value)
        {
            // Parameters on a snapshot voice go to the mixer, never into StoredParams.
            if (v.Snapshot != SnapshotKind.None)
            {
                SetSnapshotParameter(v, name, value);
                return;
            }
            if (name.Equals("pitch", StringComparison.OrdinalIgnoreCase))
            {
                // Example: value 2 gives 1.3, value 10 clamps to 2, and value -4 clamps to 0.5.
                v.PitchParam = Mathf.Clamp(1f + value * 0.15f, 0.5f, 2f);
                return;
            }
            if (name.Equals("velocity", StringComparison.OrdinalIgnoreCase))
            {
                v.VelocityVol = Mathf.Clamp01(value);
                return;
            }
            // Any other runtime parameter is stored on the voice.
            if (v.StoredParams == null) v.StoredParams = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            // Stored values feed variant selection, layer gates, layer gain, the section parameter
            // and the ending-pause parameter. Some are read only at start or arm time.
            v.StoredParams[name] = value;
            if (VerboseLogs) UnityEngine.Debug.Log("[FMODShim] Param no-op '" + name + "'=" + value + " sur " + v.Path);
        }

        // Maps a 0..10 volume parameter to a linear bus gain (normalized,
        // then squared).
        internal static float VolumeParameterToLinearGain(float value)
        {
            // Example: value 5 gives 0.5, squared to 0.25. Values above 10 clamp to full gain and
            // negative values to silence.
            float normalized = Mathf.Clamp01(value / VolumeParameterMaximum);
            return normalized * normalized;
        }

        private void SetSnapshotParameter(Voice v, string name, float value)
        {
            // The parameter name alone picks the target, whatever kind the snapshot is. The music
            // bus also gets MusicBusMixTrim: value 10 gives 1 * 0.2 = 0.2.
            if (name.Equals("musicBusVolume", StringComparison.OrdinalIgnoreCase))
                buses.Music.Volume = VolumeParameterToLinearGain(value) * MusicBusMixTrim;
            else if (name.Equals("sfxBusVolume", StringComparison.OrdinalIgnoreCase))
                buses.Sfx.Volume = VolumeParameterToLinearGain(value);
            else if (name.Equals("musicFilter", StringComparison.OrdinalIgnoreCase))
                musicFilter01 = Mathf.Clamp01(value);
            else if (VerboseLogs)
                UnityEngine.Debug.Log("[FMODShim] Param snapshot no-op '" + name + "'=" + value + " sur " + v.Path);
        }

        // Script-global parameters; `timeScale` also drives the pitch
        // multiplier of diegetic voices.
        internal static FMOD.RESULT GlobalSetParameter(string name, float value)
        {
            // Can create the core. Every name is stored, but in this class only timeScale has an
            // audible effect.
            FmodShimCore core = GetOrCreate();
            if (core == null || string.IsNullOrEmpty(name)) return FMOD.RESULT.ERR_INVALID_PARAM;
            core.globalParams[name] = value;
            if (name.Equals("timeScale", StringComparison.OrdinalIgnoreCase))
                core.timeScalePitchMul = Mathf.Clamp(value, 0.1f, 3f);
            return FMOD.RESULT.OK;
        }

        // ---- bus control --------------------------------------------------

        internal static int ResolveBusHandle(string path)
        {
            FmodShimCore core = GetOrCreate();
            if (core == null) return 0;
            // Looks the path up without the flag that event bus resolution passes. An unknown path
            // gives handle 0.
            ShimBus b = core.buses.Resolve(path, false);
            return b != null ? b.Handle : 0;
        }

        internal static bool BusIsValid(int handle)
        {
            return instance != null && instance.buses.FromHandle(handle) != null;
        }

        // Stops every voice on the bus or any of its descendants.
        internal static FMOD.RESULT BusStopAllEvents(int handle, STOP_MODE mode)
        {
            // Backwards iteration, because StopVoice can destroy released voices.
            if (instance == null) return FMOD.RESULT.ERR_INVALID_HANDLE;
            ShimBus bus = instance.buses.FromHandle(handle);
            if (bus == null) return FMOD.RESULT.ERR_INVALID_HANDLE;
            bool fade = mode == STOP_MODE.ALLOWFADEOUT;
            for (int i = instance.activeVoices.Count - 1; i >= 0; i--)
            {
                Voice v = instance.activeVoices[i];
                if (v.Snapshot == SnapshotKind.None && v.Bus != null && v.Bus.IsSelfOrDescendantOf(bus))
                    instance.StopVoice(v, fade);
            }
            return FMOD.RESULT.OK;
        }

        // ---- music sections -----------------------------------------------
        // Section music: an optional intro before the main loop (with the
        // loop clip scheduled at the intro's end), victory and ending layers
        // driven by the section parameter, and an ending pause with resume.

        // Main-clip-only state; with an intro, the intro plays first and
        // PlayMainClip starts the main clip when it completes.
        private void BeginSections(Voice v, AudioClip mainClip)
        {
            // A pooled voice may still hold a paused source.
            if (v.MainPaused) StopSource(v.Source);
            if (v.NextSource != null) CancelScheduledLoop(v);
            v.ScheduleRefused = false;
            v.PauseElapsed = 0f;
            v.PauseParamOn = false;
            v.PauseWanted = false;
            v.MainPaused = false;
            v.MainClip = mainClip;
            v.IntroPlaying = false;
            v.SectionApplied = SectionNormal;
            v.MainFade = 1f;
            v.MainFadeTarget = 1f;
            // Victory and ending clips start loading at voice start, so a later section change
            // does not wait on a load.
            Preload(v.Def.VictoryClip);
            Preload(v.Def.EndingClip);
            if (v.Def.IntroClip != null)
            {
                AudioClip intro = registry.GetClip(v.Def.IntroClip);
                if (intro != null)
                {
                    // The main clip must already be loaded when the intro
                    // completes.
                    if (LoadStateOf(mainClip) != AudioDataLoadState.Loaded) mainClip.LoadAudioData();
                    v.IntroPlaying = true;
                    // The intro plays once on the main source. MainClip keeps the loop clip for
                    // PlayMainClip or the scheduled handover.
                    v.Source.clip = intro;
                    v.Source.loop = false;
                }
            }
        }

        private void Preload(string clipName)
        {
            // A null name (no such section clip) is skipped.
            if (clipName == null) return;
            AudioClip c = registry.GetClip(clipName);
            if (c != null && LoadStateOf(c) != AudioDataLoadState.Loaded) c.LoadAudioData();
        }

        // Section requested by the section runtime parameter.
        private static int WantedSection(Voice v)
        {
            float value;
            TryReadParam(v, SectionParameter, out value);
            // The value is rounded: 0.4 means normal, 0.6 victory, and 3 or more ending. Negative
            // values mean normal.
            int wanted = Mathf.RoundToInt(value);
            return wanted <= 0 ? SectionNormal : (wanted == 1 ? SectionVictory : SectionEnding);
        }

        // Returns true when it has already called ApplyVoiceDsp - the
        // Tick caller applies DSP itself on its false path.
        private bool TickSections(Voice v, float dt, bool hasListener, Vector3 listenerPos)
        {
            // During a stop fade, section logic is frozen. Only the scheduled loop is settled, and
            // Tick's fade-out takes over.
            if (v.Stopping)
            {
                if (v.NextSource != null) SettleScheduledLoop(v);
                return false;
            }

            // The intro source has finished (and was not paused), so it is time to hand over to
            // the main clip.
            if (v.IntroPlaying && !v.MainPaused && !SourceIsPlaying(v.Source))
            {
                v.IntroPlaying = false;
                // Example: with the loop scheduled at DSP time 100.00, playing, and now at 99.97,
                // the check 99.97 >= 99.95 passes and the scheduled source becomes the main
                // source.
                if (v.NextSource != null && ScheduledLoopHasStarted(v, AdoptToleranceSeconds))
                {
                    AdoptScheduledLoop(v);
                    ApplyVoiceDsp(v, hasListener, listenerPos);
                    return true;
                }
                // No scheduled loop started: play the main clip unless it is
                // fading out for good.
                if (v.MainFadeTarget > 0f || v.PauseWanted)
                {
                    PlayMainClip(v);
                    ApplyVoiceDsp(v, hasListener, listenerPos);
                    return true;
                }
                // The main clip was heading to silence during the intro, so it never starts, and
                // layers tied to it end.
                if (v.NextSource != null) CancelScheduledLoop(v);
                v.MainEnded = true;
                EndMainLayers(v);
            }

            int wanted = WantedSection(v);
            // Section changes apply only on the tick the rounded parameter differs from the
            // applied one, so a steady value starts one layer at most.
            if (wanted != v.SectionApplied) ApplySection(v, wanted);

            bool resumed = false;
            // Ending pause: while the ending-pause parameter is on, the main
            // clip fades out and pauses under the ending layer; it resumes
            // when the parameter clears, or after EndingPauseTimeout once no
            // ending layer is left.
            if (v.Def.EndingPauseParam != null)
            {
                float pause;
                TryReadParam(v, v.Def.EndingPauseParam, out pause);
                // The ending-pause parameter is on at 0.5 or above.
                bool on = pause >= 0.5f;
                if (on != v.PauseParamOn) resumed = ApplyEndingPause(v, on, hasListener, listenerPos);
                if (v.MainPaused && v.PauseWanted)
                {
                    if (HasEndingLayer(v))
                    {
                        // The timeout counts only after the ending layer is gone, so the main clip
                        // resumes that long after the ending finishes.
                        v.PauseElapsed = 0f; // ending layer is still alive
                    }
                    else
                    {
                        v.PauseElapsed += dt;
                        if (v.PauseElapsed >= v.Def.EndingPauseTimeout) resumed = ResumeFromPause(v, hasListener, listenerPos);
                    }
                }
            }

            // Main-clip fade: MainFadeTarget already set by ApplySection /
            // ApplyEndingPause / ResumeFromPause.
            if (v.MainFade != v.MainFadeTarget)
                v.MainFade = Mathf.MoveTowards(v.MainFade, v.MainFadeTarget, Mathf.Min(dt, MaxFadeStepSeconds) / FadeOutSeconds);

            // Once the fade hits silence, the main clip is paused when an ending pause is wanted
            // and ended for good otherwise.
            if (v.MainFade <= 0f && v.MainFadeTarget <= 0f && !v.MainEnded && !v.MainPaused)
            {
                if (v.PauseWanted)
                {
                    PauseSource(v.Source);
                    v.MainPaused = true;
                    v.PauseElapsed = 0f;
                }
                else
                {
                    StopSource(v.Source);
                    v.MainEnded = true;
                    v.IntroPlaying = false;
                    // Layers armed with the main clip end with it. Victory and ending layers keep
                    // playing.
                    EndMainLayers(v);
                }
            }

            // Runs every tick, so a scheduled loop is cancelled as soon as a fade, pause or pitch
            // change breaks the intro timing.
            TickScheduledLoop(v, hasListener, listenerPos);

            if (resumed)
            {
                // True only when a paused source was resumed this tick. Its gain is pushed again
                // after the fade and section changes above.
                ApplyVoiceDsp(v, hasListener, listenerPos);
                return true;
            }
            return false;
        }

        private bool ApplyEndingPause(Voice v, bool on, bool hasListener, Vector3 listenerPos)
        {
            // The parameter state is recorded first, so TickSections does not call this again
            // until the value flips.
            v.PauseParamOn = on;
            if (on)
            {
                // An ended main clip, or one already faded by the ending section, has nothing to
                // pause.
                if (v.MainEnded || v.SectionApplied == SectionEnding) return false;
                // With no ending layer available, the pause is not requested and the main clip
                // keeps playing.
                if (EnsureEnding(v))
                {
                    v.PauseWanted = true;
                    v.MainFadeTarget = 0f;
                }
                return false;
            }
            // Clearing the parameter resumes only when this voice actually asked for a pause.
            if (!v.PauseWanted) return false;
            return ResumeFromPause(v, hasListener, listenerPos);
        }

        private bool ResumeFromPause(Voice v, bool hasListener, Vector3 listenerPos)
        {
            // The ending layer fades out while the main clip fades back in from wherever MainFade
            // currently is.
            v.PauseWanted = false;
            v.PauseElapsed = 0f;
            FadeOutEndingLayers(v);
            v.MainFadeTarget = 1f;
            // The fade-in target is set even when the source was never paused, which cancels a
            // pause still in progress.
            if (!v.MainPaused) return false;
            v.MainPaused = false;
            // DSP is applied before UnPause, so the first resumed samples use the current MainFade
            // instead of the last pre-pause gain.
            ApplyVoiceDsp(v, hasListener, listenerPos);
            UnPauseSource(v.Source);
            return true;
        }

        private static void FadeOutEndingLayers(Voice v)
        {
            if (v.Layers == null) return;
            for (int i = 0; i < v.Layers.Count; i++)
                if (v.Layers[i].Section == SectionEnding) v.Layers[i].FadingOut = true;
        }

        private static bool HasEndingLayer(Voice v)
        {
            if (v.Layers == null) return false;
            // Fading ending layers still count, which keeps the pause timeout at 0 until they are
            // gone.
            for (int i = 0; i < v.Layers.Count; i++)
                if (v.Layers[i].Section == SectionEnding) return true;
            return false;
        }

        private bool EnsureEnding(Voice v)
        {
            if (v.Layers != null)
            {
                // An existing ending layer is kept (and its fade-out cancelled)
                // rather than starting a second one.
                for (int i = 0; i < v.Layers.Count; i++)
                {
                    if (v.Layers[i].Section == SectionEnding)
                    {
                        v.Layers[i].FadingOut = false;
                        return true;
                    }
                }
            }
            // A missing ending definition or clip returns false, and callers then leave the main
            // clip alone.
            return v.Def.EndingLayer != null && StartSectionLayer(v, v.Def.EndingLayer, SectionEnding);
        }

        // Ends the layers tied to the main clip; section layers stay.
        private void EndMainLayers(Voice v)
        {
            if (v.Layers == null) return;
            // Backwards iteration, because EndLayer removes the layer at index i.
            for (int i = v.Layers.Count - 1; i >= 0; i--)
                if (v.Layers[i].Section == SectionNormal) EndLayer(v, i);
        }

        private void ApplySection(Voice v, int wanted)
        {
            int applied = v.SectionApplied;
            // The new section is recorded before its effects run, so a failed EnsureEnding is not
            // retried every tick.
            v.SectionApplied = wanted;
            ShimEventDef def = v.Def;

            if (wanted == SectionEnding)
            {
                // The main clip fades out only once an ending layer is actually playing or
                // starting.
                if (EnsureEnding(v))
                {
                    v.MainFadeTarget = 0f;
                    v.PauseWanted = false; // the ending supersedes a pending pause
                    if (v.MainPaused)
                    {
                        v.MainPaused = false;
                        // A paused source never finishes on its own, so it is stopped here to end
                        // the main clip.
                        StopSource(v.Source); // paused main never finishes on its own
                        v.MainEnded = true;
                        v.IntroPlaying = false;
                        EndMainLayers(v);
                    }
                }
            }
            else
            {
                if (applied == SectionEnding)
                {
                    // Leaving the ending section removes its layers and brings the main clip back.
                    ResumeMain(v);
                    v.PauseParamOn = false;
                }
                if (wanted == SectionVictory && def.VictoryLayer != null)
                    StartSectionLayer(v, def.VictoryLayer, SectionVictory);
                // Returning to the normal section leaves a victory layer playing.
            }
        }

        // Starts a section layer; false when its clip is missing.
        private bool StartSectionLayer(Voice v, ShimLayerDef sectionDef, int section)
        {
            // Only the first clip of a section definition is used.
            AudioClip clip = registry.GetClip(sectionDef.clips[0]);
            if (clip == null) return false;
            // Section layers never loop, so each one ends when its clip finishes. Capacity 2
            // covers a victory layer and an ending layer.
            AddLayer(v, sectionDef, clip, false, 2).Section = section;
            TickLayers(v, 0f); // delay-0 layers begin this frame
            return true;
        }

        private void ResumeMain(Voice v)
        {
            if (v.Layers != null)
            {
                // Ending layers are removed immediately rather than faded, because the main clip
                // is coming back under them.
                for (int i = v.Layers.Count - 1; i >= 0; i--)
                    if (v.Layers[i].Section == SectionEnding) EndLayer(v, i);
            }
            // A main clip that was only fading or paused returns through the normal MainFade ramp.
            v.MainFadeTarget = 1f;
            // A finished looping main clip restarts directly, without the intro.
            if (v.MainEnded && v.Def.loop)
            {
                v.MainEnded = false;
                v.MainFade = 0f; // fade back in instead of popping
                PlayMainClip(v);
                if (v.Def.HasLayers)
                {
                    // Armed layers ended with the main clip, so they are armed again. Gates and
                    // chance are rolled afresh.
                    ArmLayers(v);
                    if (v.Layers != null && !v.PendingPlay) TickLayers(v, 0f);
                }
            }
        }

        private void PlayMainClip(Voice v)
        {
            // Starting the main clip directly replaces any pending scheduled handover, so two
            // copies never play.
            if (v.NextSource != null) CancelScheduledLoop(v);
            AudioClip clip = v.MainClip;
            // Without a main clip the voice counts as ended, and Tick's end logic then stops it
            // unless layers remain.
            if (clip == null) { v.MainEnded = true; return; }
            v.Source.clip = clip;
            v.Source.loop = v.Def.loop;
            Vector3 p;
            // DSP is applied before Play, as in StartVoice.
            ApplyVoiceDsp(v, TryGetListenerPosition(out p), p);
            if (LoadStateOf(clip) == AudioDataLoadState.Loaded)
            {
                v.PendingPlay = false;
                PlaySource(v.Source);
            }
            else
            {
                clip.LoadAudioData();
                v.PendingPlay = true;
            }
        }

        // Loop-intro scheduling: the main clip is scheduled with PlayScheduled
        // on a second source at the intro's end, computed from timeSamples.

        // The pending next source has started once it plays and its
        // scheduled DSP time (less the tolerance) has been reached.
        private bool ScheduledLoopHasStarted(Voice v, double tolerance)
        {
            // The tolerance lets the intro-end handover adopt a source that is just about to
            // start. The stop path passes 0.
            return SourceIsPlaying(v.NextSource)
                && DspNow() >= v.NextScheduledAt - tolerance;
        }

        // Stop-pass boundary settling: adopt when the scheduled DSP time has
        // passed, cancel when it has not.
        private void SettleScheduledLoop(Voice v)
        {
            // Adopting also clears IntroPlaying, because the loop has taken over from the intro.
            if (ScheduledLoopHasStarted(v, 0d)) { AdoptScheduledLoop(v); v.IntroPlaying = false; }
            else CancelScheduledLoop(v);
        }

        // Only while the intro plays undisturbed at normal pitch.
        private static bool CanScheduleLoop(Voice v)
        {
            // The handover time comes from the intro's sample count at the clip's own rate, so it
            // only holds at pitch 1 and with no fade or pause pending.
            return v.IntroPlaying && !v.MainPaused && !v.PauseWanted
                && v.MainFade >= 1f && v.MainFadeTarget >= 1f
                && v.Source.pitch == 1f;
        }

        private void TickScheduledLoop(Voice v, bool hasListener, Vector3 listenerPos)
        {
            if (v.NextSource != null)
            {
                // An already scheduled source is cancelled once the intro conditions stop holding,
                // and scheduling can be retried.
                if (!CanScheduleLoop(v)) { CancelScheduledLoop(v); return; }
                if (!SourceIsPlaying(v.NextSource))
                {
                    // Dead before starting: cancelled and not scheduled again.
                    CancelScheduledLoop(v);
                    // After this refusal, TickScheduledLoop makes no further attempt for this
                    // intro, and the intro end falls back to PlayMainClip.
                    v.ScheduleRefused = true;
                }
                return;
            }
            if (v.ScheduleRefused || !v.IntroPlaying || !CanScheduleLoop(v)) return;
            AudioClip intro = v.Source.clip;
            AudioClip main = v.MainClip;
            // The loop clip must already be loaded. Otherwise scheduling waits, and the plain
            // handover in TickSections remains available.
            if (intro == null || main == null || intro.frequency <= 0 || LoadStateOf(main) != AudioDataLoadState.Loaded
                || !SourceIsPlaying(v.Source)) return;
            int introSample = TimeSamplesOf(v.Source);
            if (introSample <= 0) return; // waiting out the play-delay window
            // Example: an intro of 441000 samples at 44100 Hz, now at sample 396900, has (441000 -
            // 396900) / 44100 = 1.0 s left.
            double secondsLeft = (intro.samples - introSample) / (double)intro.frequency;
            // With less than 0.1 s left, about 4410 samples in the example, PlayScheduled might
            // land late, so the plain handover is used.
            if (secondsLeft < MinScheduleLeadSeconds) return; // too late in the intro
            AudioSource next = AcquireSource();
            next.clip = main;
            next.loop = v.Def.loop;
            // Stored before ApplyVoiceDsp, which then copies the main source's pan, volume and
            // pitch onto it.
            v.NextSource = next;
            v.NextLowPass = null;
            ApplyVoiceDsp(v, hasListener, listenerPos); // settle the new source's pan/gain now
            // The DSP time is recorded for ScheduledLoopHasStarted. In the example it lands 1.0 s
            // after the current DSP clock.
            v.NextScheduledAt = DspNow() + secondsLeft;
            PlayScheduledSource(next, v.NextScheduledAt);
        }

        private void AdoptScheduledLoop(Voice v)
        {
            // The intro source goes back to the pool, and the already playing loop source becomes
            // the voice's main source.
            RecycleSource(v.Source, v.LowPass);
            v.Source = v.NextSource;
            v.LowPass = v.NextLowPass;
            v.NextSource = null;
            v.NextLowPass = null;
            // PendingPlay is cleared because the adopted source is already playing.
            v.PendingPlay = false;
        }

        private void CancelScheduledLoop(Voice v)
        {
            AudioSource next = v.NextSource;
            AudioLowPassFilter filter = v.NextLowPass;
            // The voice fields are cleared before recycling, so the voice never points at a source
            // that is back in the pool.
            v.NextSource = null;
            v.NextLowPass = null;
            RecycleSource(next, filter);
        }
    }
}
