using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2AjustementScreenVueTests
    {
        // With no accessory on the creature there is nothing to name and nothing to confirm.
        [Fact]
        public void SansAccessoireRienNeSeConfirme()
        {
            using (var vue = new VueDUnEcran<UI2AjustementScreen>("UI2AjustementScreen"))
            {
                Assert.Equal("—", vue.Ecran.infoNom.text);
                Assert.Equal("CONFIRM", vue.Ecran.boutonConfirmer.label.text);
                Assert.False(vue.Ecran.boutonConfirmer.GetComponent<Button>().interactable);
            }
        }
    }
}
