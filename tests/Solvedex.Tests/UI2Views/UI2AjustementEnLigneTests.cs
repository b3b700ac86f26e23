using System.IO;
using System.Linq;
using SOLVEDEX.UI2;
using Solvedex.Tests.Backend;
using Solvedex.Tests.OnlineMatch;
using UnityEngine.EventSystems;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    /// <summary>The fine-tuning screen in the GameScene the local game's start fills, the shipped cast mounted, a guest signed in to the backend stand-in.</summary>
    [Collection("Environment")]
    public sealed class UI2AjustementEnLigneTests : BancDuStandIn
    {
        // The Cap of tools/ui2-shop.json, bought and equipped, is worn by the creature on the screen's stage
        // (GameScene's hats give it its piece), so the screen opens adjusting its hats; a step of a line's
        // cursor, confirmed, is saved on the stand-in.
        [Fact]
        public void LeChapeauEquipeSeRegleEtSEnregistre()
        {
            using (new ShippedContentStore())
            using (var scene = new SceneDesVues())
            {
                Lancer(("shop", Path.Combine(HostServerTests.RepositoryRoot(), "tools", "ui2-shop.json")), ("starting-soft", "200"));
                UI2BackendClient client = DemarrerEnInvite();
                UI2Boutique.Article casquette = UI2Stubs.BackendSnapshot.ShopArticles.Single(a => a.repli == "Cap");
                UI2Boutique.VerdictDAchat? achat = null;
                client.AcheterUnArticle(casquette, "achat-0001", v => achat = v);
                TournerJusqua(() => achat.HasValue);
                UI2Cosmetiques.VerdictDEquipement? equipement = null;
                UI2Cosmetiques.DemanderLEquipementDeduit("Violo", casquette.reference, v => equipement = v);
                TournerJusqua(() => equipement.HasValue && !client.OperationEnCours);
                Assert.True(equipement.Value.reussi, equipement.Value.raison);

                Assert.True(UI2Bootstrap.Install(scene.Manager));
                UI2AjustementScreen.DemanderLEmplacement("Violo", "hats", true);
                Assert.True(UI2Menus.Open(UI2AjustementScreen.CatalogName));
                var ecran = (UI2AjustementScreen)UI2Menus.Get(UI2AjustementScreen.CatalogName);
                BancDesVues.TournerEnTempsReel(() => ecran.EtatCourant == UI2AjustementScreen.Etat.Reglage);
                Assert.Equal(UI2AjustementScreen.Etat.Reglage, ecran.EtatCourant);
                Assert.Equal("hats", ecran.EmplacementCourant);

                ecran.lignes[0].curseur.OnMove(new AxisEventData(null) { moveDir = MoveDirection.Right });
                ecran.Confirmer();
                TournerJusqua(() => backend.Served.Contains("PUT /me/creatures/violo/cosmetic-placements 200"));
                Assert.Contains("violo/hats", backend.Accounts.Values.Single().Placements.Keys);
            }
        }
    }
}
