using SOLVEDEX.UI2;
using Xunit;
using Nature = SOLVEDEX.UI2.UI2PorteDuRafraichissement.NatureDeLaPanne;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2PorteDuRafraichissementTests
    {
        // One refresh in flight for the whole client; a refresh that may have reached the server
        // is not replayed before the server could have finished it; a success clears the backoff.
        [Fact]
        public void UnSeulRefreshEnVolEtAucunRejeuAvantLaFinPossibleDuServeur()
        {
            var porte = new UI2PorteDuRafraichissement();
            Assert.True(porte.Prendre());
            Assert.False(porte.Prendre());
            porte.NoterUnePanne(100d, 0, 0d, Nature.IncertaineApresEnvoi, 95d);
            porte.Rendre(false);

            double finPossible = 95d + UI2PorteDuRafraichissement.FinPossibleDuTraitementSecondes;
            Assert.True(porte.EnAttenteDuServeur(finPossible - 0.1));
            Assert.True(porte.EnRecul(finPossible - 0.1));
            Assert.False(porte.EnRecul(finPossible));
            Assert.True(porte.Prendre());
            porte.NoterUnSucces();
            porte.Rendre(true);
            Assert.False(porte.EnRecul(100d));
            Assert.Equal(0, porte.PannesConsecutives);
        }

        // Randomised exponential backoff between a floor and a ceiling; a server's Retry-After
        // wins when longer, capped at 300 s.
        [Theory]
        [InlineData(1, 0, 1d, Nature.ReponseRecue, 3d)]
        [InlineData(3, 0, 1d, Nature.ReponseRecue, 9d)]
        [InlineData(30, 0, 1d, Nature.ReponseRecue, 61d)]
        [InlineData(3, 0, 0d, Nature.ReponseRecue, 1d)]
        [InlineData(30, 0, 1d, Nature.ConnexionJamaisEtablie, 8.5d)]
        [InlineData(1, 100, 1d, Nature.ReponseRecue, 100d)]
        [InlineData(1, 9999, 0d, Nature.ReponseRecue, 300d)]
        public void LeReculCroitEtRespecteLeServeur(int pannes, int retryAfter, double alea, Nature nature, double attendu)
        {
            Assert.Equal(attendu, UI2PorteDuRafraichissement.Delai(pannes, retryAfter, alea, nature), 6);
        }
    }
}
