// Stand-in for the Unity engine: Random, a seeded xorshift128 generator with its state.
using System;

namespace UnityEngine
{
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal int s0;
            [SerializeField] internal int s1;
            [SerializeField] internal int s2;
            [SerializeField] internal int s3;
        }

        private static readonly object Gate = new object();
        private static State s_State = Seeded(Environment.TickCount);

        private static State Seeded(int seed)
        {
            // The seed spreads over the four words with a multiplicative recurrence.
            uint s = (uint)seed;
            var st = new State();
            st.s0 = (int)s;
            st.s1 = (int)(s = 1812433253u * s + 1u);
            st.s2 = (int)(s = 1812433253u * s + 1u);
            st.s3 = (int)(1812433253u * s + 1u);
            return st;
        }

        public static State state
        {
            get { lock (Gate) return s_State; }
            set { lock (Gate) s_State = value; }
        }

        [Obsolete("use InitState")]
        public static int seed
        {
            get { lock (Gate) return s_State.s0; }
            set => InitState(value);
        }

        public static void InitState(int seed)
        {
            lock (Gate)
            {
                s_State = Seeded(seed);
            }
        }

        private static uint NextUInt()
        {
            lock (Gate)
            {
                uint t = (uint)s_State.s0;
                uint s = (uint)s_State.s3;
                s_State.s0 = s_State.s1;
                s_State.s1 = s_State.s2;
                s_State.s2 = (int)s;
                t ^= t << 11;
                t ^= t >> 8;
                uint r = t ^ s ^ (s >> 19);
                s_State.s3 = (int)r;
                return r;
            }
        }

        /// <summary>A float in [0, 1], both ends included.</summary>
        public static float value => (NextUInt() & 0x7FFFFFu) / (float)0x7FFFFFu;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }

            if (minInclusive < maxExclusive)
            {
                return minInclusive + (int)(NextUInt() % (uint)(maxExclusive - minInclusive));
            }

            return minInclusive - (int)(NextUInt() % (uint)(minInclusive - maxExclusive));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = value * 2f * Mathf.PI;
                float r = Mathf.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        public static Quaternion rotation => new Quaternion(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)).normalized;

        public static Quaternion rotationUniform => rotation;

        public static Color ColorHSV() => ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax) => ColorHSV(hueMin, hueMax, 0f, 1f, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, 0f, 1f, 1f, 1f);
        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax) => ColorHSV(hueMin, hueMax, saturationMin, saturationMax, valueMin, valueMax, 1f, 1f);

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
        {
            Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
            c.a = Mathf.Lerp(alphaMin, alphaMax, value);
            return c;
        }
    }
}
