using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using Xunit;

namespace Solvedex.Tests.Recompenses
{
    [Collection("Environment")]
    public sealed class EquipementVisibleTests
    {
        private sealed class Source : ISourceDEquipementVisible
        {
            public readonly Dictionary<int, EquipementVisible> ParSiege = new Dictionary<int, EquipementVisible>();
            public readonly List<int> Lus = new List<int>();

            public bool TryLire(int siege, out EquipementVisible equipement)
            {
                Lus.Add(siege);
                return ParSiege.TryGetValue(siege, out equipement);
            }
        }

        [Fact]
        public void LaChambreGagneEtLeFrisbeeDuLoadoutNeComblePasCeQuElleSert()
        {
            var chambre = new Source();
            var loadout = new Source();
            chambre.ParSiege[0] = new EquipementVisible { aura = "aura_braise", palette = "" };
            chambre.ParSiege[1] = new EquipementVisible { boomerang = "trainee_chambre", aura = "aura_givre" };
            foreach (int siege in new[] { 0, 1, 2 })
            {
                var disque = new EquipementVisible { aura = "aura_loadout", palette = "palette_loadout" };
                disque.PoserLaVueUniqueDuDisque(siege == 0 ? "disque_rouge" : "trainee_loadout");
                loadout.ParSiege[siege] = disque;
            }
            SourcesDEquipementVisible.BrancherLeReseau(chambre);
            SourcesDEquipementVisible.RemplacerLaSourceDuFrisbeePourTests(loadout);
            try
            {
                EquipementVisible zero = SourcesDEquipementVisible.De(0);
                EquipementVisible un = SourcesDEquipementVisible.De(1);
                EquipementVisible deux = SourcesDEquipementVisible.De(2);

                Assert.Equal(("aura_braise", "palette_loadout", "disque_rouge", null), (zero.aura, zero.palette, zero.skinDeDisque, zero.boomerang));
                Assert.Equal(("aura_givre", "trainee_chambre", null), (un.aura, un.boomerang, un.palette));
                Assert.Equal(("aura_loadout", "trainee_loadout"), (deux.aura, deux.boomerang));
                Assert.Equal(new[] { 0, 2 }, loadout.Lus);
                Assert.Equal(default(EquipementVisible).aura, SourcesDEquipementVisible.De(5).aura);
            }
            finally
            {
                SourcesDEquipementVisible.BrancherLeReseau(SourcesDEquipementVisible.SourceReseau);
                SourcesDEquipementVisible.RemplacerLaSourceDuFrisbeePourTests(null);
            }
        }

        [Theory]
        [InlineData("boomerang", "disque_bleu", null, "disque_bleu")]
        [InlineData("boomerang", "trainee_feu", "trainee_feu", "disque_ancien")]
        [InlineData("boomerang", "", "", "")]
        public void LeDisqueSePoseEnSkinOuEnTraineeSelonSaCle(string kind, string cle, string trainee, string skin)
        {
            var equipement = new EquipementVisible { skinDeDisque = "disque_ancien" };

            Assert.True(equipement.Poser(kind, cle));
            Assert.Equal((trainee, skin), (equipement.boomerang, equipement.skinDeDisque));
            Assert.False(equipement.Poser("chapeau", cle));
        }
    }
}
