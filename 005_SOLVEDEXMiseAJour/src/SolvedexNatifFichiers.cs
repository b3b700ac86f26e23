using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SOLVEDEX.MiseAJour
{
    /// <summary>
    /// Les appels natifs de l'écriture sûre : sous Windows, le temporaire créé sans suivre de
    /// lien puis renommé ou marqué pour suppression par sa poignée ; sous POSIX, rename(2).
    /// Chaque geste rend le code d'erreur du système, 0 s'il a abouti.
    /// </summary>
    public static class SolvedexNatifFichiers
    {
        private const uint CreerNouveau = 1u;                     // CREATE_NEW
        private const uint AttributNormal = 0x80u;                // FILE_ATTRIBUTE_NORMAL
        private const uint OuvrirLePointDAnalyse = 0x00200000u;   // FILE_FLAG_OPEN_REPARSE_POINT
        private const int ClasseRenommage = 3;                    // FileRenameInfo
        private const int ClasseSuppression = 4;                  // FileDispositionInfo
        private const int ErreurAccesRefuse = 5;                  // ERROR_ACCESS_DENIED
        private const int ErreurPartage = 32;                     // ERROR_SHARING_VIOLATION
        private const int ErreurVerrou = 33;                      // ERROR_LOCK_VIOLATION

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string nom, uint acces, uint partage, IntPtr securite,
                                                        uint disposition, uint drapeaux, IntPtr modele);

        [DllImport("kernel32.dll", EntryPoint = "SetFileInformationByHandle", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle poignee, int classe, byte[] information,
                                                              uint taille);

        [DllImport("libc", EntryPoint = "rename", SetLastError = true)]
        private static extern int rename(string ancien, string nouveau);

        /// <summary>
        /// Crée un fichier neuf, sans suivre un lien qui porterait déjà ce nom ; <c>null</c>
        /// si le nom existe ou si la création échoue.
        /// </summary>
        public static SafeFileHandle CreerSansSuivre(string chemin, uint acces, uint partage)
        {
            ExigerWindows();
            SafeFileHandle poignee = CreateFileW(chemin, acces, partage, IntPtr.Zero, CreerNouveau,
                                                 AttributNormal | OuvrirLePointDAnalyse, IntPtr.Zero);
            if (poignee.IsInvalid)
            {
                poignee.Dispose();
                return null;
            }
            return poignee;
        }

        /// <summary>
        /// Renomme le fichier ouvert par sa poignée (FILE_RENAME_INFO) ; rend l'erreur Win32.
        /// </summary>
        public static int RenommerParLaPoignee(SafeFileHandle poignee, string cible, bool remplacer)
        {
            ExigerWindows();
            // FILE_RENAME_INFO: the replace flag, the root directory handle (none), the name
            // length in bytes, then the UTF-16 name, with the pointer-sized alignment of the
            // handle field. The spare bytes at the end cover the structure's trailing padding.
            int tailleDuPointeur = IntPtr.Size;
            int decalageDuNom = tailleDuPointeur * 2 + 4;
            byte[] nom = System.Text.Encoding.Unicode.GetBytes(cible);
            byte[] information = new byte[decalageDuNom + nom.Length + 8];
            information[0] = remplacer ? (byte)1 : (byte)0;
            BitConverter.GetBytes(nom.Length).CopyTo(information, tailleDuPointeur * 2);
            nom.CopyTo(information, decalageDuNom);
            return SetFileInformationByHandle(poignee, ClasseRenommage, information, (uint)information.Length)
                ? 0
                : Erreur();
        }

        /// <summary>
        /// Vrai pour une erreur passagère : la cible est tenue un instant par un autre
        /// processus (antivirus, indexeur).
        /// </summary>
        public static bool EstPassager(int code)
        {
            return code == ErreurPartage || code == ErreurVerrou || code == ErreurAccesRefuse;
        }

        /// <summary>
        /// Marque le fichier ouvert pour suppression : il disparaît quand la poignée se
        /// ferme. Rend l'erreur Win32.
        /// </summary>
        public static int MarquerPourSuppression(SafeFileHandle poignee)
        {
            ExigerWindows();
            if (poignee == null || poignee.IsInvalid || poignee.IsClosed)
            {
                return 6; // ERROR_INVALID_HANDLE
            }
            return SetFileInformationByHandle(poignee, ClasseSuppression, new byte[] { 1 }, 1u) ? 0 : Erreur();
        }

        /// <summary>rename(2) : remplace la cible d'un seul geste ; rend l'errno.</summary>
        public static int RenommerPosix(string ancien, string nouveau)
        {
            try
            {
                return rename(ancien, nouveau) == 0 ? 0 : Erreur();
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                return 45; // ENOTSUP
            }
        }

        private static int Erreur()
        {
            int erreur = Marshal.GetLastWin32Error();
            // A failure without a reported error never reads as success.
            return erreur != 0 ? erreur : 22;
        }

        private static void ExigerWindows()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new PlatformNotSupportedException("windows-seulement");
            }
        }
    }
}
