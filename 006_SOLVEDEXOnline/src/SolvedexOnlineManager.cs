/*
 * Gathers online-side helpers for protocol checks, matches, account storage and service access.
 * The expected protocol version is read from a JSON response through the field scan of
 * SolvedexLecteurDePolitiqueDeCoquille, first in the outer object and then inside a detail object.
 * A match end request is built from a trimmed id, and SolvedexOnlineOwnedMatchState holds at most
 * one such request until it is taken. The account file path is resolved once per process from an
 * environment variable captured at startup, validated, probed for writing and cached together with
 * the root for companion files. The remaining helpers read the packaged config from Resources and
 * check service URLs against loopback and reserved domains for test runs and write harnesses.
 */
using System;
using System.Globalization;
using System.IO;
using SOLVEDEX.Net.Attestation;
using UnityEngine;
using UnityEngine.Networking;

namespace SOLVEDEX.Online
{
    /// <summary>
    /// Extracts the protocol version a server expects from a response body, returning -1 when none
    /// can be read.
    /// </summary>
    public static class SolvedexLecteurDeProtocoleAttendu
    {
        public const string Champ = "expected_protocol_version";
        public const string ChampEnveloppe = "detail";

        /// <summary>
        /// A top-level expected_protocol_version that parses is returned at once, before it is
        /// known whether the object closes; one that does not parse is skipped and the scan goes
        /// on. Otherwise the first parsable field of that name inside the detail object wins. For
        /// example, {"detail":{"expected_protocol_version":"7"}} gives 7 and
        /// {"expected_protocol_version":"x"} gives -1.
        /// </summary>
        public static int Lire(string corps)
        {
            if (string.IsNullOrEmpty(corps))
            {
                return -1;
            }
            string detail = null;
            var objetValide = false;
            var champs = SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(
                corps,
                ref objetValide);
            for (var i = 0; i < champs.Count; i++)
            {
                if (champs[i].Nom == Champ)
                {
                    int valeur;
                    if (!TryLireUnProtocole(champs[i], out valeur))
                    {
                        continue;
                    }
                    return valeur;
                }
                // A later detail structure replaces an earlier one, so only the last one is
                // searched.
                if (champs[i].Nom == ChampEnveloppe && champs[i].EstUneStructure)
                {
                    detail = champs[i].Valeur;
                }
            }
            // The nested lookup needs the outer object to have closed and detail to be an object
            // rather than an array.
            if (!objetValide || string.IsNullOrEmpty(detail) ||
                detail[0] != '{')
            {
                return -1;
            }
            // The inner scan's completeness flag is not checked, so a version found before a break
            // inside detail still counts.
            var needObjet = false;
            var imbriques = SolvedexLecteurDePolitiqueDeCoquille.ChampsDePremierNiveau(
                detail,
                ref needObjet);
            for (var i = 0; i < imbriques.Count; i++)
            {
                int valeur;
                if (imbriques[i].Nom == Champ && TryLireUnProtocole(imbriques[i], out valeur))
                {
                    return valeur;
                }
            }
            return -1;
        }

        /// <summary>
        /// Accepts a quoted or raw value made only of ASCII digits. NumberStyles.None refuses
        /// signs, blanks and separators, so "42" and 0042 give 42 while -3, "+3" and " 4" fail. The
        /// nine-character cap keeps the value at or below 999999999, under int.MaxValue, so parsing
        /// cannot overflow.
        /// </summary>
        private static bool TryLireUnProtocole(
            SolvedexLecteurDePolitiqueDeCoquille.ChampDePremierNiveau champ,
            out int valeur)
        {
            valeur = -1;
            if (!champ.EstUnTexte && !champ.EstUnNombre)
            {
                return false;
            }
            var brut = champ.Valeur;
            if (string.IsNullOrEmpty(brut) || brut.Length > 9)
            {
                return false;
            }
            int lu;
            if (!int.TryParse(brut, NumberStyles.None, CultureInfo.InvariantCulture, out lu))
            {
                return false;
            }
            valeur = lu;
            return true;
        }
    }

