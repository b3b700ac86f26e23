/*
 * Runs a command-line-triggered check that loads a runtime character package, shows the result on
 * an isolated stage, and records pass or fail evidence. Bootstrap creates one persistent holder
 * when the enable flag is present. Its Start method builds a private camera and light on layer 30,
 * disables other canvases and cameras, and obtains a package either from a backend meta URL or
 * from a validated local directory. The factory's result is placed as level A (raw import, left)
 * and, when accepted, level B (posable character, right). Level B passes only if its skinned
 * vertices visibly move, and the outcome is then captured to PNG if requested. OnGUI reports
 * state, LateUpdate keeps re-disabling foreign presentation, and OnDestroy disposes the factory
 * result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using SOLVEDEX.Net.Contracts;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Refonte.Hermes
{
    /// <summary>
    /// Spike CHR-13 dérivé d'un Character Package : importe le GLB runtime en A
    /// (normalisation fail-closed), le porte en B avec les os Avo_Rig, les ancres
    /// et le faceplate. Flag CLI + scène éphémère.
    /// </summary>
    public sealed class HermesRuntimeCharacterSpike : MonoBehaviour
    {
        const string EnableFlag = "-solvedex-runtime-character-spike";
        const string PackageArgument = "-solvedex-runtime-character-package";
        const string CaptureArgument = "-solvedex-runtime-character-capture";
        const string PortraitArgument = "-solvedex-runtime-character-portrait";
        // Parcours production (CHR-17) : méta-package backend login→inventaire→cache→mesh.
        const string MetaUrlArgument = "-solvedex-runtime-meta-url";
        const string MetaDisplayNameArgument = "-solvedex-runtime-meta-display-name";
        const string MetaCharacterIdArgument = "-solvedex-runtime-meta-character-id";
        const string DefaultMetaDisplayName = "SOLVEDEX Runtime Character Spike";
        const string DefaultSlug = "cast_fizz_poissonglobe";
        /// <summary>
        /// Layer 30 isolates the stage: the spike camera and light cull everything else, and both
        /// character roots are moved onto it.
        /// </summary>
        const int SpikeLayer = 30;
        /// <summary>
        /// Guards against a second holder; OnDestroy clears it.
        /// </summary>
        static bool started;

        // Gabarit de production présenté.
        HermesRuntimeCharacterFactory.Gabarit gabarit;

        Camera spikeCamera;
        Light spikeLight;
        GameObject rawRoot;
        GameObject retargetRoot;
        SkinnedMeshRenderer retargetRenderer;
        HermesRuntimeCosmeticAssembly.AssemblyResult assembly;
        /// <summary>
        /// Shown as the status line by OnGUI and rewritten at each stage of Start.
        /// </summary>
        string state = "Initialisation";
        string detail = "";
        string packageSlug = "";
        string glbHashPrefix = "";
        string contractHashPrefix = "";
        string capturePath = "";
        string portraitPath = "";
        double importSeconds;
        float animationDelta;
        /// <summary>
        /// Frame at which LateUpdate next sweeps; starting at 0 means the first LateUpdate sweeps.
        /// </summary>
        int foreignCanvasSweepFrame;
        bool isFinished;
        bool succeeded;
        Exception lastError;
        HermesPackageClient.FetchResult packageFetchResult;

        /// <summary>La séquence de spike a terminé les essais normaux ou refusé.</summary>
        public bool IsFinished { get { return isFinished; } }

        /// <summary>Les deux niveaux ont été importés, placés et validés visuellement.</summary>
        public bool Succeeded { get { return succeeded; } }

        /// <summary>Origine du refus runtime lorsque le spike se termine fail-closed.</summary>
        public Exception LastError { get { return lastError; } }

        /// <summary>Résultat du parcours backend/cache, absent pour le package statique.</summary>
        public HermesPackageClient.FetchResult PackageFetchResult { get { return packageFetchResult; } }

        /// <summary>Package normalisé présenté.</summary>
        public string PackageSlug { get { return packageSlug; } }

        /// <summary>Portrait optionnel rendu depuis la base commune du personnage retargété.</summary>
        public string PortraitPath { get { return portraitPath; } }

        /// <summary>Delta maximal des sommets skinnés pendant l'idle Hermes.</summary>
        public float AnimationDelta { get { return animationDelta; } }

        /// <summary>
        /// Runs after the first scene has loaded; without the enable flag on the command line
        /// nothing is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            if (started || !HasCommandLineFlag(EnableFlag))
            {
                return;
            }
            started = true;
            var holder = new GameObject("~HermesRuntimeCharacterSpike");
            // Keeps the spike and its camera alive across scene loads, during which OnSceneLoaded
            // keeps disabling foreign presentation.
            DontDestroyOnLoad(holder);
            holder.AddComponent<HermesRuntimeCharacterSpike>();
        }

        /// <summary>
        /// Failures inside the try are caught below and turned into a fail-closed state, and the
        /// finally block sets isFinished so that code polling IsFinished sees completion.
        /// </summary>
        async void Start()
        {
            capturePath = GetCommandLineValue(CaptureArgument);
            portraitPath = GetCommandLineValue(PortraitArgument);
            // The stage and the first sweep are set up before any await, so loading starts with
            // only the spike camera active.
            CreateIsolatedStage();
            SceneManager.sceneLoaded += OnSceneLoaded;
            DisableForeignPresentation();
            try
            {
                var metaUrl = GetCommandLineValue(MetaUrlArgument);
                HermesRuntimeCompilerCore.CharacterPackage package;
                // A meta URL selects the backend route; otherwise a local package directory is
                // validated, defaulting to the DefaultSlug folder under StreamingAssets.
                if (!string.IsNullOrEmpty(metaUrl))
                {
                    state = "Backend méta — login, inventaire et cache SHA";
                    var displayName = GetCommandLineValue(MetaDisplayNameArgument);
                    if (string.IsNullOrEmpty(displayName))
                    {
                        displayName = DefaultMetaDisplayName;
                    }
                    packageFetchResult = await new HermesPackageClient(metaUrl)
                        .FetchAsync(displayName, GetCommandLineValue(MetaCharacterIdArgument));
                    package = packageFetchResult.package;
                    package.characterId = packageFetchResult.characterId;
                    Debug.Log("[HermesRuntimeSpike] META_PACKAGE_READY characterId=" + packageFetchResult.characterId
                        + " cacheHit=" + packageFetchResult.cacheHit
                        + " downloadCount=" + packageFetchResult.downloadCount
                        + " remoteHash=" + Prefix(packageFetchResult.remotePackageHash));
                }
                else
                {
                    var packageDir = GetCommandLineValue(PackageArgument);
                    if (string.IsNullOrEmpty(packageDir))
                    {
                        packageDir = Path.Combine(Application.streamingAssetsPath, "HermesRuntimeCharacterSpike", DefaultSlug);
                    }
                    state = "Validation fail-closed du Character Package";
                    package = HermesRuntimeCompilerCore.ValidatePackage(packageDir, null);
                }
                packageSlug = package.slug;
                glbHashPrefix = Prefix(package.glbSha256);
                // Only 12-character prefixes are kept for the overlay and logs.
                contractHashPrefix = Prefix(package.contractSha256);
                Debug.Log("[HermesRuntimeSpike] PACKAGE_OK slug=" + package.slug
                    + " glbSha=" + glbHashPrefix
                    + " contractSha=" + contractHashPrefix
                    + " packageHash=" + Prefix(package.packageHash)
                    + " faceBand=[" + F(package.faceAnchor.yLo) + ";" + F(package.faceAnchor.yHi) + "]");

                state = "Fabrique de production — package → Character posable";
                // The factory result can carry a raw root even when it is not Ok, so level A is
                // handled independently of level B.
                gabarit = await HermesRuntimeCharacterFactory.CreerAsync(
                    package.directory, package.packageHash, transform, null, true, null);

                importSeconds = gabarit.ImportSeconds;
                rawRoot = gabarit.RacineBrute;
                if (rawRoot != null)
                {
                    SetLayerRecursively(rawRoot.transform, SpikeLayer);
                    // The raw model goes left of centre, scaled to a rendered height of 3.25; the
                    // retargeted model mirrors it at +2.05.
                    PlaceForComparison(rawRoot, new Vector3(-2.05f, 0f, 0f), 3.25f);
                    Debug.Log("[HermesRuntimeSpike] LEVEL_A_OK slug=" + package.slug
                        + " sommetsBruts=" + gabarit.SommetsBruts + " sommetsSoudes=" + gabarit.SommetsSoudes
                        + " triangles=" + gabarit.Triangles + " texture=" + gabarit.TextureLargeur
                        + "x" + gabarit.TextureHauteur + " importSeconds=" + importSeconds.ToString("0.000", CultureInfo.InvariantCulture));
                }
                for (var i = 0; i < gabarit.Journal.Count; i++)
                {
                    Debug.Log("[HermesRuntimeSpike] FAB " + gabarit.Journal[i]);
                }

                // On refusal, the state still reports level A as proven when a raw root exists,
                // and succeeded stays false.
                if (!gabarit.Ok)
                {
                    lastError = new InvalidOperationException(gabarit.Raison);
                    state = rawRoot != null ? "NIVEAU A PROUVÉ — GLB texturé runtime"
                        : "ÉCHEC FAIL-CLOSED — aucun personnage présenté";
                    detail = "Fabrique refusée : " + gabarit.Raison;
                    Debug.LogWarning("[HermesRuntimeSpike] LEVEL_B_REFUSED (niveau A conservé) — " + gabarit.Raison);
                    FrameStage();
                }
                else
                {
                    state = "Niveau B — Character posable rendu par la fabrique";
                    retargetRoot = gabarit.Racine;
                    retargetRenderer = TrouverLeCorps(gabarit.Character);
                    // Activated first because TryRendererBounds ignores inactive roots, so
                    // PlaceForComparison and FrameStage would otherwise find no bounds.
                    retargetRoot.SetActive(true);
                    SetLayerRecursively(retargetRoot.transform, SpikeLayer);
                    // The portrait is rendered before PlaceForComparison rescales and moves the
                    // root.
                    RenderRuntimePortraitIfRequested();
                    PlaceForComparison(retargetRoot, new Vector3(2.05f, 0f, 0f), 3.25f);
                    FrameStage();

                    // A missing body renderer yields 0, which falls below the threshold and
                    // reports level A only.
                    animationDelta = retargetRenderer != null
                        ? await MeasureAnimationDelta(retargetRenderer, 0.85f) : 0f;
                    // At most 0.0005 units of movement over 0.85 s counts as no animation.
                    if (animationDelta <= 0.0005f)
                    {
                        lastError = new InvalidOperationException(
                            "le mesh skinné ne montre aucun déplacement animé mesurable (delta max="
                            + animationDelta.ToString("0.000000", CultureInfo.InvariantCulture) + ")");
                        state = "NIVEAU A PROUVÉ — GLB texturé runtime";
                        detail = "Animation du gabarit non mesurable : " + lastError.Message;
                        Debug.LogWarning("[HermesRuntimeSpike] LEVEL_B_REFUSED — " + lastError.Message);
                    }
                    else
                    {
                        state = "NIVEAU B PROUVÉ — Character posable (fabrique de production)";
                        detail = "hatFitRadius=" + F(gabarit.HatFitRadius)
                            + ", gabarit=" + gabarit.OctetsTotal + " o";
                        Debug.Log("[HermesRuntimeSpike] LEVEL_B_OK slug=" + package.slug
                            + " bones=" + 6 + " maxAnimatedVertexDelta=" + animationDelta.ToString("0.000000", CultureInfo.InvariantCulture)
                            + " hatFitRadius=" + F(gabarit.HatFitRadius));
                        succeeded = true;
                    }
                }
                // Evidence is captured on both the success and refusal paths.
                await CaptureEvidenceIfRequested();
            }
            catch (Exception exception)
            {
                lastError = exception;
                state = "ÉCHEC FAIL-CLOSED — aucun personnage présenté";
                detail = exception.Message;
                // Both roots are hidden before the capture, so a failed run's PNG shows no
                // character.
                if (rawRoot != null)
                {
                    rawRoot.SetActive(false);
                }
                if (retargetRoot != null)
                {
                    retargetRoot.SetActive(false);
                }
                Debug.LogError("[HermesRuntimeSpike] PACKAGE_OR_LOAD_REFUSED — " + exception);
                await CaptureEvidenceIfRequested();
            }
            finally
            {
                isFinished = true;
            }
        }

        void LateUpdate()
        {
            // Sweeps at most once every 30 frames: a sweep at frame 100 schedules the next for
            // frame 130.
            if (Time.frameCount < foreignCanvasSweepFrame)
            {
                return;
            }
            foreignCanvasSweepFrame = Time.frameCount + 30;
            DisableForeignPresentation();
        }

        void OnGUI()
        {
            // Font sizes scale with screen height but never drop below 18 and 13; at 1080 px the
            // title is 30 and the body 20 (integer division).
            var title = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(18, Screen.height / 36),
                fontStyle = FontStyle.Bold
            };
            title.normal.textColor = Color.white;
            var bodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(13, Screen.height / 52)
            };
            bodyStyle.normal.textColor = new Color(0.86f, 0.91f, 0.94f);
            GUI.Box(new Rect(18f, 16f, Screen.width - 36f, 118f), GUIContent.none);
            GUI.Label(new Rect(34f, 25f, Screen.width - 68f, 36f), "ADR-META-001 — SPIKE CHARGEMENT PERSONNAGE RUNTIME", title);
            GUI.Label(new Rect(34f, 62f, Screen.width - 68f, 28f), state, bodyStyle);
            GUI.Label(new Rect(34f, 90f, Screen.width - 68f, 24f),
                "package=" + (string.IsNullOrEmpty(packageSlug) ? "…" : packageSlug)
                + "  glb=" + glbHashPrefix + "  contrat=" + contractHashPrefix
                + "  import=" + importSeconds.ToString("0.00", CultureInfo.InvariantCulture) + " s"
                + (animationDelta > 0f ? "  delta animation=" + animationDelta.ToString("0.0000", CultureInfo.InvariantCulture) : ""),
                bodyStyle);
            if (!string.IsNullOrEmpty(detail))
            {
                GUI.Label(new Rect(34f, Screen.height - 52f, Screen.width - 68f, 30f), detail, bodyStyle);
            }
            // Each level label appears only while its root is active, so both vanish after a
            // failure.
            if (rawRoot != null && rawRoot.activeInHierarchy)
            {
                GUI.Label(new Rect(Screen.width * 0.16f, Screen.height - 92f, Screen.width * 0.30f, 28f), "A — GLB + texture (glTFast runtime)", bodyStyle);
            }
            if (retargetRoot != null && retargetRoot.activeInHierarchy)
            {
                GUI.Label(new Rect(Screen.width * 0.57f, Screen.height - 92f, Screen.width * 0.36f, 28f), "B — même mesh, skin Avo_Rig + ancres/faceplate runtime", bodyStyle);
            }
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            if (gabarit != null)
            {
                gabarit.Dispose();
                gabarit = null;
            }
            // Cleared so another holder can be created later in the same process.
            started = false;
        }

        /// <summary>Mesh corporel malléable : nommé Avo_Body (production) ou premier renderer.</summary>
        static SkinnedMeshRenderer TrouverLeCorps(Character character)
        {
            // Searches inactive children too; prefers a renderer named Avo_Body, then the first
            // one found, and returns null when there are none.
            if (character == null)
            {
                return null;
            }
            var renderers = character.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                if (renderers[i].name == "Avo_Body")
                {
                    return renderers[i];
                }
            }
            return renderers.Length == 0 ? null : renderers[0];
        }

        // ---------- Probes dynamiques (CHR-13) : idle Hermes → sommets skinnés ----------

        static async Task<float> MeasureAnimationDelta(SkinnedMeshRenderer renderer, float seconds)
        {
            // Two temporary meshes hold baked snapshots and are destroyed in finally, even when
            // the vertex check throws.
            var first = new Mesh();
            var second = new Mesh();
            try
            {
                // Baked with useScale, so the snapshot includes the renderer's scale.
                renderer.BakeMesh(first, true);
                var before = first.vertices;
                var deadline = Time.realtimeSinceStartup + seconds;
                // The wait is measured in real seconds rather than frames.
                while (Time.realtimeSinceStartup < deadline)
                {
                    await Task.Yield();
                }
                renderer.BakeMesh(second, true);
                var after = second.vertices;
                // A changed or zero vertex count throws, and Start's catch then marks the whole
                // run fail-closed.
                if (before.Length != after.Length || before.Length == 0)
                {
                    throw new InvalidOperationException("probe animation : nombre de sommets instable");
                }
                var maximum = 0f;
                // The stride grows with vertex count: 20 000 vertices give stride 5, or 4 000
                // samples, and below 8 000 vertices every vertex is compared.
                var stride = Mathf.Max(1, before.Length / 4000);
                for (var i = 0; i < before.Length; i += stride)
                {
                    maximum = Mathf.Max(maximum, (after[i] - before[i]).magnitude);
                }
                return maximum;
            }
            finally
            {
                Destroy(first);
                Destroy(second);
            }
        }

        void RenderRuntimePortraitIfRequested()
        {
            if (string.IsNullOrEmpty(portraitPath))
            {
                return;
            }
            // The parent directory is created if needed, and the portrait result is disposed once
            // its PNG bytes are written.
            var directory = Path.GetDirectoryName(portraitPath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            using (var portrait = HermesRuntimePortraitRenderer.RenderLobbyIdle(retargetRoot, 512, (RuntimeAnimatorController)null))
            {
                File.WriteAllBytes(portraitPath, portrait.PngBytes);
            }
            Debug.Log("[HermesRuntimeSpike] PORTRAIT_OK slug=" + packageSlug + " path=" + portraitPath);
        }

        void CreateIsolatedStage()
        {
            var cameraObject = new GameObject("HermesRuntimeSpikeCamera");
            cameraObject.transform.SetParent(transform, false);
            spikeCamera = cameraObject.AddComponent<Camera>();
            // Sees only SpikeLayer; depth 10000 makes it render after cameras with lower depth.
            spikeCamera.cullingMask = 1 << SpikeLayer;
            spikeCamera.clearFlags = CameraClearFlags.SolidColor;
            spikeCamera.backgroundColor = new Color(0.055f, 0.075f, 0.09f, 1f);
            spikeCamera.depth = 10000f;
            spikeCamera.fieldOfView = 29f;
            spikeCamera.allowHDR = false;
            spikeCamera.allowMSAA = true;
            spikeCamera.useOcclusionCulling = false;

            var lightObject = new GameObject("HermesRuntimeSpikeLight");
            lightObject.transform.SetParent(transform, false);
            spikeLight = lightObject.AddComponent<Light>();
            spikeLight.type = LightType.Directional;
            spikeLight.intensity = 1.3f;
            spikeLight.color = new Color(1f, 0.94f, 0.86f);
            // The light affects only SpikeLayer, so scene lighting and the stage do not mix.
            spikeLight.cullingMask = 1 << SpikeLayer;
            lightObject.transform.rotation = Quaternion.Euler(32f, -28f, 0f);
        }

        void FrameStage()
        {
            // Merges the active renderer bounds of both roots, either of which may be missing; if
            // neither has any, the camera is left where it is.
            var found = TryRendererBounds(rawRoot, out var bounds);
            if (TryRendererBounds(retargetRoot, out var retargetBounds))
            {
                if (found)
                {
                    bounds.Encapsulate(retargetBounds.min);
                    bounds.Encapsulate(retargetBounds.max);
                }
                else
                {
                    bounds = retargetBounds;
                    found = true;
                }
            }
            if (!found)
            {
                return;
            }
            var center = bounds.center;
            // Uses the largest extent as the radius; distance is never below 5.2, so a largest
            // extent of 4 gives 8.2.
            var radius = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            var distance = Mathf.Max(5.2f, radius * 2.05f);
            var direction = new Vector3(0.10f, 0.04f, 1f).normalized;
            spikeCamera.transform.position = center + direction * distance;
            spikeCamera.transform.LookAt(center);
            spikeCamera.nearClipPlane = 0.03f;
            // The far plane sits at four times the distance, so the whole framed volume stays
            // inside it.
            spikeCamera.farClipPlane = distance * 4f;
            Debug.Log("[HermesRuntimeSpike] FRAME bounds=" + bounds
                + " cameraPos=" + spikeCamera.transform.position.ToString("F3")
                + " focus=" + center.ToString("F3") + " distance=" + F(distance)
                + " mask=" + spikeCamera.cullingMask);
            LogRendererViewport("RAW", rawRoot);
            LogRendererViewport("RETARGET", retargetRoot);
        }

        static void PlaceForComparison(GameObject root, Vector3 targetCenter, float targetHeight)
        {
            // Throws when there is no visible bounds or the height is at most 0.0001, which Start
            // turns into a fail-closed result.
            if (!TryRendererBounds(root, out var initial) || initial.size.y <= 0.0001f)
            {
                throw new InvalidOperationException("bounds de rendu invalides pour " + root.name);
            }
            var initialBounds = initial;
            // A rendered height of 1.3 gives a factor of 2.5 for the 3.25 target; it multiplies
            // the existing local scale.
            var scaleFactor = targetHeight / initial.size.y;
            root.transform.localScale *= scaleFactor;
            // Re-measured after scaling because scaling about the root's pivot shifts the bounds
            // centre.
            if (!TryRendererBounds(root, out initial))
            {
                throw new InvalidOperationException("bounds perdus après mise à l'échelle de " + root.name);
            }
            // Moves the root so the bounds centre lands exactly on the target.
            root.transform.position += targetCenter - initial.center;
            if (!TryRendererBounds(root, out var finalBounds))
            {
                throw new InvalidOperationException("bounds perdus après placement de " + root.name);
            }
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                // Clears the forced-off flag on every renderer, including those on inactive
                // children.
                renderers[i].forceRenderingOff = false;
            }
            Debug.Log("[HermesRuntimeSpike] PLACE name=" + root.name
                + " initial=" + initialBounds + " scale=" + F(scaleFactor)
                + " final=" + finalBounds + " rootPos=" + root.transform.position.ToString("F3"));
        }

        async Task CaptureEvidenceIfRequested()
        {
            if (string.IsNullOrEmpty(capturePath))
            {
                return;
            }
            var captureDirectory = Path.GetDirectoryName(capturePath);
            if (!string.IsNullOrEmpty(captureDirectory))
            {
                Directory.CreateDirectory(captureDirectory);
            }
            // Renders the spike camera once into a 1680×1050 off-screen target, reads it back and
            // writes a PNG; the finally block restores the camera's target and the active render
            // texture and frees both textures.
            await Task.Yield();
            await Task.Yield();
            var previousTarget = RenderTexture.active;
            var previousCameraTarget = spikeCamera.targetTexture;
            var renderTexture = new RenderTexture(1680, 1050, 24, RenderTextureFormat.ARGB32);
            var texture = new Texture2D(1680, 1050, TextureFormat.RGBA32, false);
            try
            {
                spikeCamera.targetTexture = renderTexture;
                spikeCamera.Render();
                RenderTexture.active = renderTexture;
                texture.ReadPixels(new Rect(0f, 0f, renderTexture.width, renderTexture.height), 0, 0);
                texture.Apply();
                File.WriteAllBytes(capturePath, texture.EncodeToPNG());
            }
            finally
            {
                spikeCamera.targetTexture = previousCameraTarget;
                RenderTexture.active = previousTarget;
                renderTexture.Release();
                Destroy(renderTexture);
                Destroy(texture);
            }
            Debug.Log("[HermesRuntimeSpike] CAPTURE_OK path=" + capturePath
                + " size=" + 1680 + "x" + 1050);
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            DisableForeignPresentation();
        }

        void DisableForeignPresentation()
        {
            // Seule la présentation étrangère (canvas, caméras) est neutralisée pendant cette mesure.
            var canvases = Resources.FindObjectsOfTypeAll<Canvas>();
            for (var i = 0; i < canvases.Length; i++)
            {
                if (canvases[i] != null && canvases[i].transform.root != transform)
                {
                    canvases[i].enabled = false;
                }
            }
            var cameras = Resources.FindObjectsOfTypeAll<Camera>();
            for (var i = 0; i < cameras.Length; i++)
            {
                // The valid-scene check skips cameras that are assets rather than scene objects,
                // such as prefabs.
                if (cameras[i] != null && cameras[i] != spikeCamera && cameras[i].gameObject.scene.IsValid())
                {
                    cameras[i].enabled = false;
                }
            }
        }

        void LogRendererViewport(string label, GameObject root)
        {
            if (root == null)
            {
                Debug.Log("[HermesRuntimeSpike] VIEW " + label + " root=null");
                return;
            }
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                // Logs where each renderer's bounds centre falls in the spike camera's viewport,
                // including inactive renderers, to help diagnose framing.
                var viewport = spikeCamera.WorldToViewportPoint(renderers[i].bounds.center);
                Debug.Log("[HermesRuntimeSpike] VIEW " + label + " renderer=" + renderers[i].name
                    + " enabled=" + renderers[i].enabled + " forceOff=" + renderers[i].forceRenderingOff
                    + " layer=" + renderers[i].gameObject.layer + " bounds=" + renderers[i].bounds
                    + " viewport=" + viewport.ToString("F3"));
            }
        }

        static bool TryRendererBounds(GameObject root, out Bounds bounds)
        {
            bounds = default;
            // Inactive roots and disabled renderers do not count.
            if (root == null || !root.activeInHierarchy)
            {
                return false;
            }
            var renderers = root.GetComponentsInChildren<Renderer>(false);
            var found = false;
            for (var i = 0; i < renderers.Length; i++)
            {
                if (!renderers[i].enabled)
                {
                    continue;
                }
                // The first renderer seeds the bounds so the default zero-sized bounds at the
                // origin is never part of the result.
                if (!found)
                {
                    bounds = renderers[i].bounds;
                    found = true;
                    continue;
                }
                bounds.Encapsulate(renderers[i].bounds.min);
                bounds.Encapsulate(renderers[i].bounds.max);
            }
            return found;
        }

        /// <summary>
        /// Depth-first, pre-order search returning the first transform whose name matches exactly,
        /// or null.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }
            if (root.name == name)
            {
                return root;
            }
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindDeep(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        static void SetLayerRecursively(Transform root, int layer)
        {
            // Applied to inactive children too.
            root.gameObject.layer = layer;
            for (var i = 0; i < root.childCount; i++)
            {
                SetLayerRecursively(root.GetChild(i), layer);
            }
        }

        static bool HasCommandLineFlag(string flag)
        {
            var arguments = SolvedexArgumentsDuProcessus.Lire();
            for (var i = 0; i < arguments.Length; i++)
            {
                // Requires an exact, case-sensitive match.
                if (string.Equals(arguments[i], flag, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        static string GetCommandLineValue(string argument)
        {
            var arguments = SolvedexArgumentsDuProcessus.Lire();
            // Stops one short of the end, so a flag given as the last argument has no value and
            // yields null.
            for (var i = 0; i < arguments.Length - 1; i++)
            {
                if (string.Equals(arguments[i], argument, StringComparison.Ordinal))
                {
                    return arguments[i + 1];
                }
            }
            return null;
        }

        static string Prefix(string sha)
        {
            // First 12 characters for logs; shorter strings are returned whole, and null or empty
            // becomes "".
            return string.IsNullOrEmpty(sha) ? "" : sha.Substring(0, Mathf.Min(12, sha.Length));
        }

        static string F(float value)
        {
            // Invariant culture, at most three decimals: 3.25 gives "3.25" and 2.5 gives "2.5".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
