using System;
using System.IO;
using Refonte.Hermes;
using Xunit;

namespace Solvedex.Tests.Cosmetics
{
    public class CosmeticPackageRegleTests : IDisposable
    {
        readonly string dossier = Path.Combine(Path.GetTempPath(), "t5-paquet-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(dossier)) Directory.Delete(dossier, true); }

        [Fact]
        public void AReadyHatPackageIsMountedFromItsRuntimeGlbUnderTheFolderSeal()
        {
            PaquetCosmetique.Ecrire(dossier);
            var rapport = CosmeticPackageRegle.Valider(dossier, "hats", "bob");
            Assert.Equal(("bob", "hats", "hat", 0.15f), (rapport.PieceId, rapport.Slot, rapport.PieceType, rapport.RayonDeclare));
            Assert.Equal(Path.Combine(dossier, "piece.runtime.glb"), rapport.CheminDuGlbDeMontage);
            Assert.Equal(HermesRuntimeCompilerCore.ComputeDistributionHash(dossier), rapport.SceauDuDossier);
            Assert.True(CosmeticPackageRegle.TryValider(dossier, null, null, rapport.SceauDuDossier, out _, out var refus));
            Assert.Null(refus);
        }

        [Theory]
        [InlineData("extra-file", CosmeticPackageCode.PACKAGE_LAYOUT)]
        [InlineData("draft", CosmeticPackageCode.PACKAGE_NOT_READY)]
        [InlineData("other-slot", CosmeticPackageCode.SLOT_MISMATCH)]
        [InlineData("portrait-changed", CosmeticPackageCode.INVENTORY_MISMATCH)]
        [InlineData("draco", CosmeticPackageCode.GLB_UNSAFE)]
        [InlineData("external-buffer", CosmeticPackageCode.GLB_UNSAFE)]
        [InlineData("fit-extra-field", CosmeticPackageCode.FIT_FIELD_UNKNOWN)]
        [InlineData("hat-with-lens", CosmeticPackageCode.FIT_DOMAIN)]
        [InlineData("fit-slug", CosmeticPackageCode.PIECE_ID_MISMATCH)]
        [InlineData("seal", CosmeticPackageCode.DIGEST_MISMATCH)]
        public void EachBrokenRuleIsRefusedWithItsCode(string defaut, CosmeticPackageCode code)
        {
            switch (defaut)
            {
                case "draft": PaquetCosmetique.Ecrire(dossier, manifeste: m => m["status"] = "draft"); break;
                case "other-slot": PaquetCosmetique.Ecrire(dossier, manifeste: m => m["slot"] = "glasses"); break;
                case "draco": PaquetCosmetique.Ecrire(dossier, "{\"asset\":{},\"extensionsUsed\":[\"KHR_draco_mesh_compression\"]}"); break;
                case "external-buffer": PaquetCosmetique.Ecrire(dossier, "{\"asset\":{},\"buffers\":[{\"byteLength\":4,\"uri\":\"b.bin\"}]}"); break;
                case "fit-extra-field": PaquetCosmetique.Ecrire(dossier, fit: f => f["couleur"] = "rouge"); break;
                case "hat-with-lens": PaquetCosmetique.Ecrire(dossier, fit: f => f["lens_side"] = "centre"); break;
                case "fit-slug": PaquetCosmetique.Ecrire(dossier, fit: f => f["slug"] = "bobette"); break;
                default: PaquetCosmetique.Ecrire(dossier); break;
            }
            if (defaut == "extra-file") File.WriteAllText(Path.Combine(dossier, ".DS_Store"), "");
            if (defaut == "portrait-changed") File.WriteAllBytes(Path.Combine(dossier, "portrait.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1 });
            var sceau = defaut == "seal" ? new string('0', 64) : null;

            Assert.False(CosmeticPackageRegle.TryValider(dossier, null, null, sceau, out var rapport, out var refus));
            Assert.Null(rapport);
            Assert.Equal(code, refus.Code);
        }
    }
}
