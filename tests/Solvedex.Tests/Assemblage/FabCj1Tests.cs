using System.Text;
using SOLVEDEX.Assemblage.Fab2;
using Xunit;

namespace Solvedex.Tests.Assemblage
{
    public class FabCj1Tests
    {
        [Fact]
        public void CanonicalBytesSortKeysDropWhitespaceAndEscapeNonAscii()
        {
            var doc = FabJson.AnalyserDocument(Encoding.UTF8.GetBytes("{ \"b\": [1, true, null], \"a\": \"\u00e9\\n\" }"));
            Assert.Equal("{\"a\":\"\\u00e9\\n\",\"b\":[1,true,null]}", Encoding.ASCII.GetString(FabCj1.Octets(doc)));
            Assert.Equal(FabCj1.Sha256Hex(FabCj1.Octets(doc)), FabCj1.Sceau(doc));
        }

        [Theory]
        [InlineData("{\"a\":1,\"a\":2}", "cle_en_double")]
        [InlineData("[1,]", "caractere_inattendu")]
        [InlineData("01", "contenu_apres_la_valeur")]
        public void MalformedDocumentsAreRefusedWithTheirGuard(string texte, string garde)
        {
            var erreur = Assert.Throws<FabJsonErreur>(() => FabJson.AnalyserDocument(Encoding.UTF8.GetBytes(texte)));
            Assert.Equal(garde, erreur.Garde);
        }

        [Fact]
        public void FloatsHaveNoCanonicalFormButTheirBitsDo()
        {
            var doc = FabJson.AnalyserDocument("{\"x\":0.5}");
            Assert.Throws<System.InvalidOperationException>(() => FabCj1.Octets(doc));
            Assert.Equal("3f000000", FabBits.F32(0.5f));
            Assert.Equal(3, FabJson.Profondeur(Encoding.ASCII.GetBytes("[{\"a\":[\"]]\"]}]"), 0, 14));
        }
    }
}
