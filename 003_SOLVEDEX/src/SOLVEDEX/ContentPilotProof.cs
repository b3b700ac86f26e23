/*
 * Runs a one-shot startup check, enabled only by a command-line flag, that loads content through
 * Addressables from a locally installed and verified release store and records each step in a JSON
 * report. Bootstrap fills a shared static report with environment facts and then runs
 * RunSynchronousPhase. That phase optionally installs a release from an origin directory, verifies
 * the store, initializes Addressables, clears locators and loads the store catalog. It then
 * records bundle load decisions, blocks on a prefab load, inventories the prefab and measures
 * caches. The report is written, and a persistent driver object's coroutine then loads an
 * Addressable scene additively only when the synchronous phase succeeded, adds its results to the
 * same report, rewrites it and can quit. Addressables web requests are counted in static fields by
 * an override that is installed after store verification and before initialization.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using SOLVEDEX.Online;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.AddressableAssets;
using UnityEngine.AddressableAssets.Initialization;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.Util;
using UnityEngine.SceneManagement;

namespace SOLVEDEX
{
    /// <summary>
    /// Preuve volontairement isolée du magasin de contenu appliqué et du pilote côté client.
    /// N'est armée que par le drapeau <c>-solvedex-content-pilot</c> ; sans lui, cette classe est un no-op.
    ///
    /// ∙ le magasin est installé et vérifié <b>avant</b> tout appel Addressables + ClearResourceLocators() ;
    /// ∙ le WebRequestOverride ne sert qu'à consigner bruyamment toute requête non locale (UNEXPECTED_WEB_REQUEST) ;
    /// ∙ <c>persistentDataPath/com.unity.addressables</c> est supprimé à la mise en route si présent, puis son
    ///   existence est mesurée de nouveau ;
    /// ∙ les objets <c>Caching</c> Unity ne sont pas désactivés : on consigne leurs comptes ;
    /// ∙ la phase synchrone — InitializeAsync(autoReleaseHandle:false).WaitForCompletion() →
    ///   catalogue du magasin (LoadContentCatalogAsync local) → LoadAssetAsync&lt;GameObject&gt; →
    ///   inventaire déterministe → éventuelle instanciation → rapport JSON. Une unique coroutine MonoBehaviour sert
    ///   uniquement à charger la scène Addressable en mode additif puis à réécrire le rapport.
    /// </summary>
    public static class ContentPilotProof
    {
        /// <summary>
        /// Checked first in Bootstrap; without this flag no report is created, no Addressables call
        /// is made and no driver object exists.
        /// </summary>
        public const string ActivationFlag = "-solvedex-content-pilot";
        /// <summary>
        /// Scene address the driver loads when -solvedex-pilot-scene is not given on the command
        /// line.
        /// </summary>
        private const string DefaultSceneAddress = "SolvedexPilotWitness";
        /// <summary>
        /// Resources path loaded only to time a Resources.Load against the Addressables prefab
        /// load; if nothing is found, resourcesComparisonFound is false and the phase still
        /// continues.
        /// </summary>
        private const string ResourcesComparisonAddress = "Refonte/HermesCastRoster/abeille_v2_20260826_Cast";

        /// <summary>
        /// Used only when -solvedex-pilot-address is absent. It is derived from PilotCastSlug.
        /// </summary>
        private static string DefaultPrefabAddress =>
            SolvedexRegistreDeContenu.AdresseDeCoquille(PilotCastSlug);
        /// <summary>
        /// The default prefab address is derived from this slug, so changing it changes what loads
        /// unless -solvedex-pilot-address is supplied.
        /// </summary>
        public const string PilotCastSlug = "abeille_v2_20260826";

        /// <summary>
        /// Number of Addressables web requests seen by OnAddressablesWebRequest; reset to zero just
        /// before the override is installed.
        /// </summary>
        private static int s_webRequestCount;
        /// <summary>
        /// Space-separated URLs of those requests. Appending stops once the length reaches 4096, so
        /// the last append may exceed that limit, and later URLs are dropped while the count keeps
        /// rising.
        /// </summary>
        private static readonly StringBuilder s_webRequestUrls = new StringBuilder();
        /// <summary>
        /// Report shared by Bootstrap, RunSynchronousPhase, WriteReport and the driver; it stays
        /// null when the activation flag is absent, which the driver's Start checks.
        /// </summary>
        private static JObject s_report;
        /// <summary>
        /// Instantiated prefab copy kept alive across scene loads; only assigned when
        /// -solvedex-pilot-instantiate is present.
        /// </summary>
        private static GameObject s_instance;

        /// <summary>
        /// Unity calls this once, after the first scene has loaded, so the check runs without any
        /// scene having to reference it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // Returning here leaves s_report null and creates no driver, so the whole class does
            // nothing.
            if (!ContentStore.HasCommandLineFlag(ActivationFlag))
            {
                return;
            }
            // Environment facts are recorded before the phase runs, so they appear even when the
            // phase throws.
            s_report = new JObject();
            s_report["startedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            s_report["platform"] = Application.platform.ToString();
            s_report["unityVersion"] = Application.unityVersion;
            s_report["isBatchMode"] = Application.isBatchMode;
            s_report["isEditor"] = Application.isEditor;
            s_report["persistentDataPath"] = Application.persistentDataPath;
            s_report["racineDeDonnees"] = SolvedexRacineDeDonnees.Racine;

            // Any exception from the phase is caught, so the report is still written and the
            // driver is still created; the driver reads synchronousPhase to decide whether to load
            // the scene.
            try
            {
                RunSynchronousPhase();
                s_report["synchronousPhase"] = "OK";
            }
            catch (Exception exception)
            {
                // Fields written by the phase before the throw stay in the report next to this
                // failure marker, showing how far it got.
                s_report["synchronousPhase"] = "FAILED";
                s_report["error"] = exception.GetType().Name + ": " + exception.Message;
                s_report["errorStack"] = exception.StackTrace;
                Debug.LogError("[SolvedexContentPilot] PHASE_SYNC_FAILED " + exception);
            }

            // Provisional end time; the driver overwrites finishedUtc when it rewrites the report.
            s_report["finishedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            // First write, so a report exists even if the driver's coroutine never runs to
            // completion.
            WriteReport();

            // DontDestroyOnLoad keeps the driver alive across scene changes, so its Start
            // coroutine can finish the scene step and rewrite the report.
            GameObject driver = new GameObject("SolvedexContentPilotDriver");
            UnityEngine.Object.DontDestroyOnLoad(driver);
            driver.AddComponent<ContentPilotDriver>();
        }

        /// <summary>
        /// Each step either records its result in s_report or throws; a throw ends the phase, and
        /// Bootstrap marks it FAILED while keeping the fields already written.
        /// </summary>
        private static void RunSynchronousPhase()
        {
            Stopwatch phaseWatch = Stopwatch.StartNew();

            // Without -solvedex-content-origin nothing is installed, and the release already
            // marked active in the store is used.
            string sourceDirectory = ContentStore.ReadCommandLineValue("-solvedex-content-origin");
            ContentReleaseManifest verifiedManifest = null;
            if (!string.IsNullOrEmpty(sourceDirectory))
            {
                string sourceManifestPath = ContentStore.ReadCommandLineValue("-solvedex-content-manifest");
                var origin = new VerifiedContentStore.DirectoryOrigin(sourceDirectory, sourceManifestPath);
                Stopwatch installWatch = Stopwatch.StartNew();
                // Install also returns the manifest it verified, which is used below instead of
                // reading manifest.json from disk.
                VerifiedContentStore.InstallReport installReport = VerifiedContentStore.Install(origin, out verifiedManifest);
                installWatch.Stop();
                Debug.Log("[SolvedexContentPilot] STORE_INSTALL " + installReport + " ms=" + installWatch.ElapsedMilliseconds);
                JObject installJson = new JObject();
                installJson["origin"] = origin.Describe();
                installJson["release"] = installReport.releaseId;
                installJson["filesTotal"] = installReport.filesTotal;
                installJson["filesTransferred"] = installReport.filesTransferred;
                installJson["filesAlreadyPresent"] = installReport.filesAlreadyPresent;
                installJson["filesAdoptedLocally"] = installReport.filesAdoptedLocally;
                installJson["bytesFromOrigin"] = installReport.BytesFromOrigin;
                installJson["bytesTransferred"] = installReport.bytesTransferred;
                installJson["bytesAlreadyPresent"] = installReport.bytesAlreadyPresent;
                installJson["bytesAdoptedLocally"] = installReport.bytesAdoptedLocally;
                // The path lists are copied into JSON arrays, so the report lists every
                // transferred and every adopted relative path.
                installJson["transferredPaths"] = new JArray(installReport.transferredPaths.ToArray());
                installJson["adoptedPaths"] = new JArray(installReport.adoptedPaths.ToArray());
                installJson["elapsedMs"] = installWatch.ElapsedMilliseconds;
                s_report["install"] = installJson;
                // Marking the installed release active is what makes ContentStore.ActiveRelease
                // return it just below.
                ContentStore.SetActiveRelease(installReport.releaseId);
            }

            string release = ContentStore.ActiveRelease;
            // With no install and no previously active release there is nothing to load, so the
            // phase fails here before any Addressables call.
            if (string.IsNullOrEmpty(release))
            {
                throw new InvalidOperationException("Aucune release active dans le magasin (" + ContentStore.Base + ") — rien à charger.");
            }
            // Without an install, the manifest comes from manifest.json in the active release
            // directory.
            if (verifiedManifest == null)
            {
                verifiedManifest = ContentReleaseManifest.Load(Path.Combine(ContentStore.ReleaseDirectory(release), "manifest.json"));
            }
            else
            {
                // After an install, the verified manifest is serialized into its release
                // directory's manifest.json, which is the file the no-origin branch above reads.
                File.WriteAllText(Path.Combine(ContentStore.ReleaseDirectory(verifiedManifest.release), "manifest.json"), verifiedManifest.ToJson());
            }
            s_report["storeBase"] = ContentStore.Base;
            s_report["activeRelease"] = release;
            s_report["manifestRelease"] = verifiedManifest.release;
            s_report["manifestFiles"] = verifiedManifest.files.Count;
            s_report["manifestTotalBytes"] = verifiedManifest.TotalLength;

            // Unity's own Addressables data folder under persistentDataPath; its existence is
            // recorded here and measured again near the end of the phase.
            string unityAddressablesCachePath = Path.Combine(Application.persistentDataPath, "com.unity.addressables");
            bool unityAddressablesCacheExisted = Directory.Exists(unityAddressablesCachePath);
            s_report["unityCatalogCacheExistedBefore"] = unityAddressablesCacheExisted;
            // The folder is deleted recursively unless -solvedex-keep-addr-catalog-cache is given;
            // either way the earlier existence value is kept in the report.
            if (unityAddressablesCacheExisted && !ContentStore.HasCommandLineFlag("-solvedex-keep-addr-catalog-cache"))
            {
                Directory.Delete(unityAddressablesCachePath, true);
                Debug.Log("[SolvedexContentPilot] UNITY_CATALOG_CACHE_PURGED path=" + unityAddressablesCachePath);
            }

            // This flag bypasses verification entirely; the report records that it was skipped.
            bool skipStoreVerify = ContentStore.HasCommandLineFlag("-solvedex-skip-store-verify");
            s_report["storeVerifySkipped"] = skipStoreVerify;
            if (!skipStoreVerify)
            {
                Stopwatch verifyWatch = Stopwatch.StartNew();
                // On rejection, the file, the reason and addressablesTouched=false are recorded
                // and the exception is rethrown, so no Addressables API is reached; other
                // exceptions propagate without these fields.
                try
                {
                    VerifiedContentStore.Verify(verifiedManifest);
                }
                catch (VerifiedContentStore.ContentRejectedException rejected)
                {
                    verifyWatch.Stop();
                    s_report["storeVerify"] = "REJECTED";
                    s_report["storeVerifyRejectedFile"] = rejected.RelativePath;
                    s_report["storeVerifyRejectedReason"] = rejected.Reason;
                    s_report["addressablesTouched"] = false;
                    Debug.LogError("[SolvedexContentPilot] " + rejected.Message + " — AUCUNE API Addressables n'a été appelée.");
                    throw;
                }
                verifyWatch.Stop();
                s_report["storeVerify"] = "OK";
                s_report["storeVerifyMs"] = verifyWatch.ElapsedMilliseconds;
                Debug.Log("[SolvedexContentPilot] STORE_VERIFY_OK files=" + verifiedManifest.files.Count + " bytes=" + verifiedManifest.TotalLength + " ms=" + verifyWatch.ElapsedMilliseconds);
            }

            // Counters are cleared right before the override is set, so the reported counts cover
            // only requests made from Addressables initialization onward.
            s_webRequestCount = 0;
            s_webRequestUrls.Length = 0;
            // The override is called for each UnityWebRequest that Addressables issues; here it
            // only records and logs the request and does not change it.
            Addressables.WebRequestOverride = OnAddressablesWebRequest;

            Stopwatch initWatch = Stopwatch.StartNew();
            // autoReleaseHandle:false keeps the handle valid after completion so its Status can
            // still be read; WaitForCompletion blocks the main thread until initialization ends.
            AsyncOperationHandle<IResourceLocator> init = Addressables.InitializeAsync(autoReleaseHandle: false);
            init.WaitForCompletion();
            initWatch.Stop();
            s_report["initStatus"] = init.Status.ToString();
            s_report["initMs"] = initWatch.ElapsedMilliseconds;
            s_report["contentStoreRootResolved"] = ContentStore.Root;
            // EvaluateString replaces the braced token with that static member's value, so the
            // report shows what catalog paths using the token resolve to, next to
            // ContentStore.Root.
            s_report["placeholderEvaluated"] = AddressablesRuntimeProperties.EvaluateString("{SOLVEDEX.ContentStore.Root}");

            // A -solvedex-pilot-address value replaces the slug-derived default address for every
            // lookup and load below.
            string prefabAddress = ContentStore.ReadCommandLineValue("-solvedex-pilot-address") ?? DefaultPrefabAddress;
            s_report["prefabAddress"] = prefabAddress;

            // Each locator registered after init is described by id, key count and type, plus what
            // it resolves for the prefab address; the counter always equals the array length.
            JArray envelopeAtInit = new JArray();
            int typedCountAtInit = 0;
            foreach (IResourceLocator locator in SnapshotLocators())
            {
                JObject descriptor = DescribeLocator(locator);
                descriptor["resolvesAddress"] = DescribeResolution(locator, prefabAddress);
                envelopeAtInit.Add(descriptor);
                typedCountAtInit++;
            }
            s_report["locatorsAfterInit"] = envelopeAtInit;
            s_report["locatorCountAfterInit"] = typedCountAtInit;
            Debug.Log("[SolvedexContentPilot] LOCATORS_AFTER_INIT count=" + typedCountAtInit);

            bool noClearLocators = ContentStore.HasCommandLineFlag("-solvedex-no-clear-locators");
            s_report["clearResourceLocatorsCalled"] = !noClearLocators;
            if (!noClearLocators)
            {
                // Clearing makes the address resolve only through the store catalog loaded next.
                // With -solvedex-no-clear-locators, the locators present after init stay
                // registered alongside it.
                Addressables.ClearResourceLocators();
                // The count after clearing is recorded so the report shows what
                // ClearResourceLocators left registered.
                int countAfterClear = SnapshotLocators().Count;
                s_report["locatorCountAfterClear"] = countAfterClear;
                Debug.Log("[SolvedexContentPilot] LOCATORS_AFTER_CLEAR count=" + countAfterClear);
            }

            // The build target name selects which catalog in the manifest is used; a
            // -solvedex-pilot-target value overrides the runtime default.
            string buildTarget = ContentStore.ReadCommandLineValue("-solvedex-pilot-target") ?? DefaultBuildTargetName();
            s_report["contentBuildTarget"] = buildTarget;
            // CatalogFor yields a forward-slash relative path; the slashes are converted to the
            // platform separator before combining, so "a/b.json" becomes "a\b.json" on Windows.
            string catalogRelativePath = verifiedManifest.CatalogFor(buildTarget);
            string catalogPath = Path.Combine(ContentStore.ReleaseDirectory(release), catalogRelativePath.Replace('/', Path.DirectorySeparatorChar));
            s_report["catalogPath"] = catalogPath;
            // ChangeExtension swaps the catalog's extension, so "x/catalog.json" is checked as
            // "x/catalog.hash".
            s_report["catalogHashFilePresent"] = File.Exists(Path.ChangeExtension(catalogPath, ".hash"));

            Stopwatch catalogWatch = Stopwatch.StartNew();
            // The catalog is loaded from the local store path; autoReleaseHandle:false keeps
            // Status and OperationException readable after WaitForCompletion.
            AsyncOperationHandle<IResourceLocator> catalogHandle =
                Addressables.LoadContentCatalogAsync(catalogPath, autoReleaseHandle: false);
            IResourceLocator catalogLocator = catalogHandle.WaitForCompletion();
            catalogWatch.Stop();
            s_report["catalogLoadStatus"] = catalogHandle.Status.ToString();
            s_report["catalogLoadMs"] = catalogWatch.ElapsedMilliseconds;
            // A failed catalog load records the error text, using a placeholder when there is no
            // exception, and aborts the phase.
            if (catalogHandle.Status != AsyncOperationStatus.Succeeded)
            {
                s_report["catalogLoadError"] = catalogHandle.OperationException == null ? "(sans exception)" : catalogHandle.OperationException.Message;
                throw new InvalidOperationException("Chargement du catalogue du magasin refusé : " + s_report["catalogLoadError"]);
            }
            // A null locator is reported as "(null)" rather than throwing.
            s_report["catalogLocatorId"] = catalogLocator == null ? "(null)" : catalogLocator.LocatorId;
            Debug.Log("[SolvedexContentPilot] CATALOG_LOADED_SYNC id=" + (catalogLocator == null ? "(null)" : catalogLocator.LocatorId) + " ms=" + catalogWatch.ElapsedMilliseconds);

            // Second snapshot after the catalog load, comparable entry by entry with
            // locatorsAfterInit.
            JArray envelopeAfterCatalog = new JArray();
            int typedCountAfterCatalog = 0;
            foreach (IResourceLocator locator in SnapshotLocators())
            {
                JObject descriptor = DescribeLocator(locator);
                descriptor["resolvesAddress"] = DescribeResolution(locator, prefabAddress);
                envelopeAfterCatalog.Add(descriptor);
                typedCountAfterCatalog++;
            }
            s_report["locatorsAfterCatalog"] = envelopeAfterCatalog;
            s_report["locatorCountAfterCatalog"] = typedCountAfterCatalog;

            // Resolution is restricted to GameObject locations; an empty or null result aborts the
            // phase before any asset load is attempted.
            AsyncOperationHandle<IList<IResourceLocation>> locationsHandle =
                Addressables.LoadResourceLocationsAsync(prefabAddress, typeof(GameObject));
            IList<IResourceLocation> locations = locationsHandle.WaitForCompletion();
            if (locations == null || locations.Count == 0)
            {
                throw new InvalidOperationException("Adresse introuvable dans le catalogue chargé : " + prefabAddress);
            }
            // Only the first matching location is reported and has its bundle dependencies walked.
            IResourceLocation location = locations[0];
            s_report["prefabInternalId"] = location.InternalId;

            JArray bundleDecisions = new JArray();
            bool allBundlesLocal = true;
            // The walk starts at depth 0, and allBundlesLocal turns false if any recorded bundle
            // will not load locally.
            DescribeBundleDependencies(location, bundleDecisions, ref allBundlesLocal, 0);
            s_report["bundleLoadDecisions"] = bundleDecisions;
            s_report["allBundlesLocal"] = allBundlesLocal;
            // The locations handle is released only after its locations and their dependencies
            // have been read.
            Addressables.Release(locationsHandle);

            Stopwatch prefabWatch = Stopwatch.StartNew();
            // Comparing frame counts before and after shows whether the blocking WaitForCompletion
            // let any frame pass.
            int frameBefore = Time.frameCount;
            AsyncOperationHandle<GameObject> prefabHandle = Addressables.LoadAssetAsync<GameObject>(prefabAddress);
            GameObject prefab = prefabHandle.WaitForCompletion();
            prefabWatch.Stop();
            s_report["prefabLoadStatus"] = prefabHandle.Status.ToString();
            s_report["prefabLoadMs"] = prefabWatch.ElapsedMilliseconds;
            s_report["prefabLoadFrameDelta"] = Time.frameCount - frameBefore;
            // The exception message is recorded even if a prefab was returned; a null prefab then
            // aborts the phase with the full exception text.
            if (prefabHandle.OperationException != null)
            {
                s_report["prefabLoadError"] = prefabHandle.OperationException.Message;
            }
            if (prefab == null)
            {
                throw new InvalidOperationException("Prefab nul après WaitForCompletion (" + prefabAddress + ") : " + (prefabHandle.OperationException == null ? "(sans exception)" : prefabHandle.OperationException.ToString()));
            }
            Debug.Log("[SolvedexContentPilot] PREFAB_LOADED_SYNC address=" + prefabAddress + " ms=" + prefabWatch.ElapsedMilliseconds + " frameDelta=" + (Time.frameCount - frameBefore));

            // The inventory digest and counts are recorded together with its text form, so two
            // runs can be compared by digest alone.
            ContentPilotInventory.Result inventory = ContentPilotInventory.Describe(prefab);
            JObject inventoryJson = new JObject();
            inventoryJson["digest"] = inventory.digest;
            inventoryJson["gameObjects"] = inventory.gameObjectCount;
            inventoryJson["components"] = inventory.componentCount;
            inventoryJson["colliders"] = inventory.colliderCount;
            inventoryJson["renderers"] = inventory.rendererCount;
            inventoryJson["materials"] = inventory.materialCount;
            inventoryJson["textures"] = inventory.textureCount;
            s_report["inventory"] = inventoryJson;
            s_report["inventoryText"] = inventory.text;
            Debug.Log("[SolvedexContentPilot] INVENTORY digest=" + inventory.digest + " go=" + inventory.gameObjectCount + " comp=" + inventory.componentCount + " colliders=" + inventory.colliderCount + " renderers=" + inventory.rendererCount);

            // Root scale X is written with four decimals in invariant culture, so 1.25 is recorded
            // as "1.2500".
            s_report["releaseMarkerScale"] = prefab.transform.localScale.x.ToString("F4", CultureInfo.InvariantCulture);
            Transform marker = FindMarker(prefab.transform);
            s_report["releaseMarkerNode"] = marker == null ? "(aucun)" : marker.name;
            Debug.Log("[SolvedexContentPilot] RELEASE_MARKER scale=" + s_report["releaseMarkerScale"] + " node=" + s_report["releaseMarkerNode"]);

            // Instantiation is optional; without the flag the loaded prefab asset is only
            // inspected.
            if (ContentStore.HasCommandLineFlag("-solvedex-pilot-instantiate"))
            {
                s_instance = UnityEngine.Object.Instantiate(prefab);
                // The copy takes the prefab's name instead of Unity's name with the "(Clone)"
                // suffix.
                s_instance.name = prefab.name;
                UnityEngine.Object.DontDestroyOnLoad(s_instance);
                s_report["instantiated"] = true;
            }

            // Times Resources.Load of the comparison path so the report can set it beside the
            // Addressables prefab load.
            Stopwatch comparison = Stopwatch.StartNew();
            GameObject resourcesMarker = Resources.Load<GameObject>(ResourcesComparisonAddress);
            comparison.Stop();
            s_report["resourcesComparisonAddress"] = ResourcesComparisonAddress;
            s_report["resourcesComparisonFound"] = resourcesMarker != null;
            s_report["resourcesLoadMs"] = comparison.ElapsedMilliseconds;
            // Both tick values come from Stopwatch and share its frequency units, so they compare
            // directly even when both millisecond values are 0.
            s_report["resourcesLoadTicks"] = comparison.ElapsedTicks;
            s_report["prefabLoadTicks"] = prefabWatch.ElapsedTicks;

            // Count so far; the driver later adds webRequestCountFinal, which includes requests
            // made during the scene load.
            s_report["webRequestCount"] = s_webRequestCount;
            s_report["webRequestUrls"] = s_webRequestUrls.ToString();

            // La preuve ne doit ni affirmer ni couronner la purge de l'artefact Unity avant que la mesure soit faite.
            s_report["unityCatalogCacheExistsAfter"] = Directory.Exists(unityAddressablesCachePath);
            // Unity Caching is not changed, only counted.
            s_report["unityCachingCacheCount"] = Caching.cacheCount;
            // If reading the default cache throws, only the path gets a fallback text and
            // spaceOccupied is left out of the report.
            try
            {
                s_report["unityCachingDefaultPath"] = Caching.defaultCache.path;
                s_report["unityCachingSpaceOccupied"] = Caching.defaultCache.spaceOccupied;
            }
            catch (Exception cachingException)
            {
                s_report["unityCachingDefaultPath"] = "(indisponible: " + cachingException.GetType().Name + ")";
            }

            phaseWatch.Stop();
            s_report["synchronousPhaseMs"] = phaseWatch.ElapsedMilliseconds;
            Debug.Log("[SolvedexContentPilot] PHASE_SYNC_OK ms=" + phaseWatch.ElapsedMilliseconds + " webRequests=" + s_webRequestCount + " addressablesCacheAfter=" + Directory.Exists(unityAddressablesCachePath));
        }

        /// <summary>
        /// Used only when -solvedex-pilot-target is absent.
        /// </summary>
        private static string DefaultBuildTargetName()
        {
            return ContentBuildTarget.Name();
        }

        /// <summary>
        /// Includes inactive objects and the root itself; the first Transform in
        /// GetComponentsInChildren order whose name has the prefix is returned, or null if none has
        /// it.
        /// </summary>
        private static Transform FindMarker(Transform root)
        {
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name.StartsWith("SOLVEDEX_RELEASE_", StringComparison.Ordinal))
                {
                    return all[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Consigne la décision effective de chargement de chaque bundle et signale si l'un d'eux n'est pas local.
        /// </summary>
        private static void DescribeBundleDependencies(IResourceLocation location, JArray output, ref bool allLocal, int depth)
        {
            // Depths 0 through 8 are walked, so at most nine levels of dependencies are listed;
            // the cap also ends recursion on cyclic dependency graphs.
            if (location == null || depth > 8)
            {
                return;
            }
            if (location.Dependencies != null)
            {
                for (int i = 0; i < location.Dependencies.Count; i++)
                {
                    IResourceLocation dependency = location.Dependencies[i];
                    // Only dependencies carrying AssetBundleRequestOptions are recorded, but every
                    // dependency is still recursed into below.
                    AssetBundleRequestOptions options = dependency.Data as AssetBundleRequestOptions;
                    if (options != null)
                    {
                        // GetLoadInfo gives the load type and the resolved path that Addressables
                        // will use for this bundle, which is what the report checks for locality.
                        ResourceLocationUtil.GetLoadInfo(dependency, Addressables.ResourceManager, out LoadType loadType, out string resolvedPath);
                        var entry = new JObject();
                        entry["bundleName"] = options.BundleName;
                        entry["primaryKey"] = dependency.PrimaryKey;
                        entry["internalIdRaw"] = dependency.InternalId;
                        entry["resolvedPath"] = resolvedPath;
                        entry["loadType"] = loadType.ToString();
                        entry["crc"] = options.Crc;
                        entry["useCrcForCachedBundle"] = options.UseCrcForCachedBundle;
                        entry["useUnityWebRequestForLocalBundles"] = options.UseUnityWebRequestForLocalBundles;
                        entry["bundleSize"] = options.BundleSize;
                        entry["shouldPathUseWebRequest"] = ResourceManagerConfig.ShouldPathUseWebRequest(resolvedPath);
                        // Checks the resolved path on the local file system, which tells whether a
                        // Local decision points at a file that is actually present.
                        entry["fileExists"] = File.Exists(resolvedPath);
                        output.Add(entry);
                        // allLocal is only ever set to false here, so a single non-local bundle
                        // anywhere in the walk makes the final result false.
                        if (loadType != LoadType.Local)
                        {
                            allLocal = false;
                        }
                        Debug.Log("[SolvedexContentPilot] BUNDLE_DECISION name=" + options.BundleName + " loadType=" + loadType + " crc=" + options.Crc + " uwrForLocal=" + options.UseUnityWebRequestForLocalBundles + " path=" + resolvedPath);
                    }
                    // Each dependency is recursed into, so a bundle reachable through several
                    // parents is listed more than once.
                    DescribeBundleDependencies(dependency, output, ref allLocal, depth + 1);
                }
            }
        }

        /// <summary>
        /// Copies the current locators so that later ClearResourceLocators or catalog loads cannot
        /// change the list while it is enumerated or counted.
        /// </summary>
        private static List<IResourceLocator> SnapshotLocators()
        {
            List<IResourceLocator> snapshot = new List<IResourceLocator>();
            foreach (IResourceLocator locator in Addressables.ResourceLocators)
            {
                snapshot.Add(locator);
            }
            return snapshot;
        }

        /// <summary>
        /// Keys are counted by enumerating them: 0 for a null locator or null keys, -1 if
        /// enumeration throws.
        /// </summary>
        private static JObject DescribeLocator(IResourceLocator locator)
        {
            var descriptor = new JObject();
            descriptor["id"] = locator == null ? "(null)" : locator.LocatorId;
            int keyCount = 0;
            try
            {
                if (locator != null && locator.Keys != null)
                {
                    foreach (object key in locator.Keys)
                    {
                        keyCount++;
                    }
                }
            }
            catch (Exception)
            {
                keyCount = -1;
            }
            descriptor["keyCount"] = keyCount;
            descriptor["type"] = locator == null ? "(null)" : locator.GetType().Name;
            return descriptor;
        }

        /// <summary>
        /// Résout une adresse directement auprès du locator et consigne, pour chaque emplacement trouvé, les bundles
        /// dont il dépend.
        /// </summary>
        private static JArray DescribeResolution(IResourceLocator locator, string address)
        {
            // Returns an empty array when the locator is null or does not resolve the address; an
            // exception is recorded as a single error string instead of being propagated.
            JArray result = new JArray();
            try
            {
                IList<IResourceLocation> locations;
                if (locator == null || !locator.Locate(address, typeof(GameObject), out locations) || locations == null)
                {
                    return result;
                }
                for (int i = 0; i < locations.Count; i++)
                {
                    var entry = new JObject();
                    entry["internalId"] = locations[i].InternalId;
                    JArray bundles = new JArray();
                    if (locations[i].Dependencies != null)
                    {
                        for (int d = 0; d < locations[i].Dependencies.Count; d++)
                        {
                            // Only direct dependencies are listed here, unlike the recursive walk
                            // in DescribeBundleDependencies.
                            AssetBundleRequestOptions options = locations[i].Dependencies[d].Data as AssetBundleRequestOptions;
                            if (options != null)
                            {
                                bundles.Add(options.BundleName);
                            }
                        }
                    }
                    entry["bundles"] = bundles;
                    result.Add(entry);
                }
            }
            catch (Exception resolveException)
            {
                result.Add("(erreur: " + resolveException.GetType().Name + ")");
            }
            return result;
        }

        /// <summary>
        /// Toute requête web passée par Addressables est inattendue : le magasin est local. Elle est consignée
        /// ET journalisée en erreur.
        /// </summary>
        private static void OnAddressablesWebRequest(UnityWebRequest request)
        {
            // The count grows on every call even after the URL text has stopped growing.
            s_webRequestCount++;
            if (s_webRequestUrls.Length < 4096)
            {
                s_webRequestUrls.Append(request == null ? "(null)" : request.url).Append(' ');
            }
            // A null request is logged and stored as "(null)" instead of throwing inside
            // Addressables.
            Debug.LogError("[SolvedexContentPilot] UNEXPECTED_WEB_REQUEST url=" + (request == null ? "(null)" : request.url));
        }

        /// <summary>
        /// Called twice, by Bootstrap and then by the driver; each call overwrites the file with
        /// the current report.
        /// </summary>
        private static void WriteReport()
        {
            string path = ContentStore.ReadCommandLineValue("-solvedex-pilot-report");
            // With no -solvedex-pilot-report value, the report goes to the data root under a fixed
            // file name.
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(SolvedexRacineDeDonnees.Racine, "solvedex-content-pilot-report.json");
            }
            // Write failures are only logged, so Bootstrap still creates the driver and the
            // coroutine still finishes.
            try
            {
                // A bare file name has no directory part, so nothing is created and the file is
                // written relative to the working directory.
                string directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(path, s_report.ToString(Formatting.Indented));
                Debug.Log("[SolvedexContentPilot] REPORT_WRITTEN path=" + path);
            }
            catch (Exception reportException)
            {
                Debug.LogError("[SolvedexContentPilot] REPORT_WRITE_FAILED " + reportException.Message);
            }
        }

        /// <summary>
        /// Unique coroutine de la preuve hors phase synchrone : si la phase synchrone a réussi, charge la scène
        /// Addressable en mode additif et consigne ses racines, puis réécrit le rapport. Quitter n'est armé que par
        /// le drapeau <c>-solvedex-pilot-quit</c>.
        /// </summary>
        private sealed class ContentPilotDriver : MonoBehaviour
        {
            /// <summary>
            /// Unity runs this coroutine after the driver is created; it does nothing when no
            /// report exists.
            /// </summary>
            private IEnumerator Start()
            {
                if (s_report == null)
                {
                    yield break;
                }
                string sceneAddress = ContentStore.ReadCommandLineValue("-solvedex-pilot-scene") ?? DefaultSceneAddress;
                s_report["sceneAddress"] = sceneAddress;
                // The scene is loaded only when the synchronous phase reported OK; otherwise the
                // report is just rewritten.
                if (s_report["synchronousPhase"] != null && (string)s_report["synchronousPhase"] == "OK")
                {
                    Stopwatch sceneWatch = Stopwatch.StartNew();
                    AsyncOperationHandle<SceneInstance> sceneHandle =
                        Addressables.LoadSceneAsync(sceneAddress, LoadSceneMode.Additive, activateOnLoad: true);
                    // Yielding the handle resumes the coroutine once the additive scene load has
                    // completed or failed.
                    yield return sceneHandle;
                    sceneWatch.Stop();
                    s_report["sceneLoadStatus"] = sceneHandle.Status.ToString();
                    s_report["sceneLoadMs"] = sceneWatch.ElapsedMilliseconds;
                    if (sceneHandle.Status == AsyncOperationStatus.Succeeded)
                    {
                        // Scene name and root count are read from the loaded scene instance.
                        Scene scene = sceneHandle.Result.Scene;
                        s_report["sceneName"] = scene.name;
                        s_report["sceneRootCount"] = scene.GetRootGameObjects().Length;
                        Debug.Log("[SolvedexContentPilot] SCENE_LOADED name=" + scene.name + " roots=" + scene.GetRootGameObjects().Length + " ms=" + sceneWatch.ElapsedMilliseconds);
                    }
                    else
                    {
                        s_report["sceneLoadError"] = sceneHandle.OperationException == null ? "(sans exception)" : sceneHandle.OperationException.Message;
                        Debug.LogError("[SolvedexContentPilot] SCENE_LOAD_FAILED " + s_report["sceneLoadError"]);
                    }
                    // Recorded after the scene load so that load's requests are included in this
                    // count.
                    s_report["webRequestCountFinal"] = s_webRequestCount;
                }
                s_report["finishedUtc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                WriteReport();
                // Without -solvedex-pilot-quit the application keeps running after the final
                // report write.
                if (ContentStore.HasCommandLineFlag("-solvedex-pilot-quit"))
                {
                    Debug.Log("[SolvedexContentPilot] QUIT");
                    // Waits one frame before Application.Quit is called.
                    yield return null;
                    // Exit code 0 means the synchronous phase reported OK; any other value of that
                    // field, including a missing one, gives exit code 2.
                    Application.Quit((string)s_report["synchronousPhase"] == "OK" ? 0 : 2);
                }
            }
        }
    }
}