    /// <summary>
    /// Describes the POST that ends a match. It can only be built through TryCreate, so MatchId is
    /// never blank and has no surrounding whitespace.
    /// </summary>
    public sealed class SolvedexOnlineMatchEndRequest
    {
        public const string PostMethod = "POST";

        private SolvedexOnlineMatchEndRequest(string matchId)
        {
            Method = PostMethod;
            MatchId = matchId;
            // The id is escaped as a single path segment, so the raw id " ab/c " gives MatchId
            // ab/c and Path /matches/ab%2Fc/end.
            Path = "/matches/" + Uri.EscapeDataString(matchId) + "/end";
        }

        public string Method { get; }
        public string MatchId { get; }
        public string Path { get; }

        public static bool TryCreate(string rawMatchId, out SolvedexOnlineMatchEndRequest request)
        {
            request = null;
            if (string.IsNullOrWhiteSpace(rawMatchId))
            {
                return false;
            }
            request = new SolvedexOnlineMatchEndRequest(rawMatchId.Trim());
            return true;
        }
    }

    /// <summary>
    /// Holds the end request of the one match this client owns, if any. A claim succeeds only while
    /// none is pending, and TryTakeEndRequest hands the request out once and clears it, which
    /// allows a new claim.
    /// </summary>
    public sealed class SolvedexOnlineOwnedMatchState
    {
        private SolvedexOnlineMatchEndRequest pendingEndRequest;

        public bool HasOwnedMatch => pendingEndRequest != null;

        public bool TryClaim(string matchId)
        {
            if (pendingEndRequest != null)
            {
                return false;
            }
            // A blank id fails and leaves pendingEndRequest null, since TryCreate clears its out
            // parameter first.
            return SolvedexOnlineMatchEndRequest.TryCreate(matchId, out pendingEndRequest);
        }

        public bool TryTakeEndRequest(out SolvedexOnlineMatchEndRequest request)
        {
            request = pendingEndRequest;
            if (request == null)
            {
                return false;
            }
            pendingEndRequest = null;
            return true;
        }
    }

    /// <summary>
    /// Outcome of reading the online config file. Each factory sets Status and only the field that
    /// goes with it, leaving the others null.
    /// </summary>
    public struct SolvedexOnlineConfigReadResult
    {
        public SolvedexOnlineConfigReadStatus Status;
        public string ConfigJson;

        // Code neutre normalise d'une lecture en echec. Il ne contient pas l'exception
        // brute, donc pas de chemin local ni de message systeme.
        public string FailureType;

        public static SolvedexOnlineConfigReadResult Absent()
        {
            return new SolvedexOnlineConfigReadResult
            {
                Status = SolvedexOnlineConfigReadStatus.Absent
            };
        }

        public static SolvedexOnlineConfigReadResult Present(string configJson)
        {
            return new SolvedexOnlineConfigReadResult
            {
                Status = SolvedexOnlineConfigReadStatus.Present,
                ConfigJson = configJson
            };
        }

        public static SolvedexOnlineConfigReadResult Failed(string failureType)
        {
            return new SolvedexOnlineConfigReadResult
            {
                Status = SolvedexOnlineConfigReadStatus.Failed,
                FailureType = failureType
            };
        }
    }

    /// <summary>
    /// Optional override of the account file path taken from the SOLVEDEX_ONLINE_ACCOUNT_PATH
    /// environment variable. The variable is read at most once per capture, and Resolve turns it
    /// into a validated absolute file path or a failure reason. The reader can be replaced through
    /// the constructor.
    /// </summary>
    public sealed class SolvedexOnlineAccountPathConfiguration
    {
        public const string EnvironmentName = "SOLVEDEX_ONLINE_ACCOUNT_PATH";

        private readonly Func<string, string> environmentReader;
        private readonly object captureLock = new object();
        private bool captured;
        private string configuredPath;
        private string captureFailure;

        public SolvedexOnlineAccountPathConfiguration()
            : this(Environment.GetEnvironmentVariable)
        {
        }

        public SolvedexOnlineAccountPathConfiguration(Func<string, string> environmentReader)
        {
            this.environmentReader = environmentReader ??
                throw new ArgumentNullException("environmentReader");
        }

