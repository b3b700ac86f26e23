using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLVEDEX.CreationDerivatives;
using Xunit;

namespace Solvedex.Tests.Creatures
{
    public class CreationDerivativesMenageTests
    {
        const string Chr = "chr_0123456789abcdef0123456789abcdef";
        const string Cos = "cos_0123456789abcdef0123456789abcdef";

        static CreationDerivativesMenage.Detention D(string sorte, string id, int fab)
            => new CreationDerivativesMenage.Detention { Sorte = sorte, Id = id, Fab = fab.ToString("x64") };

        [Fact]
        public void BatchesKeepACreationTogetherAndTheRequestIsCanonical()
        {
            // 200 pieces held once each, then one creature held under 300 fingerprints.
            var detenues = Enumerable.Range(0, 200).Select(i => D("cosmetic", "cos_" + i.ToString("x32"), i))
                .Concat(Enumerable.Range(0, 300).Select(i => D("creature", Chr, i))).ToList();
            var lots = CreationDerivativesMenage.Lots(detenues);
            Assert.Equal(new[] { 200, 256 }, lots.Select(l => l.Count));
            Assert.All(lots[1], d => Assert.Equal(Chr, d.Id));

            var requete = Encoding.ASCII.GetString(CreationDerivativesMenage.Requete(new[] { D("creature", Chr, 1) }));
            Assert.Equal("{\"items\":[{\"fab_sha256\":\"" + 1.ToString("x64") + "\",\"id\":\"" + Chr + "\",\"kind\":\"creature\"}]}", requete);
        }

        static string Pierre(string sorte = "creature", string id = Chr, string etat = "deleted", string raison = "content_policy", string depuis = "null")
            => "{\"id\":\"" + id + "\",\"kind\":\"" + sorte + "\",\"reason\":\"" + raison + "\",\"since\":" + depuis + ",\"state\":\"" + etat + "\"}";

        [Theory]
        [InlineData(null, "[" + "P" + "]")]
        [InlineData("non-presentee", "[" + "Q" + "]")]
        [InlineData("hors-contrat", "[" + "R" + "]")]
        [InlineData("doublon", "[" + "P,P" + "]")]
        [InlineData("since", "[" + "S" + "]")]
        public void OnlyTombstonesForPresentedCreationsWithAKnownReasonAreBelieved(string refus, string pierres)
        {
            var tombales = pierres.Replace("P", Pierre()).Replace("Q", Pierre("cosmetic", Cos, "retired", "content_retired", "\"2026-12-01T10:00:00Z\""))
                .Replace("R", Pierre(raison: "content_retired")).Replace("S", Pierre(depuis: "\"hier\""));
            var corps = Encoding.UTF8.GetBytes("{\"schema\":\"solvedex.creation-derivative-tombstones/1\",\"tombstones\":" + tombales + "}");
            var presentees = new HashSet<string> { "creature:" + Chr };
            if (refus == null)
                Assert.Equal("creature:" + Chr, CreationDerivativesMenage.LireLaReponse(corps, presentees).Single().Cle);
            else
                Assert.Equal(refus, Assert.Throws<FormatException>(() => CreationDerivativesMenage.LireLaReponse(corps, presentees)).Message);
        }
    }
}
