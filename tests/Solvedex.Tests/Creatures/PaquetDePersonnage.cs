using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Solvedex.Tests.Creatures
{
    /// <summary>A flat Character Package on disk: GLB bytes, a face contract bound to them, a manifest bound to the contract.</summary>
    internal static class PaquetDePersonnage
    {
        internal static string Sha(byte[] octets) => Convert.ToHexString(SHA256.HashData(octets)).ToLowerInvariant();

        internal static string Ecrire(string dossier, string slug = "fizz", string glb = "glb-octets",
            string bande = "\"y_center\": 0.5, \"y_lo\": 0.4, \"y_hi\": 0.6, \"confidence\": 0.9", string shaDuContrat = null, string autres = "")
        {
            Directory.CreateDirectory(dossier);
            var octetsGlb = Encoding.ASCII.GetBytes(glb);
            File.WriteAllBytes(Path.Combine(dossier, "creature.glb"), octetsGlb);
            var contrat = Encoding.UTF8.GetBytes("{\"schema_version\": 1, \"anchor_version\": 2, \"status\": \"ok\", \"target\": {" + bande
                + "}, \"provenance\": {\"glb_sha256\": \"" + Sha(octetsGlb) + "\"}}");
            File.WriteAllBytes(Path.Combine(dossier, "face_anchor.json"), contrat);
            File.WriteAllText(Path.Combine(dossier, "manifest.json"), "{\"slug\": \"" + slug + "\", \"display_name\": \"Fizz\", \"face_anchor\": {\"contract_sha256\": \""
                + (shaDuContrat ?? Sha(contrat)) + "\"}" + autres + "}");
            return dossier;
        }
    }
}