        public void Capture()
        {
            lock (captureLock)
            {
                if (captured)
                {
                    return;
                }
                // captured is set before the read, so a reader that throws is not called again.
                // Its exception type is kept as a short code instead, and configuredPath stays
                // null.
                captured = true;
                try
                {
                    configuredPath = environmentReader(EnvironmentName);
                }
                catch (Exception failure)
                {
                    captureFailure = "environment-read-" + failure.GetType().Name;
                }
            }
        }

        /// <summary>
        /// Clears the captured value so that the next Capture or Resolve reads the environment
        /// again.
        /// </summary>
        public void OublierLaCapture()
        {
            lock (captureLock)
            {
                captured = false;
                configuredPath = null;
                captureFailure = null;
            }
        }

        public string EnvironmentReadFailure
        {
            get
            {
                lock (captureLock)
                {
                    return captureFailure;
                }
            }
        }

        /// <summary>
        /// Returns defaultPath when the variable is unset or could not be read. When the variable
        /// is usable it returns the full path with overrideActive true; when it is set but unusable
        /// it returns null with failureReason set, and never falls back to the default. Checks run
        /// in order and the first failure is reported; any exception raised during them becomes
        /// path-prepare- followed by its type name.
        /// </summary>
        public string Resolve(
            string defaultPath,
            out bool overrideActive,
            out string failureReason)
        {
            overrideActive = false;
            failureReason = null;
            Capture();
            if (captureFailure != null)
            {
                return defaultPath;
            }
            if (configuredPath == null)
            {
                return defaultPath;
            }
            try
            {
                if (string.IsNullOrWhiteSpace(configuredPath))
                {
                    failureReason = "path-empty";
                    return null;
                }
                if (!Path.IsPathRooted(configuredPath))
                {
                    failureReason = "path-not-absolute";
                    return null;
                }
                var root = Path.GetPathRoot(configuredPath);
                // On Windows a path such as \data\account.json is rooted, but its root is a single
                // separator that depends on the current drive, so it is refused like a relative
                // path.
                if (string.IsNullOrEmpty(root) ||
                    (Path.DirectorySeparatorChar == '\\' && root.Length == 1))
                {
                    failureReason = "path-not-absolute";
                    return null;
                }
                // Any .. segment is refused before GetFullPath, which would otherwise collapse it.
                // Splitting on both separators also catches a\..\b on platforms where the
                // backslash is not a separator.
                var segments = configuredPath.Split('/', '\\');
                foreach (var segment in segments)
                {
                    if (string.Equals(segment, "..", StringComparison.Ordinal))
                    {
                        failureReason = "path-traversal";
                        return null;
                    }
                }
                var resolvedPath = Path.GetFullPath(configuredPath);
                var parent = Path.GetDirectoryName(resolvedPath);
                // A path ending in a separator, such as C:\data\, has an empty file name and is
                // refused.
                if (string.IsNullOrEmpty(parent) || string.IsNullOrEmpty(Path.GetFileName(resolvedPath)))
                {
                    failureReason = "path-filename-missing";
                    return null;
                }
                if (Directory.Exists(resolvedPath))
                {
                    failureReason = "path-is-directory";
                    return null;
                }
                // The parent directory is created before the write test and stays created even if
                // the test then fails.
                Directory.CreateDirectory(parent);
                if (!CanPersistAccount(parent, resolvedPath))
                {
                    failureReason = "path-not-writable";
                    return null;
                }
                overrideActive = true;
                return resolvedPath;
            }
            catch (Exception failure)
            {
                failureReason = "path-prepare-" + failure.GetType().Name;
                return null;
            }
        }

