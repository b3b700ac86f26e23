namespace Refonte.Hermes
{
    using System.Collections.Generic;
    using SOLVEDEX.Net.Skeleton;

    public static partial class HermesCastShells
    {
        /// <summary>
        /// The slot of the default creature in the published cast, chosen by the UI2 default
        /// rule over the catalogue slugs; -1 when there is no catalogue or no choice.
        /// </summary>
        static int DefaultIndex(out OnlineCastDefaultSource source)
        {
            if (publishedCatalog == null || publishedCatalog.entries == null || publishedCatalog.entries.Count == 0)
            {
                source = OnlineCastDefaultSource.NoCatalog;
                return -1;
            }
            var slugs = new List<string>(publishedCatalog.entries.Count);
            for (int i = 0; i < publishedCatalog.entries.Count; i++)
            {
                HermesCastCatalog.Entry entry = publishedCatalog.entries[i];
                slugs.Add(entry != null ? entry.slug : null);
            }
            string chosen = SOLVEDEX.UI2.UI2CreatureParDefaut.Choisir(slugs, out source);
            return string.IsNullOrEmpty(chosen) ? -1 : slugs.IndexOf(chosen);
        }
    }
}
