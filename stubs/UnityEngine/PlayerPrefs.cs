// Stand-in for the Unity engine: PlayerPrefs kept in a file (playerprefs.json) in the persistent data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error)
        {
        }
    }

    public static class PlayerPrefs
    {
        private static readonly object Gate = new object();
        private static Dictionary<string, string> s_Values;
        private static string s_LoadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                string path = FilePath;
                if (s_Values == null || s_LoadedFrom != path)
                {
                    s_LoadedFrom = path;
                    s_Values = new Dictionary<string, string>();
                    if (File.Exists(path))
                    {
                        try
                        {
                            s_Values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
                        }
                        catch (JsonException)
                        {
                            s_Values = new Dictionary<string, string>();
                        }
                    }
                }

                return s_Values;
            }
        }

        public static void SetInt(string key, int value) => Set(key, "i:" + value.ToString(CultureInfo.InvariantCulture));

        public static void SetFloat(string key, float value) => Set(key, "f:" + value.ToString("R", CultureInfo.InvariantCulture));

        public static void SetString(string key, string value) => Set(key, "s:" + value);

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
            => TryGet(key, 'i', out string raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;

        public static float GetFloat(string key) => GetFloat(key, 0f);

        public static float GetFloat(string key, float defaultValue)
            => TryGet(key, 'f', out string raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;

        public static string GetString(string key) => GetString(key, string.Empty);

        public static string GetString(string key, string defaultValue) => TryGet(key, 's', out string raw) ? raw : defaultValue;

        public static bool HasKey(string key)
        {
            lock (Gate)
            {
                return Values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (Gate)
            {
                Values.Remove(key);
            }
        }

        public static void DeleteAll()
        {
            lock (Gate)
            {
                Values.Clear();
            }
        }

        public static void Save()
        {
            lock (Gate)
            {
                string path = FilePath;
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(Values, Formatting.Indented));
                File.Move(temp, path, true);
            }
        }

        internal static void SaveIfLoaded()
        {
            if (s_Values != null)
            {
                Save();
            }
        }

        private static void Set(string key, string value)
        {
            lock (Gate)
            {
                Values[key] = value;
            }
        }

        private static bool TryGet(string key, char kind, out string raw)
        {
            lock (Gate)
            {
                if (Values.TryGetValue(key, out string stored) && stored.Length >= 2 && stored[0] == kind && stored[1] == ':')
                {
                    raw = stored.Substring(2);
                    return true;
                }
            }

            raw = null;
            return false;
        }
    }
}
