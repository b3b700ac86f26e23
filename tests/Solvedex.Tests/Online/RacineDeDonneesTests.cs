using System;
using System.IO;
using SOLVEDEX.Online;
using Xunit;

namespace Solvedex.Tests.Online
{
    public sealed class RacineDeDonneesTests : IDisposable
    {
        private readonly string dossier = Path.Combine(Path.GetTempPath(), "p006-racine-" + Guid.NewGuid().ToString("N"));
        private readonly string defaut;
        private readonly string fichier;

        public RacineDeDonneesTests()
        {
            defaut = Path.Combine(dossier, "defaut");
            fichier = Path.Combine(dossier, "un-fichier");
            Directory.CreateDirectory(defaut);
            File.WriteAllText(fichier, "x");
        }

        public void Dispose() => Directory.Delete(dossier, true);

        private string Chemin(string modele) => modele.Replace("{tmp}", dossier).Replace("{defaut}", defaut).Replace("{fichier}", fichier);

        [Fact]
        public void AnAbsoluteArgumentWinsOverTheVariableAndIsCreated()
        {
            string voulu = Path.Combine(dossier, "donnees", "jeu");
            var etat = SolvedexRacineDeDonnees.Preparer(SolvedexRacineDeDonnees.Decider(
                new[] { "Solvedex", "-batchmode", "-solvedex-data-dir", voulu },
                () => Path.Combine(dossier, "variable"),
                () => defaut));

            Assert.False(etat.Fatale);
            Assert.True(etat.Redirigee);
            Assert.Equal(SolvedexRacineDeDonnees.SourceArgument, etat.Source);
            Assert.Equal(voulu, etat.Racine);
            Assert.True(Directory.Exists(voulu));
            Assert.Empty(Directory.GetFiles(voulu));
        }

        [Fact]
        public void WithNeitherArgumentNorVariableTheDefaultRootIsKept()
        {
            var etat = SolvedexRacineDeDonnees.Decider(new[] { "Solvedex" }, () => null, () => defaut);

            Assert.False(etat.Fatale);
            Assert.False(etat.Redirigee);
            Assert.Null(etat.Racine);
        }

        [Theory]
        [InlineData("-solvedex-data-dir|{tmp}/a|-solvedex-data-dir|{tmp}/b", null, "argument", "argument-repete")]
        [InlineData("-solvedex-data-dir|-batchmode", "{tmp}/v", "argument", "argument-sans-valeur")]
        [InlineData("-solvedex-data-dir", null, "argument", "argument-sans-valeur")]
        [InlineData("-solvedex-data-dir|relative/path", null, "argument", "chemin-relatif")]
        [InlineData("-solvedex-data-dir|{tmp}/a/../b", null, "argument", "chemin-remonte")]
        [InlineData("-solvedex-data-dir|/", null, "argument", "chemin-volume-nu")]
        [InlineData("-solvedex-data-dir|{defaut}/", null, "argument", "chemin-est-la-racine-par-defaut")]
        [InlineData("-solvedex-data-dir|{fichier}", null, "argument", "chemin-est-un-fichier")]
        [InlineData("", "", "environnement", "chemin-vide")]
        [InlineData("", " {tmp}/v", "environnement", "chemin-vide")]
        [InlineData("", "donnees", "environnement", "chemin-relatif")]
        public void RefusedRootsAreFatal(string arguments, string variable, string source, string motif)
        {
            string[] argv = ("Solvedex|" + Chemin(arguments)).Split('|', StringSplitOptions.RemoveEmptyEntries);
            var etat = SolvedexRacineDeDonnees.Preparer(SolvedexRacineDeDonnees.Decider(
                argv,
                () => variable == null ? null : Chemin(variable),
                () => defaut));

            Assert.True(etat.Fatale);
            Assert.False(etat.Redirigee);
            Assert.Equal(source, etat.Source);
            Assert.Equal(motif, etat.Motif);
        }
    }
}
