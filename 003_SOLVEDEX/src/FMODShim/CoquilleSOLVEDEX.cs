/*
 * Data model for the sound event table. ShimEventMapFile holds events by path plus path aliases,
 * and each ShimEventDef carries main clips, optional layers, parameter-gated variants and named
 * sections. JSON deserialization fills the public fields. The Normaliser methods then sanitize
 * clip names through ShimEventRegistry.SanitizeClipName, replace NaN and, for most fields,
 * infinite numbers, drop layers and variants that cannot play, and collapse emptied lists to null
 * so the Has* properties answer directly. NormaliserLesSections derives the NonSerialized fields,
 * which stay null until it runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FMODShim
{
internal       sealed class ShimEventDef
{
    public List<string> clips;
    public bool loop;
    public float volume = 1f;
    public string bus;
    public List<ShimLayerDef> layers;
    public List<ShimVariantDef> variants;
    public Dictionary<string, string> sections;          // intro / victory / ending
    public string endingPauseParam;
    public float? endingPauseTimeout;
    [System.NonSerialized]
    internal string EndingPauseParam;
    internal const float EndingPauseThreshold = 0.5f;
    internal const float DefaultEndingPauseTimeout = 20f;
    [System.NonSerialized]
    internal float EndingPauseTimeout = DefaultEndingPauseTimeout;
    [System.NonSerialized]
    internal string IntroClip;
    [System.NonSerialized]
    internal string VictoryClip;
    [System.NonSerialized]
    internal string EndingClip;
    [System.NonSerialized]
    internal ShimLayerDef VictoryLayer;
    [System.NonSerialized]
    internal ShimLayerDef EndingLayer;
    [System.NonSerialized]
    internal ShimBus ResolvedBus;

    internal void NormaliserLesSections()
    {
        // Derived fields are cleared first, so a second call rebuilds them instead of keeping
        // clips from earlier sections.
        IntroClip = null;
        VictoryClip = null;
        EndingClip = null;
        VictoryLayer = null;
        EndingLayer = null;
        EndingPauseParam = null;
        // Only a positive finite value is kept: null, 0, -3, NaN or infinity give
        // DefaultEndingPauseTimeout (20), while 7.5 stays 7.5.
        EndingPauseTimeout = endingPauseTimeout.HasValue
                            && endingPauseTimeout.Value > 0f
                            && !float.IsNaN(endingPauseTimeout.Value)
                            && !float.IsInfinity(endingPauseTimeout.Value)
                           ? endingPauseTimeout.Value : DefaultEndingPauseTimeout;
        if (sections == null) return;

        foreach (var pair in sections)
        {
            // Null or blank values sanitize to empty and are skipped. Keys are trimmed and
            // compared ignoring case, so " Ending " matches and unknown keys are ignored. When two
            // keys give the same kind, the later one in dictionary order wins.
            var clip = ShimEventRegistry.SanitizeClipName(pair.Value);
            if (clip.Length == 0) continue;
            var kind = pair.Key == null ? null : pair.Key.Trim();
            if (string.Equals(kind, "intro", System.StringComparison.OrdinalIgnoreCase)) IntroClip = clip;
            else if (string.Equals(kind, "victory", System.StringComparison.OrdinalIgnoreCase))
            {
                VictoryClip = clip;
                // Victory and ending also get a one-clip, non-looping layer; "Finale.ogg" becomes
                // clip "Finale".
                VictoryLayer = new ShimLayerDef { clips = new List<string> { clip }, loop = false };
            }
            else if (string.Equals(kind, "ending", System.StringComparison.OrdinalIgnoreCase))
            {
                EndingClip = clip;
                EndingLayer = new ShimLayerDef { clips = new List<string> { clip }, loop = false };
            }
        }
        // The pause parameter is kept only when an ending layer exists and the name is not blank.
        if (EndingLayer != null && !string.IsNullOrWhiteSpace(endingPauseParam))
            EndingPauseParam = endingPauseParam.Trim();
    }
    internal bool HasClips => clips != null && clips.Count > 0;
    internal bool HasLayers => layers != null && layers.Count > 0;
    internal bool HasVariants => variants != null && variants.Count > 0;
    /// <summary>
    /// Reads the derived fields, so it is false until NormaliserLesSections has run.
    /// </summary>
    internal bool HasSections => IntroClip != null || VictoryClip != null || EndingClip != null;
    // Une couche `loop: true` sur un événement sans boucle ne finirait jamais : elle est ramenée à non bouclée.
    internal void NormaliserLesCouches(string nomDeLEvenement)
    {
        if (layers == null) return;
        // Walking backwards keeps indices valid while RemoveAt shrinks the list.
        for (var indice = layers.Count - 1; indice >= 0; indice--)
        {
            var uneCouche = layers[indice];
            if (uneCouche == null) { layers.RemoveAt(indice); continue; }
            uneCouche.Normaliser();
            // A layer whose clips all sanitize to empty is dropped like a null one.
            if (!uneCouche.HasClips) { layers.RemoveAt(indice); continue; }

            var bouclageInatteignable = uneCouche.loop.HasValue
                                     && uneCouche.loop.Value
                                     && !loop;
            if (bouclageInatteignable)
            {
                uneCouche.loop = false;
                UnityEngine.Debug.LogWarning("[FMODShim] " + nomDeLEvenement + " : une couche `loop: true` sur un"
                                           + " événement non bouclé est ramenée à non bouclée (elle ne finirait"
                                           + " jamais).");
            }
        }
        // An emptied list becomes null so HasLayers is false.
        if (layers.Count == 0) layers = null;
    }

    internal void NormaliserLesVariantes()
    {
        if (variants == null) return;
        // À l'envers : le compte change pendant l'itération.
        for (var i = variants.Count - 1; i >= 0; i--)
        {
            var v = variants[i];
            if (v == null) { variants.RemoveAt(i); continue; }
            v.Normaliser();
            // A variant needs both clips and a non-blank param after trimming; otherwise it is
            // removed.
            if (!v.HasClips || string.IsNullOrEmpty(v.param)) variants.RemoveAt(i);
        }
        if (variants.Count == 0) variants = null;
    }
}
internal       static class ShimParam
{
    // min/max null = absents.
    internal static bool InRange(float value, float? min, float? max)
        => (min == null || value >= min.Value) && (max == null || value <= max.Value);
}
internal       sealed class ShimVariantDef
{
    public string param;
    public float? min;
    public float? max;
    public List<string> clips;

    internal bool HasClips => clips != null && clips.Count > 0;
    internal bool Matches(float value) => ShimParam.InRange(value, min, max);
    internal void Normaliser()
    {
        // Blank names become null; a NaN bound is cleared, which leaves that side unbounded in
        // Matches.
        param = string.IsNullOrWhiteSpace(param) ? null : param.Trim();
        if (min != null && float.IsNaN(min.Value)) min = null;
        if (max != null && float.IsNaN(max.Value)) max = null;
        if (clips != null)
        {
            // Clip names are sanitized in place and empty ones removed, walking backwards for
            // stable indices.
            for (var i = clips.Count - 1; i >= 0; i--)
            {
                clips[i] = ShimEventRegistry.SanitizeClipName(clips[i]);
                if (clips[i].Length == 0) clips.RemoveAt(i);
            }
        }
    }
}
internal       sealed class ShimLayerDef
{
    public List<string> clips;
    public float volume = 1f;
    public float delay;
    public bool? loop;
    public float chance = 1f;
    public string param;
    public float? min;
    public float? max;
    public string volumeParam;
    public float paramMin;
    public float paramMax = 1f;
    public float? paramDefault;
    public float paramSmooth;

    internal bool HasGate => !string.IsNullOrEmpty(param);
    internal bool HasVolumeParam => !string.IsNullOrEmpty(volumeParam);
    // [min, max] -> [0, 1] clampé
    internal float ParamPosition(float value)
    {
        if (float.IsNaN(value)) return 0f;
        // With paramMin 0 and paramMax 10, 2.5 gives 0.25, 12 clamps to 1 and -1 to 0; NaN input
        // gives 0.
        if (paramMax > paramMin) return Mathf.Clamp01((value - paramMin) / (paramMax - paramMin));
        // This step also covers paramMax below paramMin, since Normaliser leaves their order as
        // read.
        return value >= paramMin ? 1f : 0f;  // min === max -> step exact
    }
    internal bool HasClips => clips != null && clips.Count > 0;
    /// <summary>
    /// A chance of 1 or more always plays. Otherwise the roll must be strictly below chance: chance
    /// 0.3 plays on 0.25 but not on 0.3, and chance 0 never plays for a non-negative roll.
    /// </summary>
    internal bool Joue(float roll01) => chance >= 1f || roll01 < chance;
    /// <summary>
    /// An unset loop inherits the event's loop flag.
    /// </summary>
    internal bool BoucleAvec(bool boucleDeLEvenement) => loop.HasValue ? loop.Value : boucleDeLEvenement;
    internal void Normaliser()
    {
        if (clips != null)
        {
            for (var i = clips.Count - 1; i >= 0; i--)
            {
                clips[i] = ShimEventRegistry.SanitizeClipName(clips[i]);
                if (clips[i].Length == 0) clips.RemoveAt(i);
            }
        }
        // Volume and delay fall back to 1 and 0 when not finite and are floored at 0. A NaN chance
        // becomes 1 and others are clamped to 0..1, so +infinity gives 1.
        volume = float.IsNaN(volume) || float.IsInfinity(volume) ? 1f : Mathf.Max(0f, volume);
        delay = float.IsNaN(delay) || float.IsInfinity(delay) ? 0f : Mathf.Max(0f, delay);
        chance = float.IsNaN(chance) ? 1f : Mathf.Clamp01(chance);
        param = string.IsNullOrWhiteSpace(param) ? null : param.Trim();
        volumeParam = string.IsNullOrWhiteSpace(volumeParam) ? null : volumeParam.Trim();
        if (min != null && float.IsNaN(min.Value)) min = null;
        if (max != null && float.IsNaN(max.Value)) max = null;
        // Non-finite range ends reset to 0 and 1, a non-finite paramDefault becomes null, and
        // paramSmooth is floored at 0.
        paramMin = float.IsNaN(paramMin) || float.IsInfinity(paramMin) ? 0f : paramMin;
        paramMax = float.IsNaN(paramMax) || float.IsInfinity(paramMax) ? 1f : paramMax;
        if (paramDefault != null && (float.IsNaN(paramDefault.Value) || float.IsInfinity(paramDefault.Value)))
            paramDefault = null;
        paramSmooth = float.IsNaN(paramSmooth) || float.IsInfinity(paramSmooth) ? 0f : Mathf.Max(0f, paramSmooth);
    }
}
internal       sealed class ShimEventMapFile
{
    /// <summary>
    /// Root of the JSON table: events keyed by event path, and aliases mapping a path to another
    /// path.
    /// </summary>
    public Dictionary<string, ShimEventDef> events;
    public Dictionary<string, string> aliases;
}
}
