using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SOLVEDEX;
using SOLVEDEX.MiseAJour;
using Xunit;

namespace Solvedex.Tests.Coquille
{
    public sealed class MiseAJourAuDemarrageTests : IDisposable
    {
        private readonly string racine = Path.Combine(Path.GetTempPath(), "solvedex-demarrage-" + Guid.NewGuid().ToString("N"));
        private readonly List<string> lances = new List<string>();
        private int quitte;

        public MiseAJourAuDemarrageTests() { Directory.CreateDirectory(Path.Combine(racine, "Depannage", "maj")); }

        public void Dispose() { Directory.Delete(racine, true); }

        private string Chemin(string relatif) => Path.Combine(racine, relatif.Replace('/', Path.DirectorySeparatorChar));

        private void Ecrire(string relatif, string texte)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Chemin(relatif)));
            File.WriteAllText(Chemin(relatif), texte);
        }

        private SolvedexEnvironnementDeMiseAJourAuto Env() => new SolvedexEnvironnementDeMiseAJourAuto
        {
            Racine = racine,
            CoquilleLocale = "1.5.0",
            Pid = 4242,
            Cle = SolvedexCleDeCoquille.Production,
            Lancer = (programme, arguments, dossier) => { lances.Add(programme + "|" + arguments + "|" + dossier); return true; },
            Quitter = () => quitte++,
        };

        [Fact]
        public void UnEchangeInterrompuLanceLaRestaurationEtQuitteSansRienToucherDAutre()
        {
            Ecrire("Depannage/maj/echange-en-cours.txt", "");
            Ecrire("SolvedexMiseAJour.exe", "programme");
            Ecrire("Depannage/maj/resultat.json", "{}");

            SolvedexBilanDeDemarrage bilan = SolvedexMiseAJourAuDemarrage.Traiter(Env());

            Assert.True(bilan.RestaurationLancee);
            Assert.Equal(new[] { Chemin("SolvedexMiseAJour.exe") + "|--restaurer --pid 4242 --relancer|" + racine }, lances);
            Assert.Equal(1, quitte);
            Assert.True(File.Exists(Chemin("Depannage/maj/resultat.json")));
        }

        [Fact]
        public void SansProgrammeDEchangeLaReparationEstReporteeEtLeResteAttend()
        {
            Ecrire("Depannage/maj/echange-en-cours.txt", "");
            Ecrire("SolvedexMiseAJour.exe.nouveau", "neuf");

            SolvedexBilanDeDemarrage bilan = SolvedexMiseAJourAuDemarrage.Traiter(Env());

            Assert.False(bilan.RestaurationLancee);
            Assert.Empty(lances);
            Assert.Equal(0, quitte);
            Assert.Equal(("reparation-en-attente", "reporte"), (bilan.ManifesteInstalle, bilan.ProgrammeNeuf));
            Assert.True(File.Exists(Chemin("SolvedexMiseAJour.exe.nouveau")));
        }

        [Fact]
        public void UnDemarrageOrdinaireLitLeResultatRefuseLeProgrammeNonAtteste()
        {
            byte[] resultat = new SolvedexResultatDEchange("installee", "1.5.0", "1.4.0", "", DateTime.UtcNow).EnOctets();
            File.WriteAllBytes(Chemin("Depannage/maj/resultat.json"), resultat);
            foreach (string dossier in new[] { "1.4.0", "1.5.0", "1.6.0", "brouillon" })
                Ecrire("Depannage/maj/" + dossier + "/manifest.json", "{}");
            Ecrire("SolvedexMiseAJour.exe", "actuel");
            Ecrire("SolvedexMiseAJour.exe.nouveau", "neuf");

            SolvedexBilanDeDemarrage bilan = SolvedexMiseAJourAuDemarrage.Traiter(Env());

            Assert.Equal(("installee", "1.5.0"), (bilan.Resultat.Issue, bilan.Resultat.ShellId));
            Assert.False(File.Exists(Chemin("Depannage/maj/resultat.json")));
            Assert.Equal("absente", bilan.ManifesteInstalle);
            Assert.Equal("refuse", bilan.ProgrammeNeuf);
            Assert.False(File.Exists(Chemin("SolvedexMiseAJour.exe.nouveau")));
            Assert.Equal("actuel", File.ReadAllText(Chemin("SolvedexMiseAJour.exe")));
            Assert.Equal(2, bilan.PreparationsRetirees);
            Assert.Equal(new[] { "1.6.0", "brouillon" },
                Directory.GetDirectories(Chemin("Depannage/maj")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData("autre-coquille")]
        [InlineData("trop-long")]
        [InlineData("abime")]
        public void UnResultatIncoherentOuIllisibleNeDonneAucunAvisMaisEstRetire(string cas)
        {
            byte[] octets = cas == "autre-coquille"
                ? new SolvedexResultatDEchange("installee", "1.6.0", "1.5.0", "", DateTime.UtcNow).EnOctets()
                : cas == "trop-long" ? new byte[16385] : Encoding.UTF8.GetBytes("{\"issue\":");
            File.WriteAllBytes(Chemin("Depannage/maj/resultat.json"), octets);

            SolvedexBilanDeDemarrage bilan = SolvedexMiseAJourAuDemarrage.Traiter(Env());

            Assert.Null(bilan.Resultat);
            Assert.False(File.Exists(Chemin("Depannage/maj/resultat.json")));
        }

        // Un abandon n'est levé que si le journal, lisible, ne nomme pas la coquille qui tourne.
        [Theory]
        [InlineData("shell_id=1.4.0\nancien_shell_id=1.3.0", true)]
        [InlineData("shell_id=1.5.0\nancien_shell_id=1.4.0", false)]
        [InlineData("shell_id=1.4.0\nancien_shell_id=1.5.0", false)]
        [InlineData("shell_id=1.4.0", false)]
        [InlineData("deplacement=../dehors|SOLVEDEX.exe\nshell_id=1.4.0\nancien_shell_id=1.3.0", false)]
        public void UnAbandonCaducEstMisDeCoteEtLesAutresRestentAnnonces(string journal, bool leve)
        {
            Ecrire("Depannage/maj/echange-abandonne.txt", "solvedex-shell-swap-journal-v1\n" + journal + "\n");

            SolvedexBilanDeDemarrage bilan = SolvedexMiseAJourAuDemarrage.Traiter(Env());

            Assert.Equal((leve, !leve), (bilan.AbandonLeve, bilan.EchangeAbandonne));
            Assert.Equal(!leve, File.Exists(Chemin("Depannage/maj/echange-abandonne.txt")));
            Assert.Equal(leve ? 1 : 0, Directory.GetFiles(Chemin("Depannage/maj"), "echange-abandonne-leve-*.txt").Length);
        }

        [Theory]
        [InlineData(true, "pose", "neuf")]
        [InlineData(false, "refuse", "actuel")]
        public void LeProgrammeNeufNEstPoseQueSIlCorrespondAuManifesteInstalleSigne(bool conforme, string issue, string programme)
        {
            byte[] neuf = Encoding.UTF8.GetBytes("neuf");
            byte[] manifeste = Encoding.UTF8.GetBytes("{\"shell_id\":\"1.5.0\",\"files\":[{\"path\":\"SolvedexMiseAJour.exe\",\"size\":4,\"sha256\":\""
                + Convert.ToHexString(SHA256.HashData(neuf)).ToLowerInvariant() + "\"}]}");
            using (var rsa = RSA.Create(2048))
            {
                File.WriteAllBytes(Chemin("manifest.json"), manifeste);
                File.WriteAllBytes(Chemin("manifest.json.sig"), rsa.SignData(manifeste,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                Ecrire("SolvedexMiseAJour.exe", "actuel");
                Ecrire("SolvedexMiseAJour.exe.nouveau", conforme ? "neuf" : "NEUF");

                string rendu = SolvedexMiseAJourAuDemarrage.PoserLeProgrammeNeuf(racine,
                    new SolvedexClePubliqueDeCoquille(rsa.ExportSubjectPublicKeyInfo()), null, "1.5.0");

                Assert.Equal(issue, rendu);
                Assert.Equal(programme, File.ReadAllText(Chemin("SolvedexMiseAJour.exe")));
                Assert.False(File.Exists(Chemin("SolvedexMiseAJour.exe.nouveau")) || File.Exists(Chemin("SolvedexMiseAJour.exe.ancien")));
            }
        }

        [Fact]
        public void UnePoseInterrompueRemetLAncienProgramme()
        {
            Ecrire("SolvedexMiseAJour.exe.ancien", "ancien");

            Assert.Equal("absent", SolvedexMiseAJourAuDemarrage.PoserLeProgrammeNeuf(racine, SolvedexCleDeCoquille.Production, null, "1.5.0"));

            Assert.Equal("ancien", File.ReadAllText(Chemin("SolvedexMiseAJour.exe")));
            Assert.False(File.Exists(Chemin("SolvedexMiseAJour.exe.ancien")));
        }
    }
}
