using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace SOLVEDEX
{
    /// <summary>
    /// Le magasin de contenu sur le disque : <c>Base/releases/&lt;id&gt;/</c> pour chaque release
    /// installée, et le pointeur d'activation <c>Base/active</c> qui nomme la release à monter.
    /// La base vient de la ligne de commande (<c>-solvedex-content-store</c>), puis de
    /// l'environnement (<c>SOLVEDEX_CONTENT_STORE</c>), sinon du dossier de données du jeu.
    /// </summary>
    public static class ContentStore
    {
        public const string CommandLineFlag = "-solvedex-content-store";
        public const string EnvironmentVariable = "SOLVEDEX_CONTENT_STORE";
        public const string DossierParDefaut = "content-store";
        public const string DossierDesReleases = "releases";
        public const string FichierDuPointeur = "active";

        /// <summary>Un identifiant de release : au plus ce nombre de caractères.</summary>
        public const int LongueurMaxDUnId = 128;

        private static readonly object s_verrou = new object();
        private static string s_base;
        private static bool s_configureParLExterieur;
        private static string s_root;
        private static string s_rootRelease;
        private static bool s_rootResolved;

        /// <summary>
        /// Le dossier du magasin, résolu une fois. La première lecture doit se faire sur le fil
        /// principal : sans configuration extérieure, elle lit le dossier de données du jeu.
        /// </summary>
        public static string Base
        {
            get
            {
                lock (s_verrou)
                {
                    if (s_base == null) s_base = ResoudreLaBase(out s_configureParLExterieur);
                    return s_base;
                }
            }
        }

        /// <summary>Vrai quand la ligne de commande ou l'environnement a donné le magasin.</summary>
        public static bool MagasinConfigureParLExterieur
        {
            get
            {
                _ = Base;
                return s_configureParLExterieur;
            }
        }

        /// <summary>La release nommée par le pointeur d'activation, ou null (absent, illisible, id non sûr).</summary>
        public static string ActiveRelease
        {
            get
            {
                string pointeur = Path.Combine(Base, FichierDuPointeur);
                try
                {
                    if (!File.Exists(pointeur)) return null;
                    string id = File.ReadAllText(pointeur, Encoding.UTF8).Trim();
                    return IsSafeReleaseId(id) ? id : null;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return null;
                }
            }
        }

        /// <summary>Pose le pointeur d'activation sur une release, par remplacement atomique.</summary>
        public static void SetActiveRelease(string releaseId)
        {
            if (!IsSafeReleaseId(releaseId))
            {
                throw new ArgumentException("Release refusée : " + releaseId, "releaseId");
            }
            Directory.CreateDirectory(Base);
            string pointeur = Path.Combine(Base, FichierDuPointeur);
            string temporaire = pointeur + ".tmp";
            File.WriteAllText(temporaire, releaseId, new UTF8Encoding(false));
            SynchroniserSurLeDisque(temporaire);
            if (File.Exists(pointeur)) File.Replace(temporaire, pointeur, null);
            else File.Move(temporaire, pointeur);
        }

        /// <summary>Le dossier d'une release ; l'id doit être sûr.</summary>
        public static string ReleaseDirectory(string releaseId)
        {
            if (!IsSafeReleaseId(releaseId))
            {
                throw new ArgumentException("Release refusée : " + releaseId, "releaseId");
            }
            return Path.Combine(Path.Combine(Base, DossierDesReleases), releaseId);
        }

        /// <summary>
        /// Un id sûr comme nom de dossier : lettres et chiffres ASCII, « - », « _ » et « . », sans
        /// commencer par un point (les dossiers de travail du magasin en commencent un).
        /// </summary>
        public static bool IsSafeReleaseId(string releaseId)
        {
            if (string.IsNullOrEmpty(releaseId) || releaseId.Length > LongueurMaxDUnId || releaseId[0] == '.')
            {
                return false;
            }
            for (int i = 0; i < releaseId.Length; i++)
            {
                char c = releaseId[i];
                bool permis = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '_' || c == '.';
                if (!permis) return false;
            }
            return true;
        }

        /// <summary>
        /// Le dossier de la release montée, lu par les chemins Addressables
        /// (<c>{SOLVEDEX.ContentStore.Root}</c>). Résolu à la première lecture depuis le pointeur
        /// d'activation, puis tenu pour la session ; vide sans release active.
        /// </summary>
        public static string Root
        {
            get
            {
                lock (s_verrou)
                {
                    if (!s_rootResolved)
                    {
                        string release = ActiveRelease;
                        if (release == null) return string.Empty;
                        s_rootRelease = release;
                        s_root = ReleaseDirectory(release);
                        s_rootResolved = true;
                    }
                    return s_root;
                }
            }
        }

        /// <summary>Vrai une fois <see cref="Root"/> résolu sur une release.</summary>
        public static bool RootResolved
        {
            get { lock (s_verrou) return s_rootResolved; }
        }

        /// <summary>La release sur laquelle <see cref="Root"/> est résolu, ou null.</summary>
        public static string RootRelease
        {
            get { lock (s_verrou) return s_rootRelease; }
        }

        /// <summary>Force l'écriture d'un fichier sur le disque avant qu'il soit renommé.</summary>
        public static void SynchroniserSurLeDisque(string chemin)
        {
            using (var flux = new FileStream(chemin, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                flux.Flush(true);
            }
        }

        public static bool HasCommandLineFlag(string flag)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>La valeur qui suit un drapeau sur la ligne de commande, ou null.</summary>
        public static string ReadCommandLineValue(string flag)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (string.Equals(args[i], flag, StringComparison.Ordinal)) return args[i + 1];
            }
            return null;
        }

        private static string ResoudreLaBase(out bool exterieur)
        {
            string chemin = ReadCommandLineValue(CommandLineFlag);
            if (string.IsNullOrEmpty(chemin)) chemin = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (!string.IsNullOrEmpty(chemin))
            {
                exterieur = true;
                return Path.GetFullPath(chemin);
            }
            exterieur = false;
            return Path.Combine(Application.persistentDataPath, DossierParDefaut);
        }
    }
}
