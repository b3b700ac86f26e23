using System;
using System.IO;
using System.Text;
using System.Threading;
using SOLVEDEX.MiseAJour;
using Xunit;

namespace Solvedex.Tests.MiseAJour
{
    /// <summary>
    /// The macOS update from staging to validation, on a temporary installation: 1.4.0 runs,
    /// 1.5.0 is staged, swapped in, then either validated or rolled back.
    /// </summary>
    public sealed class EchangeMacTests : IDisposable
    {
        private const string Neuve = "1.5.0";
        private const string Ancienne = "1.4.0";
        private readonly InstallationDeTest inst = new InstallationDeTest(Ancienne);
        private readonly RelanceurDeTest relanceur = new RelanceurDeTest();

        public void Dispose() { inst.Dispose(); }

        private SolvedexAgencementMac Mac { get { return inst.Mac; } }

        /// <summary>
        /// Claims the staging container as the game does before downloading, "downloads" the new
        /// Info.plist, and returns the manifest of 1.5.0.
        /// </summary>
        private SolvedexManifesteDeCoquille Preparer(params SolvedexFichierDeCoquille[] enPlus)
        {
            Assert.Null(SolvedexCoquilleMac.VerifierLaPreparation(Mac, Neuve, true));
            byte[] plist = InstallationDeTest.Plist(Neuve);
            InstallationDeTest.Ecrire(Mac.Preparation(Neuve), "Contents/Info.plist", plist);
            var fichiers = new System.Collections.Generic.List<SolvedexFichierDeCoquille>
            {
                InstallationDeTest.Entree("Contents/Info.plist", plist),
                InstallationDeTest.Entree("Contents/MacOS/CaldeVik", InstallationDeTest.MachO),
                InstallationDeTest.Entree("Contents/Resources/data.bin", Encoding.UTF8.GetBytes("donnees")),
            };
            fichiers.AddRange(enPlus);
            return new SolvedexManifesteDeCoquille(Neuve, fichiers, Encoding.UTF8.GetBytes("{}"));
        }

        private void AssemblerEtEchanger()
        {
            Assert.Null(SolvedexEchangeMac.Assembler(Preparer(), Mac, Neuve, CancellationToken.None, out _));
            Assert.Null(SolvedexEchangeMac.Echanger(Mac, Neuve, Ancienne, relanceur));
        }

        [Fact]
        public void LAssemblageGardeCeQuiCorrespondRecopieLeResteEtRetireLIntrus()
        {
            SolvedexManifesteDeCoquille manifeste = Preparer();
            string app = Mac.Preparation(Neuve);
            InstallationDeTest.Ecrire(app, "Contents/Resources/data.bin", Encoding.UTF8.GetBytes("perime"));
            InstallationDeTest.Ecrire(app, "Contents/Resources/orphelin.bin", new byte[] { 1 });
            InstallationDeTest.Ecrire(app, "Contents/PlugIns/vieux/x.bin", new byte[] { 2 });
            string dehors = InstallationDeTest.Ecrire(inst.Racine, "dehors/garde.bin", new byte[] { 3 });
            File.CreateSymbolicLink(Path.Combine(app, "Contents", "Resources", "lien"), Path.GetDirectoryName(dehors));

            string refus = SolvedexEchangeMac.Assembler(manifeste, Mac, Neuve, CancellationToken.None, out SolvedexBilanDAssemblageMac bilan);

            Assert.Null(refus);
            Assert.Equal((2, 3, 1), (bilan.FichiersRecopies, bilan.FichiersEnTrop, bilan.Executables));
            foreach (SolvedexFichierDeCoquille f in manifeste.Fichiers)
                Assert.True(SolvedexComparaisonDeFichier.Correspond(Path.Combine(app, f.Chemin), f), f.Chemin);
            Assert.Equal(3, Directory.GetFiles(app, "*", SearchOption.AllDirectories).Length);
            Assert.False(Directory.Exists(Path.Combine(app, "Contents", "PlugIns")));
            Assert.False(File.Exists(Path.Combine(app, "Contents", "Resources", "lien")));
            Assert.True(File.Exists(dehors));
            Assert.Equal((UnixFileMode)493, File.GetUnixFileMode(Path.Combine(app, "Contents/MacOS/CaldeVik")));
            Assert.Equal((UnixFileMode)420, File.GetUnixFileMode(Path.Combine(app, "Contents/Resources/data.bin")));
            Assert.Equal(Neuve, Mac.PreuveDeLaPreparation.ShellId);
        }

