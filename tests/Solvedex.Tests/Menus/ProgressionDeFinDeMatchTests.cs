using System.Reflection;
using UnityEngine;
using Xunit;

namespace Solvedex.Tests.Menus
{
    [Collection("Environment")]
    public sealed class ProgressionDeFinDeMatchTests
    {
        // Chaque millier de progression franchi débloque un personnage ; la progression est comptée en millièmes.
        [Theory]
        [InlineData(0, MatchLength.Short, 0)]
        [InlineData(2700, MatchLength.Short, 1)]
        [InlineData(3200, MatchLength.Short, 1)]
        [InlineData(2100, MatchLength.Medium, 1)]
        [InlineData(14800, MatchLength.Long, 2)]
        [InlineData(15800, MatchLength.Long, 2)]
        public void UnMatchHorsLigneDebloqueUnPersonnageParMillierFranchi(int progression, MatchLength duree, int debloques)
        {
            var jeu = new GameObject("fin-de-match");
            try
            {
                SettingsManager reglages = jeu.AddComponent<SettingsManager>();
                GameManager partie = jeu.AddComponent<GameManager>();
                partie.characters = new Character[3];
                CharacterType[] verrouilles = { CharacterType.Stacko, CharacterType.Fuego, CharacterType.Slurpo };
                for (int i = 0; i < verrouilles.Length; i++)
                {
                    partie.characters[i] = new GameObject("perso").AddComponent<Character>();
                    partie.characters[i].transform.SetParent(jeu.transform);
                    partie.characters[i].characterType = verrouilles[i];
                }
                reglages.UnlockedItems.totalProgress = progression;
                reglages.MatchSettings.matchLength = duree;
                UIMenuMatchEnd ecran = jeu.AddComponent<UIMenuMatchEnd>();

                typeof(UIMenuMatchEnd).GetMethod("AdvanceProgressionAndUnlocks", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ecran, null);

                Assert.Equal(debloques, partie.nextCharactersToUnlock.Count);
            }
            finally
            {
                Object.DestroyImmediate(jeu);
            }
        }
    }
}
