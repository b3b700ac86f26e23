using CaldeVik.TouchControls;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Tactile
{
    public sealed class GestesTactilesTests
    {
        // Une image par lettre : D doigt posé, L levé ; 50 ms par image. Le bouton Start ne lâche qu'une fois le seuil de 100 ms vu.
        [Theory]
        [InlineData("DLLLLL", "TTTTFF")]
        [InlineData("DDDDDL", "TTTTTF")]
        [InlineData("DLDLLL", "TTTTFF")]
        [InlineData("LLDL", "FFTT")]
        public void LAppuiCourtDuBoutonStartTientJusquAuSeuil(string doigts, string attendu)
        {
            var appui = new AppuiCourtTactile();
            var lu = new char[doigts.Length];
            for (int i = 0; i < doigts.Length; i++)
                lu[i] = appui.Avancer(doigts[i] == 'D', 0.05f) ? 'T' : 'F';

            Assert.Equal(attendu, new string(lu));
        }

        // Appui à 1,00 s : lâché à 1,20 s c'est une pause ; tenu jusqu'à 1,40 s il montre les scores, sauf s'il n'y en a pas.
        [Theory]
        [InlineData(1.20f, true, true, false)]
        [InlineData(1.40f, true, false, true)]
        [InlineData(1.40f, false, true, false)]
        public void LeBoutonPauseDistingueLAppuiDuMaintien(float leve, bool scoresPossibles, bool pause, bool scoresVus)
        {
            var geste = new GestePauseTactile();
            bool vus = false;
            geste.Avancer(true, 1.00f, scoresPossibles);
            geste.Avancer(true, leve - 0.01f, scoresPossibles);
            geste.Avancer(true, leve, scoresPossibles);
            vus |= geste.Scores;
            geste.Avancer(false, leve + 0.02f, scoresPossibles);

            Assert.Equal((pause, scoresVus, false), (geste.Pause, vus, geste.Scores));
            geste.Avancer(false, leve + 0.04f, scoresPossibles);
            Assert.False(geste.Pause);
        }

        [Theory]
        [InlineData(false, true, GameManager.GameState.Playing, false, false, true)]
        [InlineData(false, true, GameManager.GameState.TransitionIn, true, true, true)]
        [InlineData(false, true, GameManager.GameState.Playing, true, false, false)]
        [InlineData(true, true, GameManager.GameState.Playing, false, false, false)]
        [InlineData(false, false, GameManager.GameState.Playing, false, false, false)]
        [InlineData(false, true, GameManager.GameState.MainMenu, false, false, false)]
        public void LesCommandesTactilesNeSeMontrentQuEnJeuSansManette(bool manette, bool joueurLocal,
            GameManager.GameState etat, bool menuOuvert, bool titreDeManche, bool montre)
        {
            Assert.Equal(montre, VisibiliteTactile.DoitMontrer(manette, joueurLocal, etat, menuOuvert, titreDeManche));
        }

        [Theory]
        [InlineData(10f, 0f, 6f, 0.1f, 4f, 1f)]
        [InlineData(3f, 4f, 6f, 0.1f, 0f, 0.8333f)]
        [InlineData(0.3f, 0f, 6f, 0.1f, 0f, 0f)]
        [InlineData(3f, 0f, 0f, 0f, 0f, 0f)]
        public void LeStickFlottantSuitLeDoigtHorsDeSaCourseEtBorneSaValeur(float x, float y, float course, float zoneMorte,
            float centreX, float magnitude)
        {
            Vector2 doigt = new Vector2(x, y);
            Vector2 centre = StickFlottant.Suivre(Vector2.zero, doigt, course);
            Vector2 valeur = StickFlottant.Valeur(doigt - centre, course, zoneMorte);

            Assert.Equal(centreX, centre.x, 4);
            Assert.Equal(0f, centre.y, 4);
            Assert.Equal(magnitude, valeur.magnitude, 3);
        }
    }
}
