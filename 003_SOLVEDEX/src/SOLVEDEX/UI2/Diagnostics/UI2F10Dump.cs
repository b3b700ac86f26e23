/*
 * Writes one JSON snapshot of the text-rendering state next to a screenshot, and only while the
 * atlas timeline reports itself armed. Ecrire lists the active UGUI labels in the target font
 * first, because that one list feeds two sections: the code points those labels use, which are
 * then checked against every tracked font's lookup table, and the per-label dump itself. The
 * top-level object is assembled by hand in a fixed order: "meta", "prewarm", "timeline",
 * "polices", "libelles". Strings are escaped through S and numbers are formatted with the
 * invariant culture. Each sub-writer catches its own errors and records them in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace SOLVEDEX.UI2.Diagnostics
{
    /// <summary>
    /// Photographie de l'atlas SDF et du matériau effectif des libellés dans la police cible.
    ///
    /// <para>
    /// Écrit un fichier <c>f10-dump.json</c> dans le dossier de la capture : contexte,
    /// chronologie de l'atlas, polices suivies (atlas, glyphes, caractères utilisés) et
    /// libellés (matériaux, sous‑mesh, caractères visibles).
    /// </para>
    ///
    /// <para>
    /// <b>Aucun champ calculé.</b> Ce dump rapporte ce qui est ; il n'interprète pas.
    /// </para>
    /// </summary>
    public static class UI2F10Dump
    {
        /// <summary>
        /// Both tags go into the Unity console lines, so a successful snapshot and a failed one can
        /// be told apart by text search alone.
        /// </summary>
        public const string Tag = "UI2_F10_DUMP";
        public const string EchecTag = "UI2_F10_DUMP_ECHEC";

        /// <summary>Nom du fichier écrit à côté de la capture.</summary>
        public const string NomDeFichier = "f10-dump.json";

        /// <summary>
        /// All numbers are formatted with the invariant culture; under a French culture 0.5f would
        /// print as "0,5", which is not valid JSON.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Nom de la police dont les libellés sont relevés.</summary>
        private const string PoliceCible = "Cinzel-Regular SDF";

        /// <summary>
        /// Fonts are matched against these names with exact, case-sensitive equality through
        /// Array.IndexOf, so an asset renamed even slightly is silently left out of "polices".
        /// </summary>
        private static readonly string[] NomsSuivis =
        {
            "Cinzel-Regular SDF",
            "Cinzel-Bold SDF",
            "EBGaramond-Regular SDF",
            "EBGaramond-Italic SDF",
            "Inter-Regular SDF",
            "Inter-SemiBold SDF"
        };

        /// <summary>Émet l'instantané. Ne lit que ce que Unity a déjà produit.</summary>
        public static string Ecrire(string cheminDuPng, string ecran, string etiquette)
        {
            // When the timeline is not armed, nothing is written and nothing is logged; the empty
            // string is the same value the failure path returns.
            if (!UI2F10AtlasTimeline.Arme)
            {
                return string.Empty;
            }

            string chemin = string.Empty;
            try
            {
                // A bare file name such as "shot.png" (or a null path) yields an empty or null
                // directory, so the file falls back to the working directory.
                string dossier = System.IO.Path.GetDirectoryName(cheminDuPng);
                if (string.IsNullOrEmpty(dossier))
                {
                    dossier = ".";
                }

                // CreateDirectory does nothing when the folder already exists; because the file
                // name is fixed, each call into the same folder overwrites the previous dump.
                System.IO.Directory.CreateDirectory(dossier);
                chemin = System.IO.Path.Combine(dossier, NomDeFichier);

                // 1 << 16 is 65536 characters of initial capacity, because glyph and per-character
                // sections make the document large.
                var b = new StringBuilder(1 << 16);
                b.Append("{\n");
                Entete(b, cheminDuPng, ecran, etiquette);
                b.Append(",\n");
                Timeline(b);
                b.Append(",\n");

                // Labels must be collected before Polices runs: the set of code points they use is
                // what each font's "caracteresUtilises" section looks up.
                var libelles = LibellesCible();
                var utilises = CaracteresUtilises(libelles);
                Polices(b, utilises);
                b.Append(",\n");
                Libelles(b, libelles);
                b.Append("\n}\n");

                // UTF8Encoding(false) writes no byte-order mark, although S already escapes every
                // non-ASCII character, so the output is pure ASCII anyway.
                System.IO.File.WriteAllText(chemin, b.ToString(), new UTF8Encoding(false));
                Debug.Log("[BBBUI2] " + Tag + " chemin=" + chemin
                          + " libelles=" + libelles.Count.ToString(Inv)
                          + " caracteres=" + utilises.Count.ToString(Inv)
                          + " frame=" + Time.frameCount.ToString(Inv));
                return chemin;
            }
            catch (Exception x)
            {
                // Any exception from folder creation, building or writing ends here; the path in
                // the log may still be empty if it failed before Combine.
                Debug.LogError("[BBBUI2] " + EchecTag + " chemin=" + chemin
                               + " type=" + x.GetType().Name + " message=" + x.Message);
                return string.Empty;
            }
        }

        // ------------------------------------------------------------------------- en-tête

        /// <summary>
        /// Contexte de l'instantané : écran, focus, consignes et journaux des autres outils
        /// de diagnostic.
        /// </summary>
        private static void Entete(StringBuilder b, string cheminDuPng, string ecran, string etiquette)
        {
            // Everything in "meta" is context read from Unity and from the other diagnostic tools
            // at the moment of the call; no value here is derived.
            b.Append("\"meta\": {");
            b.Append("\"png\": ").Append(S(cheminDuPng));
            b.Append(", \"ecran\": ").Append(S(ecran));
            b.Append(", \"etiquette\": ").Append(S(etiquette));
            b.Append(", \"frame\": ").Append(Time.frameCount.ToString(Inv));
            // "F4" keeps four decimals of seconds since startup, enough to order snapshots taken
            // within the same second.
            b.Append(", \"t\": ").Append(Time.realtimeSinceStartup.ToString("F4", Inv));
            b.Append(", \"scene\": ").Append(S(SceneManager.GetActiveScene().name));
            b.Append(", \"ecranLarge\": ").Append(Screen.width.ToString(Inv));
            b.Append(", \"ecranHaut\": ").Append(Screen.height.ToString(Inv));
            b.Append(", \"graphique\": ").Append(S(SystemInfo.graphicsDeviceName));
            b.Append(", \"graphiqueType\": ").Append(S(SystemInfo.graphicsDeviceType.ToString()));
            // NomDuFocus never throws: it returns "(aucun)" or an "(erreur: ...)" marker, so the
            // header is always completed.
            b.Append(", \"focus\": ").Append(S(NomDuFocus()));

            b.Append(", \"forceConsigne\": ").Append(S(UI2F10Force.Consigne));
            b.Append(", \"forcePose\": ").Append(S(UI2F10Force.JournalDePose));
            b.Append(", \"forceEtatPorte\": ").Append(S(UI2F10Force.EtatReellementPorte()));

            b.Append(", \"timingConsigne\": ").Append(S(UI2F10Timing.Consigne));
            b.Append(", \"timingJournal\": ").Append(S(UI2F10Timing.Journal));

            b.Append(", \"zoomConsigne\": ").Append(S(UI2F10Zoom.Consigne));
            b.Append(", \"zoomJournal\": ").Append(S(UI2F10Zoom.Journal));

            b.Append(", \"reposesDeclenchees\": ").Append(UI2ReposDeTexte.ReposesDeclenchees.ToString(Inv));
            b.Append(", \"libellesReposes\": ").Append(UI2ReposDeTexte.LibellesReposes.ToString(Inv));
            b.Append(", \"reposesDedoublonnees\": ").Append(UI2ReposDeTexte.ReposesDedoublonnees.ToString(Inv));
            // Each repose log entry is a pre-formatted string, written as one escaped JSON string
            // per line; the counters above are plain integers.
            b.Append(", \"reposJournal\": [");
            var repos = UI2ReposDeTexte.Journaux;
            for (int i = 0; i < repos.Count; i++)
            {
                if (i > 0)
                {
                    b.Append(',');
                }

                b.Append("\n    ").Append(S(repos[i]));
            }

            // The closing bracket takes its own line only when at least one entry was written, so
            // an empty journal stays as "[]".
            b.Append(repos.Count > 0 ? "\n  ]" : "]");

            b.Append(", \"stallConsigne\": ").Append(S(UI2F10Stall.Consigne));
            b.Append(", \"stallJournal\": [");
            var stalls = UI2F10Stall.Journaux;
            for (int i = 0; i < stalls.Count; i++)
            {
                if (i > 0)
                {
                    b.Append(',');
                }

                b.Append("\n    ").Append(S(stalls[i]));
            }

            b.Append(stalls.Count > 0 ? "\n  ]" : "]");

            b.Append("}");
        }

        /// <summary>
        /// Objet ayant le focus UI. « (aucun) » si rien n'est focalisé.
        /// </summary>
        private static string NomDuFocus()
        {
            try
            {
                // Both a missing EventSystem and a missing selection fall through to "(aucun)";
                // the selected object is reported by its full hierarchy path.
                EventSystem es = EventSystem.current;
                GameObject go = es == null ? null : es.currentSelectedGameObject;
                return go == null ? "(aucun)" : Chemin(go.transform);
            }
            catch (Exception x)
            {
                // Only the exception type is kept here, not the message, so the header value stays
                // short.
                return "(erreur: " + x.GetType().Name + ")";
            }
        }

        // ------------------------------------------------------------------------- timeline

        /// <summary>
        /// Résumé du préchauffage et transitions d'état de l'atlas relevées jusqu'ici.
        /// </summary>
        private static void Timeline(StringBuilder b)
        {
            // "prewarm" and "timeline" are written straight into the top-level object, not wrapped
            // in a sub-object, which is why Ecrire puts a comma after this call.
            b.Append("\"prewarm\": ").Append(S(UI2F10AtlasTimeline.PrewarmResume)).Append(",\n");
            var sauts = UI2F10AtlasTimeline.Transitions;
            b.Append("\"timeline\": [");
            for (int i = 0; i < sauts.Count; i++)
            {
                if (i > 0)
                {
                    b.Append(',');
                }

                b.Append("\n  ").Append(S(sauts[i]));
            }

            // Same closing rule as the header journals: "\n]" after entries, "]" when there were
            // none.
            b.Append(sauts.Count > 0 ? "\n]" : "]");
        }

        // ------------------------------------------------------------------------ polices

        private static void Polices(StringBuilder b, HashSet<uint> utilises)
        {
            var polices = new List<TMP_FontAsset>(8);
            // FindObjectsOfTypeAll also returns loaded assets that no scene object references, so
            // a tracked font appears even when no label uses it.
            TMP_FontAsset[] lues = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < lues.Length; i++)
            {
                if (lues[i] == null)
                {
                    continue;
                }

                // Contains compares references, so two distinct assets that share a tracked name
                // are both kept; only the same instance returned twice is dropped.
                if (Array.IndexOf(NomsSuivis, lues[i].name) >= 0 && !polices.Contains(lues[i]))
                {
                    polices.Add(lues[i]);
                }
            }

            // Sorting by name with ordinal comparison keeps the font order stable from one dump to
            // the next, so two files can be compared line by line.
            polices.Sort(delegate(TMP_FontAsset x, TMP_FontAsset y)
            {
                return string.CompareOrdinal(x.name, y.name);
            });

            b.Append("\"polices\": [");
            for (int i = 0; i < polices.Count; i++)
            {
                if (i > 0)
                {
                    b.Append(',');
                }

                b.Append("\n  ");
                Police(b, polices[i], utilises);
            }

            b.Append("\n]");
        }

        private static void Police(StringBuilder b, TMP_FontAsset fa, HashSet<uint> utilises)
        {
            b.Append("{\"nom\": ").Append(S(fa.name));
            // The instance ID tells apart two font assets that share a name, which is the case the
            // reference-based deduplication above lets through.
            b.Append(", \"instanceID\": ").Append(fa.GetInstanceID().ToString(Inv));

            try
            {
                // Everything from here on sits inside one try: an exception adds an "erreur" key
                // to this font's object, and the fonts after it are still written.
                b.Append(", \"atlasPopulationMode\": ").Append(S(fa.atlasPopulationMode.ToString()));
                b.Append(", \"atlasRenderMode\": ").Append(S(fa.atlasRenderMode.ToString()));
                b.Append(", \"atlasWidthDeclare\": ").Append(fa.atlasWidth.ToString(Inv));
                b.Append(", \"atlasHeightDeclare\": ").Append(fa.atlasHeight.ToString(Inv));
                b.Append(", \"atlasPadding\": ").Append(fa.atlasPadding.ToString(Inv));
                b.Append(", \"atlasTextureCount\": ").Append(fa.atlasTextureCount.ToString(Inv));
                // -1 marks a null table, so it can be told apart from an existing but empty table,
                // which reports 0.
                b.Append(", \"glyphCount\": ")
                    .Append((fa.glyphTable != null ? fa.glyphTable.Count : -1).ToString(Inv));
                b.Append(", \"characterCount\": ")
                    .Append((fa.characterTable != null ? fa.characterTable.Count : -1).ToString(Inv));
                b.Append(", \"pointSize\": ").Append(fa.faceInfo.pointSize.ToString(Inv));
                b.Append(", \"scale\": ").Append(F(fa.faceInfo.scale));
                b.Append(", \"materialPolice\": ").Append(S(NomEtId(fa.material)));
                // The atlas, the glyphs, then the used characters are written in that order, each
                // adding its own key to the font object opened above.
                Atlas(b, fa);
                GlyphesDeLaPolice(b, fa);
                CaracteresDeLaPolice(b, fa, utilises);
            }
            catch (Exception x)
            {
                b.Append(", \"erreur\": ").Append(S(x.GetType().Name + ": " + x.Message));
            }

            b.Append('}');
        }

        private static void Atlas(StringBuilder b, TMP_FontAsset fa)
        {
            b.Append(", \"atlas\": [");
            Texture2D[] textures = fa.atlasTextures;
            // A null atlasTextures array is written as an empty list, the same as an array of
            // length zero.
            int nombre = textures != null ? textures.Length : 0;
            for (int i = 0; i < nombre; i++)
            {
                if (i > 0)
                {
                    b.Append(',');
                }

                Texture2D t = textures[i];
                b.Append("\n    {\"index\": ").Append(i.ToString(Inv));
                // A null slot keeps its index and is written as "texture": null, so positions in
                // the list still match atlasIndex values in the glyphs.
                if (t == null)
                {
                    b.Append(", \"texture\": null}");
                    continue;
                }

                b.Append(", \"nom\": ").Append(S(t.name));
                b.Append(", \"instanceID\": ").Append(t.GetInstanceID().ToString(Inv));
                b.Append(", \"largeur\": ").Append(t.width.ToString(Inv));
                b.Append(", \"hauteur\": ").Append(t.height.ToString(Inv));
                b.Append(", \"format\": ").Append(S(t.format.ToString()));
                b.Append(", \"mips\": ").Append(t.mipmapCount.ToString(Inv));
                b.Append(", \"filtre\": ").Append(S(t.filterMode.ToString()));
                b.Append(", \"isReadable\": ").Append(t.isReadable ? "true" : "false");

                try
                {
                    // Reading raw bytes can fail for textures whose data is not accessible; the
                    // catch records the failure for that texture only and carries on with the next
                    // one.
                    byte[] octets = t.GetRawTextureData();
                    b.Append(", \"octets\": ").Append(octets.Length.ToString(Inv));
                    b.Append(", \"sha256\": ").Append(S(Sha256(octets)));
                    // "encre" is the sum of all raw bytes. For example, the bytes {0, 255, 10}
                    // give 265. It changes when glyphs are drawn into the atlas, even without
                    // comparing the hashes.
                    b.Append(", \"encre\": ").Append(Encre(octets).ToString(Inv));
                }
                catch (Exception x)
                {
                    b.Append(", \"sha256\": null, \"erreurTexels\": ")
                        .Append(S(x.GetType().Name + ": " + x.Message));
                }

                b.Append('}');
            }

            // The "\n  ]" form matches the deeper indent of entries inside a font object.
            b.Append(nombre > 0 ? "\n  ]" : "]");
        }

        private static void GlyphesDeLaPolice(StringBuilder b, TMP_FontAsset fa)
        {
            b.Append(", \"glyphes\": [");
            List<UnityEngine.TextCore.Glyph> table = fa.glyphTable;
            int nombre = table != null ? table.Count : 0;
            for (int i = 0; i < nombre; i++)
            {
                UnityEngine.TextCore.Glyph g = table[i];
                if (i > 0)
                {
                    b.Append(',');
                }

                // A null glyph is written as a bare null without a newline, so it still takes one
                // slot in the array, at position "rang".
                if (g == null)
                {
                    b.Append("null");
                    continue;
                }

                // "rang" is the position in glyphTable, while "index" is the glyph index inside
                // the font file; the two usually differ.
                b.Append("\n    {\"rang\": ").Append(i.ToString(Inv));
                b.Append(", \"index\": ").Append(((int)g.index).ToString(Inv));
                b.Append(", \"atlasIndex\": ").Append(g.atlasIndex.ToString(Inv));
                b.Append(", \"rect\": [")
                    .Append(g.glyphRect.x.ToString(Inv)).Append(',')
                    .Append(g.glyphRect.y.ToString(Inv)).Append(',')
                    .Append(g.glyphRect.width.ToString(Inv)).Append(',')
                    .Append(g.glyphRect.height.ToString(Inv)).Append(']');
                b.Append(", \"scale\": ").Append(F(g.scale));
                b.Append(", \"metrics\": [")
                    .Append(F(g.metrics.width)).Append(',')
                    .Append(F(g.metrics.height)).Append(',')
                    .Append(F(g.metrics.horizontalBearingX)).Append(',')
                    .Append(F(g.metrics.horizontalBearingY)).Append(',')
                    .Append(F(g.metrics.horizontalAdvance)).Append(']');
                b.Append('}');
            }

            b.Append(nombre > 0 ? "\n  ]" : "]");
        }

        private static void CaracteresDeLaPolice(StringBuilder b, TMP_FontAsset fa,
                                                 HashSet<uint> utilises)
        {
            b.Append(", \"caracteresUtilises\": [");
            // The same used set, drawn from target-font labels only, is reported for every tracked
            // font. Code points are sorted ascending so that the order is stable.
            var codes = new List<uint>(utilises);
            codes.Sort();
            bool premier = true;
            for (int i = 0; i < codes.Count; i++)
            {
                uint code = codes[i];
                TMP_Character c = null;
                // A missing lookup table and a missing code point both end as "present": false.
                if (fa.characterLookupTable == null || !fa.characterLookupTable.TryGetValue(code, out c))
                {
                    c = null;
                }

                if (!premier)
                {
                    b.Append(',');
                }

                premier = false;
                b.Append("\n    {\"unicode\": ").Append(((int)code).ToString(Inv));
                b.Append(", \"char\": ").Append(S(char.ConvertFromUtf32((int)code)));

                // When a character is present, its glyph's atlas index and rectangle can be
                // checked against the "glyphes" and "atlas" sections of the same font.
                if (c == null)
                {
                    b.Append(", \"present\": false}");
                    continue;
                }

                b.Append(", \"present\": true");
                b.Append(", \"scale\": ").Append(F(c.scale));
                UnityEngine.TextCore.Glyph g = c.glyph;
                if (g == null)
                {
                    b.Append(", \"glyph\": null}");
                    continue;
                }

                b.Append(", \"glyphIndex\": ").Append(((int)g.index).ToString(Inv));
                b.Append(", \"atlasIndex\": ").Append(g.atlasIndex.ToString(Inv));
                b.Append(", \"rect\": [")
                    .Append(g.glyphRect.x.ToString(Inv)).Append(',')
                    .Append(g.glyphRect.y.ToString(Inv)).Append(',')
                    .Append(g.glyphRect.width.ToString(Inv)).Append(',')
                    .Append(g.glyphRect.height.ToString(Inv)).Append(']');
                b.Append(", \"glyphScale\": ").Append(F(g.scale));
                b.Append('}');
            }

            b.Append(codes.Count > 0 ? "\n  ]" : "]");
        }

        // ------------------------------------------------------------------------ libellés

        /// <summary>
        /// Les TMP actifs de la scène dans la police cible, triés par chemin.
        /// </summary>
        private static List<TMP_Text> LibellesCible()
        {
            var r = new List<TMP_Text>(32);
            // Only TextMeshProUGUI components on active objects are searched; world-space
            // TextMeshPro components are not included.
            TMP_Text[] tous = UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(
                FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < tous.Length; i++)
            {
                TMP_Text t = tous[i];
                // The font must carry exactly the name in PoliceCible. isActiveAndEnabled also
                // drops enabled objects whose component itself is disabled.
                if (t == null || t.font == null || t.font.name != PoliceCible || !t.isActiveAndEnabled)
                {
                    continue;
                }

                r.Add(t);
            }

            // Hierarchy paths such as "Canvas/Panel/Title" give a deterministic order. Chemin is
            // recomputed for every comparison, so the sort costs about one parent walk per
            // comparison.
            r.Sort(delegate(TMP_Text x, TMP_Text y)
            {
                return string.CompareOrdinal(Chemin(x), Chemin(y));
            });
            return r;
        }

        private static HashSet<uint> CaracteresUtilises(List<TMP_Text> libelles)
        {
            var utilises = new HashSet<uint>();
            for (int i = 0; i < libelles.Count; i++)
            {
                // The raw text property is read, not the parsed text, so characters inside
                // rich-text tags such as "<b>" are counted as used too.
                string t = libelles[i] != null ? libelles[i].text : null;
                if (string.IsNullOrEmpty(t))
                {
                    continue;
                }

                for (int j = 0; j < t.Length; j++)
                {
                    // A high surrogate followed by any character is combined into one code point,
                    // and the second char is skipped. For example, U+1F600 is stored in text as
                    // 0xD83D 0xDE00 and becomes 128512.
                    if (char.IsHighSurrogate(t[j]) && j + 1 < t.Length)
                    {
                        utilises.Add((uint)char.ConvertToUtf32(t[j], t[j + 1]));
                        j++;
                        continue;
                    }

                    // Any other char, including a high surrogate left alone at the end of the
                    // string, is added as its own 16-bit value.
                    utilises.Add((uint)t[j]);
                }
            }

            return utilises;
        }

        private static void Libelles(StringBuilder b, List<TMP_Text> libelles)
        {
            b.Append("\"libelles\": [");
            for (int i = 0; i < libelles.Count; i++)
            {
                if (i > 0)
                {
                    b.Append(',');
                }

                b.Append("\n  ");
                Libelle(b, libelles[i]);
            }

            b.Append(libelles.Count > 0 ? "\n]" : "]");
        }

        /// <summary>
        /// Texte analysé par TMP (balises retirées) ; à défaut, <c>text</c> tel quel.
        /// </summary>
        private static string TexteRendu(TMP_Text t)
        {
            try
            {
                // GetParsedText gives the text with tags removed; an empty result falls back to
                // the raw text, so a label is never reported with less than its source.
                string parse = t.GetParsedText();
                return !string.IsNullOrEmpty(parse) ? parse : (t.text ?? string.Empty);
            }
            catch (Exception)
            {
                return t.text ?? string.Empty;
            }
        }

        /// <summary>Facteur de l'échelle déclarée du canvas porteur ; 0 s'il n'y en a pas.</summary>
        private static float EchelleDuCanvas(TMP_Text t)
        {
            Canvas canvas = t.canvas;
            // 0 stands for "no canvas" and is written as an ordinary number, not as null.
            return canvas == null ? 0f : canvas.scaleFactor;
        }

        private static void Libelle(StringBuilder b, TMP_Text t)
        {
            b.Append("{\"chemin\": ").Append(S(Chemin(t)));
            try
            {
                // Every property read below shares one try. On an exception, the keys already
                // appended stay and an "erreur" key follows them, while "chemin" was written
                // before the try so that it always survives.
                b.Append(", \"texte\": ").Append(S(t.text));
                b.Append(", \"fontSize\": ").Append(F(t.fontSize));
                b.Append(", \"fontSizeMin\": ").Append(F(t.fontSizeMin));
                b.Append(", \"fontSizeMax\": ").Append(F(t.fontSizeMax));
                b.Append(", \"enableAutoSizing\": ").Append(t.enableAutoSizing ? "true" : "false");
                b.Append(", \"fontStyle\": ").Append(S(t.fontStyle.ToString()));
                b.Append(", \"fontWeight\": ").Append(S(t.fontWeight.ToString()));
                // The cast to Color32 gives 0-255 channels, which are easier to compare with the
                // vertex colours in "caracteres".
                b.Append(", \"couleur\": ").Append(S(((Color32)t.color).ToString()));
                b.Append(", \"alpha\": ").Append(F(t.alpha));
                b.Append(", \"police\": ").Append(S(NomEtId(t.font)));

                b.Append(", \"texteRendu\": ").Append(S(TexteRendu(t)));
                // Vector3.ToString takes a format but no culture here, so its number separators
                // follow the current culture.
                b.Append(", \"lossyScale\": ").Append(S(t.transform.lossyScale.ToString("R")));
                b.Append(", \"canvasScaleFactor\": ").Append(F(EchelleDuCanvas(t)));
                b.Append(", \"fontSharedMaterial\": ").Append(S(NomEtId(t.fontSharedMaterial)));
                b.Append(", \"materialForRendering\": ").Append(S(NomEtId(t.materialForRendering)));
                // Matériau porté par le CanvasRenderer ; « (null) » s'il n'y en a pas.
                b.Append(", \"fontMaterialInstance\": ")
                    .Append(S(NomEtId(t.fontSharedMaterial != null && t.canvasRenderer != null
                                        ? t.canvasRenderer.GetMaterial() : null)));
                // The property dump is taken from the shared material, not from
                // materialForRendering, which is reported above only by name and ID.
                Materiau(b, "materiauEffectif", t.fontSharedMaterial);
                SousMesh(b, t);
                CaracteresDuLibelle(b, t);
            }
            catch (Exception x)
            {
                b.Append(", \"erreur\": ").Append(S(x.GetType().Name + ": " + x.Message));
            }

            b.Append('}');
        }

        /// <summary>
        /// Matériau : nom, shader, file, mots‑clés et <b>propriétés lues par leur nom
        /// depuis le shader</b>, ce qui rend le dump indépendant du shader.
        /// </summary>
        private static void Materiau(StringBuilder b, string cle, Material m)
        {
            // The key is appended without escaping; both callers pass a plain literal.
            b.Append(", \"").Append(cle).Append("\": ");
            if (m == null)
            {
                b.Append("null");
                return;
            }

            b.Append("{\"nom\": ").Append(S(NomEtId(m)));
            b.Append(", \"shader\": ").Append(S(NomEtId(m.shader)));
            b.Append(", \"renderQueue\": ").Append(m.renderQueue.ToString(Inv));

            b.Append(", \"motsCles\": [");
            string[] mots = m.shaderKeywords;
            // The keywords are sorted ordinally so that two dumps with the same keywords list them
            // in the same order.
            Array.Sort(mots, StringComparer.Ordinal);
            for (int i = 0; i < mots.Length; i++)
            {
                if (i > 0)
                {
                    b.Append(',');
                }

                b.Append(S(mots[i]));
            }

            // Une propriété par ligne, triées par ordre ordinal.
            b.Append("], \"proprietes\": {");
            Shader s = m.shader;
            // A material without a shader yields an empty "proprietes" object rather than an
            // error.
            int nb = s != null ? s.GetPropertyCount() : 0;
            var lignes = new List<string>(nb);
            for (int i = 0; i < nb; i++)
            {
                string nom = s.GetPropertyName(i);
                var ligne = new StringBuilder(64);
                ligne.Append(S(nom)).Append(": ");
                try
                {
                    // Each property is read according to its declared shader type, so an unknown
                    // type gets a marker. A read that throws marks only that property, and the
                    // others are still written.
                    switch (s.GetPropertyType(i))
                    {
                    case ShaderPropertyType.Color:
                        ligne.Append(S(m.GetColor(nom).ToString("F6", Inv)));
                        break;
                    case ShaderPropertyType.Vector:
                        ligne.Append(S(m.GetVector(nom).ToString("F6", Inv)));
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        ligne.Append(F(m.GetFloat(nom)));
                        break;
                    case ShaderPropertyType.Int:
                        ligne.Append(m.GetInteger(nom).ToString(Inv));
                        break;
                    case ShaderPropertyType.Texture:
                        Texture tex = m.GetTexture(nom);
                        ligne.Append(tex == null ? "null"
                            : S(NomEtId(tex) + " " + tex.width.ToString(Inv) + "x" + tex.height.ToString(Inv)));
                        break;
                    default:
                        ligne.Append(S("(type non lu)"));
                        break;
                    }
                }
                catch (Exception x)
                {
                    ligne.Append(S("erreur:" + x.GetType().Name));
                }

                lignes.Add(ligne.ToString());
            }

            // Each line begins with the quoted property name, so sorting the whole lines orders
            // the properties by name. For example, "_Face" comes before "_FaceColor" because '"'
            // (34) sorts below 'C' (67).
            lignes.Sort(StringComparer.Ordinal);
            for (int i = 0; i < lignes.Count; i++)
            {
                b.Append(i > 0 ? ",\n      " : "\n      ").Append(lignes[i]);
            }

            // The double brace closes both the "proprietes" object and the material object opened
            // at "nom".
            b.Append(lignes.Count > 0 ? "\n    }}" : "}}");
        }

        /// <summary>Un matériau par sous‑mesh TMP : c'est l'unité que le batching écrit.</summary>
        private static void SousMesh(StringBuilder b, TMP_Text t)
        {
            b.Append(", \"sousMesh\": [");
            TMP_TextInfo info = t.textInfo;
            // A null textInfo or meshInfo gives an empty list; the mesh array length can differ
            // from materialCount, and both are reported as they are.
            int nb = info != null && info.meshInfo != null ? info.meshInfo.Length : 0;
            // -1 for materialCount marks a missing textInfo, not a count of zero.
            int nbMateriaux = info != null ? info.materialCount : -1;
            for (int i = 0; i < nb; i++)
            {
                if (i > 0)
                {
                    b.Append(',');
                }

                b.Append("\n    {\"index\": ").Append(i.ToString(Inv));
                b.Append(", \"materiau\": ").Append(S(NomEtId(info.meshInfo[i].material)));
                b.Append(", \"sommets\": ").Append(info.meshInfo[i].vertexCount.ToString(Inv));
                b.Append('}');
            }

            b.Append(nb > 0 ? "\n  ]" : "]");
            b.Append(", \"materialCount\": ").Append(nbMateriaux.ToString(Inv));
        }

        /// <summary>
        /// Caractères visibles du libellé : référence de matériau, style, échelle, police,
        /// index du glyphe, UV0, couleurs et positions des sommets du quad.
        /// </summary>
        private static void CaracteresDuLibelle(StringBuilder b, TMP_Text t)
        {
            b.Append(", \"caracteres\": [");
            TMP_TextInfo info = t.textInfo;
            int nb = info != null ? info.characterCount : 0;
            bool premier = true;
            // When textInfo is null, nb is 0 and the first test stops the loop before
            // characterInfo is touched; the second bound guards a characterCount larger than the
            // array.
            for (int i = 0; i < nb && i < info.characterInfo.Length; i++)
            {
                TMP_CharacterInfo c = info.characterInfo[i];
                // Invisible characters such as spaces are skipped, but "i" keeps the original
                // index, so gaps in the numbers show where they were.
                if (!c.isVisible)
                {
                    continue;
                }

                if (!premier)
                {
                    b.Append(',');
                }

                premier = false;
                // character is a single UTF-16 char, so a character outside the BMP shows here as
                // one surrogate, escaped by S.
                b.Append("\n    {\"i\": ").Append(i.ToString(Inv));
                b.Append(", \"char\": ").Append(S(c.character.ToString()));
                b.Append(", \"materialReferenceIndex\": ")
                    .Append(c.materialReferenceIndex.ToString(Inv));
                b.Append(", \"isUsingAlternateTypeface\": ")
                    .Append(c.isUsingAlternateTypeface ? "true" : "false");
                b.Append(", \"style\": ").Append(S(c.style.ToString()));
                b.Append(", \"scale\": ").Append(F(c.scale));
                b.Append(", \"pointSize\": ").Append(F(c.pointSize));
                b.Append(", \"fontAsset\": ")
                    .Append(S(c.fontAsset != null ? c.fontAsset.name : "(null)"));
                // When either the text element or its glyph is missing, 0 is written.
                b.Append(", \"glyphIndex\": ")
                    .Append((c.textElement != null && c.textElement.glyph != null
                                ? (int)c.textElement.glyph.index : 0).ToString(Inv));
                // The four vertices are always listed in the order bottom-left, top-left,
                // top-right, bottom-right, for the UVs, the colours and the positions alike.
                b.Append(", \"uv0\": [")
                    .Append(V4(c.vertex_BL.uv)).Append(',')
                    .Append(V4(c.vertex_TL.uv)).Append(',')
                    .Append(V4(c.vertex_TR.uv)).Append(',')
                    .Append(V4(c.vertex_BR.uv)).Append(']');
                b.Append(", \"couleurs\": [")
                    .Append(C(c.vertex_BL.color)).Append(',')
                    .Append(C(c.vertex_TL.color)).Append(',')
                    .Append(C(c.vertex_TR.color)).Append(',')
                    .Append(C(c.vertex_BR.color)).Append(']');
                b.Append(", \"quad\": [")
                    .Append(V3(c.vertex_BL.position)).Append(',')
                    .Append(V3(c.vertex_TL.position)).Append(',')
                    .Append(V3(c.vertex_TR.position)).Append(',')
                    .Append(V3(c.vertex_BR.position)).Append(']');
                b.Append('}');
            }

            // premier is still true when no visible character was written, so the empty form "]"
            // is used without a newline.
            b.Append(premier ? "]" : "\n  ]");
        }

        // ------------------------------------------------------------------- utilitaires

        private static long Encre(byte[] octets)
        {
            // Summing into a long holds any realistic atlas. For example, a 4096×4096 single-byte
            // atlas of all 255 gives 4,278,190,080, which is past the int range.
            long total = 0;
            for (int i = 0; i < octets.Length; i++)
            {
                total += octets[i];
            }

            return total;
        }

        private static string Sha256(byte[] octets)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] empreinte = sha.ComputeHash(octets);
                var b = new StringBuilder(64);
                for (int i = 0; i < empreinte.Length; i++)
                {
                    // "x2" gives two lowercase hex digits per byte, 64 characters in all for a
                    // SHA-256 digest.
                    b.Append(empreinte[i].ToString("x2", Inv));
                }

                return b.ToString();
            }
        }

        private static string Chemin(Component c)
        {
            if (c == null)
            {
                return "(null)";
            }

            // The component's name is that of its GameObject, so the path ends at the object that
            // carries the text.
            var chemin = new StringBuilder(c.name);
            Transform p = c.transform.parent;
            while (p != null)
            {
                // Each parent is prepended with a slash, building from leaf to root. For example,
                // Title under Panel under Canvas becomes "Canvas/Panel/Title".
                chemin.Insert(0, '/').Insert(0, p.name);
                p = p.parent;
            }

            return chemin.ToString();
        }

        private static string NomEtId(UnityEngine.Object o)
        {
            // Name plus instance ID, for example "LiberationSans SDF Material#-1234", separates
            // same-named objects. "(null)" is written as a JSON string, not as JSON null.
            return o == null ? "(null)" : o.name + "#" + o.GetInstanceID().ToString(Inv);
        }

        /// <summary>Format round‑trip.</summary>
        private static string F(float v)
        {
            // "R" prints the shortest text that parses back to the same float. For example, 0.1f
            // prints as "0.1" rather than a long expansion.
            return v.ToString("R", Inv);
        }

        private static string V3(Vector3 v)
        {
            return "[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "]";
        }

        private static string V4(Vector4 v)
        {
            return "[" + F(v.x) + "," + F(v.y) + "," + F(v.z) + "," + F(v.w) + "]";
        }

        private static string C(Color32 c)
        {
            // Channels are written as 0-255 integers, in r, g, b, a order.
            return "[" + c.r.ToString(Inv) + "," + c.g.ToString(Inv) + ","
                 + c.b.ToString(Inv) + "," + c.a.ToString(Inv) + "]";
        }

        /// <summary>Échappement JSON manuel.</summary>
        private static string S(string v)
        {
            if (v == null)
            {
                return "null";
            }

            // The extra 8 characters of capacity cover the quotes and a few escapes before the
            // builder has to grow.
            var b = new StringBuilder(v.Length + 8);
            b.Append('"');
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                switch (c)
                {
                case '"':
                    b.Append("\\\""); break;
                case '\\':
                    b.Append("\\\\"); break;
                case '\n':
                    b.Append("\\n"); break;
                case '\r':
                    b.Append("\\r"); break;
                case '\t':
                    b.Append("\\t"); break;
                default:
                    // Every control character and every char beyond ASCII 126 is escaped, so the
                    // output stays pure ASCII.
                    if (c < 32 || c > 126)
                    {
                        b.Append("\\u").Append(((int)c).ToString("x4", Inv));
                    }
                    else
                    {
                        b.Append(c);
                    }

                    break;
                }
            }

            b.Append('"');
            return b.ToString();
        }
    }
}
