using System;
using System.IO;
using System.Threading.Tasks;
using Refonte.Hermes;
using Xunit;

namespace Solvedex.Tests.Cosmetics
{
    public class CosmeticPieceRuntimeFactoryTests : IDisposable
    {
        readonly string dossier = Path.Combine(Path.GetTempPath(), "t5-piece-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(dossier)) Directory.Delete(dossier, true); }

        [Fact]
        public async Task TheFactoryBuildsTheHatPieceFromTheValidatedRuntimeGlb()
        {
            PaquetCosmetique.Ecrire(dossier, PaquetCosmetique.Triangle, binRuntime: PaquetCosmetique.BinDuTriangle());
            using var gabarit = await CosmeticPieceRuntimeFactory.CreerAsync(dossier, slotAttendu: "hats");
            Assert.True(gabarit.Ok, gabarit.Raison + "\n" + string.Join("\n", gabarit.Journal));
            Assert.Equal(("bob", "hats", 1), (gabarit.PieceId, gabarit.Slot, gabarit.Triangles));
            Assert.NotNull(gabarit.Piece);

            using var refuse = await CosmeticPieceRuntimeFactory.CreerAsync(dossier, slotAttendu: "shoes");
            Assert.False(refuse.Ok);
            Assert.Equal("SLOT_MISMATCH", refuse.Raison);
        }

        [Theory]
        [InlineData("", null)]
        [InlineData("\"buffers\":[{\"byteLength\":44}]|\"buffers\":[{\"byteLength\":44,\"uri\":\"piece.bin\"}]", "URI externe interdite")]
        [InlineData("\"buffers\":[{\"byteLength\":44}]|\"buffers\":[{\"byteLength\":48}]", "pour un chunk binaire de 44")]
        [InlineData("\"count\":3,\"type\":\"VEC3\"|\"count\":4,\"type\":\"VEC3\"", "accessor sort de son bufferView")]
        [InlineData("\"count\":3,\"type\":\"VEC3\"|\"count\":0,\"type\":\"VEC3\"", "accessor.count hors budget")]
        [InlineData("\"indices\":1}|\"indices\":1,\"extensions\":{\"KHR_draco_mesh_compression\":{\"bufferView\":0}}}", "compression sans budget")]
        public void ThePreCheckRefusesAGlbBeyondWhatItsBytesAndBudgetsHold(string remplacement, string refus)
        {
            Directory.CreateDirectory(dossier);
            var parties = remplacement.Split('|');
            var chemin = Path.Combine(dossier, "piece.runtime.glb");
            File.WriteAllBytes(chemin, PaquetCosmetique.Glb(parties.Length == 2 ? PaquetCosmetique.Triangle.Replace(parties[0], parties[1]) : PaquetCosmetique.Triangle, PaquetCosmetique.BinDuTriangle()));
            var erreur = Record.Exception(() => HermesGlbPreControle.Verifier(chemin, CosmeticPieceRuntimeFactory.LesBudgetsDuGlb));
            if (refus == null) Assert.Null(erreur);
            else Assert.Contains(refus, Assert.IsType<InvalidOperationException>(erreur).Message);
        }
    }
}
