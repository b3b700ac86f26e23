/*
 * Builds a refusal exception that carries a code and a detail, and an expected-values record taken
 * from a parsed descriptor for one platform. FabAttendu.De finds the variant for the platform,
 * then reads identity, versions and hashes from the descriptor root and its "source" object. It
 * adds the variant's "fab" size and hash only when complet is true.
 */
using System;
using System.Collections.Generic;

namespace SOLVEDEX.Assemblage.Fab2
{
    /// <summary>Refus FAB2 : code stable et détail.</summary>
    public sealed class FabRefus : Exception
    {
        public readonly string Code;
        public readonly string Detail;
        /// <summary>
        /// A null detail is stored as empty so Garde can call IndexOf safely, though the message is
        /// built from the raw argument.
        /// </summary>
        public FabRefus(string code, string detail = "") : base(code + " : " + detail) { Code = code; Detail = detail ?? ""; }
        /// <summary>Partie du détail qui précède le premier séparateur « : ».</summary>
        public string Garde
        {
            get
            {
                // For detail "x : y : z" this returns "x"; with no separator the whole detail
                // comes back.
                int i = Detail.IndexOf(" : ", StringComparison.Ordinal);
                return i < 0 ? Detail : Detail.Substring(0, i);
            }
        }
    }

    /// <summary>Attendu extrait du descripteur pour une plateforme donnée.</summary>
    public sealed class FabAttendu
    {
        public string Id, Kind;
        public long ContentVersion;
        public long PackageFormatVersion;
        public string Algorithm, DistributionSha256, FactorySha256, RecipeSha256, RuntimeAbiSha256;
        public string Platform, GpuFormat;
        public FabJsonValeur Mount;
        public long? Bytes;
        public string Sha256;

        public static FabAttendu De(FabJsonValeur descripteur, string plateforme, bool complet)
        {
            FabJsonValeur variante = null;
            // The first variant whose platform string equals the argument is kept; later
            // duplicates are ignored.
            foreach (FabJsonValeur v in descripteur["variants"].Elements)
                if (v["platform"].Chaine == plateforme) { variante = v; break; }
            // A missing platform raises KeyNotFoundException, not FabRefus.
            if (variante == null) throw new KeyNotFoundException("variante " + plateforme);
            FabJsonValeur s = descripteur["source"];
            var attendu = new FabAttendu
            {
                Id = descripteur["id"].Chaine,
                Kind = descripteur["kind"].Chaine,
                ContentVersion = descripteur["content_version"].EntierLong,
                PackageFormatVersion = s["package_format_version"].EntierLong,
                Algorithm = s["factory_input"]["algorithm"].Chaine,
                DistributionSha256 = s["distribution_sha256"].Chaine,
                FactorySha256 = s["factory_input"]["sha256"].Chaine,
                RecipeSha256 = descripteur["recipe_sha256"].Chaine,
                RuntimeAbiSha256 = descripteur["runtime_abi_sha256"].Chaine,
                Platform = plateforme,
                GpuFormat = variante["gpu_format"].Chaine,
                Mount = descripteur["mount"].EstNul ? null : descripteur["mount"]
            };
            // When complet is false, Bytes and Sha256 stay null.
            if (complet)
            {
                attendu.Bytes = variante["fab"]["bytes"].EntierLong;
                attendu.Sha256 = variante["fab"]["sha256"].Chaine;
            }
            return attendu;
        }
    }
}
