using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SOLVEDEX;
using SOLVEDEX.MiseAJour;
using Xunit;

namespace Solvedex.Tests.MiseAJour
{
    public sealed class PreparationDeCoquilleTests
    {
        /// <summary>Sert les fichiers d'une version depuis un dossier : &lt;dossier&gt;/&lt;version&gt;/&lt;chemin&gt;.</summary>
        private sealed class TransportDeDossier : ISolvedexTransportDeCoquille
        {
            public string Dossier;

            public IEnumerator Recevoir(SolvedexDemandeDeCoquille demande, Action<long> progres, Func<bool> abandon,
                Action<SolvedexReceptionDeCoquille> fini) => throw new NotSupportedException();

            public IEnumerator RecevoirLeManifeste(string shellId, Action<SolvedexReceptionDeCoquille> fini) =>
                Servir(Path.Combine(Dossier, shellId, "manifest.json"), Path.Combine(Dossier, "manifest.recu"), fini);

            public IEnumerator RecevoirLaSignature(string shellId, Action<SolvedexReceptionDeCoquille> fini) =>
                Servir(Path.Combine(Dossier, shellId, "manifest.json.sig"), Path.Combine(Dossier, "signature.recue"), fini);

            public IEnumerator RecevoirLObjet(string shellId, SolvedexFichierDeCoquille fichier, string prepare,
                int delaiSecondes, Action<long> progres, Action<SolvedexReceptionDeCoquille> fini) =>
                Servir(Path.Combine(Dossier, shellId, fichier.Chemin), prepare, fini);

            private static IEnumerator Servir(string source, string destination, Action<SolvedexReceptionDeCoquille> fini)
            {
                File.Copy(source, destination, true);
                fini(new SolvedexReceptionDeCoquille { Reussie = true, Chemin = destination });
                yield break;
            }
        }

        [Theory]
        [InlineData("rien", "programme-d-echange-absent", 2)]
        [InlineData("objet", "objet-corrompu", 1)]
        [InlineData("signature", "signature-invalide", 0)]
        public void LesObjetsDuManifesteSigneArriventVerifiesDansLaPreparation(string altere, string motif, int recus)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "solvedex-prep-" + Guid.NewGuid().ToString("N"));
            string jeu = Path.Combine(tmp, "jeu");
            string serveur = Path.Combine(tmp, "serveur");
            Directory.CreateDirectory(jeu);
            Directory.CreateDirectory(Path.Combine(serveur, "1.5.0", "Data"));
            try
            {
                byte[] exe = Encoding.UTF8.GetBytes("neuf");
                byte[] data = Encoding.UTF8.GetBytes("donnees");
                File.WriteAllBytes(Path.Combine(serveur, "1.5.0", "SOLVEDEX.exe"), exe);
                File.WriteAllBytes(Path.Combine(serveur, "1.5.0", "Data", "a.bin"),
                    altere == "objet" ? Encoding.UTF8.GetBytes("DONNEES") : data);
                byte[] manifeste = Encoding.UTF8.GetBytes("{\"shell_id\":\"1.5.0\",\"files\":[" +
                    "{\"path\":\"SOLVEDEX.exe\",\"size\":4,\"sha256\":\"" + Convert.ToHexString(SHA256.HashData(exe)) + "\"}," +
                    "{\"path\":\"Data/a.bin\",\"size\":7,\"sha256\":\"" + Convert.ToHexString(SHA256.HashData(data)) + "\"}]}");
                File.WriteAllBytes(Path.Combine(serveur, "1.5.0", "manifest.json"), manifeste);
                using (RSA cle = RSA.Create(2048))
                using (RSA autre = RSA.Create(2048))
                {
                    File.WriteAllBytes(Path.Combine(serveur, "1.5.0", "manifest.json.sig"),
                        (altere == "signature" ? autre : cle).SignData(manifeste, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                    string ignoree = null;
                    var preparation = new SolvedexPreparationDeCoquille(new SolvedexEnvironnementDeMiseAJourAuto
                    {
                        Racine = jeu,
                        CoquilleLocale = "1.4.0",
                        ExecutableActuel = "SOLVEDEX.exe",
                        Cle = new SolvedexClePubliqueDeCoquille(cle.ExportSubjectPublicKeyInfo()),
                        Transport = new TransportDeDossier { Dossier = serveur },
                        IgnorerCetteVersion = v => ignoree = v,
                    }, "1.5.0");

                    var pas = preparation.Executer();
                    while (pas.MoveNext()) Thread.Sleep(1);

                    Assert.Equal(SolvedexEtapeDeMiseAJourAuto.Echec, preparation.Etape);
                    Assert.Equal(motif, preparation.Echec);
                    Assert.Equal(recus, preparation.FichiersRecus);
                    Assert.Equal(altere == "signature" ? "1.5.0" : null, ignoree);
                    string prepare = Path.Combine(jeu, "Depannage", "maj", "1.5.0");
                    Assert.Equal(altere != "signature", File.Exists(Path.Combine(prepare, "manifest.json")));
                    if (altere == "rien")
                        Assert.Equal(data, File.ReadAllBytes(Path.Combine(prepare, "fichiers", "Data", "a.bin")));
                }
            }
            finally
            {
                Directory.Delete(tmp, true);
            }
        }
    }
}
