using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using SOLVEDEX.MiseAJour;

namespace Solvedex.Tests.MiseAJour
{
    /// <summary>
    /// Test double for the macOS system calls, on Linux x86_64: lstat, renameat2 with
    /// RENAME_EXCHANGE (the Linux atomic exchange), chmod and unlink. No quarantine exists here.
    /// </summary>
    internal sealed class SystemeDeTest : ISolvedexSystemeMac
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int lstat(string chemin, byte[] etat);

        [DllImport("libc", SetLastError = true)]
        private static extern int renameat2(int dossierA, string a, int dossierB, string b, uint drapeaux);

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string chemin, uint mode);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlink(string chemin);

        /// <summary>When not zero, the exchange fails with this errno.</summary>
        public int ErreurDEchange;
        public readonly List<string> Echanges = new List<string>();

        public int EchangerAtomiquement(string a, string b)
        {
            Echanges.Add(Path.GetFileName(a) + "<->" + Path.GetFileName(b));
            if (ErreurDEchange != 0) return ErreurDEchange;
            return Errno(renameat2(-100, a, -100, b, 2u));
        }

        public int PoserLeMode(string chemin, int mode) { return Errno(chmod(chemin, (uint)mode)); }

        public int RetirerLaQuarantaine(string chemin) { return 93; }

        public int RetirerLeLien(string chemin) { return Errno(unlink(chemin)); }

        public int EtatSansSuivre(string chemin, out SolvedexEtatMac etat)
        {
            etat = new SolvedexEtatMac();
            byte[] tampon = new byte[256];
            int code = Errno(lstat(chemin, tampon));
            if (code != 0) return code;
            // struct stat on Linux x86_64.
            etat.Volume = (long)BitConverter.ToUInt64(tampon, 0);
            etat.Inode = BitConverter.ToUInt64(tampon, 8);
            etat.Mode = (int)BitConverter.ToUInt32(tampon, 24);
            etat.Taille = BitConverter.ToInt64(tampon, 48);
            etat.ChangementSecondes = BitConverter.ToInt64(tampon, 104);
            etat.ChangementNanosecondes = BitConverter.ToInt64(tampon, 112);
            return 0;
        }

        private static int Errno(int retour) { return retour == 0 ? 0 : Marshal.GetLastPInvokeError(); }
    }

    /// <summary>
    /// Test double for the relauncher: Lancer writes the acknowledgement the way the script
    /// does, with the pid and start time it is told to; Terminer only records the call.
    /// </summary>
    internal sealed class RelanceurDeTest : ISolvedexRelanceurMac
    {
        public int Pid { get; set; } = 4242;
        public string Depart = "Mon Oct 5 09:29:45 2026";
        public int PidAcquitte = 4242;
        public string DepartAcquitte = "Mon Oct  5 09:29:45 2026";
        public readonly List<string> Gestes = new List<string>();

        public string DepartDeCeProcessus() { return Depart; }

        public bool Lancer(string app, SolvedexPoigneeDeRelance poignee)
        {
            Gestes.Add("lancer " + Path.GetFileName(app));
            File.WriteAllText(poignee.Acquittement, SolvedexRelanceMac.EnteteDAcquittement + "\npid=" + PidAcquitte
                                                   + "\nlstart=" + DepartAcquitte + "\n");
            return true;
        }

        public bool ScriptVivant() { return true; }

        public bool PreparerLaFin() { Gestes.Add("preparer-la-fin"); return true; }

        public bool Terminer(int code, bool repetition) { Gestes.Add(repetition ? "fin-repetee" : "fin"); return true; }
    }

    /// <summary>A temporary installation: Applications/CaldeVik.app beside a data root.</summary>
    internal sealed class InstallationDeTest : IDisposable
    {
        public readonly string Racine;
        public readonly SolvedexAgencementMac Mac;
        public readonly SystemeDeTest Systeme = new SystemeDeTest();
        public static readonly byte[] MachO = { 0xCF, 0xFA, 0xED, 0xFE, 7, 0, 0, 1, 42 };

        public InstallationDeTest(string version)
        {
            Racine = Path.Combine(Path.GetTempPath(), "solvedex-maj-" + Guid.NewGuid().ToString("N"));
            string bundle = Path.Combine(Racine, "Applications", "CaldeVik.app");
            Ecrire(bundle, "Contents/Info.plist", Plist(version));
            Ecrire(bundle, "Contents/MacOS/CaldeVik", MachO);
            Ecrire(bundle, "Contents/Resources/data.bin", Encoding.UTF8.GetBytes("donnees"));
            Mac = new SolvedexAgencementMac
            {
                Bundle = bundle,
                Travail = SolvedexCoquilleMac.PreparerLeTravail(Path.Combine(Racine, "donnees")),
                Systeme = Systeme,
            };
        }

        public static byte[] Plist(string version)
        {
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><plist><dict><key>CFBundleExecutable</key><string>CaldeVik</string>"
                                          + "<key>CFBundleShortVersionString</key><string>" + version + "</string></dict></plist>");
        }

        public static string Ecrire(string racine, string relatif, byte[] octets)
        {
            string chemin = Path.Combine(racine, relatif);
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            File.WriteAllBytes(chemin, octets);
            return chemin;
        }

        public static SolvedexFichierDeCoquille Entree(string relatif, byte[] octets)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return new SolvedexFichierDeCoquille(relatif, octets.Length, SolvedexEmpreinte.Hex(sha.ComputeHash(octets)));
        }

        public string VersionDuBundle()
        {
            return SolvedexCoquilleMac.ChaineDuPlist(File.ReadAllBytes(Path.Combine(Mac.Bundle, "Contents", "Info.plist")),
                                                    "CFBundleShortVersionString");
        }

        public void Dispose()
        {
            try { Directory.Delete(Racine, true); } catch (IOException) { }
        }
    }
}