        /// <summary>
        /// Tests writability without changing the account content. An existing file must not be
        /// read-only and must open for reading and writing, and a new uniquely named file must be
        /// creatable in parent and accept one byte. Any exception means false. The probe file is
        /// deleted in finally, and failing to delete it also gives false.
        /// </summary>
        private static bool CanPersistAccount(string parent, string resolvedPath)
        {
            string probePath = null;
            var writable = true;
            try
            {
                if (File.Exists(resolvedPath))
                {
                    var attributes = File.GetAttributes(resolvedPath);
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        return false;
                    }
                    using (new FileStream(
                        resolvedPath,
                        FileMode.Open,
                        FileAccess.ReadWrite,
                        FileShare.Read))
                    {
                    }
                }
                probePath = Path.Combine(
                    parent,
                    ".solvedex-account-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
                using (var probe = new FileStream(
                    probePath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    probe.WriteByte(0);
                    probe.Flush();
                }
            }
            catch
            {
                writable = false;
            }
            finally
            {
                if (!string.IsNullOrEmpty(probePath) && File.Exists(probePath))
                {
                    try
                    {
                        File.Delete(probePath);
                    }
                    catch
                    {
                        writable = false;
                    }
                }
            }
            return writable;
        }
    }

    /// <summary>
    /// Process-wide cache of the resolved account path and of the directory used for companion
    /// files, guarded by ResolutionLock.
    /// </summary>
    public static class SolvedexOnlineAccountPathRuntime
    {
        public const string AccountFileName = "online-account.json";

        private static readonly SolvedexOnlineAccountPathConfiguration Configuration =
            new SolvedexOnlineAccountPathConfiguration();
        private static readonly object ResolutionLock = new object();
        private static bool resolved;
        private static string resolvedAccountPath;
        private static bool overrideActive;
        private static string companionRoot;

        /// <summary>
        /// Unity runs this before the splash screen, so the variable is captured at startup, ahead
        /// of the first resolution.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void CaptureAtStartup()
        {
            Configuration.Capture();
        }

        /// <summary>
        /// Only the first call computes anything; later calls return the cached path, null
        /// included, and ignore persistentRoot. Without an override, the path is built under the
        /// folder returned by SolvedexStockageDuCompte.DossierDuCompteDuProcessus, and an empty
        /// folder gives null. An unusable override gives null and an error log that marks the
        /// online account as disabled.
        /// </summary>
        public static string ResolveAccountPath(string persistentRoot)
        {
            lock (ResolutionLock)
            {
                if (resolved)
                {
                    return resolvedAccountPath;
                }
                var defaultPath = Path.Combine(persistentRoot, AccountFileName);
                string failure;
                resolvedAccountPath = Configuration.Resolve(
                    defaultPath,
                    out overrideActive,
                    out failure);
                companionRoot = persistentRoot;
                // This branch also covers a failed environment read, because Resolve reports that
                // case through EnvironmentReadFailure rather than through failureReason.
                if (string.IsNullOrEmpty(failure) && !overrideActive)
                {
                    var accountRoot = SolvedexStockageDuCompte.DossierDuCompteDuProcessus(persistentRoot);
                    companionRoot = accountRoot;
                    resolvedAccountPath = string.IsNullOrEmpty(accountRoot)
                        ? null
                        : Path.Combine(accountRoot, AccountFileName);
                }
                resolved = true;
                if (!string.IsNullOrEmpty(failure))
                {
                    Debug.LogError(
                        "[SOLVEDEXOnline] ACCOUNT_PATH_OVERRIDE_FATAL source=" +
                        SolvedexOnlineAccountPathConfiguration.EnvironmentName +
                        " reason=" +
                        failure +
                        " action=online-account-disabled");
                }
                else if (overrideActive)
                {
                    Debug.Log(
                        "[SOLVEDEXOnline] ACCOUNT_PATH_OVERRIDE_ACTIVE source=" +
                        SolvedexOnlineAccountPathConfiguration.EnvironmentName);
                }
                else if (!string.IsNullOrEmpty(Configuration.EnvironmentReadFailure))
                {
                    Debug.LogWarning(
                        "[SOLVEDEXOnline] ACCOUNT_PATH_ENV_READ_FAILED source=" +
                        SolvedexOnlineAccountPathConfiguration.EnvironmentName +
                        " reason=" +
                        Configuration.EnvironmentReadFailure +
                        " action=default-account-path");
                }
                return resolvedAccountPath;
            }
        }

