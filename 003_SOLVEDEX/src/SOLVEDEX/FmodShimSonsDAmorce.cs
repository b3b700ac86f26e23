/*
 * Collects the names of the audio clips that an FMOD shim event-map JSON refers to, either for
 * every event or only for the startup events listed in Evenements. Both public entry points pass
 * through Clips. Clips deserializes the table and walks each event's direct clips, layer clips,
 * variant clips and section values. Ajouter sanitizes every name through NomSanitise and keeps the
 * non-empty results in an ordinal sorted set, so duplicates collapse and the order is stable. The
 * path constants name the source sound folder, the startup audio folder under Resources and the
 * location of the event table.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using FMODShim;

namespace SOLVEDEX
{
    public static class FmodShimSonsDAmorce
    {
        public const string DossierDesSons = "Assets/SolvedexContenu/Sons";

        public const string DossierDAmorce = "Assets/Resources/FMODShimAudio";

        public const string CheminDeLaTable = "Assets/Resources/fmod_event_map.json";

        /// <summary>
        /// Event keys whose clips make up the startup set; they are matched by exact,
        /// case-sensitive comparison through Array.IndexOf, so a key that differs in spelling or
        /// case in the table is simply not selected.
        /// </summary>
        public static readonly string[] Evenements =
        {
            "event:/ui/startup",
            "event:/ui/select",
            "event:/ui/submit",
            "event:/ui/shake",
        };

        /// <summary>
        /// Uses ShimEventRegistry.SanitizeClipName, so names gathered here follow the same
        /// transformation as the shim registry.
        /// </summary>
        public static string NomSanitise(string brut)
        {
            return ShimEventRegistry.SanitizeClipName(brut);
        }

        public static SortedSet<string> ClipsReferences(string tableJson)
        {
            return Clips(tableJson, null);
        }

        /// <summary>
        /// Same walk as ClipsReferences, restricted to the events in Evenements; other events in
        /// the table contribute nothing.
        /// </summary>
        public static SortedSet<string> ClipsDAmorce(string tableJson)
        {
            return Clips(tableJson, Evenements);
        }

        /// <summary>
        /// A null seulement means no filter. A table that deserializes to null, or has no events
        /// map, yields an empty set instead of throwing; malformed JSON still throws from
        /// JsonConvert.
        /// </summary>
        private static SortedSet<string> Clips(string tableJson, string[] seulement)
        {
            // Ordinal comparison sorts by code point and is case-sensitive, so "Click" and "click"
            // stay two entries.
            SortedSet<string> clips = new SortedSet<string>(StringComparer.Ordinal);
            ShimEventMapFile source = JsonConvert.DeserializeObject<ShimEventMapFile>(tableJson);
            if (source == null || source.events == null)
            {
                return clips;
            }

            foreach (KeyValuePair<string, ShimEventDef> entree in source.events)
            {
                ShimEventDef def = entree.Value;
                if (def == null)
                {
                    continue;
                }

                // With the filter, an event such as "event:/ui/hover" is skipped because IndexOf
                // returns -1 for it.
                if (seulement != null && Array.IndexOf(seulement, entree.Key) < 0)
                {
                    continue;
                }

                Ajouter(clips, def.clips);
                if (def.layers != null)
                {
                    foreach (ShimLayerDef layer in def.layers)
                    {
                        if (layer != null)
                        {
                            Ajouter(clips, layer.clips);
                        }
                    }
                }
                if (def.variants != null)
                {
                    foreach (ShimVariantDef variant in def.variants)
                    {
                        if (variant != null)
                        {
                            Ajouter(clips, variant.clips);
                        }
                    }
                }
                if (def.sections != null)
                {
                    // Sections map to single clip names, so each value is wrapped in a one-item
                    // list to reuse the sanitizing and empty-name rule in Ajouter.
                    foreach (string section in def.sections.Values)
                    {
                        Ajouter(clips, new List<string> { section });
                    }
                }
            }

            return clips;
        }

        /// <summary>
        /// A null list adds nothing, and a name that sanitizes to an empty string is dropped
        /// instead of entering the set.
        /// </summary>
        private static void Ajouter(SortedSet<string> clips, List<string> noms)
        {
            if (noms == null)
            {
                return;
            }

            foreach (string nom in noms)
            {
                string propre = NomSanitise(nom);
                if (propre.Length > 0)
                {
                    clips.Add(propre);
                }
            }
        }
    }
}
