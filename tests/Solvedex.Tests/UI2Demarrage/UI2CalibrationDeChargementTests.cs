using System;
using System.IO;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2Demarrage
{
    public sealed class UI2CalibrationDeChargementTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "t7-calibration-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(dossier)) Directory.Delete(dossier, true);
        }

        // The measured loading time is kept for the next boot; anything unreadable or implausible
        // falls back to the first-boot value 0, and is never written.
        [Theory]
        [InlineData("2.75", 2.75f)]
        [InlineData(" 1e1 ", 10f)]
        [InlineData("deux", 0f)]
        [InlineData("-1", 0f)]
        [InlineData("Infinity", 0f)]
        [InlineData(null, 0f)]
        public void LaDureeRetenueSeRelitOuRetombeAuPremierBoot(string texte, float attendue)
        {
            string chemin = Path.Combine(dossier, UI2CalibrationDeChargement.NomDuFichier);
            if (texte != null)
            {
                Directory.CreateDirectory(dossier);
                File.WriteAllText(chemin, texte);
            }
            Assert.Equal(attendue, UI2CalibrationDeChargement.Lire(chemin));
        }

        [Fact]
        public void UneDureeEcriteSeRelitALIdentique()
        {
            string chemin = Path.Combine(dossier, "sous", UI2CalibrationDeChargement.NomDuFichier);
            Assert.True(UI2CalibrationDeChargement.Ecrire(chemin, 3.1415927f));
            Assert.Equal(3.1415927f, UI2CalibrationDeChargement.Lire(chemin));
            Assert.False(UI2CalibrationDeChargement.Ecrire(chemin, 0f));
            Assert.Equal(3.1415927f, UI2CalibrationDeChargement.Lire(chemin));
        }
    }
}
