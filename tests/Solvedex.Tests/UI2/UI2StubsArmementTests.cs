using System.Collections.Generic;
using Refonte.Hermes;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.UI2
{
    [Collection("Environment")]
    public sealed class UI2StubsArmementTests : System.IDisposable
    {
        public UI2StubsArmementTests()
        {
            UI2Stubs.ResetForTests();
            UI2Capabilities.ResetForTests();
        }

        public void Dispose()
        {
            UI2Stubs.ForcerLesCreaturesDeBase(null);
            UI2Stubs.ResetForTests();
            UI2Capabilities.ResetForTests();
        }

        [Fact]
        public void LArmementOuvreLaDemoUneSeuleFoisEtGardeFermeesLesCapacitesDuServeur()
        {
            Assert.True(UI2Stubs.ArmerCapabilites());
            Assert.False(UI2Stubs.ArmerCapabilites());

            Assert.True(UI2Capabilities.IsAvailable("shop"));
            Assert.True(UI2Capabilities.IsAvailable("season_pass_premium"));
            Assert.Equal(UI2Capabilities.State.Unavailable, UI2Capabilities.GetState("real_money"));
            Assert.Equal("payment_unavailable", UI2Capabilities.ResolveReasonCode("real_money"));
            Assert.Equal("social_disabled", UI2Capabilities.ResolveReasonCode("social_friends"));
            Assert.False(UI2Capabilities.IsAvailable("casual_queue"));
        }

        // Local demo grants stop once the account is authoritative (here: the backend answered, even
        // with a failure), for every kind of grant the mail, shop and pass hand out.
        [Theory]
        [InlineData("or")]
        [InlineData("cristaux")]
        [InlineData("jetons")]
        [InlineData("creature")]
        public void UnOctroiLocalEstRefuseDesQueLeCompteFaitFoi(string genre)
        {
            var catalogue = ScriptableObject.CreateInstance<HermesCastCatalog>();
            foreach (string nom in new[] { "Alpha", "Beta" })
                catalogue.entries.Add(new HermesCastCatalog.Entry { displayName = nom, rosterPrefabResourcePath = "Roster/" + nom });
            UI2CreatureCatalog.UtiliserPourTests(catalogue);
            UI2Stubs.ForcerLesCreaturesDeBase(new List<string>());

            Assert.False(UI2Stubs.LeCompteFaitFoi);
            Assert.True(Octroyer(genre, "Alpha"));

            UI2Stubs.AppliquerEchecBackend("backend-unavailable");
            Assert.True(UI2Stubs.LeCompteFaitFoi);
            Assert.False(Octroyer(genre, "Beta"));
        }

        private static bool Octroyer(string genre, string creature)
        {
            switch (genre)
            {
                case "or": return UI2Stubs.CrediterDeLOr(100);
                case "cristaux": return UI2Stubs.CrediterDesCristauxViolets(100);
                case "jetons": return UI2Stubs.CrediterDesJetonsDeCreation(0, 1);
                default: return UI2Stubs.OctroyerLaCreature(creature);
            }
        }
    }
}
