namespace FMODShim
{
    // Which FMOD snapshot a voice stands for; None for an ordinary event.
    internal enum SnapshotKind
    {
        None,
        MusicVolume,
        SfxVolume,
        MusicFilter,
        TimeScale,
        Other,
    }
}
