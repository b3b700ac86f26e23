/*
 * Loads a pipeline creature from an output folder at runtime. The folder must hold creature.glb
 * and a manifest whose status is ok or ok-baked-face. The GLB is then hashed, and each built
 * creature is cached per hash as an inactive template from which requests get active clones.
 * Building goes through glTFast, copies the mesh and texture out of the imported scene, then runs
 * the Refonte rig, hand, equipment and face steps. Concurrent requests for one hash share a single
 * build task. When the caller has a synchronization context, a build that outlasts the timeout
 * keeps running and its result is stored as a template when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Loading;
using GLTFast.Logging;
using UnityEngine;

// =====================================================================
// Charge & monte une créature pipeline 3D (creature.glb + manifest.json)
// en RUNTIME, sous un délai, avec cache de templates par hash du GLB.
//
// manifest.status != ok (ou absent) → refus de charger : un résultat
// pipeline qui n'a pas passé la qualification ne s'affiche pas.
// =====================================================================
public static class CreatureRuntimeLoader
{
    /// <summary>
    /// This is the number of seconds LoadAsync waits for a build before reporting timedOut; any
    /// timeout below 0.1 is raised to 0.1.
    /// </summary>
    public const float DefaultTimeoutSeconds = 6f;

    [Serializable]
    class ManifestPeek
    {
        public string status;
    }

    public class LoadResult
    {
        /// <summary>Racine montée et prête (pas encore parentée ni dans la scène).</summary>
        public GameObject creatureGo;
        /// <summary>
        /// This is true when the returned clone came from a template already cached before this
        /// call.
        /// </summary>
        public bool fromCache;
        /// <summary>Délai dépassé sans résultat — l'appelant prend un repli.</summary>
        public bool timedOut;
        /// <summary>Échec définitif (qualification, GLB ou montage) — détail dans error.</summary>
        public bool failed;
        public string error;
        public double loadSeconds;
        /// <summary>
        /// Holds the first 8 bytes of the GLB's SHA-1 as 16 lowercase hex characters; it is the key
        /// of both dictionaries.
        /// </summary>
        public string hash;
        public string slug;
    }

    /// <summary>
    /// Templates are inactive objects under PoolRoot, keyed by GLB hash; callers get clones of
    /// them.
    /// </summary>
    static readonly Dictionary<string, GameObject> templateCache = new Dictionary<string, GameObject>();
    /// <summary>
    /// Tracks builds in progress per hash, so a second request for the same GLB awaits the existing
    /// task rather than starting another.
    /// </summary>
    static readonly Dictionary<string, Task<GameObject>> inFlight = new Dictionary<string, Task<GameObject>>();
    static Transform poolRoot;

    /// <summary>
    /// Lit le manifeste, refuse si status != ok, hash le GLB, puis cache ou
    /// construit. Au-delà de timeoutSeconds, retourne timedOut=true (la
    /// construction continue en tâche de fond et garnit le cache).
    /// </summary>
    public static async Task<LoadResult> LoadAsync(string outDir, float timeoutSeconds = DefaultTimeoutSeconds)
    {
        Stopwatch sw = Stopwatch.StartNew();
        LoadResult result = new LoadResult();
        // The slug is the last segment of the output folder's path.
        string slug = new DirectoryInfo(outDir).Name;
        result.slug = slug;

        string glbPath = Path.Combine(outDir, "creature.glb");
        if (!File.Exists(glbPath))
        {
            result.failed = true;
            result.error = "creature.glb introuvable : " + glbPath;
            return result;
        }

        // A missing, unreadable or empty-status manifest comes back as parenthesised text, which
        // fails this check like any other status.
        string status = ReadManifestStatus(outDir);
        if (status != "ok" && status != "ok-baked-face")
        {
            result.failed = true;
            result.error = "manifest.status='" + status + "' — résultat rejeté par le pipeline, chargement refusé";
            return result;
        }

        string hash;
        try
        {
            hash = ComputeFileHash(glbPath);
        }
        catch (Exception e)
        {
            result.failed = true;
            result.error = "hash GLB illisible : " + e.Message;
            return result;
        }
        result.hash = hash;

        // A cached template is cloned at once; a destroyed template compares equal to null in
        // Unity and falls through to a new build.
        if (templateCache.TryGetValue(hash, out GameObject template) && template != null)
        {
            result.creatureGo = CloneTemplate(template, slug);
            result.fromCache = true;
            result.loadSeconds = sw.Elapsed.TotalSeconds;
            return result;
        }

        if (!inFlight.TryGetValue(hash, out Task<GameObject> buildTask))
        {
            buildTask = BuildFromGlb(glbPath, slug);
            // The task is recorded before the first await, so a call arriving while this one waits
            // joins the same build.
            inFlight[hash] = buildTask;

            TaskScheduler mainScheduler = null;
            try
            {
                // FromCurrentSynchronizationContext throws InvalidOperationException when the
                // current thread has no synchronization context; in that case no continuation is
                // attached and the entry is not removed from inFlight here.
                mainScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            }
            catch (InvalidOperationException)
            {
            }
            if (mainScheduler != null)
            {
                // The continuation runs on the captured context because it touches Unity objects.
                // It removes the in-flight entry and stores a successful result as a template,
                // even when the caller that started the build has already timed out.
                buildTask.ContinueWith(t =>
                {
                    inFlight.Remove(hash);
                    if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                        RegisterTemplate(hash, slug, t.Result);
                    else if (t.IsFaulted)
                        UnityEngine.Debug.LogWarning($"[CreatureRuntimeLoader] {slug} : construction en tâche de fond en échec — {(t.Exception?.InnerException ?? t.Exception)?.Message}");
                }, mainScheduler);
            }
        }

        Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(Mathf.Max(0.1f, timeoutSeconds)));
        Task winner = await Task.WhenAny(buildTask, timeoutTask);
        // The timeout wins only if the build is still incomplete at that moment, so a build that
        // finishes together with the delay is still used.
        if (winner == timeoutTask && !buildTask.IsCompleted)
        {
            result.timedOut = true;
            result.loadSeconds = sw.Elapsed.TotalSeconds;
            UnityEngine.Debug.LogWarning($"[CreatureRuntimeLoader] {slug} : délai dépassé ({timeoutSeconds.ToString("F1")} s) — repli à l'appelant (perso prêté). Le chargement continue en tâche de fond pour le cache.");
            return result;
        }

        try
        {
            // Awaiting the finished task rethrows any build exception, and the catch below turns
            // it into failed.
            GameObject built = await buildTask;
            if (built == null)
            {
                result.failed = true;
                result.error = "montage échoué (voir logs Console — [CreatureRuntimeLoader]/[CreatureMeshImportRig])";
            }
            else
            {
                // The continuation may already have registered this build; otherwise it is
                // registered here. Either way the caller gets a clone, and the registered object
                // stays in the pool.
                if (!templateCache.TryGetValue(hash, out template) || template == null)
                {
                    RegisterTemplate(hash, slug, built);
                    templateCache.TryGetValue(hash, out template);
                }
                result.creatureGo = template != null ? CloneTemplate(template, slug) : built;
            }
        }
        catch (Exception e)
        {
            result.failed = true;
            result.error = e.Message;
            UnityEngine.Debug.LogError($"[CreatureRuntimeLoader] {slug} : exception au montage runtime — {e}");
        }

        result.loadSeconds = sw.Elapsed.TotalSeconds;
        return result;
    }

    /// <summary>Détruit les templates cachés.</summary>
    public static void ClearCache()
    {
        foreach (KeyValuePair<string, GameObject> kvp in templateCache)
        {
            // Unity defers Destroy until the end of the frame, while the dictionary is cleared at
            // once; builds still in flight can register new templates afterwards.
            if (kvp.Value != null) UnityEngine.Object.Destroy(kvp.Value);
        }
        templateCache.Clear();
    }

    /// <summary>Vrai si le template de ce dossier est déjà en cache.</summary>
    public static bool IsCached(string outDir)
    {
        string glbPath = Path.Combine(outDir, "creature.glb");
        // Hashes the GLB again on every call, so the answer follows the file's current contents;
        // any read error counts as not cached.
        if (!File.Exists(glbPath)) return false;
        string hash;
        try { hash = ComputeFileHash(glbPath); }
        catch { return false; }
        return templateCache.TryGetValue(hash, out GameObject t) && t != null;
    }

    // =====================================================================
    // Lecture GLB (glTFast) + montage Refonte.
    // =====================================================================
    static async Task<GameObject> BuildFromGlb(string glbPath, string slug)
    {
        // Uses glTFast defaults everywhere: no custom download provider, defer agent, material
        // generator or logger.
        GltfImport import = new GltfImport(
            downloadProvider: null, deferAgent: null, materialGenerator: null, logger: null);

        // Each failure path below disposes the import and, once it exists, destroys glbRoot before
        // throwing; LoadAsync or the background continuation reports the exception.
        bool loaded = await import.LoadFile(glbPath);
        if (!loaded)
        {
            import.Dispose();
            throw new Exception("glTFast LoadFile a échoué pour " + glbPath);
        }

        GameObject glbRoot = new GameObject(slug + "_glb_src");
        bool instantiated = await import.InstantiateMainSceneAsync(glbRoot.transform);
        if (!instantiated)
        {
            UnityEngine.Object.Destroy(glbRoot);
            import.Dispose();
            throw new Exception("InstantiateMainSceneAsync a échoué pour " + slug);
        }

        // Only the first MeshFilter and the first MeshRenderer found under the imported scene are
        // used.
        MeshFilter meshFilter = glbRoot.GetComponentInChildren<MeshFilter>();
        MeshRenderer srcRenderer = glbRoot.GetComponentInChildren<MeshRenderer>();
        if (meshFilter == null || meshFilter.sharedMesh == null)
        {
            UnityEngine.Object.Destroy(glbRoot);
            import.Dispose();
            throw new Exception("pas de mesh dans le GLB instancié (" + slug + ")");
        }

        // Le clone est obligatoire : le mesh glTFast appartient à l'instance
        // glbRoot qu'on détruit juste après.
        Mesh mesh = UnityEngine.Object.Instantiate(meshFilter.sharedMesh);
        mesh.name = slug + "_mesh";
        // Normales lissées pour l'outline, AVANT le rig.
        CreatureOutlineSmoothNormals.Bake(mesh);

        // Texture du GLB source, lue AVANT la destruction de glbRoot.
        Texture srcTexture = srcRenderer != null && srcRenderer.sharedMaterial != null
            ? srcRenderer.sharedMaterial.mainTexture
            : null;

        // Shader.Find returns null for a shader that is not included in the build, hence the
        // fallback to the plain toon shader.
        Shader creatureShader = Shader.Find("PRITALIX/Refonte/CreatureToonTextured");
        if (creatureShader == null)
        {
            creatureShader = Shader.Find("PRITALIX/Refonte/CreatureToon");
            UnityEngine.Debug.LogWarning($"[CreatureRuntimeLoader] {slug} : shader CreatureToonTextured introuvable, repli CreatureToon (texture perdue).");
        }

        Material mat = new Material(creatureShader);
        mat.name = slug + "_mat";
        mat.SetFloat("_OutlineWidth", 0.008f);
        if (srcTexture != null)
            mat.SetTexture("_MainTex", UnityEngine.Object.Instantiate(srcTexture));

        // The mesh and texture have been taken out before this point; both were cloned.
        UnityEngine.Object.Destroy(glbRoot);
        import.Dispose();

        // The steps that follow take the CreatureAvatar from the rigged object; CosmeticAnchors
        // may be absent, in which case hand anchors and the face are skipped.
        GameObject go = CreatureMeshImportRig.Build(mesh, mat, slug, out _);

        CreatureAvatar avatar = go.GetComponent<CreatureAvatar>();
        CosmeticAnchors anchors = go.GetComponent<CosmeticAnchors>();

        // Mittens and hands are attached before the anchor loop below, which looks for
        // OriginalHand_L or OriginalHand_R under each arm's hand.
        CreatureMittenStubs.AddTo(avatar);
        CreatureHands.AttachToArms(avatar);
        CreatureHands.ScaleForRawAvatar(avatar);
        CreatureHands.ApplyCreatureTint(avatar);

        if (anchors != null)
        {
            // Les ancres de main pointent sur le socle boomerang posé sous
            // OriginalHand_L / OriginalHand_R (ou sur la main à défaut).
            for (int i = 0; i < avatar.arms.Count; i++)
            {
                CreatureAvatar.AvatarArm arm = avatar.arms[i];
                if (arm.hand == null) continue;
                // A negative side means the left arm; zero or a positive side is treated as the
                // right.
                string originalHandName = arm.side < 0 ? "OriginalHand_L" : "OriginalHand_R";
                Transform origHand = arm.hand.Find(originalHandName);
                Transform socle = origHand != null
                    ? CreatureHands.EnsureBoomerangSocket(origHand.gameObject, arm.side)
                    : arm.hand;
                if (arm.side < 0) anchors.handLeft = socle;
                else              anchors.handRight = socle;
            }
        }

        // Équipement AVANT le visage.
        CreatureSliceBaker.Equip(avatar);

        // Créatures sans texture : visage monté d'après manifest.json.
        if (anchors != null && IsFacelessDir(Path.GetDirectoryName(glbPath)))
            CreatureFaceController.Mount(go, avatar, anchors);
        // The built object carries the plain slug; RegisterTemplate and CloneTemplate later rename
        // it with the _template or _runtime suffix.
        go.name = slug;
        return go;
    }

    /// <summary>Manifeste avec un bloc <c>qa_vision</c>, ou scaffold_version "v4" :
    /// créature générée sans texture.
    /// </summary>
    static bool IsFacelessDir(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir)) return false;
            string manifestPath = Path.Combine(dir, "manifest.json");
            if (!File.Exists(manifestPath)) return false;
            string json = File.ReadAllText(manifestPath);
            // These are plain substring checks on the raw JSON: once a scaffold_version key
            // exists, a "v4" string anywhere in the file also counts.
            return json.Contains("\"qa_vision\"")
                || (json.Contains("\"scaffold_version\"") && json.Contains("\"v4\""));
        }
        catch { return false; }
    }

    static void RegisterTemplate(string hash, string slug, GameObject builtGo)
    {
        // The first registration for a hash wins; a later build for the same hash is left as it
        // is, neither pooled nor destroyed.
        if (templateCache.ContainsKey(hash)) return; // déjà enregistré
        builtGo.name = slug + "_template";
        builtGo.transform.SetParent(PoolRoot, false);
        // The template is kept inactive under the hidden pool root, so it never renders or runs
        // itself.
        builtGo.SetActive(false);
        templateCache[hash] = builtGo;
    }

    /// <summary>
    /// Clone actif du template (détaché du pool) ; le template reste inactif en cache.
    /// </summary>
    static GameObject CloneTemplate(GameObject template, string slug)
    {
        GameObject clone = UnityEngine.Object.Instantiate(template);
        clone.name = slug + "_runtime";
        clone.transform.SetParent(null);
        // Instantiate copies the template's inactive state, so the clone has to be activated
        // explicitly.
        clone.SetActive(true);
        return clone;
    }

    static string ReadManifestStatus(string outDir)
    {
        string manifestPath = Path.Combine(outDir, "manifest.json");
        if (!File.Exists(manifestPath))
            return "(manifeste absent)";
        try
        {
            ManifestPeek peek = JsonUtility.FromJson<ManifestPeek>(File.ReadAllText(manifestPath));
            return peek != null && !string.IsNullOrEmpty(peek.status)
                ? peek.status
                : "(status absent)";
        }
        catch (Exception e)
        {
            return "(manifeste illisible : " + e.Message + ")";
        }
    }

    static Transform PoolRoot
    {
        get
        {
            // The pool is created lazily and kept across scene loads; if it has been destroyed, it
            // compares equal to null and is recreated.
            if (poolRoot == null)
            {
                GameObject go = new GameObject("~CreatureRuntimeLoaderPool");
                go.hideFlags = HideFlags.HideInHierarchy;
                UnityEngine.Object.DontDestroyOnLoad(go);
                poolRoot = go.transform;
            }
            return poolRoot;
        }
    }

    static string ComputeFileHash(string path)
    {
        using (SHA1 sha1 = SHA1.Create())
        using (FileStream fs = File.OpenRead(path))
        {
            byte[] hash = sha1.ComputeHash(fs);
            // BitConverter gives text such as "0A-1B-…" for the first 8 of the 20 SHA-1 bytes;
            // removing the dashes and lowercasing yields 16 hex characters.
            return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
