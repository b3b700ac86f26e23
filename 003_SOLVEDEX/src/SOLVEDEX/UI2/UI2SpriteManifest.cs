/*
 * Reads a JSON manifest of 2D sprites into one entry per top-level key and collects problems as
 * plain strings instead of throwing. Parse takes each key's object and fills an entry, using
 * defaults for missing fields. It then reads the size and an optional 9-slice border and checks
 * import conventions; every object entry is kept, whether flagged or not. The Get, Str, Bool and
 * Num helpers fall back when a key is missing or has the wrong type, and ToNumber turns doubles,
 * bools and numeric strings into floats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [Serializable]
    public sealed class UI2SpriteManifestEntry
    {
        public string name;
        public string file;
        public string categorie;
        public int width;
        public int height;
        public bool teintable;
        public string pivot;
        public float pixelsPerUnit;
        public string meshType;
        public bool alphaIsTransparency;
        public string wrapMode;
        public bool mipmaps;
        public string compression;
        public string note;
        public bool hasBorder;
        public int borderLeft;
        public int borderRight;
        public int borderTop;
        public int borderBottom;

        public Vector4 Border
        {
            // Follows Unity's sprite border order: left, bottom, right, top.
            get { return new Vector4(borderLeft, borderBottom, borderRight, borderTop); }
        }

        /// <summary>
        /// Exact, case-sensitive match; any other category is not additive.
        /// </summary>
        public bool IsAdditive { get { return categorie == "fx-additif"; } }
    }

    /// <summary>
    /// Manifeste des éléments 2D : fichier, dimensions, ancrage, réglages d'import et bordures 9-slice.
    /// </summary>
    public static class UI2SpriteManifest
    {
        public const string FileName = "manifest.json";
        public const string PipelineRelativePath = "out-ui/ui2-assets/sprites/manifest.json";

        public static List<UI2SpriteManifestEntry> Parse(string json, List<string> problems)
        {
            var entries = new List<UI2SpriteManifestEntry>();
            // Without a caller list, problems are still gathered but then discarded.
            if (problems == null)
                problems = new List<string>();
            var body = UI2Json.ParseObject(json, problems);
            // JSON that cannot be parsed gives an empty list.
            if (body == null)
                return entries;

            foreach (KeyValuePair<string, object> pair in body)
            {
                var value = pair.Value as Dictionary<string, object>;
                if (value == null)
                {
                    problems.Add("ENTREE NON OBJET " + pair.Key);
                    continue;
                }
                // Missing fields get defaults; a key "btn" with no file becomes btn.png. Str never
                // returns null here, so the StartsWith check below never sees a null categorie.
                var entry = new UI2SpriteManifestEntry
                {
                    name = pair.Key,
                    file = Str(value, "file", pair.Key + ".png"),
                    categorie = Str(value, "categorie", string.Empty),
                    teintable = Bool(value, "teintable", false),
                    pivot = Str(value, "pivot", "center"),
                    pixelsPerUnit = Num(value, "pixelsPerUnit", 100f),
                    meshType = Str(value, "meshType", "FullRect"),
                    alphaIsTransparency = Bool(value, "alphaIsTransparency", true),
                    wrapMode = Str(value, "wrapMode", "Clamp"),
                    mipmaps = Bool(value, "mipmaps", false),
                    compression = Str(value, "compression", "None"),
                    note = Str(value, "note", string.Empty)
                };
                // The size must be a two-item array; otherwise width and height stay 0 and a
                // problem is logged. The int cast truncates, so 63.9 becomes 63.
                var size = Get(value, "taille_finale") as List<object>;
                if (size != null && size.Count == 2)
                {
                    entry.width = (int)ToNumber(size[0]);
                    entry.height = (int)ToNumber(size[1]);
                }
                else
                    problems.Add("TAILLE ABSENTE " + entry.name);

                var border = Get(value, "border") as Dictionary<string, object>;
                // A border object marks the entry as 9-slice even when all four sides are missing
                // and read as 0.
                if (border != null)
                {
                    // Marge absolue en pixels source.
                    entry.hasBorder = true;
                    entry.borderLeft = (int)Num(border, "left", 0f);
                    entry.borderRight = (int)Num(border, "right", 0f);
                    entry.borderTop = (int)Num(border, "top", 0f);
                    entry.borderBottom = (int)Num(border, "bottom", 0f);
                }
                else if (entry.categorie.StartsWith("9slice"))
                    problems.Add("9-SLICE SANS BORDURE " + entry.name);

                // Une image 9-slice est maillée en pleine image, un pixel vaut une unité
                // à 100 pixels par unité, et une image additive n'utilise pas
                // alphaIsTransparency. Les trois se vérifient à l'import.
                if (entry.hasBorder && entry.meshType != "FullRect")
                    problems.Add("9-SLICE PAS EN FULLRECT " + entry.name + " (" + entry.meshType + ")");
                // Tolerance is 0.01, so 100.005 passes and 99.9 is flagged.
                if (Mathf.Abs(entry.pixelsPerUnit - 100f) > 0.01f)
                    problems.Add("PIXELSPERUNIT HORS CONVENTION " + entry.name + " ("
                        + entry.pixelsPerUnit + ")");
                // alphaIsTransparency defaults to true, so an additive entry must set it to false
                // explicitly to avoid this problem.
                if (entry.IsAdditive && entry.alphaIsTransparency)
                    problems.Add("ADDITIF AVEC ALPHAISTRANSPARENCY " + entry.name);

                entries.Add(entry);
            }
            return entries;
        }

        private static object Get(Dictionary<string, object> body, string key)
        {
            object value;
            return body.TryGetValue(key, out value) ? value : null;
        }

        private static string Str(Dictionary<string, object> body, string key, string fallback)
        {
            object value = Get(body, key);
            return value as string ?? fallback;
        }

        private static bool Bool(Dictionary<string, object> body, string key, bool fallback)
        {
            object value = Get(body, key);
            // A string such as "true" is not accepted; only a real boolean overrides the fallback.
            return value is bool ? (bool)value : fallback;
        }

        private static float Num(Dictionary<string, object> body, string key, float fallback)
        {
            object value = Get(body, key);
            // A value that is present but unreadable gives 0, not the fallback: "pixelsPerUnit":
            // "abc" yields 0 and is then flagged.
            return value == null ? fallback : ToNumber(value);
        }

        private static float ToNumber(object value)
        {
            if (value is double)
                return (float)(double)value;
            if (value is bool)
                return (bool)value ? 1f : 0f;
            float parsed;
            var text = value as string;
            // Invariant culture keeps "1.5" readable whatever the system locale; any other type
            // gives 0.
            return text != null
                && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                ? parsed : 0f;
        }
    }
}