        [Theory]
        [InlineData("absent", "fichier-manquant")]
        [InlineData("lien", "point-d-analyse-refuse")]
        public void LAssemblageRefuseUnFichierIntrouvableOuUnLienSurLeChemin(string cas, string motif)
        {
            SolvedexManifesteDeCoquille manifeste;
            if (cas == "absent")
            {
                manifeste = Preparer(InstallationDeTest.Entree("Contents/Resources/nouveau.bin", new byte[] { 9 }));
            }
            else
            {
                manifeste = Preparer();
                string ailleurs = Path.Combine(inst.Racine, "ailleurs");
                Directory.CreateDirectory(ailleurs);
                Directory.CreateSymbolicLink(Path.Combine(Mac.Preparation(Neuve), "Contents", "Resources"), ailleurs);
            }

            Assert.Equal(motif, SolvedexEchangeMac.Assembler(manifeste, Mac, Neuve, CancellationToken.None, out _));
            Assert.Null(Mac.PreuveDeLaPreparation);
        }

        [Fact]
        public void LEchangePoseLaNeuveEtLeDemarrageSuivantLaMetEnValidation()
        {
            AssemblerEtEchanger();

            Assert.Equal(Neuve, inst.VersionDuBundle());
            Assert.Equal(new[] { "preparer-la-fin", "fin-repetee", "fin" }, relanceur.Gestes);

            SolvedexBilanDuDemarrageMac bilan = SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d);
            SolvedexResultatDEchange resultat = SolvedexDemarrageMac.LireLeResultat(Mac, Neuve, out string etat);

            Assert.Equal(("installee", "en-cours", 0), (bilan.Journal, bilan.Validation, bilan.Echecs));
            Assert.Equal(("lu", "installee", Neuve), (etat, resultat.Issue, resultat.ShellId));
            Assert.False(File.Exists(Mac.DansLeTravail("echange-en-cours.txt")));
        }

        [Theory]
        [InlineData(0, "fichier-manquant")]
        [InlineData(18, "autre-volume")]
        public void UnEchangeRefuseNeToucheRienEtLeDit(int errno, string motif)
        {
            Assert.Null(SolvedexEchangeMac.Assembler(Preparer(), Mac, Neuve, CancellationToken.None, out _));
            if (errno == 0) InstallationDeTest.Ecrire(Mac.Preparation(Neuve), "Contents/ajout.bin", new byte[] { 1 });
            inst.Systeme.ErreurDEchange = errno;

            Assert.Equal(motif, SolvedexEchangeMac.Echanger(Mac, Neuve, Ancienne, relanceur));

            Assert.Equal(Ancienne, inst.VersionDuBundle());
            Assert.DoesNotContain("fin", relanceur.Gestes);
            Assert.False(File.Exists(Mac.DansLeTravail("echange-en-cours.txt")));
            Assert.Null(SolvedexValidationMac.Lire(Mac.Travail));
            SolvedexResultatDEchange resultat = SolvedexDemarrageMac.LireLeResultat(Mac, Ancienne, out _);
            Assert.Equal(("non-installee", motif), (resultat.Issue, resultat.MotifDeLIssue));
            // Only the errno classed as durable keeps the version from being offered again.
            Assert.Equal(errno == 18 ? Neuve : null, SolvedexRefusDurableMac.VersionRefusee(Mac.Travail, Mac.Installation, out _));
        }

