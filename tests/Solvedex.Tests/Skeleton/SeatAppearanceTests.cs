using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SOLVEDEX.Net.Attestation;
using SOLVEDEX.Net.Skeleton;
using Xunit;

namespace Solvedex.Tests.Skeleton
{
    public class SeatAppearanceTests
    {
        const string MatchId = "mth_0123456789abcdef0123456789abcdef";
        const string Alice = "solvedex_0000000000000000000000000000000a";
        const string Bob = "solvedex_0000000000000000000000000000000b";
        static readonly string Sha = new string('c', 64);

        sealed class FakeTransport : ISeatAppearanceTransportV27
        {
            public Uri Target;
            public byte[] Body;
            public SeatAppearanceHttpReponseV27 Reply;

            public Task<SeatAppearanceHttpReponseV27> PosterAsync(Uri cible, byte[] corps, TimeSpan delai, int plafondOctets)
            {
                Target = cible;
                Body = corps;
                return Task.FromResult(Reply);
            }
        }

        static HostedAttestationEnvironment Armed()
        {
            return HostedReporterTests.Armed();
        }

        static PlayableOnlineCustomGameSnapshot TwoSeats()
        {
            return new PlayableOnlineCustomGameSnapshot(4, 1, 5, new[] { 0, 2, -1, -1, -1, -1 }, new int[6],
                3, 3, 0, 0, new int[6], 3, false);
        }

        static byte[] Reply(string json)
        {
            return Encoding.UTF8.GetBytes(json);
        }

        [Fact]
        public void CustomLaunchFetchesSignedAppearancesAndPublishesTheVerifiedSeats()
        {
            var participants = PlayableOnlineParticipantRoster.Freeze(new[] { Alice, Bob }, 2, false);
            var demande = CustomSeatAppearanceDemandeV29.Depuis(MatchId, 1, TwoSeats(), participants,
                new[] { "fano", "duetto", "vik", "luma" }, out string inertie, out string laisses);
            Assert.Null(inertie);
            Assert.Null(laisses);
            Assert.Equal(2, demande.Count);

            var transport = new FakeTransport
            {
                Reply = new SeatAppearanceHttpReponseV27
                {
                    Statut = 200,
                    Corps = Reply("{\"seats\":[" +
                        "{\"seat\":0,\"account_id\":\"" + Alice + "\",\"creature_id\":\"fano\",\"revision\":3," +
                        "\"slots\":[{\"kind\":\"generated\",\"id\":\"hat-1\",\"sha256\":\"" + Sha + "\"},{\"kind\":\"catalog\",\"id\":\"glasses-2\"},null]," +
                        "\"rewards\":{\"aura\":\"ember\",\"emotes\":[\"wave\",null,\"gg\"]}}," +
                        "{\"seat\":1,\"account_id\":\"" + Alice + "\",\"creature_id\":\"vik\",\"revision\":1,\"slots\":null}]}"),
                },
            };
            var recuperation = SeatAppearanceSalonRecuperationV29.Demarrer(demande, Armed(), 10.0, transport);
            for (int pump = 0; pump < 1000 && !recuperation.Tranchee; pump++)
            {
                System.Threading.Thread.Sleep(5);
                recuperation.Avancer(10.01);
            }

            Assert.Equal(EtatDeRecuperationV27.Servie, recuperation.Etat);
            Assert.Equal("/server/custom-match-appearances", recuperation.Verification == null ? null : transport.Target.AbsolutePath);
            JObject body = JObject.Parse(Encoding.UTF8.GetString(transport.Body));
            Assert.Equal(2, ((JArray)body["seats"]).Count);
            Assert.Equal("hmac-sha256-v2", (string)body["attestation"]["version"]);

            SeatAppearanceVerificationV27 verification = recuperation.Verification;
            Assert.Equal(1, verification.Verifiees);
            Assert.Equal("compte-divergent", verification.Refus[1]);
            SeatAppearanceV27 seat0 = verification.Apparences[0];
            Assert.Equal(3u, seat0.Revision);
            Assert.True(seat0.Emplacement(0).EstGenere);
            Assert.Equal("glasses-2", seat0.VueV26(out string degrade).Glasses);
            Assert.Equal("piece-generee-hors-vue-v26:hat", degrade);

            OnlineSeatApparences.PublierDepuisLeBackend(verification.Apparences);
            OnlineSeatRecompenses.PublierDepuisLeBackend(verification.Apparences, verification.Recompenses);
            Assert.Same(seat0, OnlineSeatApparences.Get(0));
            Assert.Equal("ember", OnlineSeatRecompenses.Get(0).Aura);
            Assert.Equal("gg", OnlineSeatRecompenses.Get(0).Emote(2));
            Assert.Null(OnlineSeatRecompenses.Get(1));
            OnlineSeatApparences.PublierDepuisLeBackend(null);
            OnlineSeatRecompenses.PublierDepuisLeBackend(null, null);
            Assert.False(OnlineSeatApparences.IsPublished);
        }

