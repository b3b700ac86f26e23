/*
 * Loads the JSON sound event table through SolvedexRegistreDeContenu, merges it into
 * case-insensitive event and alias maps, and resolves event paths to ShimEventDef by following
 * aliases. ParseTable reads each event on its own, so a bad entry loses only its newer fields or
 * is dropped. Every problem goes through Signaler, which logs it and can also collect it. Clips
 * are fetched lazily by sanitized name and cached, and RechargerSiLaVoieAChange clears all caches
 * and reloads when the content mode flag changes. LayerVoice and Voice are plain runtime state
 * records for a playing event and its layers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace FMODShim
{
    internal       sealed class ShimEventRegistry
    {
        const string MapResource = "fmod_event_map";
        const string ClipFolder = "FMODShimAudio/";
        /// <summary>
        /// Allows the starting path plus four alias hops, five lookups in all.
        /// </summary>
        const int MaxAliasHops = 4;
        static readonly string[] AudioExtensions = { ".wav", ".ogg", ".mp3", ".aif", ".aiff" };
        /// <summary>
        /// Fields stripped when retrying an event that failed to deserialize; matched ignoring
        /// case.
        /// </summary>
        static readonly string[] ChampsNeufs = { "layers", "variants", "sections", "endingPauseParam", "endingPauseTimeout" };

        readonly Dictionary<string, ShimEventDef> events = new Dictionary<string, ShimEventDef>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by sanitized name with the default case-sensitive comparer; null results are
        /// cached too.
        /// </summary>
        readonly Dictionary<string, AudioClip> clipCache = new Dictionary<string, AudioClip>();
        readonly HashSet<string> warnedOnce = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Content mode seen at the last Load, compared by RechargerSiLaVoieAChange.
        /// </summary>
        bool tableParLeContenu;
        public void RechargerSiLaVoieAChange()
        {
            if (tableParLeContenu == SOLVEDEX.SolvedexRegistreDeContenu.ParLeContenu) return;
            // Load merges rather than replaces, so the maps are cleared first. Clearing clipCache
            // and warnedOnce also lets missing clips be looked up and reported again.
            events.Clear(); aliases.Clear(); clipCache.Clear(); warnedOnce.Clear(); Load();
        }

        public void Load()
        {
            // Recorded before the lookup, so a missing table is not retried until the mode changes
            // again.
            tableParLeContenu = SOLVEDEX.SolvedexRegistreDeContenu.ParLeContenu;
            var manifeste = SOLVEDEX.SolvedexRegistreDeContenu.Resoudre<TextAsset>(
                SOLVEDEX.SolvedexRegistreDeContenu.AdresseDeLaTableDesSons, MapResource);
            // With no table the maps stay empty and every Resolve returns null.
            if (manifeste == null)
            {
                Debug.LogWarning("[FMODShim] table des événements introuvable ("
                               + SOLVEDEX.SolvedexRegistreDeContenu.AdresseDeLaTableDesSons
                               + ") : tous les événements seront muets.");
                return;
            }
            try
            {
                // ParseTable builds its whole result before anything is merged. Malformed JSON or
                // a non-object root therefore throws here, leaves the maps empty, and is logged by
                // the catch below.
                var table = ParseTable(manifeste.text);
                if (table != null)
                {
                    if (table.events != null)
                        foreach (var pair in table.events)
                            if (pair.Value != null) events[pair.Key] = pair.Value;
                    if (table.aliases != null)
                        foreach (var pair in table.aliases) aliases[pair.Key] = pair.Value;
                }
                Debug.Log("[FMODShim] Event map chargée : " + events.Count + " événements, " + aliases.Count
                        + " alias. voie=" + (tableParLeContenu ? "release" : "amorce"));
            }
            catch (Exception ex)
            {
                Debug.LogError("[FMODShim] fmod_event_map illisible : " + ex.Message);
            }
        }

        internal static ShimEventMapFile ParseTable(string json) => ParseTable(json, null);
        internal static ShimEventMapFile ParseTable(string json, List<string> fautes)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            JToken jeton;
            using (var lecteur = new JsonTextReader(new StringReader(json)))
            {
                // With date parsing off, date-like strings stay plain strings.
                lecteur.DateParseHandling = DateParseHandling.None;

                jeton = JToken.ReadFrom(lecteur, new JsonLoadSettings());
            }
            // A literal null document gives null like an empty one; any other non-object root
            // throws.
            if (jeton.Type == JTokenType.Null) return null;
            var racine = jeton as JObject
                ?? throw new JsonSerializationException("la racine de la table n'est pas un objet JSON");

            // NullValueHandling.Ignore makes a JSON null keep the field's C# default, so "volume":
            // null leaves volume at 1.
            var lecteurStrict = JsonSerializer.Create(new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateParseHandling = DateParseHandling.None,
            });

            var resultat = new ShimEventMapFile();

            // Root keys match ignoring case; a non-object value is reported and leaves events
            // null.
            var brutEvenements = racine.GetValue("events", StringComparison.OrdinalIgnoreCase);
            if (brutEvenements is JObject objetEvenements)
            {
                resultat.events = new Dictionary<string, ShimEventDef>();
                foreach (var champ in objetEvenements.Properties())
                {
                    // Null entries are kept as null here and skipped later by Load.
                    if (champ.Value.Type == JTokenType.Null) { resultat.events[champ.Name] = null; continue; }
                    var def = LireUnEvenement(champ.Name, champ.Value, lecteurStrict, fautes);
                    if (def != null) resultat.events[champ.Name] = def;
                }
            }
            else if (brutEvenements != null && brutEvenements.Type != JTokenType.Null)
                Signaler(fautes, "`events` n'est pas un objet : aucun événement lu, tous les sons seront muets.");

            var brutAliases = racine.GetValue("aliases", StringComparison.OrdinalIgnoreCase);
            if (brutAliases is JObject objetAliases)
            {
                resultat.aliases = new Dictionary<string, string>();
                foreach (var champ in objetAliases.Properties())
                {
                    if (champ.Value.Type == JTokenType.Null) { resultat.aliases[champ.Name] = null; continue; }
                    // Only scalar targets are accepted. They are converted with the invariant
                    // culture, so 12.5 becomes "12.5" and true becomes "True".
                    if (!(champ.Value is JValue))
                    {
                        Signaler(fautes, "alias " + champ.Name + " écarté : sa cible n'est pas un chemin d'événement.");
                        continue;
                    }
                    resultat.aliases[champ.Name] = Convert.ToString(((JValue)champ.Value).Value, CultureInfo.InvariantCulture);
                }
            }
            else if (brutAliases != null && brutAliases.Type != JTokenType.Null)
                Signaler(fautes, "`aliases` n'est pas un objet : aucun alias lu.");

            return resultat;
        }
        // Une faute dans les champs neufs (layers/variants/...) ne coûte que ces champs : l'événement est relu sans eux.
        static ShimEventDef LireUnEvenement(string nom, JToken jeton, JsonSerializer lecteur, List<string> fautes)
        {
            try
            {
                var def = jeton.ToObject<ShimEventDef>(lecteur);
                if (def == null) return null;
                NormaliserUnEvenement(nom, def);
                return def;
            }
            catch (Exception ex)
            {
                // A non-object token has no fields to strip, so it is dropped at once.
                if (!(jeton is JObject objet))
                {
                    Signaler(fautes, nom + " : événement écarté, " + ex.Message);
                    return null;
                }
                try
                {
                    // The clone is stripped so the original token stays intact. The property list
                    // is copied first because removing properties while enumerating Properties
                    // would break the enumeration.
                    var avecChampsNeufs = (JObject)objet.DeepClone();
                    var champsNeufs = false;
                    foreach (var champ in new List<JProperty>(avecChampsNeufs.Properties()))
                    {
                        if (Array.FindIndex(ChampsNeufs, c => string.Equals(c, champ.Name, StringComparison.OrdinalIgnoreCase)) < 0) continue;
                        champ.Remove();
                        champsNeufs = true;
                    }
                    // The retry happens only when a new field was present. With "layers": 5 the
                    // first read fails and the copy without layers loads. A bad "volume" with no
                    // new fields goes straight to the discard below.
                    var repli = champsNeufs ? ((JToken)avecChampsNeufs).ToObject<ShimEventDef>(lecteur) : null;
                    if (repli != null)
                    {
                        NormaliserUnEvenement(nom, repli);
                        Signaler(fautes, nom + " : faute dans un champ neuf (layers, variants, sections, endingPauseParam,"
                                 + " endingPauseTimeout) — l'événement joue SANS ces champs. " + ex.Message);
                        return repli;
                    }
                }
                catch (Exception) { }
                Signaler(fautes, nom + " : événement ÉCARTÉ (il sera muet), faute dans la table. " + ex.Message);
                return null;
            }
        }

        internal static void NormaliserUnEvenement(string nom, ShimEventDef def)
        {
            // Main clip names are sanitized in place, then layers, variants and sections are
            // normalised; the sections step fills the derived fields.
            if (def.clips != null)
                for (var i = 0; i < def.clips.Count; i++) def.clips[i] = SanitizeClipName(def.clips[i]);

            def.NormaliserLesCouches(nom);
            def.NormaliserLesVariantes();
            def.NormaliserLesSections();
        }
        static void Signaler(List<string> fautes, string message)
        {
            // Always logs; the message is also collected when a list is supplied.
            if (fautes != null) fautes.Add(message);
            Debug.LogWarning("[FMODShim] table des événements : " + message);
        }

        public ShimEventDef Resolve(string path)
        {
            var found = ResolveNoFallback(path);
            const string Frisbee = "frisbee";
            // If nothing matches and the path contains "frisbee" in any case, every occurrence
            // becomes "boomerang" for one more lookup. For example, event:/SFX/Frisbee_Throw
            // retries as event:/SFX/boomerang_Throw, which matches ignoring case.
            if (found == null && path != null && path.IndexOf(Frisbee, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string nomBoomerang = System.Text.RegularExpressions.Regex.Replace(
                    path, Frisbee, "boomerang", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                found = ResolveNoFallback(nomBoomerang);
            }
            return found;
        }

        ShimEventDef ResolveNoFallback(string path)
        {
            var cur = path;
            // An event wins over an alias with the same key. For a -> b -> c with c an event, the
            // third lookup succeeds. A cycle a -> b -> a ends with null after five lookups, and so
            // does a null or empty target.
            for (int hop = 0; hop <= MaxAliasHops && !string.IsNullOrEmpty(cur); hop++)
            {
                if (events.TryGetValue(cur, out var def)) return def;
                if (!aliases.TryGetValue(cur, out var target)) break;
                cur = target;
            }
            return null;
        }

        public void WarnOnce(string key, string message)
        {
            // HashSet.Add is false for a key already seen, ignoring case, so each key logs once
            // until RechargerSiLaVoieAChange clears the set.
            if (warnedOnce.Add(key)) Debug.LogWarning(message);
        }

        public AudioClip GetClip(string sanitizedName)
        {
            // A cached null counts as a hit, so a missing clip is resolved and warned about only
            // once; a null name throws in TryGetValue.
            if (clipCache.TryGetValue(sanitizedName, out var cached)) return cached;
            var clip = SOLVEDEX.SolvedexRegistreDeContenu.Resoudre<AudioClip>(
                SOLVEDEX.SolvedexRegistreDeContenu.AdresseDeSon(sanitizedName), ClipFolder + sanitizedName);
            clipCache[sanitizedName] = clip;
            if (clip == null)
                WarnOnce("clip:" + sanitizedName, "[FMODShim] AudioClip introuvable : "
                         + SOLVEDEX.SolvedexRegistreDeContenu.AdresseDeSon(sanitizedName)
                         + " (voie=" + (SOLVEDEX.SolvedexRegistreDeContenu.ParLeContenu ? "release" : "amorce") + ")");
            return clip;
        }

        public static string SanitizeClipName(string raw)
        {
            // Null or empty gives empty, which the normalisers treat as no clip.
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var s = raw;
            // At most one extension is removed, and that happens before trimming, so "Boom.wav "
            // keeps its extension and becomes "Boom.wav".
            foreach (var ext in AudioExtensions)
                if (s.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) { s = s.Substring(0, s.Length - ext.Length); break; }
            s = s.Trim();
            var sb = new StringBuilder(s.Length);
            var spaceRun = false;
            // Each internal whitespace run becomes one underscore: "Big  Boom.wav" gives
            // "Big_Boom".
            foreach (var c in s)
            {
                if (char.IsWhiteSpace(c)) { spaceRun = true; continue; }
                if (spaceRun) { sb.Append('_'); spaceRun = false; }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Mutable playback state for one layer of a playing event.
    /// </summary>
    internal       sealed class LayerVoice
    {
        public ShimLayerDef Def;
        public AudioClip Clip;
        public AudioSource Source;
        public AudioLowPassFilter LowPass;
        public float Remaining;
        public bool Loop;
        public bool Begun;
        public int Section;
        public bool PendingPlay;
        public bool FadingOut;
        public float ParamGain = 1f;

        /// <summary>
        /// Restores every field to its initial value, including ParamGain 1, so the object can be
        /// reused.
        /// </summary>
        public void Reset()
        {
            Def = null;
            Clip = null;
            Source = null;
            LowPass = null;
            Remaining = 0f;
            Loop = false;
            Begun = false;
            PendingPlay = false;
            FadingOut = false;
            ParamGain = 1f;
            Section = 0;
        }
    }

    /// <summary>
    /// Mutable state of one event instance; apart from HasLiveLayers it holds no logic.
    /// </summary>
    internal       sealed class Voice
    {
        public int Handle;
        public string Path;
        public ShimEventDef Def;
        public ShimBus Bus;
        public SnapshotKind Snapshot;
        public AudioSource Source;
        public AudioLowPassFilter LowPass;
        public List<LayerVoice> Layers;
        public bool Started;
        public bool Released;
        public bool Stopping;
        public bool PendingPlay;
        public bool MainEnded;
        public AudioClip MainClip;
        public bool IntroPlaying;
        public int SectionApplied;
        public bool PauseParamOn;
        public bool PauseWanted;
        public bool MainPaused;
        public float PauseElapsed;
        public double NextScheduledAt;
        public AudioSource NextSource;
        public AudioLowPassFilter NextLowPass;
        public bool ScheduleRefused;
        public bool Has3D;
        public Vector3 Pos3D;
        public Transform Attach;
        public Dictionary<string, float> StoredParams;
        public float MainFade = 1f;
        public float MainFadeTarget = 1f;
        public float FadeMul = 1f;
        public float VelocityVol = 1f;
        public float PitchParam = 1f;

        /// <summary>
        /// False when Layers is null or empty.
        /// </summary>
        public bool HasLiveLayers => Layers != null && Layers.Count > 0;
    }
}
