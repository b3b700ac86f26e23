/*
 * Wraps the macOS native calls used by the update: swapping, renaming, unlinking, chmod,
 * quarantine removal and lstat on files, plus starting a relaunch script and ending the process.
 * The file operations run through SolvedexNatifMac.Appel, which turns the native result into 0 or
 * a POSIX error number, so callers compare integers instead of catching exceptions.
 * SolvedexRelanceurMacNatif hands the current pid and the relaunch handles to a /bin/sh script
 * through environment variables, then ends the process with _exit once PreparerLaFin has bound
 * that call. SolvedexNatifMac also reads the process start time through sysctl and recovers a
 * translocated bundle's original path through CoreFoundation and Security.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using SOLVEDEX.MiseAJour;

using Debug = UnityEngine.Debug;

namespace SOLVEDEX
{
    /// <summary>
    /// Appels système macOS de la mise à jour : échange atomique, mode,
    /// quarantaine, état d'un chemin et retrait d'une entrée. Chaque geste
    /// rend l'erreur POSIX finale.
    /// </summary>
    public sealed class SolvedexSystemeMacNatif : ISolvedexSystemeMac
    {
        /// <summary>
        /// Flag for renamex_np that exchanges the two existing entries in one step instead of
        /// replacing the destination, so neither path is ever missing during the swap.
        /// </summary>
        const uint RenameSwap = 2u;

        [DllImport("libc", EntryPoint = "renamex_np", SetLastError = true)]
        static extern int renamex_np(string from, string to, uint flags);

        [DllImport("libc", EntryPoint = "chmod", SetLastError = true)]
        static extern int chmod(string path, ushort mode);

        const int XattrNoFollow = 0x0001;
        /// <summary>
        /// Extended attribute that macOS puts on downloaded files; if it is absent, removexattr
        /// fails and the caller receives that errno rather than 0.
        /// </summary>
        const string Quarantaine = "com.apple.quarantine";
        [DllImport("libc", EntryPoint = "removexattr", SetLastError = true)]
        static extern int removexattr(string path, string name, int options);

        /// <summary>
        /// Arm64 binds the plain lstat symbol, while X64 binds the lstat$INODE64 variant;
        /// EtatSansSuivre picks one from the running architecture.
        /// </summary>
        [DllImport("libc", EntryPoint = "lstat", SetLastError = true)]
        static extern int lstat_arm64(string path, byte[] stat);

        [DllImport("libc", EntryPoint = "lstat$INODE64", SetLastError = true)]
        static extern int lstat_x64(string path, byte[] stat);
        [DllImport("libc", EntryPoint = "unlink", SetLastError = true)]
        static extern int unlink(string path);
        public int EchangerAtomiquement(string a, string b)
        {
            // Both paths must already exist; on failure Appel returns errno, so a caller can tell
            // a missing entry from a permissions problem.
            return SolvedexNatifMac.Appel(() => renamex_np(a, b, RenameSwap));
        }

        public int PoserLeMode(string chemin, int mode)
        {
            // The int mode is truncated to 16 bits, which covers every permission and special bit
            // chmod accepts.
            return SolvedexNatifMac.Appel(() => chmod(chemin, (ushort)mode));
        }

        /// <summary>
        /// Retire l'étiquette de quarantaine du chemin lui-même, sans suivre un lien.
        /// </summary>
        public int RetirerLaQuarantaine(string chemin)
        {
            return SolvedexNatifMac.Appel(() => removexattr(chemin, Quarantaine,
                XattrNoFollow));
        }

        /// <summary>
        /// État POSIX du chemin, sans le suivre : le périphérique, le mode, le
        /// numéro d'inode, l'instant de changement et la taille.
        /// </summary>
        const long CapaciteStat = 256;

        public int EtatSansSuivre(string chemin, out SolvedexEtatMac etat)
        {
            etat = new SolvedexEtatMac();
            // The 256-byte buffer is larger than the stat structure either symbol fills, so the
            // native call never writes past it.
            byte[] tampon = new byte[CapaciteStat];
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.Arm64:
                    // A failed lstat returns its errno before any field is read, so etat keeps its
                    // default values in that case.
                    int code = SolvedexNatifMac.Appel(() => lstat_arm64(chemin, tampon));
                    if (code != 0) return code;
                    // Fields are read at fixed byte offsets, little-endian: device at 0, mode at
                    // 4, inode at 8, change time at 64 and 72, size at 96.
                    etat.Volume = BitConverter.ToInt32(tampon, 0);
                    etat.Mode = BitConverter.ToUInt16(tampon, 4);
                    etat.Inode = BitConverter.ToUInt64(tampon, 8);
                    etat.ChangementSecondes = BitConverter.ToInt64(tampon, 64);
                    etat.ChangementNanosecondes = BitConverter.ToInt64(tampon, 72);
                    etat.Taille = BitConverter.ToInt64(tampon, 96);
                    return 0;
                case Architecture.X64:
                    // X64 reads the same offsets as Arm64; only the bound symbol differs.
                    code = SolvedexNatifMac.Appel(() => lstat_x64(chemin, tampon));
                    if (code != 0) return code;
                    etat.Volume = BitConverter.ToInt32(tampon, 0);
                    etat.Mode = BitConverter.ToUInt16(tampon, 4);
                    etat.Inode = BitConverter.ToUInt64(tampon, 8);
                    etat.ChangementSecondes = BitConverter.ToInt64(tampon, 64);
                    etat.ChangementNanosecondes = BitConverter.ToInt64(tampon, 72);
                    etat.Taille = BitConverter.ToInt64(tampon, 96);
                    return 0;
                default:
                    // Any other architecture reports the same not-supported code that Appel
                    // returns for a missing native call.
                    return 45;
            }
        }

        /// <summary>Retire l'entrée du chemin (<c>unlink</c>), sans suivre un lien.</summary>
        public int RetirerLeLien(string chemin)
        {
            return SolvedexNatifMac.Appel(() => unlink(chemin));
        }
    }

    /// <summary>
    /// Relance du bundle par un script différé, <c>/bin/sh</c>, puis fin du
    /// processus courant.
    /// </summary>
    public sealed class SolvedexRelanceurMacNatif : ISolvedexRelanceurMac
    {
        /// <summary>
        /// Work folder where SolvedexRelanceMac.Ecrire writes the script; journal.txt is also
        /// placed here.
        /// </summary>
        readonly string travail;
        readonly int pid;
        /// <summary>
        /// Handle of the started script, kept so ScriptVivant can poll it later; null until Lancer
        /// succeeds.
        /// </summary>
        System.Diagnostics.Process script;

        public SolvedexRelanceurMacNatif(string travail)
        {
            this.travail = travail;
            // The pid is captured once at construction and reused for the script environment and
            // DepartDeCeProcessus.
            using (System.Diagnostics.Process courant = System.Diagnostics.Process.GetCurrentProcess())
                pid = courant.Id;
        }

        public int Pid { get { return pid; } }

        public string DepartDeCeProcessus()
        {
            return SolvedexNatifMac.DepartDuProcessus(pid);
        }

        public bool Lancer(string app, SolvedexPoigneeDeRelance poignee)
        {
            // The script is written before the handle is checked, so a null poignee still returns
            // false after the file has been produced.
            string script = SolvedexRelanceMac.Ecrire(travail);
            if (script == null || poignee == null) return false;
            // The script path is wrapped in double quotes so a work folder with spaces reaches sh
            // as a single argument.
            ProcessStartInfo infos = new ProcessStartInfo("/bin/sh", "\"" + script + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = "/",
            };
            // The pid is formatted with InvariantCulture, so the digits the script reads do not
            // depend on the player's locale.
            infos.EnvironmentVariables["SOLVEDEX_MAJ_PID"] = pid.ToString(System.Globalization.CultureInfo.InvariantCulture);
            infos.EnvironmentVariables["SOLVEDEX_MAJ_APP"] = app;
            infos.EnvironmentVariables["SOLVEDEX_MAJ_JOURNAL"] =
                System.IO.Path.Combine(travail, "journal.txt");
            infos.EnvironmentVariables["SOLVEDEX_MAJ_ACQUIT"] = poignee.Acquittement;
            infos.EnvironmentVariables["SOLVEDEX_MAJ_DECISION"] = poignee.Decision;
            this.script = System.Diagnostics.Process.Start(infos);
            return this.script != null;
        }

        public bool ScriptVivant()
        {
            // HasExited throws when the handle no longer describes a process; both such exceptions
            // count as the script not running.
            try { return script != null && !script.HasExited; }
            catch (System.Exception exception) when (exception is System.InvalidOperationException
                    || exception is System.ComponentModel.Win32Exception)
            { return false; }
        }

        public bool PreparerLaFin()
        {
            return SolvedexNatifMac.PreparerLaFin();
        }

        /// <summary>Aucune libération, aucun contexte d'exécution : <c>_exit</c>.</summary>
        public bool Terminer(int code, bool repetition)
        {
            return SolvedexNatifMac.TerminerCeProcessus(code, repetition);
        }
    }

    /// <summary>
    /// Frontière P/Invoke, isolée des fichiers qui n'ont pas à le compiler.
    /// Un échec sans erreur signalée rend EINVAL ; un appel natif introuvable
    /// rend ENOTSUP.
    /// </summary>
    public static class SolvedexNatifMac
    {
        /// <summary>
        /// Mode bit for access() that asks only about write permission.
        /// </summary>
        const int WOk = 2;
        const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
        const string Security = "/System/Library/Frameworks/Security.framework/Security";

        [DllImport("libc", EntryPoint = "_exit")]
        static extern void _exit(int status);

        [DllImport("libc", EntryPoint = "access", SetLastError = true)]
        static extern int access(string path, int mode);

        [DllImport("libc", EntryPoint = "rename", SetLastError = true)]
        static extern int rename(string from, string to);

        [DllImport("libc", SetLastError = true)]
        static extern int sysctl(int[] name, uint namelen, byte[] oldp,
            ref IntPtr oldlenp, IntPtr newp, IntPtr newlen);

        [DllImport("libc", EntryPoint = "localtime_r", SetLastError = true)]
        static extern IntPtr localtime_r(ref long temps, byte[] tm);

        [DllImport(CoreFoundation, EntryPoint = "CFURLCreateFromFileSystemRepresentation")]
        static extern IntPtr CFURLCreateFromFileSystemRepresentation(
            IntPtr allocator, byte[] buffer, IntPtr length, byte isDirectory);

        [DllImport(CoreFoundation, EntryPoint = "CFURLGetFileSystemRepresentation")]
        static extern byte CFURLGetFileSystemRepresentation(
            IntPtr url, byte resolveAgainstBase, byte[] buffer, IntPtr maxLength);

        [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
        static extern void CFRelease(IntPtr objet);
        [DllImport(Security)]
        static extern IntPtr SecTranslocateCreateOriginalPathForURL(IntPtr translocatedPath, IntPtr error);

        internal static int Appel(Func<int> geste)
        {
            try
            {
                // Only 0 counts as success; when a native call fails without setting an error,
                // errno 0 becomes 22, so a failure never looks like success.
                if (geste() == 0) return 0;
                int erreur = Marshal.GetLastWin32Error();
                return erreur > 0 ? erreur : 22;
            }
            catch (Exception exception) when (exception is DllNotFoundException
                    || exception is EntryPointNotFoundException)
            {
                // A missing library or entry point becomes 45 instead of an exception, so callers
                // on other systems get an error code.
                return 45;
            }
        }

        /// <summary>
        /// Met fin au processus en cours par <c>_exit</c>, sans fin normale ;
        /// faux si l'appel natif est introuvable.
        /// </summary>
        public static bool TerminerCeProcessus(int code)
        {
            return TerminerCeProcessus(code, repetition: false);
        }

        /// <summary>
        /// Met fin au processus en cours, sans fin normale. Avec <c>repetition</c>,
        /// <c>_exit</c> n'est pas rappelé.
        /// </summary>
        public static bool TerminerCeProcessus(int code, bool repetition)
        {
            try
            {
                // A repeated request returns true without calling _exit again.
                if (repetition) return true;
                _exit(code);
                return true;
            }
            catch (Exception exception) when (exception is DllNotFoundException
                    || exception is EntryPointNotFoundException)
            { return false; }
        }

        /// <summary>
        /// Résout l'appel <c>_exit</c> avant le geste irréversible ; faux s'il
        /// ne peut l'être.
        /// </summary>
        public static bool PreparerLaFin()
        {
            // _exit is private and static, so reflection needs NonPublic to find the P/Invoke
            // stub.
            System.Reflection.MethodInfo appele = typeof(SolvedexNatifMac).GetMethod("_exit",
                System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.NonPublic);
            if (appele == null) return false;
            // Prelink binds the native entry now; if libc or _exit cannot be resolved, false is
            // returned before any irreversible step.
            try { System.Runtime.InteropServices.Marshal.Prelink(appele); }
            catch (System.Exception exception) when (!(exception is System.OutOfMemoryException))
            { return false; }
            // Fetching the function pointer only warms the stub; failure here is ignored and does
            // not change the result.
            try { appele.MethodHandle.GetFunctionPointer(); }
            catch (System.Exception exception) when (!(exception is System.OutOfMemoryException))
            { }
            return true;
        }

        /// <summary>
        /// Instant de départ du processus, tiré de <c>KERN_PROC_PID</c> et formaté
        /// en heure locale. Le moindre écart au relevé conduit à <c>null</c>.
        /// </summary>
        public static string DepartDuProcessus(int pid)
        {
            // The four-part name selects kern.proc.pid, the kinfo_proc record for a single
            // process.
            const int CtlKern = 1, KernProc = 14, KernProcPid = 1;
            try
            {
                int[] nom = { CtlKern, KernProc, KernProcPid, pid };
                byte[] tampon = new byte[1024];
                IntPtr longueur = new IntPtr(tampon.Length);
                int code = sysctl(nom, 4u, tampon, ref longueur, IntPtr.Zero, IntPtr.Zero);
                // The reply must be at least 48 bytes and hold the requested pid at offset 40; a
                // missing process or a short reply gives null.
                if (code != 0 || longueur.ToInt64() < 48
                    || BitConverter.ToInt32(tampon, 40) != pid) return null;
                // The first 8 bytes of the record are the start time in seconds; zero or negative
                // is treated as unknown.
                long epoch = BitConverter.ToInt64(tampon, 0);
                byte[] tm = new byte[128];
                if (epoch <= 0 || localtime_r(ref epoch, tm) == IntPtr.Zero) return null;
                // Fields of the local struct tm are read at fixed offsets; the year is stored as
                // years since 1900, so 1900 is added back.
                return SolvedexRelanceMac.FormaterLeDepart(
                    BitConverter.ToInt32(tm, 24), BitConverter.ToInt32(tm, 16),
                    BitConverter.ToInt32(tm, 12), BitConverter.ToInt32(tm, 8),
                    BitConverter.ToInt32(tm, 4), BitConverter.ToInt32(tm, 0),
                    BitConverter.ToInt32(tm, 20) + 1900);
            }
            catch (Exception exception) when (exception is DllNotFoundException
                    || exception is EntryPointNotFoundException)
            { return null; }
        }

        /// <summary>Le processus a-t-il le droit d'écrire ce chemin ? Le noyau répond.</summary>
        public static bool PeutEcrire(string chemin)
        {
            // access checks the real user's rights on the current path, so a folder that is
            // read-only for this user returns false.
            return Appel(() => access(chemin, SolvedexNatifMac.WOk)) == 0;
        }

        public static int Renommer(string a, string b)
        {
            return Appel(() => rename(a, b));
        }

        /// <summary>Chemin original d'un bundle translocé; <c>null</c> s'il ne l'est pas.</summary>
        public static string CheminOriginalDeTranslocation(string bundle)
        {
            IntPtr url = IntPtr.Zero;
            IntPtr original = IntPtr.Zero;
            try
            {
                // The path is sent as UTF-8 bytes, and isDirectory is 1 because a bundle is a
                // folder.
                byte[] octets = System.Text.Encoding.UTF8.GetBytes(bundle);
                url = CFURLCreateFromFileSystemRepresentation(
                    IntPtr.Zero, octets, new IntPtr(octets.Length), 1);
                if (url == IntPtr.Zero) return null;
                // No error object is requested, so a failure only shows as a zero result, which is
                // returned as null.
                original = SecTranslocateCreateOriginalPathForURL(url, IntPtr.Zero);
                if (original == IntPtr.Zero) return null;
                // The original path is copied into a 4096-byte buffer; a path that does not fit
                // makes CFURLGetFileSystemRepresentation return 0, giving null.
                byte[] tampon = new byte[4096];
                if (CFURLGetFileSystemRepresentation(
                        original, 1, tampon, new IntPtr(tampon.Length)) == 0)
                    return null;
                // The C string ends at the first zero byte; if none is found, the whole buffer is
                // decoded.
                int fin = Array.IndexOf<byte>(tampon, 0);
                return System.Text.Encoding.UTF8.GetString(
                    tampon, 0, fin < 0 ? tampon.Length : fin).TrimEnd('/');
            }
            catch (Exception exception) when (exception is DllNotFoundException
                    || exception is EntryPointNotFoundException)
            { return null; }
            finally
            {
                // Both objects come from Create functions and must be released; the finally block
                // also runs after an early return null.
                Liberer(original);
                Liberer(url);
            }
        }

        static void Liberer(IntPtr objet)
        {
            // Zero means the object was never created, so CFRelease is skipped rather than handed
            // a null reference.
            if (objet != IntPtr.Zero)
            {
                try { CFRelease(objet); }
                catch (Exception exception) when (exception is DllNotFoundException
                        || exception is EntryPointNotFoundException)
                { }
            }
        }
    }
}
