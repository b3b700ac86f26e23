using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using SOLVEDEX;
using Xunit;

namespace Solvedex.Tests.Coquille
{
    [Collection("Environment")]
    public sealed class DrapeauDeContenuTests
    {
        [Fact]
        public void LaVariableDuProcessusAllumeLeDrapeauEtPoseLaBarriere()
        {
            string avant = Environment.GetEnvironmentVariable(ContentUpdateFlag.EnvironmentVariable);
            Environment.SetEnvironmentVariable(ContentUpdateFlag.EnvironmentVariable, " Yes ");
            try
            {
                ContentUpdateFlag.ResetForTests();

                Assert.True(ContentUpdateFlag.Enabled);
                Assert.Equal(ContentUpdateFlag.SourceEnvironnement, ContentUpdateFlag.Source);
                Assert.True(ContentUpdateBarriere.Posee);
                ContentUpdateBoot.ArmerPourTests(false);
                Assert.Null(ContentUpdateBarriere.Attendre(ContentUpdateBarriere.SiteDuDemarrage));
            }
            finally
            {
                Environment.SetEnvironmentVariable(ContentUpdateFlag.EnvironmentVariable, avant);
                ContentUpdateFlag.ResetForTests();
            }
        }

        private static void Derouler(IEnumerator routine)
        {
            var pile = new Stack<IEnumerator>();
            pile.Push(routine);
            DateTime limite = DateTime.UtcNow.AddSeconds(20);
            while (pile.Count > 0 && DateTime.UtcNow < limite)
            {
                IEnumerator haut = pile.Peek();
                if (!haut.MoveNext()) pile.Pop();
                else if (haut.Current is IEnumerator sous) pile.Push(sous);
                else Thread.Sleep(1);
            }
        }

        [Fact]
        public void SansBackendLeBootRendUnVerdictEtLaBarriereLaisseDemarrer()
        {
            string url = Environment.GetEnvironmentVariable("SOLVEDEX_ONLINE_URL");
            Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", null);
            ContentUpdateFlag.ForceForTests(true);
            ContentUpdateBoot.ArmerPourTests(true);
            try
            {
                ContentUpdateService.ReinitialiserLEtat();
                Assert.True(ContentUpdateBarriere.RetientLeDemarrage);

                Derouler(ContentUpdateBoot.RoutineDeBoot());

                Assert.True(ContentUpdateBarriere.EstUnVerdict(ContentUpdateService.Etat.Etat));
                Assert.True(ContentUpdateBarriere.Franchie);
                Assert.False(ContentUpdateBarriere.RetientLeDemarrage);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SOLVEDEX_ONLINE_URL", url);
                ContentUpdateService.ReinitialiserLEtat();
                ContentUpdateBoot.ArmerPourTests(false);
                ContentUpdateFlag.ResetForTests();
            }
        }

        // Ligne de commande, puis environnement, puis ressource embarquée ; éteindre gagne, et une valeur illisible éteint sans repli.
        [Theory]
        [InlineData("-solvedex-content-updates -solvedex-no-content-updates", "1", "{\"enabled\":true}", false, false, "ligne-de-commande", "non-consultee")]
        [InlineData("-solvedex-content-updates", "0", null, false, true, "ligne-de-commande", "non-consultee")]
        [InlineData("", "OFF", "{\"enabled\":true}", false, false, "environnement", "non-consultee")]
        [InlineData("", "peut-etre", "{\"enabled\":true}", false, false, "environnement-illisible", "non-consultee")]
        [InlineData("", "", "{\"enabled\":true}", false, true, "ressource-embarquee", "active")]
        [InlineData("", null, "{\"enabled\":false}", false, false, "ressource-embarquee", "inactive")]
        [InlineData("", null, "  ", false, false, "defaut", "illisible")]
        [InlineData("", null, "{enabled", false, false, "defaut", "illisible")]
        [InlineData("", null, "!leve", false, false, "defaut", "illisible")]
        [InlineData("", null, null, true, false, "defaut", "absente")]
        [InlineData("", null, "{\"enabled\":true}", true, false, "defaut", "ignoree-editeur")]
        public void LeDrapeauSeDecideDansLOrdre(string ligne, string variable, string ressource, bool editeur,
            bool allume, string source, string etatDeLaRessource)
        {
            bool lu = ContentUpdateFlag.Resoudre(
                drapeau => Array.IndexOf(ligne.Split(' '), drapeau) >= 0,
                nom => nom == ContentUpdateFlag.EnvironmentVariable ? variable : null,
                () => ressource == "!leve" ? throw new InvalidOperationException() : ressource,
                editeur, out string s, out string etat);

            Assert.Equal((allume, source, etatDeLaRessource), (lu, s, etat));
        }
    }
}
