using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Solvedex.Tests.Cosmetics
{
    /// <summary>A cosmetic distribution package on disk and the GLB bytes it carries.</summary>
    internal static class PaquetCosmetique
    {
        internal static string Sha(byte[] o) => Convert.ToHexString(SHA256.HashData(o)).ToLowerInvariant();

        internal static byte[] Glb(string json, byte[] bin = null)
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
        internal const string Triangle = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}],"
            + "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0},\"indices\":1}]}],"
            + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\",\"min\":[0,0,0],\"max\":[0.2,0.1,0.2]},"
            + "{\"bufferView\":1,\"componentType\":5123,\"count\":3,\"type\":\"SCALAR\"}],"
            + "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":6}],"
            + "\"buffers\":[{\"byteLength\":44}]}";

        internal static byte[] BinDuTriangle()
        {
            var bin = new byte[44];
            float[] p = { 0f, 0f, 0f, 0.2f, 0.1f, 0f, 0f, 0.1f, 0.2f };
            Buffer.BlockCopy(p, 0, bin, 0, 36);
            Buffer.BlockCopy(new ushort[] { 0, 1, 2 }, 0, bin, 36, 6);
            return bin;
        }

        /// <summary>A ready hat package whose inventory, blocks and fit are all bound to the written bytes.</summary>
        internal static void Ecrire(string dossier, string gltfRuntime = "{\"asset\":{\"version\":\"2.0\"}}", Action<JObject> manifeste = null, Action<JObject> fit = null, byte[] binRuntime = null)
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
    }
}
