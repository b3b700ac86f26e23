using SOLVEDEX.Net.Skeleton;
using Unity.Collections;
using Xunit;

namespace Solvedex.Tests.Emotes
{
    public sealed class EmoteWireV29Tests
    {
        [Fact]
        public void LaDiffusionSeRelitChezLeClientLaDemandeTropLongueEstRefuseeEtLaCadenceTient()
        {
            string refus = null;
            byte[] diffusion = EmoteWireV29.EncoderLaDiffusion(3, 0x01020304u, "emote_gg", ref refus);
            Assert.Equal(EmoteWireV29.DiffusionMessageType, diffusion[0]);

            // The client's dispatcher has read the type byte; the rest must fit in 70 bytes.
            var reader = Lecteur(diffusion);
            Assert.Equal(EmoteWireV29.DiffusionMessageType, reader.ReadByte());
            byte[] reste = null;
            Assert.True(EmoteWireV29.TryLireLeReste(ref reader, 70, ref reste));
            Assert.True(EmoteWireV29.TryDecodePlayedPayload(reste, 0, reste.Length, 4,
                out int siege, out uint tick, out string cle, out _));
            Assert.Equal((3, 0x01020304u, "emote_gg"), (siege, tick, cle));
            // A seat beyond the match's actors is refused.
            Assert.False(EmoteWireV29.TryDecodePlayedPayload(reste, 0, reste.Length, 3, out _, out _, out _, out _));

            byte[] demande = EmoteWireV29.EncoderLaDemande(7);
            var serveur = Lecteur(new byte[] { demande[0], demande[1], 0, 0 });
            serveur.ReadByte();
            byte[] corps = null;
            Assert.False(EmoteWireV29.TryLireLeReste(ref serveur, 2, ref corps));
            Assert.Null(EmoteWireV29.EncoderLaDemande(8));

            // The judge's cadence: 3 s between two emotes, at most three in 10 s.
            var cadence = new EmoteCadenceV29();
            cadence.Enregistrer(100d);
            Assert.Equal("cadence-ecart", cadence.Juger(102.9d));
            cadence.Enregistrer(103d);
            cadence.Enregistrer(106d);
            Assert.Equal("cadence-plafond", cadence.Juger(109.5d));
            Assert.Null(cadence.Juger(110d));
        }

        private static DataStreamReader Lecteur(byte[] octets)
        {
            var tableau = new NativeArray<byte>(octets.Length, Allocator.Temp);
            NativeArray<byte>.Copy(octets, 0, tableau, 0, octets.Length);
            return new DataStreamReader(tableau);
        }
    }
}
