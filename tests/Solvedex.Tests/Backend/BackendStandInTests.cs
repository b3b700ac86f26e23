using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLVEDEX.UI2;
using Xunit;

namespace Solvedex.Tests.Backend
{
    /// <summary>The game's backend client against the backend stand-in: sign-in, token rotation, friends, the shop.</summary>
    [Collection("Environment")]
    public sealed class BackendStandInTests : BancDuStandIn
    {
        // A first start signs in as a new guest and keeps its device token; the next start of the
        // game on the same data folder comes back to the same account.
        [Fact]
        public void LInviteRevientSurLeMemeCompteAuDemarrageSuivant()
        {
            Lancer();
            UI2BackendClient client = DemarrerEnInvite();
            string compte = UI2Stubs.BackendSnapshot.AccountId;
            Assert.True(client.SessionVivante);
            Assert.Equal(36, compte.Length);
            Assert.Equal(compte, UI2CompteAppareil.CompteDeLIdentiteInvitee);
            Arreter();

            Assert.True(DemarrerEnInvite().SessionVivante);
            Assert.Equal(compte, UI2Stubs.BackendSnapshot.AccountId);
            Assert.Single(backend.Accounts);
        }

        // An access token past its life is refused with 401; the client rotates its pair once and
        // replays the rename, which lands and is read back.
        [Fact]
        public void UnRenommageApresUnJetonPerimeTourneLaPaireEtAboutit()
        {
            Lancer(("access-token-seconds", "1"));
            UI2BackendClient client = DemarrerEnInvite();
            System.Threading.Thread.Sleep(1500);

            UI2Profil.VerdictDeRenommage? verdict = null;
            client.ChangerLePseudo("Lea Nova", "renommage-0001", v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            Assert.True(verdict.Value.reussi, verdict.Value.raison);
            Assert.Equal("Lea Nova", UI2Stubs.BackendSnapshot.DisplayName);
            Assert.Equal("Lea Nova", backend.Accounts.Values.Single().DisplayName);
        }

        // Another player asks for this account by its handle: the realtime channel nudges it, the
        // incoming requests are re-read and the accepted request makes both friends.
        [Fact]
        public void UneDemandeDAmitieArriveParLeCanalEtSAccepte()
        {
            Lancer();
            UI2Amis.ResetLesGestesForTests();
            UI2BackendClient client = DemarrerEnInvite();
            UI2BattementSocial.Attach(hote);
            UI2CanalTempsReel.Attach(hote);
            UI2VerdictSocial? droit = null;
            client.LireLeDroitDAmitie(v => droit = v);
            TournerJusqua(() => droit.HasValue && UI2CanalTempsReel.CouvreLeSujet("friends"));
            Assert.True(UI2CanalTempsReel.CouvreLeSujet("friends"));
            string handle = UI2MonIdentifiant.Handle;

            (int _, JObject autre) = Appeler("POST", "/auth/guest", null, new { });
            string jeton = (string)autre["access_token"];
            (int statut, JObject demande) = Appeler("PUT", "/me/friends/requests/by-handle/" + Uri.EscapeDataString(handle), jeton, new { });
            Assert.Equal((201, "pending"), (statut, (string)demande["status"]));

            TournerJusqua(() => UI2Amis.Entrantes.Count > 0);
            UI2Amis.Demande recue = Assert.Single(UI2Amis.Entrantes);
            Assert.Equal((string)autre["account_id"], recue.solvedexId);

            UI2VerdictSocial? verdict = null;
            client.AccepterUneDemandeDAmitie(recue.requestId, v => verdict = v);
            TournerJusqua(() => verdict.HasValue);
            Assert.True(verdict.Value.Reussi, verdict.Value.Raison);
            (int _, JObject amis) = Appeler("GET", "/me/friends", jeton);
            Assert.Equal(UI2Stubs.BackendSnapshot.AccountId, (string)amis["items"][0]["solvedex_id"]);
        }

        // A friend request to a handle nobody holds is refused as the game reads an unknown handle.
        [Fact]
        public void UneDemandeAUnPseudoQuePersonneNePorteEstRefuseeCommePseudoInconnu()
        {
            Lancer();
            UI2Amis.ResetLesGestesForTests();
            UI2BackendClient client = DemarrerEnInvite();
            UI2VerdictSocial? droit = null;
            client.LireLeDroitDAmitie(v => droit = v);
            TournerJusqua(() => droit.HasValue);

            UI2VerdictSocial? verdict = null;
            client.DemanderUnAmiParHandle("Ghost#0000", v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            Assert.Contains("PUT /me/friends/requests/by-handle/Ghost%230000 404", backend.Served);
            Assert.Equal(UI2Amis.RaisonHandleIntrouvable, UI2Amis.RaisonDuRefusParHandle(verdict.Value.Raison));
        }

        // A presence beat records the state the server kept, so the same state waits for the served cadence.
        [Fact]
        public void UnBattementDePresenceNoteLEtatGardeParLeServeur()
        {
            Lancer();
            UI2BackendClient client = DemarrerEnInvite();

            UI2VerdictSocial? verdict = null;
            client.BattreLaPresence(UI2Presence.EtatSalon, "", true, v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            Assert.True(verdict.Value.Reussi, verdict.Value.Raison);
            Assert.Equal(UI2Presence.EtatSalon, UI2Presence.Etat);
            Assert.False(UI2Presence.DoitBattreMaintenant(UnityEngine.Time.realtimeSinceStartupAsDouble, UI2Presence.EtatSalon, ""));
        }

        // With a starting balance, a new account pays the hat from it: the hat is owned and the balance lowered.
        [Fact]
        public void UnAchatEstPayeDuSoldeDeDepart()
        {
            LancerAvecUnChapeau(("starting-soft", "500"));
            UI2BackendClient client = DemarrerEnInvite();
            UI2Boutique.Article article = Assert.Single(UI2Stubs.BackendSnapshot.ShopArticles);

            UI2Boutique.VerdictDAchat? verdict = null;
            client.AcheterUnArticle(article, "achat-0001", v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            Assert.True(verdict.Value.reussi, verdict.Value.raison);
            SolvedexBackend.Account compte = backend.Accounts.Values.Single();
            Assert.Contains("Wizard", compte.Owned.Keys);
            Assert.Equal((200, 0), (compte.Soft, compte.Premium));
        }

        // The Cap of tools/ui2-shop.json, bought, is equipped as its moment does it: by the id the game
        // names it by to the server, which is the id the shop sold.
        [Fact]
        public void UnArticleAcheteSEquipeDepuisSonMoment()
        {
            Lancer(("shop", System.IO.Path.Combine(Solvedex.Tests.OnlineMatch.HostServerTests.RepositoryRoot(), "tools", "ui2-shop.json")), ("starting-soft", "200"));
            UI2BackendClient client = DemarrerEnInvite();
            UI2Boutique.Article casquette = UI2Stubs.BackendSnapshot.ShopArticles.Single(a => a.repli == "Cap");

            UI2Boutique.VerdictDAchat? achat = null;
            client.AcheterUnArticle(casquette, "achat-0001", v => achat = v);
            TournerJusqua(() => achat.HasValue);
            Assert.True(achat.Value.reussi, achat.Value.raison);

            UI2Cosmetiques.VerdictDEquipement? equipement = null;
            UI2Cosmetiques.DemanderLEquipementDeduit("Violo", casquette.reference, v => equipement = v);
            TournerJusqua(() => equipement.HasValue);
            Assert.True(equipement.Value.reussi, equipement.Value.raison);
            Assert.Contains("POST /me/cosmetics/BaseballCapBlue/equip 200", backend.Served);
        }

        // A purchase the wallet cannot pay is refused with its reason and takes nothing.
        [Fact]
        public void UnAchatQueLePortefeuilleNePaiePasEstRefuse()
        {
            LancerAvecUnChapeau();
            UI2BackendClient client = DemarrerEnInvite();
            UI2Boutique.Article article = Assert.Single(UI2Stubs.BackendSnapshot.ShopArticles);

            UI2Boutique.VerdictDAchat? verdict = null;
            client.AcheterUnArticle(article, "achat-0001", v => verdict = v);
            TournerJusqua(() => verdict.HasValue);

            Assert.False(verdict.Value.reussi);
            Assert.Equal("insufficient_funds", verdict.Value.raison);
            Assert.Empty(backend.Accounts.Values.Single().Owned);
        }
    }
}
