using System.Reflection;
using SOLVEDEX.UI2;
using UnityEngine;
using Xunit;
using Destination = SOLVEDEX.UI2.UI2TokenInfoModal.DestinationDObtention;

namespace Solvedex.Tests.UI2
{
    [Collection("Environment")]
    public sealed class UI2ParcoursDeMenusTests : System.IDisposable
    {
        public UI2ParcoursDeMenusTests()
        {
            UI2FileDesMoments.ResetForTests();
            UI2MatchmadeHandoff.Vider();
            UI2MatchmadeHandoff.TryPrendreLAbandon(out _);
            UI2Recus.ResetForTests();
        }

        public void Dispose()
        {
            OnlineMatchIdentity.Clear("test");
            UI2Recus.ResetForTests();
            UI2FileDesMoments.ResetForTests();
            UI2MatchmadeHandoff.Vider();
            UI2MatchmadeHandoff.TryPrendreLAbandon(out _);
        }

        private static UI2Moment Moment(UI2GenreDeMoment genre, UI2SourceDuMoment source, string objet, int rarete = 0)
            => new UI2Moment { genre = genre, source = source, objet = objet, rarete = rarete };

        // The reward reveal shows the match's rewards first and achievements last, each moment once:
        // neither a shown moment nor one dropped on closing comes back.
        [Fact]
        public void LesMomentsSeMontrentDansLeurOrdreEtUneSeuleFois()
        {
            Assert.True(UI2FileDesMoments.Ajouter(Moment(UI2GenreDeMoment.Succes, UI2SourceDuMoment.Partie, "premier-ko")));
            Assert.True(UI2FileDesMoments.Ajouter(Moment(UI2GenreDeMoment.ObjetPorte, UI2SourceDuMoment.Boutique, "hat_cap")));
            Assert.True(UI2FileDesMoments.Ajouter(Moment(UI2GenreDeMoment.ObjetPorte, UI2SourceDuMoment.Partie, "glasses_snorkel")));
            Assert.False(UI2FileDesMoments.Ajouter(Moment(UI2GenreDeMoment.ObjetPorte, UI2SourceDuMoment.Partie, "glasses_snorkel", 3)));
            Assert.True(UI2FileDesMoments.PeutSOuvrir(false, false));
            Assert.False(UI2FileDesMoments.PeutSOuvrir(true, false));
            Assert.False(UI2FileDesMoments.PeutSOuvrir(false, true));

            Assert.True(UI2FileDesMoments.Prendre(out UI2Moment premier));
            Assert.Equal("glasses_snorkel", premier.objet);
            Assert.Equal("hat_cap", UI2FileDesMoments.A(0).objet);
            Assert.Equal("premier-ko", UI2FileDesMoments.A(1).objet);

            UI2FileDesMoments.Fermer();
            Assert.False(UI2FileDesMoments.PeutSOuvrir(false, false));
            Assert.False(UI2FileDesMoments.Ajouter(premier));
            Assert.False(UI2FileDesMoments.Ajouter(Moment(UI2GenreDeMoment.ObjetPorte, UI2SourceDuMoment.Boutique, "hat_cap")));
            Assert.True(UI2FileDesMoments.Ajouter(Moment(UI2GenreDeMoment.ObjetPorte, UI2SourceDuMoment.Passe, "hat_cap")));
        }

        // The reward reveal puts the rarer of two moments first.
        [Fact]
        public void LePlusRareDeDeuxMomentsPasseDevant()
        {
            Assert.True(UI2FileDesMoments.Ajouter(Moment(UI2GenreDeMoment.ObjetPorte, UI2SourceDuMoment.Partie, "hat_cap", 1)));
            Assert.True(UI2FileDesMoments.Ajouter(Moment(UI2GenreDeMoment.ObjetPorte, UI2SourceDuMoment.Partie, "glasses_snorkel", 3)));

            UI2FileDesMoments.MettreLesPlusRaresEnPlein(2);

            Assert.Equal("glasses_snorkel", UI2FileDesMoments.A(0).objet);
            Assert.Equal("hat_cap", UI2FileDesMoments.A(1).objet);
        }

