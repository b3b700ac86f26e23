using System;
using System.IO;
using SOLVEDEX;
using SOLVEDEX.MiseAJour;
using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Coquille
{
    public sealed class PorteDePropositionTests : IDisposable
    {
        private readonly string racine = Path.Combine(Path.GetTempPath(), "solvedex-porte-" + Guid.NewGuid().ToString("N"));

        public PorteDePropositionTests()
        {
            Directory.CreateDirectory(racine);
            File.WriteAllText(Path.Combine(racine, "SolvedexMiseAJour.exe"), "");
        }

        public void Dispose() { Directory.Delete(racine, true); }

        // Chaque ligne ne défait qu'une condition de plus que la précédente : la première qui manque nomme le refus.
        [Theory]
        [InlineData("AJour", true, true, "1.5.0", "jeu", false, false, null, "verdict")]
        [InlineData("Obsolete", false, false, "1.4.0", "vide", true, false, null, "canal")]
        [InlineData("Disponible", true, false, "1.4.0", "vide", true, false, null, "cle")]
        [InlineData("Disponible", true, true, "1.4.0", "vide", true, false, null, "version")]
        [InlineData("Disponible", true, true, "1.5.0", "vide", true, false, null, "programme-d-echange")]
        [InlineData("Disponible", true, true, "1.5.0", "absent", true, true, null, "bundle")]
        [InlineData("Disponible", true, true, "1.5.0", "jeu", true, true, "1.5.0", "refus-durable")]
        [InlineData("Obsolete", true, true, "1.5.0", "jeu", true, false, "1.5.0", "en-partie")]
        [InlineData("Disponible", true, true, "1.5.0", "jeu", false, true, "1.4.9", null)]
        [InlineData("Obsolete", true, true, "1.5.0", "jeu", false, false, null, null)]
        public void LaPremiereConditionManquanteNommeLeRefus(string verdict, bool codeActif, bool cleUtilisable,
            string proposee, string dossier, bool enPartie, bool mac, string refusee, string attendu)
        {
            var decision = new SolvedexDecisionDeMiseAJour
            {
                Verdict = Enum.Parse<SolvedexVerdictDeMiseAJour>(verdict),
                VersionProposee = proposee,
            };
            var cle = new SolvedexClePubliqueDeCoquille(cleUtilisable ? new byte[] { 1 } : new byte[0]);
            string chemin = dossier == "jeu" ? racine : dossier == "absent" ? Path.Combine(racine, "absent") : Path.Combine(racine, "..", "vide-" + Guid.NewGuid().ToString("N"));

            bool ouverte = SolvedexMiseAJourAutomatique.PeutProposer(decision, codeActif, cle, "1.4.0", chemin, enPartie, mac, refusee, out string raison);

            Assert.Equal(attendu, raison);
            Assert.Equal(attendu == null, ouverte);
        }
    }
}
