using UnityEngine;

namespace FMODShim
{
    // Audio output the shim can be pointed at instead of calling the
    // AudioSource and AudioClip members directly.
    internal interface IShimAudioBackend
    {
        bool IsPlaying(AudioSource source);
        void Play(AudioSource source);
        void Stop(AudioSource source);
        void Pause(AudioSource source);
        void UnPause(AudioSource source);
        AudioDataLoadState LoadState(AudioClip clip);
        void LoadAudioData(AudioClip clip);
        double DspTime { get; }
        int TimeSamples(AudioSource source);
        void PlayScheduled(AudioSource source, double dspTime);
    }
}
