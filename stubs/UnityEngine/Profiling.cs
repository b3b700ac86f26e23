// Stand-in for the Unity engine: profiler markers (Unity.Profiling) that time their Begin/End per frame, recorders that read those sums, and UnityEngine.Profiling.Profiler's memory figures.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Unity.Profiling
{
    public enum ProfilerMarkerDataUnit : byte
    {
        Undefined = 0,
        TimeNanoseconds = 1,
        Bytes = 2,
        Count = 3,
        Percent = 4,
        FrequencyHz = 5,
    }

    [Flags]
    public enum ProfilerRecorderOptions
    {
        None = 0,
        StartImmediately = 1,
        KeepAliveDuringDomainReload = 2,
        CollectOnlyOnCurrentThread = 4,
        WrapAroundWhenCapacityReached = 8,
        SumAllSamplesInFrame = 16,
        GpuRecorder = 64,
        Default = 24,
    }

    public enum ProfilerCategoryFlags : ushort
    {
        None = 0,
        Builtin = 1,
    }

    [Flags]
    public enum MarkerFlags : ushort
    {
        Default = 0,
        Script = 2,
        Counter = 128,
    }

    public readonly struct ProfilerCategory
    {
        private readonly string m_Name;

        public ProfilerCategory(string categoryName) { m_Name = categoryName; }

        public string Name => m_Name ?? "Scripts";

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
        public static ProfilerCategory Network => new ProfilerCategory("Network");
        public static ProfilerCategory Loading => new ProfilerCategory("Loading");
        public static ProfilerCategory Gui => new ProfilerCategory("GUI");
    }

    /// <summary>The markers the process created, by id, with the time each spent in the current and the last frame.</summary>
    internal static class MarkerRegistry
    {
        internal sealed class Entry
        {
            public string Name;
            public ProfilerCategory Category;
            public long CurrentTicks;
            public long LastFrameTicks;
            public long Samples;
        }

        private static readonly List<Entry> s_Entries = new List<Entry>();
        private static readonly Dictionary<string, int> s_ByName = new Dictionary<string, int>();

        internal static int Register(string name, ProfilerCategory category)
        {
            lock (s_Entries)
            {
                if (s_ByName.TryGetValue(name ?? string.Empty, out int id))
                {
                    return id;
                }

                s_Entries.Add(new Entry { Name = name ?? string.Empty, Category = category });
                id = s_Entries.Count;
                s_ByName[name ?? string.Empty] = id;
                return id;
            }
        }

        internal static Entry Get(int id)
        {
            lock (s_Entries)
            {
                return id > 0 && id <= s_Entries.Count ? s_Entries[id - 1] : null;
            }
        }

        internal static int Count
        {
            get
            {
                lock (s_Entries)
                {
                    return s_Entries.Count;
                }
            }
        }

        internal static void EndFrame()
        {
            lock (s_Entries)
            {
                foreach (Entry e in s_Entries)
                {
                    e.LastFrameTicks = Interlocked.Exchange(ref e.CurrentTicks, 0);
                }
            }
        }
    }

    public struct ProfilerMarker
    {
        [ThreadStatic]
        private static Dictionary<int, Stack<long>> t_Starts;

        private readonly int m_Id;

        public ProfilerMarker(string name) : this(ProfilerCategory.Scripts, name) { }

        public ProfilerMarker(ProfilerCategory category, string name)
        {
            m_Id = MarkerRegistry.Register(name, category);
        }

        public ProfilerMarker(string name, MarkerFlags flags) : this(ProfilerCategory.Scripts, name) { }

        public ProfilerMarker(ProfilerCategory category, string name, MarkerFlags flags) : this(category, name) { }

        public IntPtr Handle => new IntPtr(m_Id);

        public void Begin()
        {
            if (m_Id == 0) return;
            t_Starts ??= new Dictionary<int, Stack<long>>();
            if (!t_Starts.TryGetValue(m_Id, out Stack<long> stack))
            {
                stack = new Stack<long>();
                t_Starts[m_Id] = stack;
            }

            stack.Push(Stopwatch.GetTimestamp());
        }

        public void Begin(UnityEngine.Object contextUnityObject) => Begin();

        public void End()
        {
            if (m_Id == 0 || t_Starts == null || !t_Starts.TryGetValue(m_Id, out Stack<long> stack) || stack.Count == 0) return;
            long elapsed = Stopwatch.GetTimestamp() - stack.Pop();
            MarkerRegistry.Entry e = MarkerRegistry.Get(m_Id);
            if (e != null)
            {
                Interlocked.Add(ref e.CurrentTicks, elapsed);
                Interlocked.Increment(ref e.Samples);
            }
        }

        public AutoScope Auto() => new AutoScope(this);

        public readonly struct AutoScope : IDisposable
        {
            private readonly ProfilerMarker m_Marker;

            internal AutoScope(ProfilerMarker marker)
            {
                m_Marker = marker;
                marker.Begin();
            }

            public void Dispose() => m_Marker.End();
        }
    }

    public struct ProfilerMarker<TP1> where TP1 : unmanaged
    {
        private ProfilerMarker m_Marker;

        public ProfilerMarker(string name, string param1Name) { m_Marker = new ProfilerMarker(name); }

        public void Begin(TP1 p1) => m_Marker.Begin();

        public void End() => m_Marker.End();

        public ProfilerMarker.AutoScope Auto(TP1 p1) => m_Marker.Auto();
    }

    public readonly struct ProfilerRecorderHandle
    {
        internal readonly int m_Id;

        internal ProfilerRecorderHandle(int id) { m_Id = id; }

        public bool Valid => MarkerRegistry.Get(m_Id) != null;

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            for (int i = 1; i <= MarkerRegistry.Count; i++)
            {
                outRecorderHandleList.Add(new ProfilerRecorderHandle(i));
            }
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            MarkerRegistry.Entry e = MarkerRegistry.Get(handle.m_Id);
            return new ProfilerRecorderDescription(e?.Name, e?.Category ?? ProfilerCategory.Scripts, ProfilerMarkerDataUnit.TimeNanoseconds, MarkerFlags.Script);
        }
    }

    public readonly struct ProfilerRecorderDescription
    {
        internal ProfilerRecorderDescription(string name, ProfilerCategory category, ProfilerMarkerDataUnit unit, MarkerFlags flags)
        {
            Name = name;
            Category = category;
            UnitType = unit;
            Flags = flags;
        }

        public string Name { get; }
        public ProfilerCategory Category { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
        public MarkerFlags Flags { get; }
        public ProfilerMarkerDataType DataType => ProfilerMarkerDataType.Int64;
        public int NameUtf8Len => Name?.Length ?? 0;
    }

    public enum ProfilerMarkerDataType : byte
    {
        Int32 = 2,
        UInt32 = 3,
        Int64 = 4,
        UInt64 = 5,
        Float = 6,
        Double = 7,
        String16 = 9,
    }

    public struct ProfilerRecorderSample
    {
        public long Value { get; internal set; }
        public long Count { get; internal set; }
    }

    /// <summary>Reads, at each frame's end, the time the marker's Begin/End pairs spent during that frame (nanoseconds).</summary>
    public struct ProfilerRecorder : IDisposable
    {
        private sealed class State
        {
            public int Marker;
            public int Capacity;
            public bool Running;
            public readonly List<long> Samples = new List<long>();
        }

        private static readonly List<State> s_Active = new List<State>();
        private State m_State;

        public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            m_State = new State { Marker = statHandle.m_Id, Capacity = Math.Max(1, capacity) };
            lock (s_Active)
            {
                s_Active.Add(m_State);
            }

            if ((options & ProfilerRecorderOptions.StartImmediately) != 0)
            {
                m_State.Running = true;
            }
        }

        public ProfilerRecorder(string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(new ProfilerRecorderHandle(MarkerRegistry.Register(statName, ProfilerCategory.Scripts)), capacity, options)
        {
        }

        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            : this(statName, capacity, options)
        {
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
            => new ProfilerRecorder(category, statName, capacity, options | ProfilerRecorderOptions.StartImmediately);

        public bool Valid => m_State != null && MarkerRegistry.Get(m_State.Marker) != null;
        public bool IsRunning => m_State != null && m_State.Running;
        public bool WrappedAround => false;
        public int Capacity => m_State?.Capacity ?? 0;
        public ProfilerMarkerDataType DataType => ProfilerMarkerDataType.Int64;
        public ProfilerMarkerDataUnit UnitType => ProfilerMarkerDataUnit.TimeNanoseconds;

        public int Count
        {
            get
            {
                if (m_State == null) return 0;
                lock (m_State) return m_State.Samples.Count;
            }
        }

        public long LastValue
        {
            get
            {
                if (m_State == null) return 0;
                lock (m_State) return m_State.Samples.Count == 0 ? 0 : m_State.Samples[m_State.Samples.Count - 1];
            }
        }

        public double LastValueAsDouble => LastValue;

        public long CurrentValue => LastValue;

        public ProfilerRecorderSample GetSample(int index)
        {
            lock (m_State) return new ProfilerRecorderSample { Value = m_State.Samples[index], Count = 1 };
        }

        public void Start() { if (m_State != null) m_State.Running = true; }
        public void Stop() { if (m_State != null) m_State.Running = false; }

        public void Reset()
        {
            if (m_State == null) return;
            lock (m_State) m_State.Samples.Clear();
        }

        public void Dispose()
        {
            if (m_State == null) return;
            lock (s_Active) s_Active.Remove(m_State);
            m_State.Running = false;
            m_State = null;
        }

        /// <summary>The frame's end: each running recorder takes its marker's sum.</summary>
        internal static void EndFrame()
        {
            MarkerRegistry.EndFrame();
            State[] active;
            lock (s_Active) active = s_Active.ToArray();
            foreach (State s in active)
            {
                if (!s.Running) continue;
                MarkerRegistry.Entry e = MarkerRegistry.Get(s.Marker);
                if (e == null) continue;
                long nanoseconds = (long)(e.LastFrameTicks * (1e9 / Stopwatch.Frequency));
                lock (s)
                {
                    s.Samples.Add(nanoseconds);
                    while (s.Samples.Count > s.Capacity) s.Samples.RemoveAt(0);
                }
            }
        }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public static class ProfilerUnsafeUtility
    {
        public const ushort CategoryScripts = 0;

        public static long Timestamp => Stopwatch.GetTimestamp();

        public static IntPtr CreateMarker(string name, ushort categoryId, Unity.Profiling.MarkerFlags flags, int metadataCount)
            => new IntPtr(Unity.Profiling.MarkerRegistry.Register(name, Unity.Profiling.ProfilerCategory.Scripts));

        public static void BeginSample(IntPtr markerPtr) { }

        public static void EndSample(IntPtr markerPtr) { }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static bool enabled { get; set; }
        public static bool supported => true;
        public static int maxUsedMemory { get; set; }
        public static string logFile { get; set; }
        public static bool enableBinaryLog { get; set; }

        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        public static void BeginThreadProfiling(string threadGroupName, string threadName) { }
        public static void EndThreadProfiling() { }
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
        public static long GetTotalReservedMemoryLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetTotalUnusedReservedMemoryLong() => Math.Max(0, GetTotalReservedMemoryLong() - GetTotalAllocatedMemoryLong());
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
        public static long GetMonoHeapSizeLong() => GC.GetGCMemoryInfo().HeapSizeBytes;
        public static long GetAllocatedMemoryForGraphicsDriver() => 0;
        public static long GetRuntimeMemorySizeLong(Object o) => o is Texture t ? (long)t.width * t.height * 4 : o is Mesh m ? m.vertexCount * 48L : 0L;
        public static long GetTempAllocatorSize() => 0;
    }

    public sealed class Recorder
    {
        private Recorder() { }

        public static Recorder Get(string samplerName) => new Recorder();
        public bool isValid => false;
        public bool enabled { get; set; }
        public long elapsedNanoseconds => 0;
        public int sampleBlockCount => 0;
    }

    public sealed class CustomSampler
    {
        private readonly Unity.Profiling.ProfilerMarker m_Marker;

        private CustomSampler(string name) { m_Marker = new Unity.Profiling.ProfilerMarker(name); }

        public static CustomSampler Create(string name, bool collectGpuData = false) => new CustomSampler(name);
        public void Begin() => m_Marker.Begin();
        public void Begin(Object targetObject) => m_Marker.Begin();
        public void End() => m_Marker.End();
    }
}
