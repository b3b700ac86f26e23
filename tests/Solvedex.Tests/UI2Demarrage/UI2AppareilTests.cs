using SOLVEDEX.UI2;
using Xunit;
using Profil = SOLVEDEX.UI2.UI2Appareil.Profil;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2AppareilTests
    {
        // The compact layout is for phones: judged on the physical short side (under 100 mm),
        // whatever the orientation; a phone that gives no plausible density counts as compact.
        [Theory]
        [InlineData(false, 420f, 1080, 2400, Profil.Regulier)]
        [InlineData(true, 420f, 1080, 2400, Profil.Compact)]
        [InlineData(true, 420f, 2400, 1080, Profil.Compact)]
        [InlineData(true, 280f, 1600, 2560, Profil.Regulier)]
        [InlineData(true, 0f, 1600, 2560, Profil.Compact)]
        public void LeProfilSeDecideSurLaTaillePhysique(bool mobile, float dpi, int largeur, int hauteur, Profil attendu)
        {
            Assert.Equal(attendu, UI2Appareil.Decider(mobile, dpi, largeur, hauteur));
        }
    }
}