        /// <summary>
        /// Resets the cache and the captured variable, so the next call resolves again from a fresh
        /// environment read.
        /// </summary>
        public static void OublierPourLesBancs()
        {
            lock (ResolutionLock)
            {
                resolved = false;
                resolvedAccountPath = null;
                overrideActive = false;
                companionRoot = null;
                Configuration.OublierLaCapture();
            }
        }

        /// <summary>
        /// Returns null when no account path could be resolved. With an override, companion files
        /// sit beside the account file with their name appended, so /data/acct.json and cache.json
        /// give /data/acct.json.cache.json. Otherwise they go in the companion root, or in
        /// persistentRoot when that root is empty.
        /// </summary>
        public static string ResolveCompanionPath(string persistentRoot, string companionFileName)
        {
            var accountPath = ResolveAccountPath(persistentRoot);
            if (string.IsNullOrEmpty(accountPath))
            {
                return null;
            }
            // overrideActive and companionRoot are read under the lock, because ResolveAccountPath
            // released it before returning.
            lock (ResolutionLock)
            {
                return overrideActive
                    ? accountPath + "." + companionFileName
                    : Path.Combine(
                        string.IsNullOrEmpty(companionRoot) ? persistentRoot : companionRoot,
                        companionFileName);
            }
        }
    }

    // Source de configuration embarquee dans le build joueur. Sous l'editeur, le
    // defaut embarque est ignore : il appartient au build.
    public static class SolvedexOnlinePackagedConfig
    {
        public const string ResourcePath = "online-config";

        private static bool ignoreDejaSignale;

        /// <summary>
        /// Loads the online-config text asset from Resources; returns null when the asset is
        /// absent.
        /// </summary>
        public static string ReadJson()
        {
            var asset = Resources.Load<TextAsset>(ResourcePath);
            if (asset == null)
            {
                return null;
            }
            return asset.text;
        }

        // Hors editeur, le defaut embarque s'applique ; sous l'editeur, il est
        // ignore et signale une seule fois s'il existe.
        public static string DefautApplicable()
        {
            // In a player build the packaged JSON is returned as it is, possibly null.
            if (!Application.isEditor)
            {
                return ReadJson();
            }
            // Under the editor the result is always null. The notice is logged at most once until
            // ReinitialiserPourTests resets the flag, and only when the asset has content.
            if (!ignoreDejaSignale)
            {
                ignoreDejaSignale = true;
                if (!string.IsNullOrWhiteSpace(ReadJson()))
                {
                    Debug.Log(
                        "[SolvedexOnline] DEFAUT_EMBARQUE_IGNORE contexte=editeur raison=le-defaut-produit-appartient-au-build consequence=pas-de-backend-configure-sans-source-locale");
                }
            }
            return null;
        }

        public static void ReinitialiserPourTests()
        {
            ignoreDejaSignale = false;
        }
    }

    // Garde des services sous le lanceur de tests : seuls le loopback et les
    // domaines reserves (invalid, test, example, localhost) sont autorises.
    public static class SolvedexOnlineGardeDesTests
    {
        /// <summary>
        /// Test-run state of the process; Refuser acts only when it is not Aucune.
        /// </summary>
        public enum Course : byte
        {
            Aucune,
            EnCours,
            Indeterminee
        }

        public const string Tag = "PROD_REFUSEE_SOUS_LE_LANCEUR_DE_TESTS";

        public const string TagHarnais = "HARNAIS_D_ECRITURE_REFUSE";

        public const string MotifHorsListeBlanche = "hote-hors-liste-blanche";

        // Motif d'un refus faute d'adresse resolue.
        public const string MotifAdresseNonResolue = "adresse-non-resolue";

