/*
 * Fetches one character package from a loopback HTTP backend and keeps a verified copy on disk.
 * FetchAsync runs these steps in order: a dev login that yields a bearer token, an inventory read,
 * the choice of the first ready character, and a lookup of a cache directory named after its
 * package hash. On a cache miss, the core files and then the artifacts declared by the manifest
 * are downloaded into a temporary directory. That directory is checked against the distribution
 * hash and by core validation, then moved into the cache. A cached copy that fails validation is
 * purged and downloaded again. A failed download removes its temporary directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SOLVEDEX.Online;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Refonte.Hermes
{
    /// <summary>
    /// Client de consommation des Character Packages Hermes. v1: HTTP localhost uniquement.
    /// Les octets distribués sont verrouillés par package_hash puis propagés aux hashes internes.
    /// </summary>
    public sealed class HermesPackageClient
    {
        private const string CacheFolderName = "HermesCharacterPackages";
        /// <summary>
        /// Cache paths take the form root/HermesCharacterPackages/v1/&lt;package hash&gt;.
        /// </summary>
        private const string CacheVersion = "v1";
        private const int RequestTimeoutSeconds = 30;
        private const string ManifestFileName = "manifest.json";

        /// <summary>
        /// These files are downloaded first and must all be present before a distribution hash is
        /// computed. manifest.json is among them so that the declared artifacts can be read once
        /// this loop ends.
        /// </summary>
        private static readonly string[] CoreDistributionFiles =
        {
            "creature.glb",
            "face_anchor.json",
            "generation-entitlements.json",
            "manifest.json"
        };

        /// <summary>
        /// Stored without a trailing slash, and every request path begins with '/', so
        /// concatenation yields exactly one separator.
        /// </summary>
        private readonly string baseUrl;
        private readonly string cacheRoot;

        public static string DefaultCacheRoot
        {
            get
            {
                return Path.Combine(SolvedexRacineDeDonnees.Racine, CacheFolderName, CacheVersion);
            }
        }

        public HermesPackageClient(string baseUrl) : this(baseUrl, DefaultCacheRoot)
        {
        }

        internal HermesPackageClient(string baseUrl, string cacheRoot)
        {
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri parsed)
                || !string.Equals(parsed.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || !parsed.IsLoopback
                || !string.IsNullOrEmpty(parsed.Query)
                || !string.IsNullOrEmpty(parsed.Fragment))
            {
                throw new ArgumentException("HermesPackageClient exige une URL HTTP localhost absolue sans query/fragment.", nameof(baseUrl));
            }
            if (string.IsNullOrWhiteSpace(cacheRoot))
            {
                throw new ArgumentException("Racine de cache absente.", nameof(cacheRoot));
            }

            this.baseUrl = baseUrl.TrimEnd('/');
            // Made absolute here so the cache, temporary and move paths built later all share one
            // rooted base.
            this.cacheRoot = Path.GetFullPath(cacheRoot);
        }

        /// <summary>
        /// A result served from cache has cacheHit true and downloadCount 0. A fresh download
        /// counts one per file written.
        /// </summary>
        public sealed class FetchResult
        {
            public string characterId;
            public string inventorySlug;
            public string remotePackageHash;
            public string cacheDirectory;
            public bool cacheHit;
            public int downloadCount;
            public HermesRuntimeCompilerCore.CharacterPackage package;
        }

        /// <summary>
        /// Any failure surfaces as an exception. Only the cache revalidation is caught, and that
        /// leads to a purge. Every other error propagates after the temporary directory is removed.
        /// </summary>
        public async Task<FetchResult> FetchAsync(string displayName, string requestedCharacterId = null)
        {
            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new ArgumentException("display_name dev absent.", nameof(displayName));
            }

            var loginBody = new JObject { ["display_name"] = displayName.Trim() };
            JObject loginJson = ParseObject(
                await SendJsonAsync("POST", "/auth/dev-login", loginBody.ToString(Formatting.None), null),
                "réponse dev-login");
            // The token must be a non-empty JSON string. It is sent as the Bearer header on the
            // inventory and download requests.
            string token = RequireString(loginJson, "token", "réponse dev-login");
            Debug.Log("[HermesPackageClient] DEV_LOGIN_OK displayName=" + displayName.Trim());

            string inventoryJson = await SendJsonAsync("GET", "/me/characters", null, token);
            JArray inventory;
            try
            {
                // The inventory body must be a top-level JSON array; an object or malformed text
                // throws here.
                inventory = JArray.Parse(inventoryJson);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Inventaire backend illisible : " + exception.Message, exception);
            }

            // A null or empty requestedCharacterId selects the first ready entry.
            JObject selected = SelectReadyCharacter(inventory, requestedCharacterId);
            string characterId = RequireString(selected, "id", "inventaire personnage");
            string slug = RequireString(selected, "slug", "inventaire personnage");
            // The hash is validated as SHA-256 and lowercased, so the same package always maps to
            // the same cache directory name.
            string remoteHash = RequireSha(RequireString(selected, "package_hash", "inventaire personnage"), "inventaire.package_hash")
                .ToLowerInvariant();
            Debug.Log(
                "[HermesPackageClient] INVENTORY_OK count=" + inventory.Count +
                " characterId=" + characterId +
                " slug=" + slug +
                " packageHash=" + Prefix(remoteHash));

            // The root is created before the cache check, because the temporary download directory
            // is created inside it.
            Directory.CreateDirectory(cacheRoot);
            string cacheDirectory = Path.Combine(cacheRoot, remoteHash);
            // An existing directory is reused only if it still hashes and validates correctly. Any
            // exception deletes it, and execution falls through to a full download.
            if (Directory.Exists(cacheDirectory))
            {
                try
                {
                    HermesRuntimeCompilerCore.CharacterPackage cached = ValidateDownloadedPackage(cacheDirectory, remoteHash);
                    Debug.Log(
                        "[HermesPackageClient] CACHE_HIT packageHash=" + Prefix(remoteHash) +
                        " downloadCount=0 path=" + cacheDirectory);
                    return BuildResult(characterId, slug, remoteHash, cacheDirectory, true, 0, cached);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[HermesPackageClient] CACHE_CORRUPT_PURGE packageHash=" + Prefix(remoteHash) + " reason=" + exception.Message);
                    Directory.Delete(cacheDirectory, true);
                }
            }

            // A GUID in "N" format gives 32 hex digits without hyphens, so concurrent fetches get
            // distinct temporary directories. Keeping them under cacheRoot places the later
            // Directory.Move within the same root.
            string temporaryDirectory = Path.Combine(cacheRoot, ".download-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporaryDirectory);
            int downloadCount = 0;
            try
            {
                // DownloadIntoAsync returns 1 per file. For example, 4 core files plus 2 declared
                // artifacts give downloadCount 6.
                for (int i = 0; i < CoreDistributionFiles.Length; i++)
                {
                    downloadCount += await DownloadIntoAsync(
                        temporaryDirectory,
                        characterId,
                        CoreDistributionFiles[i],
                        token);
                }

                // Les artefacts déclarés par le manifest sont téléchargés en plus
                // des fichiers noyau, pour que le hash de distribution les couvre.
                foreach (string artifactName in ReadDeclaredArtifactNames(Path.Combine(temporaryDirectory, ManifestFileName)))
                {
                    // An artifact whose name matches a file already downloaded, such as a core
                    // file, is not fetched a second time.
                    if (!File.Exists(Path.Combine(temporaryDirectory, artifactName)))
                    {
                        downloadCount += await DownloadIntoAsync(temporaryDirectory, characterId, artifactName, token);
                    }
                }

                // Validation runs on the temporary copy, so an existing cache entry is only
                // replaced by content that has passed both checks.
                HermesRuntimeCompilerCore.CharacterPackage validated = ValidateDownloadedPackage(temporaryDirectory, remoteHash);
                // Directory.Move throws if the destination exists, so any directory already at the
                // final path is removed first.
                if (Directory.Exists(cacheDirectory))
                {
                    Directory.Delete(cacheDirectory, true);
                }
                Directory.Move(temporaryDirectory, cacheDirectory);
                // The package was validated against the temporary path, which no longer exists
                // after the move. It is rebased onto cacheDirectory before being returned.
                validated.RebaseTo(cacheDirectory);
                Debug.Log(
                    "[HermesPackageClient] CACHE_STORE packageHash=" + Prefix(remoteHash) +
                    " downloadCount=" + downloadCount + " path=" + cacheDirectory);
                return BuildResult(characterId, slug, remoteHash, cacheDirectory, false, downloadCount, validated);
            }
            catch
            {
                // If the failure happened after the move, the temporary path is already gone and
                // nothing is deleted. The bare throw keeps the original exception.
                if (Directory.Exists(temporaryDirectory))
                {
                    Directory.Delete(temporaryDirectory, true);
                }
                throw;
            }
        }

        /// <summary>
        /// Checks run in two stages: first the hash of the whole flat directory against the
        /// inventory's package_hash, then core validation of the internal hashes. A mismatch in the
        /// first stage throws before any file content is parsed.
        /// </summary>
        private HermesRuntimeCompilerCore.CharacterPackage ValidateDownloadedPackage(string directory, string expectedRemoteHash)
        {
            string actualRemoteHash = ComputeDistributionHash(directory);
            if (!string.Equals(actualRemoteHash, expectedRemoteHash, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogError("[HermesPackageClient] DISTRIBUTION_SHA_MISMATCH expected=" + Prefix(expectedRemoteHash) + " actual=" + Prefix(actualRemoteHash));
                throw new InvalidOperationException(
                    "SHA-256 de distribution refusé : attendu " + Prefix(expectedRemoteHash) +
                    ", reçu " + Prefix(actualRemoteHash));
            }
            Debug.Log("[HermesPackageClient] DISTRIBUTION_SHA_OK packageHash=" + Prefix(actualRemoteHash));

            var package = HermesRuntimeCompilerCore.ValidatePackage(directory, null);
            Debug.Log(
                "[HermesPackageClient] MANIFEST_SHA_OK manifest=" + Prefix(package.manifestSha256) +
                " contract=" + Prefix(package.contractSha256) +
                " glb=" + Prefix(package.glbSha256) +
                " corePackage=" + Prefix(package.packageHash));
            return package;
        }

        /// <summary>
        /// Hash de DISTRIBUTION d'un dossier de package plat : refuse tout
        /// sous-dossier et exige les fichiers noyau avant de déléguer le calcul
        /// au module canonique.
        /// </summary>
        public static string ComputeDistributionHash(string directory)
        {
            // The structural checks run before the hash is delegated. A missing core file
            // therefore raises a FileNotFoundException naming its path instead of appearing as a
            // hash mismatch.
            if (Directory.GetDirectories(directory).Length > 0)
            {
                throw new InvalidOperationException(
                    "Character Package : sous-dossier inattendu — ce client ne distribue que des packages plats, " +
                    "le hash ne serait pas reproductible face au backend. Package refusé.");
            }

            for (int i = 0; i < CoreDistributionFiles.Length; i++)
            {
                string required = Path.Combine(directory, CoreDistributionFiles[i]);
                if (!File.Exists(required))
                {
                    throw new FileNotFoundException("Fichier distribué requis absent.", required);
                }
            }

            return HermesRuntimeCompilerCore.ComputeDistributionHash(directory);
        }

        /// <summary>
        /// Noms des artefacts déclarés dans le manifest téléchargé (manifest.artifacts).
        /// Chaque nom est validé comme simple nom de fichier et un artefact ne peut
        /// pas déclarer le manifest lui-même.
        /// </summary>
        public static List<string> ReadDeclaredArtifactNames(string manifestPath)
        {
            JObject manifestJson;
            try
            {
                manifestJson = JObject.Parse(File.ReadAllText(manifestPath, Encoding.UTF8));
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("manifest.json distribué illisible : " + exception.Message, exception);
            }

            var names = new List<string>();
            JToken artifacts = manifestJson["artifacts"];
            if (artifacts == null || artifacts.Type == JTokenType.Null)
            {
                return names;
            }
            var artifactObject = artifacts as JObject;
            if (artifactObject == null)
            {
                throw new InvalidOperationException("manifest.artifacts n'est pas un objet — package refusé.");
            }
            foreach (JProperty artifact in artifactObject.Properties())
            {
                names.Add(HermesRuntimeCompilerCore.RequireSimplePackageFileName(artifact.Name, "manifest.artifacts[nom]"));
            }
            // This runs after every name has been validated, and the comparison ignores case, so
            // "MANIFEST.JSON" is rejected as well.
            if (names.Exists(name => string.Equals(name, ManifestFileName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException(
                    "manifest.artifacts se déclare LUI-MÊME (manifest.json) : un fichier ne peut pas contenir son propre SHA — " +
                    "contrat inattendu, package refusé.");
            }
            return names;
        }

        private async Task<int> DownloadIntoAsync(string directory, string characterId, string filename, string bearerToken)
        {
            // The id and the filename are escaped separately, so a '/' inside either one becomes
            // %2F and cannot add URL path segments.
            byte[] bytes = await DownloadAsync(
                "/content/characters/" + Uri.EscapeDataString(characterId) + "/" + Uri.EscapeDataString(filename),
                bearerToken);
            // The file is written under the name as given. Callers pass either a core file name or
            // a name already checked by RequireSimplePackageFileName.
            File.WriteAllBytes(Path.Combine(directory, filename), bytes);
            Debug.Log("[HermesPackageClient] DOWNLOAD_OK file=" + filename + " bytes=" + bytes.Length.ToString(CultureInfo.InvariantCulture));
            // Always returns 1, so the caller's sum is a file count.
            return 1;
        }

        private async Task<string> SendJsonAsync(string method, string path, string jsonBody, string bearerToken)
        {
            using (var request = new UnityWebRequest(baseUrl + path, method))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                // A body and its JSON Content-Type are attached only when jsonBody is non-null.
                // Here that is only for the POST login.
                if (jsonBody != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonBody));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                SetAuthorization(request, bearerToken);
                await SendAsync(request);
                // The text is read inside the using block, before the request is disposed.
                return request.downloadHandler.text;
            }
        }

        private async Task<byte[]> DownloadAsync(string path, string bearerToken)
        {
            using (UnityWebRequest request = UnityWebRequest.Get(baseUrl + path))
            {
                SetAuthorization(request, bearerToken);
                await SendAsync(request);
                byte[] bytes = request.downloadHandler.data;
                // An empty body is rejected, so a zero-byte file is never written into the package
                // directory.
                if (bytes == null || bytes.Length == 0)
                {
                    throw new InvalidOperationException("Téléchargement vide : " + path);
                }
                return bytes;
            }
        }

        private static async Task SendAsync(UnityWebRequest request)
        {
            request.timeout = RequestTimeoutSeconds;
            request.redirectLimit = 0; // Aucune redirection suivie : un 3xx est une erreur.
            UnityWebRequestAsyncOperation operation = request.SendWebRequest();
            // The operation is polled with Task.Yield until it is done, instead of blocking the
            // calling thread.
            while (!operation.isDone)
            {
                await Task.Yield();
            }
            // A non-success result covers connection failures and HTTP error statuses. With
            // redirectLimit 0, it also covers any redirect.
            if (request.result != UnityWebRequest.Result.Success)
            {
                // Le corps de réponse, tronqué, complète le résumé d'erreur de Unity.
                string responseBody = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
                // The body is cut to its first 512 characters so the exception message stays
                // bounded.
                if (responseBody.Length > 512) responseBody = responseBody.Substring(0, 512);
                throw new InvalidOperationException(
                    "HTTP " + request.responseCode + " " + request.method + " " + request.url + " refusé : " +
                    request.error + (string.IsNullOrEmpty(responseBody) ? string.Empty : " — " + responseBody));
            }
        }

        private static void SetAuthorization(UnityWebRequest request, string token)
        {
            // With a null or empty token, no Authorization header is sent; this is how the
            // dev-login request goes out.
            if (!string.IsNullOrEmpty(token))
            {
                request.SetRequestHeader("Authorization", "Bearer " + token);
            }
        }

        /// <summary>
        /// Entries that are not objects are skipped. The status must equal "ready" exactly,
        /// including case, and the first match in array order wins. For example,
        /// [{"id":"a","status":"pending"},{"id":"b","status":"ready"}] yields b when no id is
        /// requested, and throws when "a" is requested.
        /// </summary>
        private static JObject SelectReadyCharacter(JArray inventory, string requestedCharacterId)
        {
            for (int i = 0; i < inventory.Count; i++)
            {
                if (!(inventory[i] is JObject item))
                {
                    continue;
                }
                string status = item.Value<string>("status");
                string id = item.Value<string>("id");
                if (!string.Equals(status, "ready", StringComparison.Ordinal))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(requestedCharacterId) &&
                    !string.Equals(id, requestedCharacterId, StringComparison.Ordinal))
                {
                    continue;
                }
                return item;
            }
            throw new InvalidOperationException(
                string.IsNullOrEmpty(requestedCharacterId)
                    ? "Inventaire vide : aucun Character Package ready."
                    : "Character Package demandé absent ou non ready : " + requestedCharacterId);
        }

        private static FetchResult BuildResult(
            string characterId,
            string slug,
            string remoteHash,
            string directory,
            bool cacheHit,
            int downloadCount,
            HermesRuntimeCompilerCore.CharacterPackage package)
        {
            return new FetchResult
            {
                characterId = characterId,
                inventorySlug = slug,
                remotePackageHash = remoteHash,
                cacheDirectory = directory,
                cacheHit = cacheHit,
                downloadCount = downloadCount,
                package = package
            };
        }

        private static JObject ParseObject(string json, string label)
        {
            try
            {
                return JObject.Parse(json);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(label + " illisible : " + exception.Message, exception);
            }
        }

        private static string RequireString(JObject value, string key, string context)
        {
            JToken token = value[key];
            // A missing key, a non-string token such as a number, or an empty string all produce
            // the exception. For example, a missing token gives "réponse dev-login.token absent ou
            // invalide."
            string output = token != null && token.Type == JTokenType.String ? (string)token : null;
            if (string.IsNullOrEmpty(output))
            {
                throw new InvalidOperationException(context + "." + key + " absent ou invalide.");
            }
            return output;
        }

        private static string RequireSha(string value, string context)
        {
            // The value is returned unchanged; the caller does any lowercasing.
            if (!HermesRuntimeCompilerCore.IsSha256(value))
            {
                throw new InvalidOperationException(context + " n'est pas un SHA-256.");
            }
            return value;
        }

        private static string Hex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        private static string Prefix(string sha)
        {
            // Logs show the first 12 characters of a hash. Shorter strings are shown whole, and
            // null or empty strings show "(absent)".
            return string.IsNullOrEmpty(sha) ? "(absent)" : sha.Substring(0, Math.Min(12, sha.Length));
        }
    }
}
