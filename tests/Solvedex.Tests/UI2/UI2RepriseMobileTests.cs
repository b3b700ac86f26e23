using System;
using System.IO;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2
{
    public sealed class UI2RepriseMobileTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t8-reprise-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
        }

        // The mark written at pause reopens the home screen only when read back within twelve hours,
        // and is used up by that one read whatever it held.
        [Theory]
        [InlineData(1.0, true)]
        [InlineData(11.9, true)]
        [InlineData(12.5, false)]
        [InlineData(-0.5, false)]
        public void UneMarqueFraicheRouvreLAccueilUneSeuleFois(double heuresDepuisLaPause, bool reprise)
        {
            string chemin = Path.Combine(dossier, "sous", UI2RepriseMobile.NomDuFichier);
            DateTime maintenant = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            Assert.True(UI2RepriseMobile.EcrireLaMarque(chemin, maintenant.AddHours(-heuresDepuisLaPause)));

            Assert.Equal(reprise, UI2RepriseMobile.LireEtEffacerLaMarque(chemin, maintenant, out double age));
            Assert.Equal(heuresDepuisLaPause, age, 6);
            Assert.False(File.Exists(chemin));
            Assert.False(UI2RepriseMobile.LireEtEffacerLaMarque(chemin, maintenant, out age));
            Assert.Equal(-1.0, age);
        }

        [Theory]
        [InlineData("")]
        [InlineData("pas-une-date")]
        [InlineData("-5")]
        [InlineData("99999999999999999999")]
        public void UneMarqueIllisibleMontreLeTitreEtDisparait(string contenu)
        {
            Directory.CreateDirectory(dossier);
            string chemin = Path.Combine(dossier, UI2RepriseMobile.NomDuFichier);
            File.WriteAllText(chemin, contenu);

            Assert.False(UI2RepriseMobile.LireEtEffacerLaMarque(chemin, DateTime.UtcNow, out double age));
            Assert.Equal(-1.0, age);
            Assert.False(File.Exists(chemin));
        }
    }
}
