using System.Collections.Generic;
using System.Linq;
using SOLVEDEX.UI2;
using UnityEngine.UI;
using Xunit;

namespace Solvedex.Tests.UI2Views
{
    [Collection("Environment")]
    public sealed class UI2SocialScreenVueTests : System.IDisposable
    {
        private readonly BancDesVues banc = new BancDesVues();

        public void Dispose()
        {
            banc.Dispose();
            UI2Amis.ResetForTests();
            UI2Capabilities.ResetForTests();
        }

        // Each tab holds its own rows: the served friend's row sits in the Friends tab and hides with it; a
        // received request's row is born in the Requests tab, whose rail entry leads right to the request's
        // Accept, and Accept and Decline lead to each other.
        [Fact]
        public void ChaqueOngletTientSesRangees()
        {
            UI2Amis.ResetForTests();
            UI2Amis.PoserLaListe(new[] { new UI2Amis.Ami { solvedexId = "solvedex_0123456789abcdef0123456789a", displayName = "Lea", handle = "Lea#0042" } }, 1, 100, 0f);
            UI2Amis.PoserLesDemandes(new[] { new UI2Amis.Demande { requestId = "frq_1", solvedexId = "solvedex_0123456789abcdef0123456789b", displayName = "Max", handle = "Max#0007" } }, false);
            var social = banc.Installer<UI2SocialScreen>(UI2SocialScreen.CatalogName);
            Assert.True(UI2Menus.Open(UI2SocialScreen.CatalogName));
            banc.Tourner();

            UI2AmiLigne ami = social.vueAmis.GetComponentsInChildren<UI2AmiLigne>().Single();
            Assert.Contains("Lea", ami.pseudo.text);

            social.Aller(UI2SocialScreen.OngletDemandes);
            banc.Tourner();

            Assert.False(ami.gameObject.activeInHierarchy);
            UI2AmiLigne demande = social.vueDemandes.GetComponentsInChildren<UI2AmiLigne>().Single();
            Assert.Contains("Max", demande.pseudo.text);
            Selectable accepter = demande.boutonAccepter.GetComponent<Selectable>();
            Selectable refuser = demande.boutonRefuser.GetComponent<Selectable>();
            Assert.Same(accepter, social.ongletDemandes.GetComponent<Selectable>().FindSelectableOnRight());
            Assert.Same(refuser, accepter.FindSelectableOnRight());
            Assert.Same(accepter, refuser.FindSelectableOnLeft());
            Assert.Empty(banc.Erreurs);
        }

        // From the rail, right reaches a friend's row itself (its A inspects the friend), then right along the
        // row its lobby gesture (Join, in the place of Invite) and its menu button, whose A opens the row's menu
        // on Message.
        [Fact]
        public void LeRailMeneALaLigneDUnAmiPuisASesGestes()
        {
            UI2Capabilities.SetSource(new Dictionary<string, bool> { ["social_friends"] = true, ["dm"] = true });
            UI2Amis.ResetForTests();
            UI2Amis.PoserLaListe(new[] { new UI2Amis.Ami { solvedexId = "solvedex_0123456789abcdef0123456789a", displayName = "Lea", handle = "Lea#0042", dmRoom = "dm_lea",
                presence = new UI2Presence.PresenceDAmi { online = true, joinable = true, lobbyCode = "ABCD" } } }, 1, 100, 0f);
            var social = banc.Installer<UI2SocialScreen>(UI2SocialScreen.CatalogName);
            Assert.True(UI2Menus.Open(UI2SocialScreen.CatalogName));
            banc.Tourner();

            UI2AmiLigne ami = social.vueAmis.GetComponentsInChildren<UI2AmiLigne>().Single();
            Selectable ligne = social.ongletAmis.GetComponent<Selectable>().FindSelectableOnRight();
            Assert.Same(ami.boutonLigne.gameObject, ligne.gameObject);
            Assert.Same(ami.boutonRejoindre.gameObject, ligne.FindSelectableOnRight().gameObject);
            var menu = (Button)ligne.FindSelectableOnRight().FindSelectableOnRight();
            Assert.Same(ami.boutonMenu.gameObject, menu.gameObject);
            menu.onClick.Invoke();
            Assert.True(social.menuDeLigne.EstOuvert);
            Assert.Same(social.menuDeLigne.boutonMessage.GetComponent<Selectable>(), social.menuDeLigne.Items()[0]);
            Assert.Empty(banc.Erreurs);
        }
    }
}
