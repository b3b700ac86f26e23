using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using SOLVEDEX.MiseAJour;
using Xunit;

namespace Solvedex.Tests.MiseAJour
{
    public sealed class RelanceMacTests : IDisposable
    {
        private readonly string travail = Path.Combine(Path.GetTempPath(), "solvedex-relance-" + Guid.NewGuid().ToString("N"));

        public RelanceMacTests() { Directory.CreateDirectory(travail); }

        public void Dispose() { Directory.Delete(travail, true); }

        [Fact]
        public void LeScriptDeRelanceEstEcritTelQuelEtSeLitParSh()
        {
            string script = SolvedexRelanceMac.Ecrire(travail);

            Assert.Equal(Path.Combine(travail, "relance.sh"), script);
            Assert.Equal(new UTF8Encoding(false).GetBytes(SolvedexRelanceMac.Script), File.ReadAllBytes(script));
            using (Process sh = Process.Start(new ProcessStartInfo("/bin/sh", "-n \"" + script + "\"") { RedirectStandardError = true }))
            {
                string erreurs = sh.StandardError.ReadToEnd();
                sh.WaitForExit();
                Assert.True(sh.ExitCode == 0, erreurs);
            }
        }

        [Theory]
        [InlineData(4242, "Mon Oct  5 09:29:45 2026", null)]
        [InlineData(4243, "Mon Oct  5 09:29:45 2026", "relance-non-acquittee")]
        [InlineData(4242, "Mon Oct  5 09:29:46 2026", "relance-non-acquittee")]
        [InlineData(4242, "", "relance-non-acquittee")]
        public void LaPassationNeDonneLeFeuQuAuProcessusQuiSAcquitte(int pid, string depart, string attendu)
        {
            var relanceur = new RelanceurDeTest { PidAcquitte = pid, DepartAcquitte = depart };

            string verdict = SolvedexPassationMac.Passer(relanceur, "/Applications/CaldeVik.app", travail, 2d);

            Assert.Equal(attendu, verdict);
            string decision = Directory.GetFiles(travail, "relance-*.decision")[0];
            Assert.Equal(attendu == null ? "feu\n" : "annule\n", File.ReadAllText(decision));
        }

        [Fact]
        public void UnAcquittementAbsentFaitAttendreEtUnIllisibleRefuse()
        {
            var relanceur = new RelanceurDeTest();
            SolvedexPoigneeDeRelance poignee = SolvedexPoigneeDeRelance.Nouvelle(travail);

            Assert.Equal(SolvedexPassationMac.Attente, SolvedexPassationMac.Juger(poignee, relanceur, out _));
            File.WriteAllText(poignee.Acquittement, "pid=4242\nlstart=Mon Oct 5 09:29:45 2026\n");
            Assert.Equal("relance-non-acquittee", SolvedexPassationMac.Juger(poignee, relanceur, out string lu));
            Assert.Equal("illisible", lu);
        }
    }
}
