using System.Collections.Generic;
using System.Linq;
using Refonte.Hermes;
using SOLVEDEX.Net.Skeleton;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Creatures
{
    /// <summary>Publishing slugs is process-wide (the lobby reads them): run apart and put the previous ones back.</summary>
    [Collection("Environment")]
    public class HermesCastOnlineContractTests : System.IDisposable
    {
        readonly IReadOnlyList<string> avant = OnlineCastCatalogSlugs.Current;
        public void Dispose() => OnlineCastCatalogSlugs.Publish(avant, null);

        static HermesCastCatalog Catalogue(params string[] slugs)
        {
            var catalogue = ScriptableObject.CreateInstance<HermesCastCatalog>();
            catalogue.entries = slugs.Select((s, i) => new HermesCastCatalog.Entry { slug = s, rosterPrefabResourcePath = s == "sans-prefab" ? null : "Refonte/HermesCastRoster/HermesCast_" + i }).ToList();
            return catalogue;
        }

        [Fact]
        public void TheShippedCastIsFingerprintedAndItsSlugsPublishedInCatalogueOrder()
        {
            // The cast family has left the shell: without a mounted content release there is no contract.
            Assert.False(HermesCastOnlineContract.TryLoad(out _, out _, out var aucune));
            Assert.Null(aucune);

            var catalogue = Resources.Load<HermesCastCatalog>("Refonte/HermesCastCatalog");
            Assert.True(HermesCastOnlineContract.TryResolve(catalogue, out int maximum, out var empreinte));
            var slugs = catalogue.entries.Select(e => e.slug).ToArray();
            Assert.Equal(slugs.Length - 1, maximum);
            Assert.Equal(new[] { "violo", "noyo", "ziggy" }, slugs.Take(3));
            Assert.Equal(slugs, OnlineCastCatalogSlugs.Current);
            Assert.True(OnlineCastCatalogFingerprint.IsValid(empreinte));

            // Two processes whose catalogues differ only in order must not share a lobby.
            Assert.True(HermesCastOnlineContract.TryResolve(Catalogue(slugs.Reverse().ToArray()), out _, out var autre));
            Assert.False(OnlineCastCatalogFingerprint.Matches(empreinte, autre));
        }

        [Fact]
        public void AnEntryWithoutItsRosterPrefabOrAnEmptyCatalogueGivesNoFingerprint()
        {
            Assert.False(HermesCastOnlineContract.TryResolve(Catalogue("violo", "sans-prefab"), out int maximum, out var empreinte));
            Assert.Null(empreinte);
            Assert.False(HermesCastOnlineContract.TryResolve(Catalogue(), out maximum, out empreinte));
            Assert.Equal(-1, maximum);
        }

        [Fact]
        public void TheContractNamesTheReleaseAndItsMapsByAscendingIdWhateverTheFileOrder()
        {
            var cartes = new List<CarteDuCatalogue> { new CarteDuCatalogue(7, "volcan", "s7", true, "Volcano", "Volcan"), null, new CarteDuCatalogue(2, "plage", "s2", true, "Beach", "Plage") };
            Assert.Equal(new[] { "carte:2=plage", "carte:7=volcan" }, HermesCastOnlineContract.SectionDesCartes(cartes));
            Assert.Equal(new[] { "carte:(catalogue-absent)" }, HermesCastOnlineContract.SectionDesCartes(null));

            var sans = HermesCastOnlineContract.ContratDeContenuOrdonne(null);
            var avec = HermesCastOnlineContract.ContratDeContenuOrdonne("2026.12.1");
            Assert.Equal(sans.Count + 1, avec.Count);
            Assert.Contains("release:2026.12.1", avec);
            Assert.StartsWith("hat:0=", sans[0]);
        }
    }
}
