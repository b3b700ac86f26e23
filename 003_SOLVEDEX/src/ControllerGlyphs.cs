/*
 * Maps controller elements and keyboard keys to display assets for input prompts, using data set
 * on one scene object. Awake stores that object in a static field, and every static lookup reads
 * through it, returning null, false or the key's enum name until it exists. Joystick glyphs come
 * from the first entry whose hardware map Guid matches, and template glyphs from the single
 * template entry. Keyboard names come first from the Rewired keyboard's display name and then from
 * a configured table.
 */
using Rewired;
using Rewired.Data.Mapping;
using System;
using UnityEngine;

public class ControllerGlyphs : MonoBehaviour {
    [SerializeField]
    private ControllerEntry[] controllers;
    [SerializeField]
    private ControllerTemplateEntry controllerTemplate;
    [SerializeField]
    private KeyboardKeyName[] keyboardKeyNames;

    /// <summary>
    /// Set in Awake, so when several instances exist, the one that woke last answers all static
    /// lookups.
    /// </summary>
    private static ControllerGlyphs Instance;
    private void Awake()
    {
        Instance = this;
    }

    [Serializable]
    private class ControllerEntry {
        public string name;
        public HardwareJoystickMap joystick;
        public GlyphEntry[] glyphs;

        /// <summary>
        /// A linear scan that returns the glyph of the first entry with a matching element id. Null
        /// entries are skipped, and an empty or unset array yields null.
        /// </summary>
        public Sprite GetGlyph(int elementIdentifierId) {
            if (glyphs == null) {
                return null;
            }
            for (int i = 0; i < glyphs.Length; i++) {
                GlyphEntry glyph = glyphs[i];
                if (glyph == null) {
                    continue;
                }
                if (glyph.elementIdentifierId == elementIdentifierId) {
                    return glyph.GetGlyph();
                }
            }
            return null;
        }
    }

    [Serializable]
    private class ControllerTemplateEntry {
        public string name;
        public HardwareJoystickTemplateMap joystick;
        public GlyphEntry[] glyphs;

        public Sprite GetGlyph(int elementIdentifierId) {
            if (glyphs == null) {
                return null;
            }
            for (int i = 0; i < glyphs.Length; i++) {
                GlyphEntry glyph = glyphs[i];
                if (glyph == null) {
                    continue;
                }
                if (glyph.elementIdentifierId == elementIdentifierId) {
                    return glyph.GetGlyph();
                }
            }
            return null;
        }
    }

    [Serializable]
    private class GlyphEntry {
        public int elementIdentifierId;
        public Sprite glyph;

        public Sprite GetGlyph() {
            return glyph;
        }
    }

    /// <summary>
    /// Stops at the first entry whose map Guid matches. If that entry has no glyph for the element,
    /// the result is null even when a later entry with the same Guid has one.
    /// </summary>
    public static Sprite GetGlyphForJoystick(Guid joystickGuid, int elementIdentifierId) {
        if (Instance == null) return null;
        if (Instance.controllers == null)
        {
            return null;
        }
        for (int i = 0; i < Instance.controllers.Length; i++)
        {
            ControllerEntry controller = Instance.controllers[i];
            if (controller == null) continue;
            if (controller.joystick == null) continue;
            if (controller.joystick.Guid != joystickGuid) continue;
            return controller.GetGlyph(elementIdentifierId);
        }
        return null;
    }

    /// <summary>
    /// The result comes from the one template entry, looked up by element id alone.
    /// </summary>
    public static Sprite GetGlyphForTemplate(Guid templateGuid, int elementIndentifierId) {
        if (Instance == null) return null;
        if (Instance.controllerTemplate == null) return null;
        return Instance.controllerTemplate.GetGlyph(elementIndentifierId);
    }

    /// <summary>
    /// Uses the same matching as GetGlyphForJoystick, so true means that lookup reaches an entry
    /// for this Guid, though its glyph may still be null.
    /// </summary>
    public static bool ContainsJoystick(Guid joystickGuid)
    {
        if (Instance == null || Instance.controllers == null) return false;
        for (int i = 0; i < Instance.controllers.Length; i++)
        {
            ControllerEntry controller = Instance.controllers[i];
            if (controller == null) continue;
            if (controller.joystick == null) continue;
            if (controller.joystick.Guid != joystickGuid) continue;
            return true;
        }
        return false;
    }

    [Serializable]
    public class KeyboardKeyName {
        public KeyCode keyCode;
        public string name = string.Empty;
    }

    public static string GetKeyboardKeyName(KeyCode keyCode)
    {
        // Prefer the actual printed character on the player's keyboard. Falls back to
        // the hardcoded table for any key with no character (F-keys, arrows, modifiers,
        // Escape, Backspace, etc.).
        string osKeyName = NomGraveSurLeClavier(keyCode);
        if (osKeyName != null)
            return osKeyName;

        return GetKeyboardKeyNameDeLaTable(keyCode);
    }

    /// <summary>
    /// Returns a single uppercase printable character, or null to make the caller fall back. Any
    /// exception thrown while querying Rewired is turned into null.
    /// </summary>
    public static string NomGraveSurLeClavier(KeyCode keyCode)
    {
        try
        {
            Keyboard keyboard = ReInput.controllers != null ? ReInput.controllers.Keyboard : null;
            if (keyboard == null)
                return null;
            string name = keyboard.GetKeyDisplayName(keyCode);
            // Names longer than one character are rejected, so only a single printed symbol is
            // ever shown.
            if (name == null || name.Length != 1)
                return null;
            char c = name[0];
            if (char.IsControl(c))
                return null;
            // A name identical to the enum text adds nothing, so the table is used instead. For
            // KeyCode.A, a display name "A" gives null, while "a" differs from "A" and is returned
            // as "A".
            return name == keyCode.ToString() ? null : name.ToUpperInvariant();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string GetKeyboardKeyNameDeLaTable(KeyCode keyCode)
    {
        // Without an instance there is no table, so the enum name is the answer, e.g. "LeftShift"
        // for KeyCode.LeftShift.
        if (Instance == null)
            return keyCode.ToString();
        
        // The first matching entry wins, and its name is returned even if it is empty.
        for (int i = 0; i < Instance.keyboardKeyNames.Length; ++i)
        {
            if (Instance.keyboardKeyNames[i].keyCode == keyCode)
            {
                return Instance.keyboardKeyNames[i].name;
            }
        }
        return keyCode.ToString();
    }
}
