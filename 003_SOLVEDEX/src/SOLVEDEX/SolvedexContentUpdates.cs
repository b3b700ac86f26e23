/*
 * Maps the running platform to a content build target, opens a verified content release through
 * Addressables, and loads and unloads map scenes. AddressablesContentGate.Ouvrir blocks the
 * caller, while OuvrirSansGeler is a coroutine that runs verification on a worker task. Both
 * follow the same chain: AvantLaGarde, then RejouerLaGarde, ConclureLaGarde and
 * TrouverLeCatalogue, and only after these does OuvrirAddressables touch global Addressables
 * state. Each outcome is reported in a Resultat whose Echec holds one of the string codes.
 * SolvedexChargeurDeCartes picks a route per scene path with VoieDe and loads scenes additively
 * through Addressables or SceneManager. It also keeps static counters and a list of in-flight
 * Addressables loads that AbandonnerLesChargementsEnVol can release.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using Debug = UnityEngine.Debug;
using SolvedexContenuRetire = SOLVEDEX.Online.SolvedexContenuRetire;

namespace SOLVEDEX
{
    public static class ContentBuildTarget
    {
        public static string Name()
        {
            return Pour(Application.platform);
        }

        /// <summary>
        /// Editor and player of the same OS map to the same target, so editor runs resolve the
        /// player's catalog. Any other platform, for example WebGLPlayer, throws
        /// InvalidOperationException, which TrouverLeCatalogue turns into EchecCatalogueAbsent.
        /// </summary>
        public static string Pour(RuntimePlatform plateforme)
        {
            switch (plateforme)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "StandaloneWindows64";

                case RuntimePlatform.LinuxPlayer:
                case RuntimePlatform.LinuxEditor:
                case RuntimePlatform.LinuxServer:
                    return "StandaloneLinux64";

                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "StandaloneOSX";

                case RuntimePlatform.Android:
                    return "Android";

                case RuntimePlatform.IPhonePlayer:
                    return "iOS";
            }

            throw new InvalidOperationException(
                "Plateforme " + plateforme + " sans cible de contenu connue.");
        }
    }

    public static class AddressablesContentGate
    {
        /// <summary>
        /// Folder under Application.persistentDataPath that PurgerLeCacheDeCatalogue deletes as a
        /// whole.
        /// </summary>
        public const string CacheFolderName = "com.unity.addressables";

        /// <summary>
        /// Failure codes written to Resultat.Echec, each naming the stage that stopped the opening:
        /// published hash and cache before verification, read and verification during it, missing
        /// catalog after it, and Addressables initialisation or catalog load at the end.
        /// </summary>
        public const string EchecVerification = "contenu-refuse-a-la-verification";

        public const string EchecCatalogueAbsent = "catalogue-absent-du-manifeste";

        public const string EchecInitialisation = "addressables-initialisation";

        public const string EchecCatalogue = "addressables-catalogue";

        public const string EchecHashPublie = "hash-de-catalogue-publie";

        public const string EchecCache = "cache-de-catalogue-inaccessible";

        public const string EchecLecture = "lecture-contenu-impossible";

        /// <summary>
        /// Complete runs VerifiedContentStore.Verify, labelled sha256 in the success log, on up to
        /// DegreDeVerification threads. LongueursAttestees only runs VerifyLengths and reports one
        /// thread.
        /// </summary>
        public enum VerificationDesOctets
        {
            Complete = 0,
            LongueursAttestees = 1,
        }

        /// <summary>
        /// Reussi becomes true only after the release catalog has loaded. Echec stays null on
        /// success, and FichierRefuse is set only by failures tied to a single file.
        /// </summary>
        public sealed class Resultat
        {
            public bool Reussi;

            public string Echec;

            public string FichierRefuse;

            public string CatalogueCharge;

            public long VerificationMs;

            public int FilsDeVerification;

            public int FichiersVerifies;

            public long OctetsVerifies;

            public long InitialisationMs;

            public long CatalogueMs;

            /// <summary>
            /// False until OuvrirAddressables starts, so a false value tells the caller that
            /// Addressables global state was left as it was.
            /// </summary>
            public bool AddressablesTouche;

            /// <summary>
            /// Set when the locators were cleared but the release catalog failed to load, leaving
            /// Addressables with no locator at all.
            /// </summary>
            public bool LocateursVidesSansRemplacant;
        }

        /// <summary>
        /// Verification outcome carried from a possible worker thread back to the caller; the
        /// failure is stored in Refus instead of thrown, so the coroutine can read it after the
        /// Task finishes.
        /// </summary>
        private sealed class GardeRejouee
        {
            public Exception Refus;

            public long Millisecondes;

            public int Fils;

            public int Fichiers;

            public long Octets;
        }

        /// <summary>
        /// Reports the first manifest file whose path ends in ".hash", ignoring case, so
        /// "catalog.HASH" matches. A null manifest gives false with fichier null.
        /// </summary>
        public static bool DeclareUnHashDeCatalogue(ContentReleaseManifest manifest, out string fichier)
        {
            fichier = null;
            if (manifest == null)
            {
                return false;
            }

            for (int i = 0; i < manifest.files.Count; i++)
            {
                if (manifest.files[i].path.EndsWith(".hash", StringComparison.OrdinalIgnoreCase))
                {
                    fichier = manifest.files[i].path;
                    return true;
                }
            }

            return false;
        }

        public static Resultat Ouvrir(ContentReleaseManifest manifest)
        {
            return Ouvrir(manifest, VerificationDesOctets.Complete);
        }

        /// <summary>
        /// Runs the whole chain on the calling thread, including the blocking Addressables waits.
        /// The first stage that fails sets Echec and returns, so later stages never run.
        /// </summary>
        public static Resultat Ouvrir(ContentReleaseManifest manifest, VerificationDesOctets mode)
        {
            Resultat resultat = new Resultat();
            if (manifest == null)
            {
                throw new ArgumentNullException("manifest");
            }

            if (!AvantLaGarde(manifest, resultat))
            {
                return resultat;
            }

            // No progress callback is passed in the blocking path.
            GardeRejouee depart = RejouerLaGarde(manifest, mode, null);
            if (!ConclureLaGarde(depart, resultat))
            {
                return resultat;
            }

            string cheminDuCatalogue;
            if (!TrouverLeCatalogue(manifest, resultat, out cheminDuCatalogue))
            {
                return resultat;
            }

            OuvrirAddressables(manifest, mode, cheminDuCatalogue, resultat);
            return resultat;
        }

        public static IEnumerator OuvrirSansGeler(
            ContentReleaseManifest manifest,
            Action<long> octetsJuges,
            Action avantAddressables,
            Action<Resultat> rendu)
        {
            return OuvrirSansGeler(manifest, octetsJuges, avantAddressables, rendu, null);
        }

        /// <summary>
        /// Arguments are checked here, outside the iterator, because an iterator body would not run
        /// until the first MoveNext; a null manifest or rendu therefore throws at the call itself.
        /// </summary>
        public static IEnumerator OuvrirSansGeler(
            ContentReleaseManifest manifest,
            Action<long> octetsJuges,
            Action avantAddressables,
            Action<Resultat> rendu,
            Action<ContentReleaseManifest, Resultat> chargeurDeBanc)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException("manifest");
            }
            if (rendu == null)
            {
                throw new ArgumentNullException("rendu");
            }

            return OuvrirSansGelerRoutine(manifest, octetsJuges, avantAddressables, rendu, chargeurDeBanc);
        }

        /// <summary>
        /// Always verifies in Complete mode. Each path that runs to its end calls rendu exactly
        /// once, either right after AvantLaGarde refuses or at the end with the filled Resultat.
        /// </summary>
        private static IEnumerator OuvrirSansGelerRoutine(
            ContentReleaseManifest manifest,
            Action<long> octetsJuges,
            Action avantAddressables,
            Action<Resultat> rendu,
            Action<ContentReleaseManifest, Resultat> chargeurDeBanc)
        {
            Resultat resultat = new Resultat();

            if (!AvantLaGarde(manifest, resultat))
            {
                rendu(resultat);
                yield break;
            }

            // The value is discarded; the read only makes whatever ContentStore.Base does on first
            // access happen here, on the calling thread, instead of inside the worker task.
            _ = ContentStore.Base;

            // Verify runs on the thread pool, so octetsJuges is called from that worker and not
            // from the Unity thread.
            Task<GardeRejouee> garde = Task.Run(delegate ()
            {
                return RejouerLaGarde(manifest, VerificationDesOctets.Complete, octetsJuges);
            });
            // Polls once per frame with no timeout; the frame loop keeps running while files are
            // hashed.
            while (!garde.IsCompleted)
            {
                yield return null;
            }

            GardeRejouee depart;
            // RejouerLaGarde already catches its own exceptions; this catch covers a fault of the
            // Task itself and maps it to an unavailable file, which ConclureLaGarde reports as
            // EchecLecture.
            try
            {
                depart = garde.GetAwaiter().GetResult();
            }
            catch (Exception imprevu)
            {
                depart = new GardeRejouee();
                depart.Refus = new VerifiedContentStore.ContentUnavailableException(null, imprevu);
            }

            string cheminDuCatalogue;
            if (ConclureLaGarde(depart, resultat) && TrouverLeCatalogue(manifest, resultat, out cheminDuCatalogue))
            {
                // The callback runs, then one frame passes before the Addressables calls, which
                // block the thread through WaitForCompletion.
                if (avantAddressables != null)
                {
                    avantAddressables();
                }

                yield return null;

                // A supplied chargeurDeBanc replaces OuvrirAddressables entirely and fills
                // resultat itself; AddressablesTouche stays false unless it sets it.
                if (chargeurDeBanc != null)
                {
                    chargeurDeBanc(manifest, resultat);
                }
                else
                {
                    OuvrirAddressables(manifest, VerificationDesOctets.Complete, cheminDuCatalogue, resultat);
                }
            }

            rendu(resultat);
        }

        /// <summary>
        /// Refuses a manifest that publishes a catalog .hash file; the log explains that a cached
        /// catalog copy would take precedence on the next boot. It then deletes Unity's catalog
        /// cache and any .hash file beside each release catalog, and any I/O error stops the chain
        /// with EchecCache.
        /// </summary>
        private static bool AvantLaGarde(ContentReleaseManifest manifest, Resultat resultat)
        {
            string fichier;
            if (DeclareUnHashDeCatalogue(manifest, out fichier))
            {
                resultat.Echec = EchecHashPublie;
                resultat.FichierRefuse = fichier;
                resultat.AddressablesTouche = false;
                Debug.LogError(
                    "[SolvedexContentUpdates] " + EchecHashPublie + " file=" + fichier +
                    " — la copie cachée du catalogue prendrait la préséance au boot suivant.");
                return false;
            }

            try
            {
                PurgerLeCacheDeCatalogue();
                foreach (string catalogue in manifest.catalogs.Values)
                {
                    // ChangeExtension replaces the catalog's last extension, so a catalog
                    // "catalog_1.json" leads to deleting "catalog_1.hash" in the release
                    // directory.
                    string hash = Path.ChangeExtension(
                        Path.Combine(ContentStore.ReleaseDirectory(manifest.release), catalogue),
                        ".hash");
                    if (File.Exists(hash))
                    {
                        File.Delete(hash);
                    }
                }
            }
            catch (Exception impossible)
            {
                resultat.Echec = EchecCache;
                Debug.LogError("[SolvedexContentUpdates] " + EchecCache + " : " + impossible.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Never throws. Fichiers and Octets come from the manifest before any reading, so they
        /// hold the declared totals even when verification is refused.
        /// </summary>
        private static GardeRejouee RejouerLaGarde(
            ContentReleaseManifest manifest,
            VerificationDesOctets mode,
            Action<long> octetsJuges)
        {
            GardeRejouee garde = new GardeRejouee();
            garde.Fichiers = manifest.files.Count;
            garde.Octets = manifest.TotalLength;
            // Thread count reported for Complete mode: DegreDeVerification clamped to [1, file
            // count]. With a degree of 8, three files give 3 and zero files give 1.
            garde.Fils = mode == VerificationDesOctets.LongueursAttestees
                ? 1
                : Math.Max(1, Math.Min(VerifiedContentStore.DegreDeVerification, garde.Fichiers));

            // The timer covers only verification, not the hash purge done before it.
            Stopwatch chrono = Stopwatch.StartNew();
            try
            {
                if (mode == VerificationDesOctets.LongueursAttestees)
                {
                    VerifiedContentStore.VerifyLengths(manifest);
                }
                else
                {
                    VerifiedContentStore.Verify(manifest, octetsJuges);
                }
            }
            catch (VerifiedContentStore.ContentUnavailableException indisponible)
            {
                garde.Refus = indisponible;
            }
            catch (VerifiedContentStore.ContentRejectedException refuse)
            {
                garde.Refus = refuse;
            }
            catch (Exception imprevu)
            {
                // Any other exception is wrapped as unavailable with a null path, so
                // ConclureLaGarde only has two refusal types to handle.
                garde.Refus = new VerifiedContentStore.ContentUnavailableException(null, imprevu);
            }

            chrono.Stop();
            garde.Millisecondes = chrono.ElapsedMilliseconds;
            return garde;
        }

        /// <summary>
        /// Copies the metrics into resultat even when verification failed. An unavailable file maps
        /// to EchecLecture and a rejected file to EchecVerification, each with its relative path;
        /// no Refus returns true.
        /// </summary>
        private static bool ConclureLaGarde(GardeRejouee garde, Resultat resultat)
        {
            resultat.VerificationMs = garde.Millisecondes;
            resultat.FilsDeVerification = garde.Fils;
            resultat.FichiersVerifies = garde.Fichiers;
            resultat.OctetsVerifies = garde.Octets;

            VerifiedContentStore.ContentUnavailableException indisponible =
                garde.Refus as VerifiedContentStore.ContentUnavailableException;
            if (indisponible != null)
            {
                resultat.Echec = EchecLecture;
                resultat.FichierRefuse = indisponible.RelativePath;
                Debug.LogError("[SolvedexContentUpdates] " + indisponible.Message);
                return false;
            }

            VerifiedContentStore.ContentRejectedException refuse =
                garde.Refus as VerifiedContentStore.ContentRejectedException;
            if (refuse != null)
            {
                resultat.Echec = EchecVerification;
                resultat.FichierRefuse = refuse.RelativePath;
                resultat.AddressablesTouche = false;
                Debug.LogError(
                    "[SolvedexContentUpdates] " + refuse.Message +
                    " — AUCUNE API Addressables n'a été appelée.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both an unsupported platform and a manifest with no catalog for the target throw here,
        /// and both become EchecCatalogueAbsent. The manifest path uses '/', which is converted to
        /// the OS separator, so "catalogs/win.json" becomes "catalogs\win.json" on Windows.
        /// </summary>
        private static bool TrouverLeCatalogue(
            ContentReleaseManifest manifest,
            Resultat resultat,
            out string cheminDuCatalogue)
        {
            cheminDuCatalogue = null;

            string relatif;
            try
            {
                relatif = manifest.CatalogFor(ContentBuildTarget.Name());
            }
            catch (Exception absent)
            {
                resultat.Echec = EchecCatalogueAbsent;
                resultat.AddressablesTouche = false;
                Debug.LogError("[SolvedexContentUpdates] " + EchecCatalogueAbsent + " : " + absent.Message);
                return false;
            }

            cheminDuCatalogue = Path.Combine(
                ContentStore.ReleaseDirectory(manifest.release),
                relatif.Replace('/', Path.DirectorySeparatorChar));
            return true;
        }

        /// <summary>
        /// Blocks the calling thread with WaitForCompletion for both steps. Retirements from the
        /// manifest are applied only after the catalog has loaded.
        /// </summary>
        private static void OuvrirAddressables(
            ContentReleaseManifest manifest,
            VerificationDesOctets mode,
            string cheminDuCatalogue,
            Resultat resultat)
        {
            // Depuis cette ligne, une API globale est touchée.
            resultat.AddressablesTouche = true;

            Stopwatch init = Stopwatch.StartNew();
            AsyncOperationHandle<UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator> initialisation =
                Addressables.InitializeAsync(false);
            initialisation.WaitForCompletion();
            init.Stop();
            resultat.InitialisationMs = init.ElapsedMilliseconds;

            if (initialisation.Status != AsyncOperationStatus.Succeeded)
            {
                resultat.Echec = EchecInitialisation;
                return;
            }

            // Removes every locator, including the one from the build's own catalog, so only the
            // release catalog resolves addresses from here on. A catalog failure after this point
            // leaves no locator, which LocateursVidesSansRemplacant records.
            Addressables.ClearResourceLocators();

            Stopwatch catalogue = Stopwatch.StartNew();
            AsyncOperationHandle<UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator> chargement =
                Addressables.LoadContentCatalogAsync(cheminDuCatalogue, false, null);
            UnityEngine.AddressableAssets.ResourceLocators.IResourceLocator locateur = chargement.WaitForCompletion();
            catalogue.Stop();
            resultat.CatalogueMs = catalogue.ElapsedMilliseconds;

            if (chargement.Status != AsyncOperationStatus.Succeeded)
            {
                resultat.Echec = EchecCatalogue;
                resultat.LocateursVidesSansRemplacant = true;
                return;
            }

            // The locator id is read only when a locator came back; otherwise CatalogueCharge
            // stays null and the log prints "(null)".
            resultat.CatalogueCharge = locateur == null ? null : locateur.LocatorId;
            resultat.Reussi = true;

            SolvedexContenuRetire.PoserLesRetraitsDeLaRelease(manifest.release, manifest.retired);

            Debug.Log(
                "[SolvedexContentUpdates] CATALOG_LOADED release=" + manifest.release +
                " id=" + (resultat.CatalogueCharge ?? "(null)") +
                " verify=" + (mode == VerificationDesOctets.LongueursAttestees
                    ? "longueurs-attestees"
                    : "sha256") +
                " verifyMs=" + resultat.VerificationMs +
                " initMs=" + resultat.InitialisationMs +
                " catalogMs=" + resultat.CatalogueMs +
                " verifyFiles=" + resultat.FichiersVerifies +
                " verifyBytes=" + resultat.OctetsVerifies +
                " verifyThreads=" + resultat.FilsDeVerification +
                " cpus=" + Environment.ProcessorCount);
        }

        /// <summary>
        /// Returns false when the folder does not exist. The recursive delete lets I/O exceptions
        /// escape to AvantLaGarde, which reports them as EchecCache.
        /// </summary>
        public static bool PurgerLeCacheDeCatalogue()
        {
            string cache = Path.Combine(Application.persistentDataPath, CacheFolderName);
            return PurgerLeDossierDeCache(cache);
        }

        private static bool PurgerLeDossierDeCache(string cache)
        {
            if (!Directory.Exists(cache))
            {
                return false;
            }

            Directory.Delete(cache, true);
            Debug.Log("[SolvedexContentUpdates] UNITY_CATALOG_CACHE_PURGED path=" + cache);
            return true;
        }
    }

    public static class SolvedexChargeurDeCartes
    {
        /// <summary>
        /// Routes returned by VoieDe and stored in CarteChargee.Voie; Charger compares against
        /// these same strings.
        /// </summary>
        public const string VoieRelease = "release";

        public const string VoieBaseDAssets = "base-d-assets";

        public const string VoieBuild = "build";

        public const string RaisonSceneInconnue = "scene-ni-carte-ni-build";

        public const string RaisonChargementAbandonne = "chargement-abandonne";

        /// <summary>
        /// Per-route success counters, each raised once per successful Charger; failures go to
        /// s_echecs instead.
        /// </summary>
        private static int s_parLaRelease;

        private static int s_parLaBaseDAssets;

        private static int s_parLeBuild;

        private static int s_echecs;

        /// <summary>
        /// Addressables scene handles held by loaded maps: raised on a successful release load and
        /// lowered once in Decharger.
        /// </summary>
        private static int s_handlesOuverts;

        private static int s_abandons;

        /// <summary>
        /// Echec null means the load succeeded. Chargee reads the Scene on every access, so a map
        /// unloaded later reports false.
        /// </summary>
        public sealed class CarteChargee
        {
            public string Chemin;

            public string Cle;

            public string Adresse;

            public string Voie;

            public Scene Scene;

            public string Echec;

            public long Millisecondes;

            internal AsyncOperationHandle<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance> Handle;

            /// <summary>
            /// True only while Handle comes from a successful release load that Decharger has not
            /// yet unloaded; it chooses the Addressables unload path.
            /// </summary>
            internal bool AUnHandle;

            /// <summary>
            /// Set by AbandonnerLesChargementsEnVol; once set, Charger reports the map as abandoned
            /// and leaves the handle to RendreUnAbandon.
            /// </summary>
            internal bool Abandonnee;

            public bool Chargee
            {
                get
                {
                    return Echec == null && Scene.IsValid() && Scene.isLoaded;
                }
            }
        }

        /// <summary>
        /// Release loads whose handle is still running: added before polling, and removed when the
        /// handle finishes or when the load is abandoned.
        /// </summary>
        private static readonly List<CarteChargee> s_enVol = new List<CarteChargee>();

        public static int ChargementsParLaRelease
        {
            get { return s_parLaRelease; }
        }

        public static int ChargementsParLaBaseDAssets
        {
            get { return s_parLaBaseDAssets; }
        }

        public static int ChargementsParLeBuild
        {
            get { return s_parLeBuild; }
        }

        public static int Echecs
        {
            get { return s_echecs; }
        }

        public static int HandlesOuverts
        {
            get { return s_handlesOuverts; }
        }

        public static int ChargementsAbandonnes
        {
            get { return s_abandons; }
        }

        public static int ChargementsEnVol
        {
            get { return s_enVol.Count; }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries not yet visited, and empties the
        /// list. Null and already-abandoned cards are dropped without counting, so the return value
        /// counts only newly abandoned loads. Abandoned cards never raise s_handlesOuverts, because
        /// Charger tests Abandonnee before success.
        /// </summary>
        public static int AbandonnerLesChargementsEnVol()
        {
            int abandonnes = 0;

            for (int i = s_enVol.Count - 1; i >= 0; i--)
            {
                CarteChargee carte = s_enVol[i];
                s_enVol.RemoveAt(i);
                if (carte == null || carte.Abandonnee)
                {
                    continue;
                }

                carte.Abandonnee = true;
                abandonnes++;
                ++s_abandons;

                AsyncOperationHandle<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance> handle = carte.Handle;
                Debug.LogWarning(
                    "[SOLVEDEXNet] LEVEL_SCENE_LOAD_ABANDONED cle=" + (carte.Cle ?? "-") +
                    " adresse=" + (carte.Adresse ?? "-") + " fini=" + (handle.IsValid() && handle.IsDone).ToString() +
                    " consequence=handle-rendu-a-la-fin-du-chargement");

                // A finished or invalid handle is released now; a running one is released from its
                // Completed event, so it is not freed while the load still runs.
                if (!handle.IsValid() || handle.IsDone)
                {
                    RendreUnAbandon(handle);
                    continue;
                }

                handle.Completed += RendreUnAbandon;
            }

            return abandonnes;
        }

        /// <summary>
        /// A loaded scene is unloaded with its handle auto-released, and a failed load is just
        /// released. Errors are only logged, since this can run inside a Completed event.
        /// </summary>
        private static void RendreUnAbandon(AsyncOperationHandle<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance> handle)
        {
            try
            {
                if (!handle.IsValid())
                {
                    return;
                }

                if (handle.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                {
                    Addressables.UnloadSceneAsync(handle, true);
                    return;
                }

                Addressables.Release(handle);
            }
            catch (Exception impossible)
            {
                Debug.LogWarning(
                    "[SOLVEDEXNet] LEVEL_SCENE_ABANDON_RELEASE_FAILED " + impossible.GetType().Name + " " + impossible.Message);
            }
        }

        /// <summary>
        /// Picks a route in this order: an empty path is unknown; a path that is not a catalog map
        /// goes to build if it is in the build settings. With content mounted, a map goes to
        /// release only if its address is known. Otherwise a matching editor path goes to
        /// base-d-assets, and a build scene goes to build. cle and adresse are filled for every
        /// catalog map, even when echec is set.
        /// </summary>
        public static string VoieDe(string cheminDeScene, out string cle, out string adresse, out string echec)
        {
            cle = null;
            adresse = null;
            echec = null;

            if (string.IsNullOrEmpty(cheminDeScene))
            {
                echec = RaisonSceneInconnue;
                return null;
            }

            SOLVEDEX.Net.Skeleton.CarteDuCatalogue carte = OnlineRandomMapCatalog.FindCarteByScenePath(cheminDeScene);
            if (carte == null)
            {
                // Un chemin qui n'est pas un contenu de carte peut être une scène
                // de pur build ; toute autre chose est une demande que rien ne sait
                // honorer.
                if (SceneUtility.GetBuildIndexByScenePath(cheminDeScene) >= 0)
                {
                    return VoieBuild;
                }

                echec = RaisonSceneInconnue;
                return null;
            }

            cle = carte.Cle;
            adresse = SolvedexRegistreDeContenu.AdresseDeSceneDeCarte(carte.Cle);

            if (SolvedexRegistreDeContenu.ParLeContenu)
            {
                if (SolvedexRegistreDeContenu.AdresseConnue(adresse))
                {
                    return VoieRelease;
                }

                // Le catalogue de release ne connaît PAS cette adresse. Ce n'est ni
                // un non-monté, ni l'éditeur : c'est un contenu incomplètement
                // publié, et on le dit comme tel — jamais en repli vers un chemin.
                echec = "carte-absente-de-la-release";
                return null;
            }

            string cheminEditeur = SolvedexRegistreDeContenu.CheminDEditeurDe(adresse);
            if (cheminEditeur != null)
            {
                // The editor path found for the address must equal the requested path exactly,
                // with case counting.
                if (!string.Equals(cheminEditeur, cheminDeScene, StringComparison.Ordinal))
                {
                    echec = "adresse-et-chemin-en-desaccord";
                    return null;
                }

                return VoieBaseDAssets;
            }

            // Contenu non monté : le jeu tourne sur les scènes de son `.app`.
            if (SceneUtility.GetBuildIndexByScenePath(cheminDeScene) >= 0)
            {
                return VoieBuild;
            }

            echec = "carte-absente-de-la-release";
            return null;
        }

        /// <summary>
        /// True when VoieDe returns any route; the key, address and failure reason are discarded.
        /// </summary>
        public static bool Chargeable(string cheminDeScene)
        {
            string cle;
            string adresse;
            string echec;
            return VoieDe(cheminDeScene, out cle, out adresse, out echec) != null;
        }

        /// <summary>
        /// Coroutine that fills a CarteChargee and calls fini once at the end. A null route keeps
        /// the echec from VoieDe, the release route waits on an Addressables handle, base-d-assets
        /// always fails, and build uses SceneManager. Timing covers the whole load.
        /// </summary>
        public static IEnumerator Charger(string cheminDeScene, Action<CarteChargee> fini)
        {
            string cle;
            string adresse;
            string echec;
            string voie = VoieDe(cheminDeScene, out cle, out adresse, out echec);

            CarteChargee carte = new CarteChargee();
            carte.Chemin = cheminDeScene;
            carte.Cle = cle;
            carte.Adresse = adresse;
            carte.Voie = voie;
            carte.Echec = echec;

            Stopwatch chrono = Stopwatch.StartNew();

            if (voie == VoieRelease)
            {
                AsyncOperationHandle<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance> handle =
                    default(AsyncOperationHandle<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance>);
                bool demande = false;
                try
                {
                    // Additive load activated as soon as it is ready, at priority 100, with the
                    // scene released when it is unloaded.
                    handle = Addressables.LoadSceneAsync(
                        adresse,
                        LoadSceneMode.Additive,
                        true,
                        100,
                        UnityEngine.ResourceManagement.ResourceProviders.SceneReleaseMode.ReleaseSceneWhenSceneUnloaded);
                    demande = true;
                }
                catch (Exception impossible)
                {
                    carte.Echec = "carte-absente-de-la-release (" + impossible.GetType().Name + ")";
                }

                if (demande)
                {
                    carte.Handle = handle;
                    // Registered while running so AbandonnerLesChargementsEnVol can reach the
                    // handle; the Remove after the wait does nothing if an abandon already took
                    // the card out.
                    s_enVol.Add(carte);
                    while (!handle.IsDone)
                    {
                        yield return null;
                    }
                    s_enVol.Remove(carte);
                    // Tested before the status: an abandoned handle already belongs to
                    // RendreUnAbandon, so it must not be stored or counted here.
                    if (carte.Abandonnee)
                    {
                        carte.Echec = RaisonChargementAbandonne;
                    }
                    else if (handle.Status == AsyncOperationStatus.Succeeded)
                    {
                        carte.AUnHandle = true;
                        carte.Scene = handle.Result.Scene;
                        s_handlesOuverts++;
                    }
                    else
                    {
                        carte.Echec = "carte-absente-de-la-release (" +
                            (handle.OperationException == null ? handle.Status.ToString() : handle.OperationException.Message) + ")";
                        // A failed handle is released here; an error while releasing is ignored so
                        // the load failure message stays as written.
                        try
                        {
                            Addressables.Release(handle);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            else if (voie == VoieBaseDAssets)
            {
                // Aucun repli en silence : contenu remplacé attendu, contenu de
                // l'éditeur absent. Ni l'un ni l'autre ne se corrige ici.
                carte.Echec = "carte-absente-de-la-release";
            }
            else if (voie == VoieBuild)
            {
                AsyncOperation operation =
                    SceneManager.LoadSceneAsync(cheminDeScene, LoadSceneMode.Additive);
                // A null operation is not waited on; the scene is then looked up by path and
                // checked below.
                while (operation != null && !operation.isDone)
                {
                    yield return null;
                }
                carte.Scene = SceneManager.GetSceneByPath(cheminDeScene);
            }

            // Catches a route that set no failure but still left no loaded scene, such as a build
            // scene that failed to load.
            if (carte.Echec == null && (!carte.Scene.IsValid() || !carte.Scene.isLoaded))
            {
                carte.Echec = "scene-non-chargee";
            }

            chrono.Stop();
            carte.Millisecondes = chrono.ElapsedMilliseconds;

            // Only the build route reaches the final branch with no failure, since base-d-assets
            // always sets Echec.
            if (carte.Echec == null)
            {
                if (voie == VoieRelease)
                {
                    s_parLaRelease++;
                }
                else if (voie == VoieBaseDAssets)
                {
                    s_parLaBaseDAssets++;
                }
                else
                {
                    s_parLeBuild++;
                }

                Debug.Log(
                    "[SOLVEDEXNet] LEVEL_SCENE_LOADED voie=" + voie +
                    " cle=" + (cle ?? "-") + " adresse=" + (adresse ?? "-") +
                    " scene=" + cheminDeScene + " ms=" + carte.Millisecondes);
            }
            else
            {
                s_echecs++;
                Debug.LogWarning(
                    "[SOLVEDEXNet] LEVEL_SCENE_LOAD_FAILED reason=" + carte.Echec +
                    " voie=" + (voie ?? "aucune") +
                    " cle=" + (cle ?? "-") + " adresse=" + (adresse ?? "-") +
                    " scene=" + cheminDeScene + " contenu=" +
                    (SolvedexRegistreDeContenu.ParLeContenu ? "monte" : "non-monte"));
            }

            if (fini != null)
            {
                fini(carte);
            }
        }

        /// <summary>
        /// A null card does nothing, and an abandoned or failed card has nothing loaded to unload.
        /// </summary>
        public static IEnumerator Decharger(CarteChargee carte)
        {
            if (carte == null)
            {
                yield break;
            }

            // Les deux voies chargent en additif.
            if (carte.AUnHandle)
            {
                // The flag and the counter are cleared before waiting, so the handle counter drops
                // once per card.
                carte.AUnHandle = false;
                s_handlesOuverts--;

                AsyncOperationHandle<UnityEngine.ResourceManagement.ResourceProviders.SceneInstance> dechargement =
                    Addressables.UnloadSceneAsync(carte.Handle, true);
                while (!dechargement.IsDone)
                {
                    yield return null;
                }
            }
            else if (carte.Scene.IsValid() && carte.Scene.isLoaded)
            {
                Scene scene = carte.Scene;
                AsyncOperation operation = SceneManager.UnloadSceneAsync(scene);
                while (operation != null && !operation.isDone)
                {
                    yield return null;
                }
            }
        }
    }
}
