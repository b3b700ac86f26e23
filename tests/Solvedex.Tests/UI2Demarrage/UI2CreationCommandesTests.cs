using System;
using System.IO;
using SOLVEDEX.UI2;
using Xunit;
using Operation = SOLVEDEX.UI2.UI2CreationCommandes.Operation;

namespace Solvedex.Tests.UI2Demarrage
{
    [Collection("Environment")]
    public sealed class UI2CreationCommandesTests : IDisposable
    {
        private const string Compte = "solvedex_000000000000000000000000007";
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t7-commandes-" + Guid.NewGuid().ToString("N"));

        public UI2CreationCommandesTests()
        {
            Directory.CreateDirectory(dossier);
            UI2CreationCommandes.DeclarerLaRacinePourLesBancs(dossier);
        }

        public void Dispose()
        {
            UI2CreationCommandes.DeclarerLaRacinePourLesBancs(null);
            Directory.Delete(dossier, true);
        }

        // A forge order's idempotency key is on disk before anything is sent, so a restart resends
        // the same key; a resolved order is gone; past eight orders the oldest makes way.
        [Fact]
        public void LaClefDUnOrdreSurvitAuRedemarrageJusquaSaResolution()
        {
            Assert.True(UI2CreationCommandes.Poser(Compte, Operation.Creation, "", 1000d, out var ordre, out _));
            Assert.True(File.Exists(UI2CreationCommandes.Chemin));

            UI2CreationCommandes.DeclarerLaRacinePourLesBancs(dossier);
            Assert.Equal(ordre.clef, UI2CreationCommandes.EnAttente(Compte, Operation.Creation, "").clef);

            UI2CreationCommandes.Resoudre(Compte, ordre.clef);
            UI2CreationCommandes.DeclarerLaRacinePourLesBancs(dossier);
            Assert.Null(UI2CreationCommandes.EnAttente(Compte, Operation.Creation, ""));

            for (int i = 0; i < UI2CreationCommandes.OrdresMaximum + 1; i++)
                Assert.True(UI2CreationCommandes.Poser(Compte, Operation.Renommage, "crea_" + i, 2000d + i, out _, out _));
            var ordres = UI2CreationCommandes.Ordres(Compte);
            Assert.Equal(UI2CreationCommandes.OrdresMaximum, ordres.Count);
            Assert.DoesNotContain(ordres, o => o.creationId == "crea_0");
        }
    }
}
