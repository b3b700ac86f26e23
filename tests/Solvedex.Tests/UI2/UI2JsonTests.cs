using System.Collections.Generic;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.UI2
{
    public sealed class UI2JsonTests
    {
        [Fact]
        public void LitUnManifesteEtRefuseUnDocumentMalForme()
        {
            var problemes = new List<string>();
            var corps = UI2Json.ParseObject(
                "{\"Bouton\":{\"file\":\"b\\u00e9.png\",\"taille_finale\":[64,32.5],\"teintable\":true,\"note\":null}}", problemes);
            var bouton = (Dictionary<string, object>)corps["Bouton"];
            Assert.Equal("bé.png", bouton["file"]);
            Assert.Equal(new List<object> { 64d, 32.5d }, bouton["taille_finale"]);
            Assert.Equal(true, bouton["teintable"]);
            Assert.Null(bouton["note"]);
            Assert.Empty(problemes);

            Assert.Null(UI2Json.ParseObject("{\"a\":1,}", problemes));
            Assert.Null(UI2Json.ParseObject("[1,2]", problemes));
            Assert.Equal(2, problemes.Count);
        }
    }
}
