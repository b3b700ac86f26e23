namespace SOLVEDEX.UI2
{
    using System;
    using Rewired;
    using UnityEngine;

    /// <summary>
    /// Table des glyphes de manette : pour chaque action, l'élément physique et la touche clavier ; pour chaque disposition, le sprite de chaque élément.
    /// </summary>
    [CreateAssetMenu(fileName = "UI2PadGlyphes", menuName = "SOLVEDEX/UI2/Table des glyphes de manette", order = 2)]
    public sealed class UI2PadGlyphes : ScriptableObject
    {
        /// <summary>Chemin Resources de l'asset (sans extension).</summary>
        public const string ResourcePath = "UI2/UI2PadGlyphes";

        /// <summary>
        /// Tag d'observabilité d'un asset absent. Signalé une seule fois ; une instance vide est alors mémorisée et les invites restent sur leur texte clavier.
        /// </summary>
        public const string MissingAssetTag = "UI2_PADGLYPHES_ASSET_MISSING";

        /// <summary>
        /// Disposition physique courante, partagée sans passage de référence.
        /// </summary>
        public static UI2PadDisposition Disposition;

        private static UI2PadGlyphes cached;
        /// <summary>
        /// Keeps the missing-asset error to a single log even if the load is retried after a reset
        /// of cached alone.
        /// </summary>
        private static bool missingAssetReported;

        /// <summary>Une action du jeu, son élément physique et sa touche clavier.</summary>
        [Serializable]
        public struct EntreeAction
        {
            public string cleAction;

            public UI2PadElement element;

            public UnityEngine.KeyCode touche;

            /// <summary>Terme de localisation du libellé clavier ; vide, le libellé de repli est affiché tel quel.</summary>
            public string termeTouche;

            /// <summary>Libellé clavier de repli.</summary>
            public string libelleTouche;
        }

        /// <summary>Un glyphe : disposition physique, élément, sprite livré.</summary>
        [Serializable]
        public struct EntreeGlyphe
        {
            public UI2PadDisposition disposition;
            public UI2PadElement element;
            public Sprite sprite;
        }

        public EntreeAction[] actions = new EntreeAction[0];
        public EntreeGlyphe[] glyphes = new EntreeGlyphe[0];

        /// <summary>
        /// Match is case-insensitive and the first matching entry wins when keys repeat; no match
        /// returns default, meaning empty label, no element and KeyCode.None.
        /// </summary>
        public EntreeAction ActionPourCle(string cle)
        {
            if (actions != null)
            {
                foreach (EntreeAction action in actions)
                {
                    if (string.Equals(action.cleAction, cle, StringComparison.OrdinalIgnoreCase))
                    {
                        return action;
                    }
                }
            }
            return default(EntreeAction);
        }

        /// <summary>Libellé clavier de l'action, localisé quand un terme est fourni.</summary>
        public string LibelleClavier(string cle)
        {
            EntreeAction action = ActionPourCle(cle);
            // An entry without a term bypasses localization; an unknown key ends as an empty
            // string.
            if (!string.IsNullOrEmpty(action.termeTouche))
            {
                return UI2Strings.Resolve(action.termeTouche, UI2Strings.CurrentLanguageCode(), action.libelleTouche ?? string.Empty);
            }
            return action.libelleTouche ?? string.Empty;
        }

        /// <summary>Vrai si la touche clavier de l'action vient d'être pressée, hors saisie de texte.</summary>
        public bool ClavierPresse(string cle)
        {
            KeyCode touche = ActionPourCle(cle).touche;
            // KeyCode.None is checked first, so unknown actions never read the keyboard, and keys
            // are ignored while a text field has focus.
            return touche != KeyCode.None && !UI2MenuBase.UneSaisieDeTexteALaMain() && ReInput.controllers.Keyboard.GetKeyDown(touche);
        }

        /// <summary>La table chargée depuis Resources, ou une instance vide mémorisée si l'asset manque.</summary>
        public static UI2PadGlyphes Current
        {
            get
            {
                if (cached != null)
                {
                    return cached;
                }
                UI2PadGlyphes table = null;
                try
                {
                    table = Resources.Load<UI2PadGlyphes>(ResourcePath);
                }
                catch (Exception exception)
                {
                    // A load exception is reported here and again below as null, but ReportMissing
                    // logs only the first.
                    ReportMissing(exception.GetType().Name + " " + exception.Message);
                }
                if (table == null)
                {
                    ReportMissing("Resources.Load a rendu null");
                    // The empty table has no actions or glyphs, so every lookup falls back to
                    // keyboard text; HideAndDontSave keeps it out of the scene and prevents it
                    // being saved.
                    table = CreateInstance<UI2PadGlyphes>();
                    table.name = "UI2PadGlyphes (vide)";
                    table.hideFlags = HideFlags.HideAndDontSave;
                }
                cached = table;
                return cached;
            }
        }

        /// <summary>
        /// Replaces the cached table without checks; passing null makes the next Current reload
        /// from Resources.
        /// </summary>
        public static void OverrideCurrent(UI2PadGlyphes table)
        {
            cached = table;
        }

        public static void ResetForTests()
        {
            cached = null;
            missingAssetReported = false;
            // Also puts the shared layout back to Xbox so tests start from the same layout.
            Disposition = UI2PadDisposition.Xbox;
        }

        private static void ReportMissing(string detail)
        {
            if (missingAssetReported)
            {
                return;
            }
            missingAssetReported = true;
            Debug.LogError("[BBBUI2] " + MissingAssetTag + " path=" + ResourcePath + " detail=" + detail + " consequence=les-invites-restent-sur-leur-texte-clavier");
        }

        /// <summary>
        /// L'élément physique d'une action, ou Aucun si l'action n'est pas dans la table.
        /// </summary>
        public UI2PadElement ElementPourAction(string cleAction)
        {
            // An empty key returns Aucun before scanning, which SpritePourElement then turns into
            // null.
            if (string.IsNullOrEmpty(cleAction) || actions == null)
            {
                return UI2PadElement.Aucun;
            }
            for (int i = 0; i < actions.Length; i++)
            {
                if (
                    string.Equals(
                        actions[i].cleAction,
                        cleAction,
                        StringComparison.OrdinalIgnoreCase
                    )
                )
                {
                    return actions[i].element;
                }
            }
            return UI2PadElement.Aucun;
        }

        /// <summary>
        /// Sprite d'un élément pour une disposition, ou null s'il n'y en a pas.
        /// </summary>
        public Sprite SpritePourElement(UI2PadElement element, UI2PadDisposition disposition)
        {
            // Aucun never maps to a sprite, even if a glyph entry is declared for it.
            if (element == UI2PadElement.Aucun || glyphes == null)
            {
                return null;
            }
            // First match wins when an element and layout pair is listed twice.
            for (int i = 0; i < glyphes.Length; i++)
            {
                if (
                    glyphes[i].element == element
                    && glyphes[i].disposition == disposition
                )
                {
                    return glyphes[i].sprite;
                }
            }
            return null;
        }

        /// <summary>
        /// Sprite du glyphe de l'action pour la disposition courante.
        /// </summary>
        public Sprite SpritePourAction(string cleAction)
        {
            // Reads the shared static Disposition at call time, so a layout change takes effect on
            // the next call without reloading anything.
            return SpritePourElement(ElementPourAction(cleAction), Disposition);
        }
    }
}
