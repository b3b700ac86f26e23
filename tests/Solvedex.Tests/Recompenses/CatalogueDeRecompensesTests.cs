using System.Collections.Generic;
using SOLVEDEX.Recompenses;
using Xunit;

namespace Solvedex.Tests.Recompenses
{
    public sealed class CatalogueDeRecompensesTests
    {
        private const string Json = @"{""version"":2,""objets"":[
  {""kind"":""aura"",""content_key"":""Braise"",""textes"":[{""langue"":""fr"",""nom"":""Braise""},{""langue"":""en"",""nom"":""Ember""}]},
  {""kind"":""aura"",""content_key"":"" braise ""},
  {""kind"":""chapeau"",""content_key"":""haut-de-forme""},
  {""kind"":""aura"",""content_key"":""  ""},
  {""kind"":""boomerang"",""content_key"":""azugaar""},
  {""kind"":""boomerang"",""content_key"":""azugaar_eclair""}
]}";

        [Fact]
        public void LeCatalogueGardeLaPremiereEntreeDeChaqueCleEtNoteLesAutres()
        {
            var anomalies = new List<string>();

            CatalogueDeRecompenses catalogue = CatalogueDeRecompenses.Lire(Json, anomalies, out string erreur);

            Assert.Null(erreur);
            Assert.Equal(3, catalogue.Nombre);
            Assert.Equal(4, anomalies.Count);
            Assert.Equal("Ember", catalogue.Nom("aura", "BRAISE", "en-GB"));
            Assert.Equal("Braise", catalogue.Nom("aura", "braise", "FR_ca"));
            Assert.Equal("Ember", catalogue.Nom("aura", "braise", "de"));
            Assert.Equal("inconnue", catalogue.Nom("aura", "inconnue", "fr"));
            Assert.Same(CatalogueDeRecompenses.Defauts, catalogue.Vfx("aura", "inconnue"));
            Assert.NotSame(CatalogueDeRecompenses.Defauts, catalogue.Vfx("aura", "braise"));
            Assert.Equal("azugaar_eclair", catalogue.PlusLongueClePrefixe("boomerang", "azugaar_eclair_bleu"));
            Assert.Equal("azugaar", catalogue.PlusLongueClePrefixe("boomerang", "azugaar_feu"));
            Assert.Null(catalogue.PlusLongueClePrefixe("boomerang", "azugaar_"));
        }

        [Theory]
        [InlineData("", "catalogue-vide")]
        [InlineData("{\"version\":1}", "catalogue-sans-objets")]
        public void UnCatalogueSansObjetsNEstPasLu(string json, string erreur)
        {
            Assert.Null(CatalogueDeRecompenses.Lire(json, null, out string lue));
            Assert.Equal(erreur, lue);
        }
    }
}