        // Autorise le loopback (127.x.x.x, ::1) et les domaines reserves
        // ainsi que leurs sous-domaines.
        public static bool HoteAutorise(string hote)
        {
            if (string.IsNullOrWhiteSpace(hote))
            {
                return false;
            }
            // Case, surrounding blanks and trailing dots are ignored, so " API.Example. " becomes
            // api.example.
            var h = hote.Trim().ToLowerInvariant().TrimEnd('.');
            // [::1] is the bracketed form that Uri.Host gives for the IPv6 loopback.
            if (h == "::1" || h == "[::1]")
            {
                return true;
            }
            var octets = h.Split('.');
            if (octets.Length == 4 && octets[0] == "127")
            {
                var toutesValides = true;
                for (var i = 1; i < 4; i++)
                {
                    int valeur;
                    toutesValides &= octets[i].Length <= 3
                        && int.TryParse(octets[i], out valeur)
                        && valeur >= 0 && valeur <= 255;
                }
                if (toutesValides)
                {
                    return true;
                }
            }
            // A match must be the whole host or a full label suffix: foo.test passes, footest does
            // not.
            for (var i = 0; i < DomainesReserves.Length; i++)
            {
                var reserve = DomainesReserves[i];
                if (h == reserve
                    || h.EndsWith("." + reserve, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        // Une entree nulle ou non absolue n'est jamais autorisee.
        public static bool UrlAutorisee(string url)
        {
            Uri emis;
            if (string.IsNullOrWhiteSpace(url) ||
                !Uri.TryCreate(url.Trim(), UriKind.Absolute, out emis))
            {
                return false;
            }
            // Uri.IsLoopback covers loopback addresses and the localhost name, and HoteAutorise
            // adds the reserved domains and their subdomains.
            return emis.IsLoopback || HoteAutorise(emis.Host);
        }

        /// <summary>
        /// Refuses only during a test run, and only a resolved URL that is not allowed; an empty
        /// URL is not refused here. Because CourseDuProcessus returns Aucune, a call that passes
        /// its result refuses nothing.
        /// </summary>
        public static bool Refuser(Course course, string urlResolue)
        {
            return course != Course.Aucune
                && !string.IsNullOrEmpty(urlResolue)
                && !UrlAutorisee(urlResolue);
        }

        public static Course CourseDuProcessus()
        {
            return Course.Aucune;
        }

        public const string TypeDesCourses =
            "UnityEditor.TestTools.TestRunner.TestRun.TestJobDataHolder, UnityEditor.TestRunner";

        private static readonly string[] DomainesReserves =
        {
            "invalid", "test", "example", "localhost"
        };

        /// <summary>
        /// Resolves the game's base URL and discards the cohort and diagnostic. A thrown exception
        /// or a failed resolution is treated as no address, which the overload then refuses as
        /// unresolved.
        /// </summary>
        public static bool HarnaisDEcritureAutorise(string harnais)
        {
            string urlResolue = null;
            string ignorerCohorte;
            string ignorerDiagnostic;
            bool resolutionReussie;
            try
            {
                resolutionReussie = SolvedexOnlineServicePrimitives.TryResolveBaseUrlDuJeu(
                    out urlResolue,
                    out ignorerCohorte,
                    out ignorerDiagnostic);
            }
            catch (Exception)
            {
                resolutionReussie = false;
            }
            return HarnaisDEcritureAutorise(
                harnais,
                resolutionReussie ? urlResolue : null);
        }

        /// <summary>
        /// Allows a write harness only for a URL that passes UrlAutorisee. Otherwise it logs one
        /// warning and returns false; the warning gives the reason (unresolved when the URL is
        /// empty, off the allowlist otherwise) and the host alone.
        /// </summary>
        public static bool HarnaisDEcritureAutorise(string harnais, string urlResolue)
        {
            if (UrlAutorisee(urlResolue))
            {
                return true;
            }
            var motif = string.IsNullOrEmpty(urlResolue)
                ? MotifAdresseNonResolue
                : MotifHorsListeBlanche;
            Debug.LogWarning(
                "[SolvedexOnline] HARNAIS_D_ECRITURE_REFUSE harnais=" + (harnais ?? "?") +
                " motif=" + motif + " hote=" + HoteDe(urlResolue) +
                " consequence=harnais-inerte remede=SOLVEDEX_ONLINE_URL-vers-un-backend-de-banc-localhost-ou-domaine-reserve");
            return false;
        }

        /// <summary>
        /// Only the host is logged, never the full URL; aucun stands for an empty or unparsable
        /// URL.
        /// </summary>
        private static string HoteDe(string url)
        {
            Uri emis;
            return string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out emis)
                ? "aucun"
                : emis.Host;
        }
    }
}
