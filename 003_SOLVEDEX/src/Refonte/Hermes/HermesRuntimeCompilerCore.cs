using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Materials;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Refonte.Hermes
{
    /// <summary>
    /// Le cœur du compilateur runtime : validation fail-closed d'un Character Package plat,
    /// hashes (paquet noyau, distribution), lecture stricte des métadonnées, import glTF du
    /// mesh source, ajustement au gabarit du donneur et skin canonique le long de l'échine.
    /// </summary>
    public static class HermesRuntimeCompilerCore
    {
        public const string GlbFileName = "creature.glb";
        public const string FaceAnchorFileName = "face_anchor.json";
        public const string ManifestFileName = "manifest.json";
        /// <summary>Les fichiers qui forment le paquet noyau, dans l'ordre du hash.</summary>
        public static readonly string[] CorePackageFiles = { GlbFileName, FaceAnchorFileName, ManifestFileName };
        /// <summary>Un fichier de métadonnées (manifest, contrat) plus gros est refusé.</summary>
        public const int MetadonneesOctetsMax = 1024 * 1024;

        /// <summary>Un Character Package validé : identité, dossier et empreintes.</summary>
        public sealed class CharacterPackage
        {
            public string slug;
            public string characterId;
            public string displayName;
            public string directory;
            /// <summary>Hash du paquet noyau (glb + contrat + manifest).</summary>
            public string packageHash;
            public string glbSha256;
            public string contractSha256;
            public string manifestSha256;
            public HermesFaceAnchorContract faceAnchor;

            /// <summary>Le même paquet, déplacé tel quel dans un autre dossier.</summary>
            public void RebaseTo(string newDirectory)
            {
                directory = newDirectory;
                if (faceAnchor != null) faceAnchor.runDir = newDirectory;
            }
        }

        /// <summary>Le mesh source du GLB importé, dans l'espace de son rendu.</summary>
        public sealed class SourceMesh
        {
            public string name;
            public Mesh mesh;
            public Material material;
            public Texture2D albedo;
            public Matrix4x4[] bindposes;
            public BoneWeight[] boneWeights;
            /// <summary>Espace du mesh → espace de la racine importée (y = hauteur).</summary>
            public Matrix4x4 meshToRoot;
            public Transform root;
            public int vertexCount;
        }

        /// <summary>Le GLB importé : la racine instanciée, le mesh source et l'import qui possède les ressources.</summary>
        public sealed class LoadedPackage : IDisposable
        {
            public GameObject root;
            public SourceMesh source;
            internal GltfImport import;

            /// <summary>Les meshes, matériaux et textures créés par l'import.</summary>
            public IEnumerable<UnityEngine.Object> RessourcesPossedees()
            {
                var vus = new HashSet<UnityEngine.Object>();
                if (import != null)
                {
                    foreach (var mesh in import.GetMeshes()) if (mesh != null && vus.Add(mesh)) yield return mesh;
                    for (int i = 0; i < import.MaterialCount; i++)
                    {
                        var m = import.GetMaterial(i);
                        if (m != null && vus.Add(m)) yield return m;
                    }
                    for (int i = 0; i < import.TextureCount; i++)
                    {
                        var t = import.GetTexture(i);
                        if (t != null && vus.Add(t)) yield return t;
                    }
                }
                if (source != null)
                {
                    if (source.mesh != null && vus.Add(source.mesh)) yield return source.mesh;
                    if (source.albedo != null && vus.Add(source.albedo)) yield return source.albedo;
                }
            }

            public void Dispose()
            {
                if (import != null) import.Dispose();
                import = null;
            }
        }

        /// <summary>Mesures de l'ajustement au donneur.</summary>
        public sealed class FitMetrics
        {
            public float p05;
            public float p95;
            public float scale;
            public int protrusions;
            public Bounds outputBounds;
        }

        /// <summary>La teinte de peau déclarée par le manifest (skin_tone).</summary>
        public sealed class SkinTone
        {
            public Color color;
            public string source;

            public string ReportLine()
            {
                return "skin_tone #" + ColorUtility.ToHtmlStringRGB(color) + (string.IsNullOrEmpty(source) ? "" : " (" + source + ")");
            }
        }

        public static bool IsSha256(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))) return false;
            return true;
        }

        /// <summary>Un simple nom de fichier du dossier plat, jamais un chemin.</summary>
        public static string RequireSimplePackageFileName(string name, string context)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".."
                || name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0 || name.IndexOf(':') >= 0
                || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Trim() != name)
            {
                throw new InvalidOperationException(context + " : nom de fichier refusé (" + (name ?? "null") + ") — simple nom attendu.");
            }
            return name;
        }

        /// <summary>Les octets exacts d'un fichier de métadonnées, borné.</summary>
        public static byte[] LireMetadonnees(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("Métadonnées absentes.", path);
            if (info.Length > MetadonneesOctetsMax)
                throw new InvalidOperationException("Métadonnées trop grandes (" + info.Length + " o) : " + path);
            return File.ReadAllBytes(path);
        }

        /// <summary>UTF-8 strict, un objet JSON, clés uniques.</summary>
        public static JObject AnalyserMetadonnees(byte[] bytes)
        {
            string texte;
            try { texte = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { throw new InvalidOperationException("métadonnées : UTF-8 invalide"); }
            if (texte.Length > 0 && texte[0] == '\uFEFF') throw new InvalidOperationException("métadonnées : BOM refusé");
            var reglages = new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error };
            using (var lecteur = new JsonTextReader(new StringReader(texte)) { DateParseHandling = DateParseHandling.None })
            {
                var jeton = JToken.ReadFrom(lecteur, reglages);
                if (lecteur.Read()) throw new InvalidOperationException("métadonnées : contenu après l'objet");
                var objet = jeton as JObject;
                if (objet == null) throw new InvalidOperationException("métadonnées : objet JSON attendu");
                return objet;
            }
        }

        public static JObject LireObjetMetadonnees(string path)
        {
            return AnalyserMetadonnees(LireMetadonnees(path));
        }

        /// <summary>
        /// Hash d'une liste de fichiers du dossier : SHA-256 des lignes « nom\nsha256\n », noms
        /// dans l'ordre donné.
        /// </summary>
        static string HashDesFichiers(string directory, IList<string> names)
        {
            var texte = new StringBuilder();
            foreach (var name in names)
            {
                texte.Append(name).Append('\n');
                texte.Append(Sha256Hex(File.ReadAllBytes(Path.Combine(directory, name)))).Append('\n');
            }
            return Sha256Hex(Encoding.UTF8.GetBytes(texte.ToString()));
        }

        /// <summary>
        /// Hash de DISTRIBUTION d'un dossier plat : tous ses fichiers, triés par nom (ordinal).
        /// Un sous-dossier rend le hash non reproductible : refusé.
        /// </summary>
        public static string ComputeDistributionHash(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                throw new DirectoryNotFoundException("Dossier de package introuvable : " + directory);
            if (Directory.GetDirectories(directory).Length > 0)
                throw new InvalidOperationException("Package : sous-dossier inattendu — hash de distribution défini sur un dossier plat.");
            var names = new List<string>();
            foreach (var file in Directory.GetFiles(directory)) names.Add(RequireSimplePackageFileName(Path.GetFileName(file), "package"));
            names.Sort(StringComparer.Ordinal);
            return HashDesFichiers(directory, names);
        }

        /// <summary>
        /// Validation fail-closed : fichiers noyau présents, manifest lisible (slug), contrat de
        /// visage lié au GLB et au manifest, hash du paquet noyau égal à l'attendu s'il est donné.
        /// </summary>
        public static CharacterPackage ValidatePackage(string directory, string expectedPackageHash = null)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                throw new InvalidOperationException("Character Package : dossier introuvable : " + directory);
            foreach (var name in CorePackageFiles)
            {
                if (!File.Exists(Path.Combine(directory, name)))
                    throw new InvalidOperationException("Character Package : fichier noyau absent : " + name);
            }
            if (expectedPackageHash != null && !IsSha256(expectedPackageHash))
                throw new ArgumentException("packageHash : SHA-256 hexadécimal attendu", nameof(expectedPackageHash));

            string glbPath = Path.Combine(directory, GlbFileName);
            byte[] manifestBytes = LireMetadonnees(Path.Combine(directory, ManifestFileName));
            JObject manifest;
            try { manifest = AnalyserMetadonnees(manifestBytes); }
            catch (Exception ex) { throw new InvalidOperationException("Character Package : manifest.json illisible (" + ex.Message + ")."); }

            string slug = ChaineOuNul(manifest, "slug");
            if (string.IsNullOrEmpty(slug))
                throw new InvalidOperationException("Character Package : manifest.slug absent.");

            // Le contrat vérifie lui-même son sha contre la référence du manifest et le GLB.
            var contract = HermesFaceAnchorContract.Load(directory, glbPath);

            var package = new CharacterPackage
            {
                slug = slug,
                characterId = ChaineOuNul(manifest, "character_id"),
                displayName = ChaineOuNul(manifest, "display_name") ?? slug,
                directory = directory,
                glbSha256 = Sha256Hex(File.ReadAllBytes(glbPath)),
                contractSha256 = contract.contractSha256,
                manifestSha256 = Sha256Hex(manifestBytes),
                faceAnchor = contract,
                packageHash = HashDesFichiers(directory, CorePackageFiles),
            };
            if (expectedPackageHash != null && !string.Equals(expectedPackageHash, package.packageHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Character Package : packageHash " + package.packageHash.Substring(0, 12)
                    + " != attendu " + expectedPackageHash.Substring(0, Math.Min(12, expectedPackageHash.Length)) + " — refusé.");
            }
            return package;
        }

        /// <summary>La même validation ; hors du thread principal quand <paramref name="enFond"/>.</summary>
        public static Task<CharacterPackage> ValidatePackageAsync(string directory, string expectedPackageHash, bool enFond)
        {
            if (!enFond) return Task.FromResult(ValidatePackage(directory, expectedPackageHash));
            return Task.Run(() => ValidatePackage(directory, expectedPackageHash));
        }

        /// <summary>
        /// Importe creature.glb (aucune ressource externe), instancie la scène sous une racine
        /// inactive le temps de l'instanciation et retient le premier mesh rendu comme mesh source.
        /// </summary>
        public static async Task<LoadedPackage> LoadPackageAsync(CharacterPackage package, Transform parent,
            IMaterialGenerator materialGenerator, IDeferAgent deferAgent)
        {
            if (package == null) throw new ArgumentNullException(nameof(package));
            string glbPath = Path.Combine(package.directory, GlbFileName);
            HermesGlbPreControle.Verifier(glbPath);
            var sansUri = new HermesGltfSansRessourceExterne();
            var import = new GltfImport(sansUri, deferAgent ?? new UninterruptedDeferAgent(), materialGenerator);
            var loaded = new LoadedPackage { import = import };
            try
            {
                if (!await import.LoadFile(glbPath))
                    throw new InvalidOperationException("Character Package : GLB refusé par l'import (" + package.slug + ").");
                if (sansUri.UriDemandee)
                    throw new InvalidOperationException("Character Package : ressource externe demandée (" + sansUri.PremiereUriMasquee + ").");
                var root = new GameObject(package.slug + "_A_Raw");
                loaded.root = root;
                if (parent != null) root.transform.SetParent(parent, false);
                root.SetActive(false);
                if (!await import.InstantiateMainSceneAsync(root.transform))
                    throw new InvalidOperationException("Character Package : instanciation du GLB échouée (" + package.slug + ").");
                loaded.source = Source(root);
                if (loaded.source == null)
                    throw new InvalidOperationException("Character Package : aucun mesh rendu dans le GLB (" + package.slug + ").");
                // Le niveau A conservé se présente tel quel (le spike le place par ses bornes de rendu).
                root.SetActive(true);
                return loaded;
            }
            catch
            {
                if (loaded.root != null) UnityEngine.Object.Destroy(loaded.root);
                loaded.Dispose();
                throw;
            }
        }

        static SourceMesh Source(GameObject root)
        {
            Mesh mesh = null;
            Renderer rendu = null;
            var skinned = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (skinned != null && skinned.sharedMesh != null) { mesh = skinned.sharedMesh; rendu = skinned; }
            else
            {
                foreach (var filtre in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filtre.sharedMesh == null) continue;
                    mesh = filtre.sharedMesh;
                    rendu = filtre.GetComponent<Renderer>();
                    break;
                }
            }
            if (mesh == null) return null;
            var material = rendu != null ? rendu.sharedMaterial : null;
            Transform porteur = rendu != null ? rendu.transform : root.transform;
            return new SourceMesh
            {
                name = mesh.name,
                mesh = mesh,
                material = material,
                albedo = material != null ? material.mainTexture as Texture2D : null,
                bindposes = mesh.bindposes,
                boneWeights = mesh.boneWeights,
                meshToRoot = root.transform.worldToLocalMatrix * porteur.localToWorldMatrix,
                root = root.transform,
                vertexCount = mesh.vertexCount,
            };
        }

        /// <summary>
        /// Ajuste le mesh source au gabarit du donneur. Les hauteurs p05/p95 (espace racine) sont
        /// mesurées sans les protrusions ; <paramref name="enveloppe"/> les reçoit sur la copie
        /// encore en espace mesh ; puis la copie passe à l'échelle : la bande p05..p95 couvre la
        /// hauteur du donneur, centrée sur lui en x/z, sa base posée au bas du donneur.
        /// </summary>
        public static async Task<HermesRuntimeBodyPasses.FittedBodyResult> BuildFittedMeshAsync(
            SourceMesh source,
            Bounds donorBounds,
            string name,
            Func<Vector3[], Vector3, Vector3, float, bool[]> protrusions,
            Func<Mesh, float, float, Task> enveloppe,
            Action<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer)
        {
            if (source == null || source.mesh == null) throw new InvalidOperationException("Fit : mesh source absent.");
            var tranches = new HermesWorkSlices(agent, mesurer);
            var mesh = UnityEngine.Object.Instantiate(source.mesh);
            mesh.name = name;
            try
            {
                var matrice = source.meshToRoot;
                var sommets = mesh.vertices;
                var racine = new Vector3[sommets.Length];
                for (int i = 0; i < sommets.Length; i++) racine[i] = matrice.MultiplyPoint3x4(sommets[i]);

                float minY = float.MaxValue, maxY = float.MinValue;
                foreach (var p in racine) { minY = Mathf.Min(minY, p.y); maxY = Mathf.Max(maxY, p.y); }
                bool[] saillies = null;
                if (protrusions != null && racine.Length > 0)
                {
                    var origine = new Vector3(0f, minY, 0f);
                    saillies = await tranches.Calculer("fit-protrusions", () => protrusions(racine, origine, Vector3.up, maxY - minY));
                }
                var hauteurs = new List<float>(racine.Length);
                int nbSaillies = 0;
                for (int i = 0; i < racine.Length; i++)
                {
                    if (saillies != null && i < saillies.Length && saillies[i]) { nbSaillies++; continue; }
                    hauteurs.Add(racine[i].y);
                }
                if (hauteurs.Count == 0) throw new InvalidOperationException("Fit : aucun sommet du noyau.");
                hauteurs.Sort();
                float p05 = Centile(hauteurs, 0.05f), p95 = Centile(hauteurs, 0.95f);
                if (!(p95 - p05 > 1e-5f)) throw new InvalidOperationException("Fit : hauteur du noyau nulle.");
                await tranches.Point("fit-centiles", true);

                if (enveloppe != null) await enveloppe(mesh, p05, p95);

                // Le mesh (peut-être retouché) passe en espace racine, puis à l'échelle du donneur.
                sommets = mesh.vertices;
                float echelle = donorBounds.size.y / (p95 - p05);
                Vector3 centre = Vector3.zero;
                for (int i = 0; i < sommets.Length; i++) { sommets[i] = matrice.MultiplyPoint3x4(sommets[i]); centre += sommets[i]; }
                if (sommets.Length > 0) centre /= sommets.Length;
                for (int i = 0; i < sommets.Length; i++)
                {
                    var p = sommets[i];
                    sommets[i] = new Vector3(
                        donorBounds.center.x + (p.x - centre.x) * echelle,
                        donorBounds.min.y + (p.y - p05) * echelle,
                        donorBounds.center.z + (p.z - centre.z) * echelle);
                }
                mesh.vertices = sommets;
                mesh.bindposes = new Matrix4x4[0];
                mesh.boneWeights = new BoneWeight[0];
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                tranches.Finir("fit-echelle");
                var metrics = new FitMetrics { p05 = p05, p95 = p95, scale = echelle, protrusions = nbSaillies, outputBounds = mesh.bounds };
                report?.Invoke("- Fit : bande p05/p95 [" + F(p05) + ";" + F(p95) + "] → hauteur donneur " + F(donorBounds.size.y)
                    + " (échelle " + F(echelle) + ", " + nbSaillies + " sommet(s) en saillie hors mesure).");
                return new HermesRuntimeBodyPasses.FittedBodyResult { mesh = mesh, metrics = metrics };
            }
            catch
            {
                UnityEngine.Object.DestroyImmediate(mesh);
                throw;
            }
        }

        static float Centile(List<float> tries, float q)
        {
            float position = q * (tries.Count - 1);
            int bas = Mathf.FloorToInt(position);
            int haut = Mathf.Min(bas + 1, tries.Count - 1);
            return Mathf.Lerp(tries[bas], tries[haut], position - bas);
        }

        /// <summary>
        /// Skin canonique : chaque sommet suit les deux joints de l'échine qui encadrent sa
        /// hauteur lissée, pondérés linéairement ; au-delà des bouts, le joint extrême seul.
        /// </summary>
        public static async Task ApplyCanonicalSkinAsync(
            Mesh mesh,
            SkinnedMeshRenderer renderer,
            Transform[] joints,
            float[] smoothedHeights,
            Action<string> report,
            IDeferAgent agent,
            Action<string, double> mesurer)
        {
            if (mesh == null || renderer == null) throw new InvalidOperationException("Skin : mesh ou renderer absent.");
            if (joints == null || joints.Length == 0) throw new InvalidOperationException("Skin : aucun joint.");
            if (smoothedHeights == null || smoothedHeights.Length != mesh.vertexCount)
                throw new InvalidOperationException("Skin : hauteurs lissées incohérentes.");
            var tranches = new HermesWorkSlices(agent, mesurer);
            var espace = renderer.transform;
            var hauteursDesJoints = new float[joints.Length];
            for (int j = 0; j < joints.Length; j++)
            {
                if (joints[j] == null) throw new InvalidOperationException("Skin : joint " + j + " nul.");
                hauteursDesJoints[j] = espace.InverseTransformPoint(joints[j].position).y;
            }
            var poids = await tranches.Calculer("skin-poids", () =>
            {
                var w = new BoneWeight[smoothedHeights.Length];
                for (int i = 0; i < w.Length; i++)
                {
                    float h = smoothedHeights[i];
                    if (joints.Length == 1 || h <= hauteursDesJoints[0]) { w[i].boneIndex0 = 0; w[i].weight0 = 1f; continue; }
                    int dernier = joints.Length - 1;
                    if (h >= hauteursDesJoints[dernier]) { w[i].boneIndex0 = dernier; w[i].weight0 = 1f; continue; }
                    int k = 0;
                    while (k < dernier - 1 && h > hauteursDesJoints[k + 1]) k++;
                    float etendue = hauteursDesJoints[k + 1] - hauteursDesJoints[k];
                    float t = etendue > 1e-6f ? Mathf.Clamp01((h - hauteursDesJoints[k]) / etendue) : 0f;
                    w[i].boneIndex0 = k; w[i].weight0 = 1f - t;
                    w[i].boneIndex1 = k + 1; w[i].weight1 = t;
                }
                return w;
            });
            var bindposes = new Matrix4x4[joints.Length];
            for (int j = 0; j < joints.Length; j++) bindposes[j] = joints[j].worldToLocalMatrix * espace.localToWorldMatrix;
            mesh.boneWeights = poids;
            mesh.bindposes = bindposes;
            renderer.bones = joints;
            renderer.rootBone = joints[0];
            renderer.sharedMesh = mesh;
            tranches.Finir("skin-ecriture");
            report?.Invoke("- Skin canonique : " + poids.Length + " sommets sur " + joints.Length + " joints de l'échine.");
        }

        static string ChaineOuNul(JObject objet, string cle)
        {
            var jeton = objet[cle];
            return jeton != null && jeton.Type == JTokenType.String ? (string)jeton : null;
        }

        static string Sha256Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(64);
                foreach (var b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