        [Theory]
        [InlineData(true, 200, "{\"seats\":[]}", "transport")]
        [InlineData(false, 503, "{}", "statut-http")]
        [InlineData(false, 200, "not json", "reponse-illisible")]
        [InlineData(false, 200, "{\"other\":1}", "reponse-sans-sieges")]
        public void AFailedFetchFallsBackWithItsReason(bool transportFailed, int status, string json, string motif)
        {
            var transport = new FakeTransport
            {
                Reply = new SeatAppearanceHttpReponseV27 { Transport = transportFailed, Statut = status, Corps = Reply(json) },
            };
            var sieges = new[] { new CustomSeatAppearanceSeat(0, Alice, "fano") };
            var recuperation = SeatAppearanceRecuperationV27.DemarrerLaRequete(Armed(), 1, sieges, 0.0, transport);
            for (int pump = 0; pump < 1000 && !recuperation.Tranchee; pump++)
            {
                System.Threading.Thread.Sleep(5);
                recuperation.Avancer(0.1);
            }
            Assert.Equal(EtatDeRecuperationV27.Repli, recuperation.Etat);
            Assert.Equal(motif, recuperation.Motif);
            Assert.Equal(transportFailed ? 0 : status, recuperation.Statut);
        }

        [Fact]
        public void NothingIsFetchedUnarmedOrWithoutAccounts()
        {
            var participants = PlayableOnlineParticipantRoster.Freeze(new[] { Alice, null }, 2, false);
            var demande = CustomSeatAppearanceDemandeV29.Depuis(MatchId, 1, TwoSeats(), participants,
                new[] { "fano", "duetto", "vik" }, out string inertie, out string laisses);
            Assert.Equal("1", laisses);
            Assert.Equal(1, demande.Count);

            var unarmed = SeatAppearanceSalonRecuperationV29.Demarrer(demande,
                HostedAttestationEnvironment.Load(_ => null), 0.0, new FakeTransport());
            Assert.True(unarmed.Tranchee);
            Assert.Equal(EtatDeRecuperationV27.Inerte, unarmed.Etat);

            var none = CustomSeatAppearanceDemandeV29.Depuis(MatchId, 1, TwoSeats(),
                PlayableOnlineParticipantRoster.CreateUnattestableTotal(2), new[] { "fano" }, out inertie, out laisses);
            Assert.Null(none);
            Assert.Equal("aucun-siege-demandable", inertie);
        }

        [Fact]
        public void AppearanceWireCarriesSeatRevisionAndRawSeal()
        {
            var apparence = new SeatAppearanceV27(2, 0x01020304u, "fano", null, "disc-a", new[]
            {
                new SeatAppearanceSlotV27(SeatAppearanceSlotKind.Generated, "hat-1", Sha),
                SeatAppearanceSlotV27.Vide,
                new SeatAppearanceSlotV27(SeatAppearanceSlotKind.Catalog, "boots-9", null),
            });
            Assert.True(SeatAppearanceWireV27.TryEncode(apparence, out byte[] payload, out string refus), refus);
            // seat, revision, "fano", "", "disc-a", hat (kind, "hat-1", 32-byte seal), glasses (kind), boots (kind, "boots-9")
            Assert.Equal(1 + 4 + 5 + 1 + 7 + (1 + 6 + 32) + 1 + (1 + 8), payload.Length);
            Assert.Equal(new byte[] { 2, 1, 2, 3, 4 }, payload[..5]);
            Assert.Equal(0xcc, payload[1 + 4 + 5 + 1 + 7 + 1 + 6]);
        }

        [Theory]
        [InlineData(6, "fano", "CCCC", "appearance-seat-invalid")]
        [InlineData(0, "fano", "CCCC", "appearance-slot-sha-invalid:hat")]
        [InlineData(0, null, null, "string-too-long:creature")]
        public void AppearanceWireRefusesWhatThePeerCouldNotRead(int seat, string creature, string sha, string expected)
        {
            var apparence = new SeatAppearanceV27(seat, 1u, creature ?? new string('x', 256), null, null, new[]
            {
                new SeatAppearanceSlotV27(SeatAppearanceSlotKind.Generated, "hat-1", sha == null ? Sha : sha.PadRight(64, 'C')),
            });
            Assert.False(SeatAppearanceWireV27.TryEncode(apparence, out byte[] payload, out string refus));
            Assert.Null(payload);
            Assert.Equal(expected, refus);
        }

        [Fact]
        public void SeatNamesCarryOnlyOccupiedSeatsAndRefuseUnnormalizedNames()
        {
            var noms = new[] { "Ada", "Ghost", null, null, null, null };
            var comptes = new[] { Alice, Bob, null, null, null, null };
            Assert.True(CustomSeatNamesWireV27.TryEncode(0b01, noms, comptes, out byte[] payload, out _));
            // occupation, seat 0 (name, account), five free seats carrying two empty strings each
            Assert.Equal(1 + (1 + 3 + 1 + Alice.Length) + 5 * 2, payload.Length);

            noms[0] = " Ada";
            Assert.False(CustomSeatNamesWireV27.TryEncode(0b01, noms, comptes, out _, out string refus));
            Assert.Equal("seat-name-not-normalized:0", refus);
        }
    }
}
