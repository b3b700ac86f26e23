using System;
using Refonte.Hermes;
using SOLVEDEX.CreationDerivatives;
using Xunit;

namespace Solvedex.Tests.Creatures
{
    /// <summary>The policy and its guard are process-wide: these tests run apart and leave both reset.</summary>
    [Collection("Environment")]
    public class CreationDerivativesPolitiqueTests : IDisposable
    {
        const string AbiDuLecteur = "b668b12f597220d3c4c2978949faf72d3a149a4446e0d6f2120c0b3e73e65587";

        public CreationDerivativesPolitiqueTests() { CreationDerivativesPolitique.ReinitialiserPourLesBancs(false); CreationDerivativesGarde.ReinitialiserPourLesBancs(); }
        public void Dispose() { CreationDerivativesPolitique.ReinitialiserPourLesBancs(); CreationDerivativesGarde.ReinitialiserPourLesBancs(); }

        static string Corps(string mode, string lecteur = "compatible", string raison = "null", string abi = "\"" + AbiDuLecteur + "\"",
            string cibles = "[{\"platform\":\"android\",\"gpu_format\":\"astc\"},{\"platform\":\"windows\",\"gpu_format\":\"bc7\"}]", string fab = "1048576")
            => "{\"ok\":true,\"creation_derivatives\":{\"schema\":\"solvedex.creation-derivative-capability/3\",\"mode\":\"" + mode
               + "\",\"reader_status\":\"" + lecteur + "\",\"reason_code\":" + raison + ",\"served_abi_sha256\":" + abi
               + ",\"required_shell_id\":\"1.4.12\",\"required_targets\":" + cibles + ",\"max_fab_bytes\":" + fab + "}}";

        [Fact]
        public void ARequiredBlockSwitchesOnceToCapableArmsTheGuardAndAnUnreadableBlockChangesNothing()
        {
            int passages = 0;
            CreationDerivativesPolitique.PasseEnModeCapable += () => passages++;
            CreationDerivativesPolitique.NoterLeCorpsDesCapacites(Corps("preparing", "not_active", "\"creation_derivatives_not_active\"", "null", "[]"));
            Assert.False(CreationDerivativesPolitique.ModeCapable);
            CreationDerivativesGarde.Entree(CreationDerivativesGarde.Porte.FabriqueDeCorps);

            CreationDerivativesPolitique.NoterLeCorpsDesCapacites(Corps("required"));
            CreationDerivativesPolitique.NoterLeCorpsDesCapacites(Corps("maintenance"));
            CreationDerivativesPolitique.NoterLeCorpsDesCapacites(Corps("legacy", "not_active", abi: "null", cibles: "[]"));
            Assert.True(CreationDerivativesPolitique.ModeCapable);
            Assert.Equal(1, passages);
            var refus = Assert.Throws<CreationDerivativesGarde.EntreeInterditeException>(() =>
                CreationDerivativesGarde.Entree(CreationDerivativesGarde.Porte.FabriqueDeCorps));
            Assert.Equal(CreationDerivativesGarde.Porte.FabriqueDeCorps, refus.Porte);
            Assert.Equal(1, CreationDerivativesGarde.FactoryCalls);
            Assert.Equal("3", Annonce("/me/characters", "1.4.12"));

            CreationDerivativesPolitique.NoterLeCorpsDesCapacites(Corps("required", raison: "\"creation_derivatives_maintenance\""));
            Assert.Equal(1, CreationDerivativesPolitique.BlocsIllisibles);
            Assert.Equal("legacy", CreationDerivativesPolitique.Derniere.Mode);
            Assert.Equal(1048576, CreationDerivativesPolitique.Derniere.PlafondDuFab);
        }

        static string Annonce(string chemin, string coquille)
        {
            using var requete = UnityEngine.Networking.UnityWebRequest.Get("http://127.0.0.1:9" + chemin);
            CreationDerivativesPolitique.PoserSiBesoin(requete, chemin, coquille);
            Assert.Equal(requete.GetRequestHeader("X-SOLVEDEX-Client-Shell") == null ? null : coquille, requete.GetRequestHeader("X-SOLVEDEX-Client-Shell"));
            return requete.GetRequestHeader("X-SOLVEDEX-Creation-Derivatives");
        }

        [Theory]
        [InlineData("/capabilities?client=1", "1.4.12", "3")]
        [InlineData("/content/c1/derivatives/descriptor", "1.4.12", "3")]
        [InlineData("/creations/v1/c1/derivatives/fab", "1.4.12", "3")]
        [InlineData("/capabilities/x", "1.4.12", null)]
        [InlineData("/derivatives/descriptor", "1.4.12", null)]
        [InlineData("/me/characters", "1.4.12", null)]
        [InlineData("/capabilities", "1.4", null)]
        public void BeforeTheSwitchOnlyTheReaderRoutesCarryTheAnnouncementOfAValidShell(string chemin, string coquille, string protocole)
        {
            Assert.Equal(protocole, Annonce(chemin, coquille));
        }

        [Theory]
        [InlineData("required", "compatible", "null", "\"ABI\"", "[]", "1", "served_abi_sha256")]
        [InlineData("required", "compatible", "null", "null", "[]", "1", "activee-sans-abi")]
        [InlineData("preparing", "not_active", "null", "\"AUTRE\"", "[]", "1", "abi-servie-avant-activation")]
        [InlineData("required", "abi_mismatch", "\"creation_derivative_abi_mismatch\"", "\"AUTRE\"", "[]", "1", null)]
        [InlineData("required", "compatible", "null", "\"AUTRE\"", "[]", "1", "compatible-d-une-autre-abi")]
        [InlineData("required", "compatible", "null", "\"LECTEUR\"", "[{\"platform\":\"windows\",\"gpu_format\":\"bc7\"},{\"platform\":\"android\",\"gpu_format\":\"astc\"}]", "1", "cibles-non-triees")]
        [InlineData("required", "compatible", "null", "\"LECTEUR\"", "[{\"platform\":\"windows\",\"gpu_format\":\"astc\"}]", "1", "cible-hors-contrat")]
        [InlineData("required", "compatible", "null", "\"LECTEUR\"", "[]", "0", "max_fab_bytes")]
        [InlineData("required", "compatible", "null", "\"LECTEUR\"", "[]", "1.5", "max_fab_bytes")]
        [InlineData("paused", "compatible", "null", "\"LECTEUR\"", "[]", "1", "mode")]
        public void TheBlockIsReadAsAClosedContract(string mode, string lecteur, string raison, string abi, string cibles, string fab, string attendu)
        {
            abi = abi.Replace("LECTEUR", AbiDuLecteur).Replace("AUTRE", new string('c', 64)).Replace("ABI", AbiDuLecteur.ToUpperInvariant());
            Assert.Equal(attendu == null, CreationDerivativesPolitique.LireLeCorps(Corps(mode, lecteur, raison, abi, cibles, fab), out var capacite, out var refus));
            Assert.Equal(attendu, refus);
            Assert.Equal(attendu == null, capacite != null);
        }
    }
}
