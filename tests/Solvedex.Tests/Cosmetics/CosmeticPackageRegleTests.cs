using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Refonte.Hermes;
using Xunit;

namespace Solvedex.Tests.Cosmetics
{
    public class CosmeticPackageRegleTests : IDisposable
    {
        readonly string dossier = Path.Combine(Path.GetTempPath(), "t5-paquet-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(dossier)) Directory.Delete(dossier, true); }

        static string Sha(byte[] o) => Convert.ToHexString(SHA256.HashData(o)).ToLowerInvariant();

        static byte[] Glb(string json, byte[] bin = null)
        {
            while (json.Length % 4 != 0) json += " ";
            var corps = Encoding.UTF8.GetBytes(json);
            int suite = bin == null ? 0 : 8 + bin.Length;
            var glb = new byte[20 + corps.Length + suite];
            BitConverter.GetBytes(0x46546C67u).CopyTo(glb, 0);
            BitConverter.GetBytes(2u).CopyTo(glb, 4);
            BitConverter.GetBytes((uint)glb.Length).CopyTo(glb, 8);
            BitConverter.GetBytes((uint)corps.Length).CopyTo(glb, 12);
            BitConverter.GetBytes(0x4E4F534Au).CopyTo(glb, 16);
            corps.CopyTo(glb, 20);
            if (bin == null) return glb;
            BitConverter.GetBytes((uint)bin.Length).CopyTo(glb, 20 + corps.Length);
            BitConverter.GetBytes(0x004E4942u).CopyTo(glb, 24 + corps.Length);
            bin.CopyTo(glb, 28 + corps.Length);
            return glb;
        }

        /// <summary>One triangle: three float positions then three ushort indices, padded to 44 bytes.</summary>
        const string Triangle = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],"
            + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],"
            + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\",\"min\":[0,0,0],\"max\":[0.2,0.1,0.2]},"
            + "{\"bufferView\":1,\"componentType\":5123,\"count\":3,\"type\":\"SCALAR\"}],"
            + "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":6}],"
            + "\"buffers\":[{\"byteLength\":44}]}";

        static byte[] BinDuTriangle()
        {
            var bin = new byte[44];
            float[] p = { 0f, 0f, 0f, 0.2f, 0.1f, 0f, 0f, 0.1f, 0.2f };
            Buffer.BlockCopy(p, 0, bin, 0, 36);
            Buffer.BlockCopy(new ushort[] { 0, 1, 2 }, 0, bin, 36, 6);
            return bin;
        }

        /// <summary>A ready hat package whose inventory, blocks and fit are all bound to the written bytes.</summary>
        void Ecrire(string gltfRuntime = "{\"asset\":{\"version\":\"2.0\"}}", Action<JObject> manifeste = null, Action<JObject> fit = null, byte[] binRuntime = null)
        {
            Directory.CreateDirectory(dossier);
            var source = Glb("{\"asset\":{\"version\":\"2.0\"},\"extensionsUsed\":[\"KHR_materials_specular\"]}");
            var runtime = Glb(gltfRuntime, binRuntime);
            var portrait = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0 };
            var fitJ = new JObject { ["slug"] = "bob", ["piece_type"] = "hat", ["dims"] = new JArray(0.3, 0.2, 0.3), ["natural_radius"] = 0.15,
                ["runtime_glb"] = new JObject { ["file"] = "piece.runtime.glb", ["sha256"] = Sha(runtime), ["source_sha256"] = Sha(source) } };
            fit?.Invoke(fitJ);
            var fitO = Encoding.UTF8.GetBytes(fitJ.ToString());
            var fichiers = new (string nom, byte[] octets, string bloc)[] {
                ("piece.glb", source, "source_glb"), ("piece.runtime.glb", runtime, "runtime_glb"), ("piece_manifest.json", fitO, "fit"), ("portrait.png", portrait, "portrait") };
            var m = new JObject { ["package_type"] = "solvedex-cosmetic-package", ["package_format_version"] = 1, ["fit_version"] = 1, ["schema_version"] = 1,
                ["status"] = "ready", ["slot"] = "hats", ["piece_id"] = "bob", ["piece_type"] = "hat", ["forme"] = "standard", ["verre"] = "opaque",
                ["allowlist"] = new JArray("manifest.json", "piece.glb", "piece.runtime.glb", "piece_manifest.json", "portrait.png"), ["artifacts"] = new JArray() };
            foreach (var f in fichiers)
            {
                File.WriteAllBytes(Path.Combine(dossier, f.nom), f.octets);
                ((JArray)m["artifacts"]).Add(new JObject { ["file"] = f.nom, ["bytes"] = f.octets.Length, ["sha256"] = Sha(f.octets) });
                m[f.bloc] = new JObject { ["file"] = f.nom, ["sha256"] = Sha(f.octets) };
            }
            ((JObject)m["runtime_glb"])["source_sha256"] = Sha(source);
            manifeste?.Invoke(m);
            File.WriteAllText(Path.Combine(dossier, "manifest.json"), m.ToString());
        }

        [Fact]
        public void AReadyHatPackageIsMountedFromItsRuntimeGlbUnderTheFolderSeal()
        {
            Ecrire();
            var rapport = CosmeticPackageRegle.Valider(dossier, "hats", "bob");
            Assert.Equal(("bob", "hats", "hat", 0.15f), (rapport.PieceId, rapport.Slot, rapport.PieceType, rapport.RayonDeclare));
            Assert.Equal(Path.Combine(dossier, "piece.runtime.glb"), rapport.CheminDuGlbDeMontage);
            Assert.Equal(HermesRuntimeCompilerCore.ComputeDistributionHash(dossier), rapport.SceauDuDossier);
            Assert.True(CosmeticPackageRegle.TryValider(dossier, null, null, rapport.SceauDuDossier, out _, out var refus));
            Assert.Null(refus);
        }

        [Fact]
        public async System.Threading.Tasks.Task TheFactoryBuildsTheHatPieceFromTheValidatedRuntimeGlb()
        {
            Ecrire(Triangle, binRuntime: BinDuTriangle());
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
            File.WriteAllBytes(chemin, Glb(parties.Length == 2 ? Triangle.Replace(parties[0], parties[1]) : Triangle, BinDuTriangle()));
            var erreur = Record.Exception(() => HermesGlbPreControle.Verifier(chemin, CosmeticPieceRuntimeFactory.LesBudgetsDuGlb));
            if (refus == null) Assert.Null(erreur);
            else Assert.Contains(refus, Assert.IsType<InvalidOperationException>(erreur).Message);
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
                case "draft": Ecrire(manifeste: m => m["status"] = "draft"); break;
                case "other-slot": Ecrire(manifeste: m => m["slot"] = "glasses"); break;
                case "draco": Ecrire("{\"asset\":{},\"extensionsUsed\":[\"KHR_draco_mesh_compression\"]}"); break;
                case "external-buffer": Ecrire("{\"asset\":{},\"buffers\":[{\"byteLength\":4,\"uri\":\"b.bin\"}]}"); break;
                case "fit-extra-field": Ecrire(fit: f => f["couleur"] = "rouge"); break;
                case "hat-with-lens": Ecrire(fit: f => f["lens_side"] = "centre"); break;
                case "fit-slug": Ecrire(fit: f => f["slug"] = "bobette"); break;
                default: Ecrire(); break;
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