        [Fact]
        public void DeuxDemarragesEchouesRemettentLAncienneQuiSoldeLeRetour()
        {
            AssemblerEtEchanger();
            Assert.Equal("en-cours", SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d).Validation);
            Assert.Equal(1, SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d).Echecs);

            SolvedexBilanDuDemarrageMac bilan = SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d);

            Assert.Equal(("retour-tente", 2, (string)null), (bilan.Validation, bilan.Echecs, bilan.MotifDuRetour));
            Assert.Equal(Ancienne, inst.VersionDuBundle());
            Assert.Contains("lancer CaldeVik.app", relanceur.Gestes);
            Assert.Equal("fin", relanceur.Gestes[relanceur.Gestes.Count - 1]);

            SolvedexBilanDuDemarrageMac apres = SolvedexDemarrageMac.Demarrer(Mac, Ancienne, relanceur, 1d);

            Assert.Equal("fait", apres.Retour);
            Assert.Equal(Neuve, SolvedexRefusDurableMac.VersionRefusee(Mac.Travail, Mac.Installation, out string refus));
            Assert.Equal("mise-a-jour-non-demarree", refus);
            SolvedexResultatDEchange resultat = SolvedexDemarrageMac.LireLeResultat(Mac, Ancienne, out _);
            Assert.Equal(("non-installee", "mise-a-jour-non-demarree"), (resultat.Issue, resultat.MotifDeLIssue));
        }

        [Fact]
        public void UnDemarrageRetenuParLeContenuNeCompteQueLaRetenueLevee()
        {
            AssemblerEtEchanger();
            SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d);

            Assert.True(SolvedexValidationMac.MarquerLaRetenue(Mac.Travail, Neuve));
            Assert.Equal(0, SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d).Echecs);
            Assert.True(SolvedexValidationMac.MarquerLaRetenue(Mac.Travail, Neuve));
            Assert.True(SolvedexValidationMac.LeverLaRetenue(Mac.Travail, Neuve));
            Assert.Equal(1, SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d).Echecs);
        }

        [Fact]
        public void UnRetourSansAcquittementConformeNEchangeRien()
        {
            AssemblerEtEchanger();
            for (int i = 0; i < 2; i++) SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d);
            relanceur.PidAcquitte = 1;

            SolvedexBilanDuDemarrageMac bilan = SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d);

            Assert.Equal(("retour-refuse", "relance-non-acquittee"), (bilan.Validation, bilan.MotifDuRetour));
            Assert.Equal(Neuve, inst.VersionDuBundle());
            Assert.False(File.Exists(Mac.DansLeTravail("retour-en-cours.txt")));
            Assert.NotNull(SolvedexValidationMac.Lire(Mac.Travail));
        }

        [Fact]
        public void UnEtatDeValidationPerduEstReconstruitTantQueLAncienneEstGardee()
        {
            AssemblerEtEchanger();
            SolvedexValidationMac.Retirer(Mac.Travail);

            SolvedexBilanDuDemarrageMac bilan = SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d);

            Assert.Equal(("reconstruit", "en-cours"), (bilan.EtatPerdu, bilan.Validation));
            Assert.Equal(Ancienne, SolvedexValidationMac.Lire(Mac.Travail).AncienShellId);
        }

        [Fact]
        public void LeSuccesMarqueLibereLaSauvegardeQueLeMenageRetire()
        {
            Assert.Null(SolvedexCoquilleMac.Sonder(Mac.Bundle, inst.Systeme));
            AssemblerEtEchanger();
            SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d);
            string conteneur = Mac.Conteneur(Neuve);

            Assert.Equal(0, SolvedexEchangeMac.RetirerLesPreparationsDepassees(Mac, Neuve));
            Assert.True(Directory.Exists(conteneur));

            Assert.True(SolvedexValidationMac.MarquerLeSucces(Mac.Travail, Neuve, "titre"));
            Assert.Equal("aucune", SolvedexDemarrageMac.Demarrer(Mac, Neuve, relanceur, 1d).Validation);
            Assert.Equal(1, SolvedexEchangeMac.RetirerLesPreparationsDepassees(Mac, Neuve));

            Assert.False(Directory.Exists(conteneur));
            Assert.Equal(new[] { "CaldeVik.app" }, Array.ConvertAll(Directory.GetFileSystemEntries(Path.GetDirectoryName(Mac.Bundle)), Path.GetFileName));
        }
    }
}
