/*
 * Supplies the shared UI color palette. Current loads the asset once from Resources and caches it.
 * If the load throws or returns null, it logs a single error and builds an unsaved instance that
 * holds the field defaults. Colors can be read as fields or by name through TryGetToken, which
 * looks the name up in a reflection map of the public Color fields built on first use. Tests can
 * force the fallback path, swap the cached palette with OverrideCurrent and re-arm the one-time
 * error.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SOLVEDEX.UI2
{
    [CreateAssetMenu(fileName = "UI2Palette", menuName = "SOLVEDEX/UI2/Palette")]
    public sealed class UI2Palette : ScriptableObject
    {
        public const string ResourcePath = "UI2/UI2Palette";
        public const string MissingAssetTag = "UI2_PALETTE_ASSET_MISSING";
        /// <summary>
        /// Shared by every caller; the Current getter and OverrideCurrent are the only writers.
        /// </summary>
        static UI2Palette cached;
        static bool missingAssetReported;
        static Dictionary<string, FieldInfo> tokenFields;

        internal static bool ForceMissingAssetForTests;

        public static UI2Palette Current
        {
            get
            {
                // Unity's null check also treats a destroyed palette as absent, so it is loaded
                // again.
                if (cached != null) return cached;
                UI2Palette loaded = null;
                try
                {
                    if (!ForceMissingAssetForTests) loaded = Resources.Load<UI2Palette>(ResourcePath);
                }
                catch (System.Exception exception)
                {
                    // A throwing load leaves loaded null, so the null branch below also reports,
                    // but only this first detail reaches the log.
                    ReportMissingAsset(exception.GetType().Name + " " + exception.Message);
                }

                if (loaded == null)
                {
                    ReportMissingAsset("Resources.Load a rendu null");
                    loaded = CreateInstance<UI2Palette>();
                    loaded.name = "UI2Palette (defauts du code)";
                    // HideAndDontSave includes DontSave, which is how CurrentComesFromAsset tells
                    // this fallback apart from a loaded asset.
                    loaded.hideFlags = HideFlags.HideAndDontSave;
                }
                cached = loaded;
                return cached;
            }
        }

        public static bool CurrentComesFromAsset
        {
            get
            {
                var palette = Current;
                // True only for a palette without DontSave; a palette installed by OverrideCurrent
                // is judged by its own flags.
                return palette != null && (palette.hideFlags & HideFlags.DontSave) == 0;
            }
        }

        public static void OverrideCurrent(UI2Palette palette)
        {
            // Passing null makes the next Current read load again.
            cached = palette;
        }

        public static void ResetReportingForTests()
        {
            // Leaves cached untouched, so a palette already loaded stays in use.
            missingAssetReported = false;
            ForceMissingAssetForTests = false;
        }

        static void ReportMissingAsset(string detail)
        {
            // Logs at most once until ResetReportingForTests clears the flag.
            if (missingAssetReported) return;
            missingAssetReported = true;
            Debug.LogError("[BBBUI2] " + MissingAssetTag
                + " path=" + ResourcePath + " detail=" + detail
                + " consequence=palette-par-defaut-du-code-utilisee");
        }

        public static Color FromHex(int rrggbb)
        {
            // Takes bits 16-23 as red, 8-15 as green and 0-7 as blue, with full alpha; 0xFF8000
            // gives (1, 0.502, 0, 1).
            return new Color(((rrggbb >> 16) & 0xff) / 255f, ((rrggbb >> 8) & 0xff) / 255f, (rrggbb & 0xff) / 255f, 1f);
        }

        public bool TryGetToken(string tokenName, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(tokenName)) return false;
            if (!TokenFields.TryGetValue(tokenName, out var field)) return false;
            // The map holds only Color fields, so the cast succeeds. The value is read from this
            // instance, so an asset's edited colors win over the defaults.
            color = (Color)field.GetValue(this);
            return true;
        }

        public static IEnumerable<string> TokenNames => TokenFields.Keys;

        static Dictionary<string, FieldInfo> TokenFields
        {
            get
            {
                if (tokenFields != null) return tokenFields;
                // Ordinal comparison makes lookups case-sensitive: "nightDeep" matches, while
                // "nightdeep" returns false.
                var fields = new Dictionary<string, FieldInfo>(System.StringComparer.Ordinal);
                var published = typeof(UI2Palette).GetFields(BindingFlags.Public | BindingFlags.Instance);
                for (int i = 0; i < published.Length; i++)
                {
                    if (published[i].FieldType == typeof(Color)) fields[published[i].Name] = published[i];
                }
                tokenFields = fields;
                return tokenFields;
            }
        }

        // Fonds nocturnes
        public Color nightDeep    = FromHex(0x0C1017);
        /// <summary>
        /// These initializers are what the fallback instance keeps; a loaded asset's serialized
        /// values replace them.
        /// </summary>
        public Color night        = FromHex(0x0F141C);
        public Color nightPanel   = FromHex(0x12181F);
        public Color nightRaised  = FromHex(0x18202C);

        // Cloison laiton (hairlines, cadres)
        public Color goldHairline      = FromHex(0x584228);
        public Color goldHairlineHover = FromHex(0x8A6B42);
        public Color goldFrame         = FromHex(0xC4925F);

        // Textes laiton
        public Color goldText     = FromHex(0xD6AD80);  // texte fort
        public Color goldBright   = FromHex(0xF0D9A8);  // titres, bornes, chiffres
        public Color goldLegende  = FromHex(0xEEBF7A);

        // Creme et contenant parchemin (encre foncee dessus)
        public Color cream        = FromHex(0xEFE3C8);
        public Color parchment    = FromHex(0xC1996C);
        public Color parchmentHi  = FromHex(0xD9B98A);
        public Color keycapBody   = FromHex(0x9EA6B0);
        public Color keycapText   = FromHex(0xD9DBE0);
        public Color inkOnParchment = FromHex(0x211C15);
        // Accent chaud.
        public Color waxRed       = FromHex(0x84322A);
        public Color waxRedDeep   = FromHex(0x651E18);

        // Pastilles d'equipe.
        public Color teamCoral    = FromHex(0x8A2F26);
        public Color teamCoralVif = FromHex(0xE06B54);
        public Color teamTeal     = FromHex(0x1E4A52);
        public Color teamTealVif  = FromHex(0x4FB8A8);
        public Color teamFern     = FromHex(0x4A5526);
        public Color teamFernVif  = FromHex(0x9BB24A);
        public Color violetMaitrise = FromHex(0x4A3C58);
        // Etiquette d'equipe, lisible sur banniere creme.
        public Color teamCoralBanniere = FromHex(0xBE402E);
        public Color teamTealBanniere  = FromHex(0x235460);
        public Color teamFernBanniere  = FromHex(0x65723E);

        // Etoiles : bronze / argent / or
        public Color tierB        = FromHex(0x9A6B3F);
        public Color tierA        = FromHex(0xB9B0A4);
        public Color tierS        = FromHex(0xD9A845);

        // Etats
        public Color statusOnline = FromHex(0x6FBF73);
        public Color alert        = FromHex(0xD14B3E);
        public Color xpGold       = FromHex(0xD9B36A);

        // Bulles du chat.
        public Color chatRecueBg  = FromHex(0x080E13); // recu, a gauche
        /// <summary>
        /// Every public Color field is also a TryGetToken name, so renaming a field changes its
        /// lookup key.
        /// </summary>
        public Color chatMoiBg    = FromHex(0x081618); // mes messages, a droite
    }
}