        // Where the token sheet sends the player: an account to verify first, then a shop that sells
        // tokens, then the pass; an unreachable first choice sends nowhere rather than further down.
        [Theory]
        [InlineData(true, true, true, true, true, Destination.Compte)]
        [InlineData(true, false, true, true, true, Destination.Aucune)]
        [InlineData(false, true, true, true, true, Destination.Boutique)]
        [InlineData(false, true, true, false, true, Destination.Aucune)]
        [InlineData(false, true, false, true, true, Destination.Passe)]
        [InlineData(false, true, false, true, false, Destination.Aucune)]
        public void LaFicheDesJetonsMeneAuPremierChoixJoignable(bool aVerifier, bool compte, bool vend, bool boutique, bool passe, Destination attendue)
        {
            Assert.Equal(attendue, UI2TokenInfoModal.Destination(aVerifier, compte, vend, boutique, passe));
        }

        // The matchmade relay hands the queue's connection to the match launch once; the queue
        // conversation may close only once the match start was received for a served match.
        [Fact]
        public void LeRelaisDeFilePasseLaChargeUneSeuleFois()
        {
            UI2MatchmadeHandoff.Deposer(new UI2MatchmadeHandoff.Charge("ABCD", "127.0.0.1", 7777, "billet", null));
            Assert.True(UI2MatchmadeHandoff.EnAttente);
            UI2MatchmadeHandoff.MarquerConnexionEngagee("ABCD");
            Assert.False(UI2MatchmadeHandoff.LaConversationDeFilePeutSeFermer(true));
            UI2MatchmadeHandoff.MarquerMatchStartRecu("ABCD");
            Assert.False(UI2MatchmadeHandoff.LaConversationDeFilePeutSeFermer(false));
            Assert.True(UI2MatchmadeHandoff.LaConversationDeFilePeutSeFermer(true));

            Assert.True(UI2MatchmadeHandoff.TryPrendre(out UI2MatchmadeHandoff.Charge charge));
            Assert.Equal(7777, charge.Port);
            Assert.False(UI2MatchmadeHandoff.TryPrendre(out _));

            UI2MatchmadeHandoff.Deposer(new UI2MatchmadeHandoff.Charge("EFGH", "127.0.0.1", 7778, "billet", null));
            Assert.False(UI2MatchmadeHandoff.LaConversationDeFilePeutSeFermer(true));
            UI2MatchmadeHandoff.DemanderLAbandon(null);
            Assert.False(UI2MatchmadeHandoff.TryPrendre(out _));
            Assert.True(UI2MatchmadeHandoff.TryPrendreLAbandon(out string cause));
            Assert.Equal("file", cause);
            Assert.False(UI2MatchmadeHandoff.TryPrendreLAbandon(out _));
        }

        // The end-of-match receipt belongs to the match identity the network publishes (the load
        // hook subscribes once, even when run again): a rematch drops the previous match's receipt.
        [Fact]
        public void LeRecuDeLaPartieSuitLIdentiteDuMatchPubliee()
        {
            var accroche = typeof(UI2Recus).GetMethod("SAbonnerALIdentiteDuReseau", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.NotNull(accroche.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>());
            accroche.Invoke(null, null);
            accroche.Invoke(null, null);
            const string Base = "mth_0123456789abcdef0123456789abcdef";

            OnlineMatchIdentity.PublishAtMatchEnd(Base, 0);
            Assert.Equal(Base, UI2Recus.MatchIdDeLaPartie);
            UI2Recus.PublierLeRecuDeLaPartie(" " + Base + " ", new UI2Recus.Recu { servi = true, placement = 1, participants = 6 });
            Assert.True(UI2Recus.TryRecuDeLaPartie(out UI2Recus.Recu recu));
            Assert.Equal(1, recu.placement);

            OnlineMatchIdentity.PublishAtMatchEnd(Base, 0);
            Assert.True(UI2Recus.TryRecuDeLaPartie(out _));
            OnlineMatchIdentity.PublishAtMatchEnd(Base, 1);
            Assert.Equal(Base + "#2", UI2Recus.MatchIdDeLaPartie);
            Assert.False(UI2Recus.TryRecuDeLaPartie(out _));
            UI2Recus.PublierLeRecuDeLaPartie(Base, new UI2Recus.Recu { servi = true });
            Assert.False(UI2Recus.TryRecuDeLaPartie(out _));
        }
    }
}
