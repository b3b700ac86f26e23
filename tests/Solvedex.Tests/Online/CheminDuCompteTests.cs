using System;
using System.IO;
using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    [Collection("Environment")]
    public sealed class CheminDuCompteTests : IDisposable
    {
        private const string Variable = "SOLVEDEX_ONLINE_ACCOUNT_PATH";
        private readonly string avant = Environment.GetEnvironmentVariable(Variable);
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "p006-compte-" + Guid.NewGuid().ToString("N"));

        public CheminDuCompteTests()
        {
            Directory.CreateDirectory(dossier);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(Variable, avant);
            SolvedexOnlineAccountPathRuntime.OublierPourLesBancs();
            Directory.Delete(dossier, true);
        }

        private string Resoudre(string valeur)
        {
            Environment.SetEnvironmentVariable(Variable, valeur);
            SolvedexOnlineAccountPathRuntime.OublierPourLesBancs();
            return SolvedexOnlineAccountPathRuntime.ResolveAccountPath(Path.Combine(dossier, "racine"));
        }

        [Fact]
        public void TheOverrideReplacesTheAccountFileAndItsCompanions()
        {
            string voulu = Path.Combine(dossier, "ailleurs", "compte.json");

            Assert.Equal(voulu, Resoudre(voulu));
            Assert.Equal(voulu + ".ui2-session.json",
                SolvedexOnlineAccountPathRuntime.ResolveCompanionPath(Path.Combine(dossier, "racine"), "ui2-session.json"));
            Assert.True(Directory.Exists(Path.Combine(dossier, "ailleurs")));

            Assert.Equal(Path.Combine(dossier, "racine", "online-account.json"), Resoudre(null));
        }

        [Theory]
        [InlineData("")]
        [InlineData("compte.json")]
        [InlineData("{tmp}/a/../compte.json")]
        [InlineData("{tmp}/")]
        [InlineData("{tmp}")]
        public void ARefusedOverrideDisablesTheAccount(string valeur)
        {
            Assert.Null(Resoudre(valeur.Replace("{tmp}", dossier)));
        }
    }
}
