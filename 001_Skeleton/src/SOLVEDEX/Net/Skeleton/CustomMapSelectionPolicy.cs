using System.Collections.Generic;

namespace SOLVEDEX.Net.Skeleton
{
    /// <summary>
    /// The player's custom map selection (the paths of the disabled maps, per mode): migration
    /// from the old index format, repair against the catalogue, and when to save or ignore it.
    /// </summary>
    public static class CustomMapSelectionPolicy
    {
        /// <summary>An empty playlist under custom maps is rebuilt from every eligible map.</summary>
        public static bool ShouldRebuildIgnoringCustomSelection(int playlistCount, bool useCustomMaps)
        {
            return useCustomMaps && playlistCount == 0;
        }

        /// <summary>Only a repair of the settings that are saved locally goes to disk.</summary>
        public static bool ShouldPersistValidatedSelection(bool dataChanged, bool inLockRange)
        {
            return dataChanged && inLockRange;
        }

        /// <summary>
        /// Each old index inside the catalogue becomes that map's path in the selection; indices
        /// outside it are lost. The old list is emptied. False when there was nothing to migrate.
        /// </summary>
        public static bool MigrateLegacyIndexSelection(List<int> legacySelection, List<string> catalogue, List<string> selection,
            out int converted, out int lost)
        {
            converted = 0;
            lost = 0;
            if (legacySelection == null || legacySelection.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < legacySelection.Count; i++)
            {
                int index = legacySelection[i];
                if (catalogue == null || index < 0 || index >= catalogue.Count || string.IsNullOrEmpty(catalogue[index]))
                {
                    lost++;
                    continue;
                }
                if (!selection.Contains(catalogue[index]))
                {
                    selection.Add(catalogue[index]);
                }
                converted++;
            }
            legacySelection.Clear();
            return true;
        }

        /// <summary>
        /// Entries no longer in the catalogue are removed. A selection that disables every
        /// playable map is reset (allRemoved). False when nothing changed.
        /// </summary>
        public static bool RepairSelection(List<string> selection, List<string> catalogue, List<string> playable,
            out int removed, out bool allRemoved)
        {
            removed = selection.RemoveAll(path => catalogue == null || !catalogue.Contains(path));
            allRemoved = false;
            if (playable != null && playable.Count > 0 && playable.TrueForAll(selection.Contains))
            {
                selection.Clear();
                allRemoved = true;
            }
            return removed > 0 || allRemoved;
        }
    }
}
