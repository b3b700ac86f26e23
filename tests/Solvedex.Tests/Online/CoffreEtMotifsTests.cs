using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class CoffreEtMotifsTests
    {
        [Fact]
        public void LeCoffreRendLeClairSousSonEtiquetteEtRefuseUneAutre()
        {
            Assert.True(SolvedexCoffreLocal.TrySceller("session.json", "{\"refresh_token\":\"x\"}", out string enveloppe, out _));
            Assert.True(SolvedexCoffreLocal.EstUneEnveloppe(enveloppe));
            Assert.DoesNotContain("refresh_token", enveloppe);

            Assert.True(SolvedexCoffreLocal.TryOuvrir("session.json", enveloppe, out string clair, out bool enClair, out _));
            Assert.Equal("{\"refresh_token\":\"x\"}", clair);
            Assert.False(enClair);

            Assert.False(SolvedexCoffreLocal.TryOuvrir("compte.json", enveloppe, out _, out _, out string raison));
            Assert.NotEmpty(raison);

            Assert.True(SolvedexCoffreLocal.TryOuvrir("session.json", "{}", out clair, out enClair, out _));
            Assert.True(enClair);
        }

        [Theory]
        [InlineData("shell_update_required", SolvedexCauseDeMiseAJour.Coquille, true, SolvedexCauseDeContenuRefuse.Aucune)]
        [InlineData("protocol_version_incompatible", SolvedexCauseDeMiseAJour.Protocole, true, SolvedexCauseDeContenuRefuse.Aucune)]
        [InlineData("content_release_mismatch", SolvedexCauseDeMiseAJour.Content, false, SolvedexCauseDeContenuRefuse.ReleaseVisee)]
        [InlineData("session_content_release_outdated", SolvedexCauseDeMiseAJour.PartieInjouableContenu, false, SolvedexCauseDeContenuRefuse.RejoueAuContrat)]
        [InlineData("match_release_unavailable", SolvedexCauseDeMiseAJour.Aucune, false, SolvedexCauseDeContenuRefuse.FlotteSansRelease)]
        [InlineData("party_full", SolvedexCauseDeMiseAJour.Aucune, false, SolvedexCauseDeContenuRefuse.Aucune)]
        public void LesMotifsSeClassent(string motif, SolvedexCauseDeMiseAJour coquille, bool perimee, SolvedexCauseDeContenuRefuse contenu)
        {
            Assert.Equal(coquille, SolvedexMotifsDeCoquillePerimee.Classer(motif));
            Assert.Equal(perimee, SolvedexMotifsDeCoquillePerimee.EstUneCoquillePerimee(motif));
            Assert.Equal(contenu, SolvedexMotifsDeContenuRefuse.Classer(motif));
        }
    }
}
