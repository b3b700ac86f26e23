/*
 * Replaces the FMOD Studio handle types with plain structs that hold an integer handle and pass
 * their calls to FmodShimCore, and models FMOD's bus graph as a tree of ShimBus nodes. ShimBusTree
 * builds a fixed set of buses when it is constructed. Each bus gets a 1-based handle equal to its
 * position in creation order. Buses are indexed case-insensitively by canonical path, so
 * "bus:/SFX/UI" and "sfx/ui" reach the same node. Event paths are routed to a default bus by their
 * prefix.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FMODUnity;
using UnityEngine;

namespace FMOD.Studio
{
    public struct EventInstance
    {
        /// <summary>
        /// Integer handed out by FmodShimCore.CreateInstance; every method passes it back to the
        /// core unchanged.
        /// </summary>
        internal int handle;

        public bool isValid() { return FMODShim.FmodShimCore.InstanceIsValid(handle); }
        public RESULT start() { return FMODShim.FmodShimCore.InstanceStart(handle); }
        public RESULT stop(STOP_MODE mode) { return FMODShim.FmodShimCore.InstanceStop(handle, mode); }
        public RESULT release() { return FMODShim.FmodShimCore.InstanceRelease(handle); }

        /// <summary>
        /// The ignoreseekspeed argument is accepted but is not passed on to the core.
        /// </summary>
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            return FMODShim.FmodShimCore.InstanceSetParameter(handle, name, value);
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            return FMODShim.FmodShimCore.InstanceSet3DAttributes(handle, attributes);
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            return FMODShim.FmodShimCore.InstanceGetPlaybackState(handle, out state);
        }
    }

    public struct Bus
    {
        internal int handle;

        public bool isValid() { return FMODShim.FmodShimCore.BusIsValid(handle); }

        public RESULT stopAllEvents(STOP_MODE mode)
        {
            return FMODShim.FmodShimCore.BusStopAllEvents(handle, mode);
        }
    }

    public struct System
    {
        /// <summary>
        /// Only RuntimeManager.StudioSystem sets this to true; isValid reports nothing but this
        /// flag.
        /// </summary>
        internal bool initialized;

        public bool isValid() { return initialized; }

        /// <summary>
        /// Global parameters are keyed by name alone, with no instance handle.
        /// </summary>
        public RESULT setParameterByName(string name, float value, bool ignoreseekspeed = false)
        {
            return FMODShim.FmodShimCore.GlobalSetParameter(name, value);
        }
    }
}

namespace FMODShim
{
    // A bus node. Volume is the node's own (unscaled) volume; the level a source on
    // it actually hears is the product of its own volume and every ancestor's, exactly
    // like FMOD's bus graph.
    internal sealed class ShimBus
    {
        public readonly string Path;
        public readonly ShimBus Parent;
        public readonly int Handle;
        /// <summary>
        /// Starts at 1. Example for EffectiveVolume: Diegetic at 0.5 under SFX at 0.8 under Master
        /// at 1 gives 0.5 × 0.8 × 1 = 0.4.
        /// </summary>
        public float Volume = 1f;

        public ShimBus(string path, ShimBus parent, int handle)
        {
            Path = path;
            Parent = parent;
            Handle = handle;
        }

        public float EffectiveVolume()
        {
            float v = Volume;
            for (ShimBus b = Parent; b != null; b = b.Parent)
            {
                v *= b.Volume;
            }
            return v;
        }

        /// <summary>
        /// The walk starts at this node, so a bus counts as its own descendant; a null argument
        /// never matches and gives false.
        /// </summary>
        public bool IsSelfOrDescendantOf(ShimBus other)
        {
            for (ShimBus b = this; b != null; b = b.Parent)
            {
                if (ReferenceEquals(b, other)) return true;
            }
            return false;
        }
    }

    internal sealed class ShimBusTree
    {
        public ShimBus Master { get; private set; }
        public ShimBus Music { get; private set; }
        public ShimBus Sfx { get; private set; }
        public ShimBus Diegetic { get; private set; }
        public ShimBus Atmos { get; private set; }
        public ShimBus Ui { get; private set; }

        /// <summary>
        /// The bus with handle h sits at index h - 1, so handle 0 never maps to a bus.
        /// </summary>
        private readonly List<ShimBus> byHandle = new List<ShimBus>();
        private readonly Dictionary<string, ShimBus> byPath =
            new Dictionary<string, ShimBus>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creation order fixes the handles: Master 1, Music 2, SFX 3, SFX/Diegetic 4, Timescale 5,
        /// Atmos 6, UI 7, Reverb 8.
        /// </summary>
        public ShimBusTree()
        {
            Master = GetOrCreate("");
            Music = GetOrCreate("Music");
            Sfx = GetOrCreate("SFX");
            Diegetic = GetOrCreate("SFX/Diegetic");
            GetOrCreate("SFX/Diegetic/Timescale");
            Atmos = GetOrCreate("SFX/Atmos");
            Ui = GetOrCreate("SFX/UI");
            GetOrCreate("Reverb");
        }

        /// <summary>
        /// Example: " bus:/SFX/UI/ " is trimmed, loses "bus:", then loses its outer slashes and
        /// becomes "SFX/UI". Both "bus:/" and null become "", which is Master.
        /// </summary>
        public static string Canonicalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string p = path.Trim();
            if (p.StartsWith("bus:", StringComparison.OrdinalIgnoreCase))
            {
                p = p.Substring(4);
            }
            return p.Trim('/');
        }

        /// <summary>
        /// With createIfMissing set, any missing intermediate buses on the path are created too,
        /// through GetOrCreate.
        /// </summary>
        public ShimBus Resolve(string path, bool createIfMissing)
        {
            string p = Canonicalize(path);
            if (byPath.TryGetValue(p, out ShimBus existing)) return existing;
            if (!createIfMissing) return null;
            return GetOrCreate(p);
        }

        /// <summary>
        /// Zero, negative or out-of-range handles give null instead of throwing.
        /// </summary>
        public ShimBus FromHandle(int handle)
        {
            int index = handle - 1;
            return index < 0 || index >= byHandle.Count ? null : byHandle[index];
        }

        // Every non-UI, non-Music, non-Atmos event falls through to SFX/Diegetic.
        public ShimBus DefaultBusForEvent(string eventPath)
        {
            // A null path falls through to Diegetic. Example: "event:/UI/Click" becomes "UI/Click"
            // and matches "ui/". "event:/Music" has no trailing slash, so it goes to Diegetic.
            string p = eventPath ?? "";
            if (p.StartsWith("event:", StringComparison.OrdinalIgnoreCase))
            {
                p = p.Substring(6).TrimStart('/');
            }
            if (p.StartsWith("music/", StringComparison.OrdinalIgnoreCase)) return Music;
            if (p.StartsWith("atmos/", StringComparison.OrdinalIgnoreCase)) return Atmos;
            if (p.StartsWith("ui/", StringComparison.OrdinalIgnoreCase)) return Ui;
            return Diegetic;
        }

        /// <summary>
        /// Recurses toward the root before creating the node. For "a/b/c", the buses "a" and "a/b"
        /// are created first, so a parent always has a lower handle than its child.
        /// </summary>
        private ShimBus GetOrCreate(string canonicalPath)
        {
            if (byPath.TryGetValue(canonicalPath, out ShimBus existing)) return existing;
            ShimBus parent = null;
            if (canonicalPath.Length > 0)
            {
                int slash = canonicalPath.LastIndexOf('/');
                parent = GetOrCreate(slash < 0 ? "" : canonicalPath.Substring(0, slash));
            }
            // The handle is taken from the count before the Add, which keeps the handle equal to
            // the list index plus one.
            var bus = new ShimBus(canonicalPath, parent, byHandle.Count + 1);
            byHandle.Add(bus);
            byPath.Add(canonicalPath, bus);
            return bus;
        }
    }
}
