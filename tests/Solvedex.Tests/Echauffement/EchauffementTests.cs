using System;
using SOLVEDEX.Echauffement;
using Xunit;

namespace Solvedex.Tests.Echauffement
{
    public sealed class EchauffementTests
    {
        [Fact]
        public void SansCastNiCarteLeLancementEstRefuseSansRienOccuper()
        {
            Assert.NotEqual(EchauffementRefus.Aucun, EchauffementLocal.Lancer(EchauffementOrigine.CommentJouer));
            Assert.False(EchauffementLocal.EnCours);
        }

        // Le premier refus qui s'applique est celui qu'on présente.
        [Theory]
        [InlineData("en-cours,en-ligne,file", EchauffementRefus.DejaEnCours)]
        [InlineData("distant,file,reconnexion", EchauffementRefus.PartieEnLigne)]
        [InlineData("client", EchauffementRefus.PartieEnLigne)]
        [InlineData("file,reconnexion,contenu-absent", EchauffementRefus.FileOuverte)]
        [InlineData("reconnexion,contenu-absent", EchauffementRefus.ReconnexionEnAttente)]
        [InlineData("contenu-absent", EchauffementRefus.ContenuPasPret)]
        [InlineData("", EchauffementRefus.Aucun)]
        public void LaGardeNommeLePremierRefus(string faits, EchauffementRefus refus)
        {
            string[] f = faits.Split(',');
            var etat = new EchauffementEtatDuPoste
            {
                EchauffementEnCours = Array.IndexOf(f, "en-cours") >= 0,
                ModeLocal = Array.IndexOf(f, "distant") < 0,
                PartieEnLigneJouable = Array.IndexOf(f, "en-ligne") >= 0,
                ClientActif = Array.IndexOf(f, "client") >= 0,
                FileOuverte = Array.IndexOf(f, "file") >= 0,
                ReconnexionEnAttente = Array.IndexOf(f, "reconnexion") >= 0,
                ContenuPret = Array.IndexOf(f, "contenu-absent") < 0,
            };

            Assert.Equal(refus, EchauffementGarde.Evaluer(etat));
        }

        [Theory]
        [InlineData(5, "0,2,3", 2, true)]
        [InlineData(5, "0,2", 2, false)]
        [InlineData(3, "0,1,2", 1, true)]
        public void LesDeuxBotsSontDistinctsEligiblesEtJamaisLeJoueur(int entrees, string eligibles, int joueur, bool possible)
        {
            int[] admis = Array.ConvertAll(eligibles.Split(','), int.Parse);
            for (int graine = 0; graine < 20; graine++)
            {
                int[] bots = EchauffementRoster.ChoisirLesBots(entrees, i => Array.IndexOf(admis, i) >= 0, joueur, new Random(graine));

                Assert.Equal(possible, bots != null);
                if (bots == null) continue;
                Assert.Equal(2, bots.Length);
                Assert.NotEqual(bots[0], bots[1]);
                Assert.All(bots, b => Assert.True(b != joueur && Array.IndexOf(admis, b) >= 0));
            }
        }

        [Theory]
        [InlineData("{\"dejaPropose\":true,\"dejaJoue\":false,\"dejaPasse\":true}", true, false, true)]
        [InlineData("{\"dejaJoue\":", false, false, false)]
        [InlineData("null", false, false, false)]
        [InlineData("", false, false, false)]
        public void LaMemoireDeLEchauffementSeRelitOuRepartDeZero(string texte, bool propose, bool joue, bool passe)
        {
            EchauffementMemoire.Etat etat = EchauffementMemoire.Lire(texte);
            EchauffementMemoire.Etat relu = EchauffementMemoire.Lire(EchauffementMemoire.Ecrire(etat));

            Assert.Equal((propose, joue, passe), (relu.dejaPropose, relu.dejaJoue, relu.dejaPasse));
        }
    }
}
