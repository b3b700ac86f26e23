/*
 * Builds one runtime character body from an installed package directory, or refuses it and returns
 * the reason. CreerAsync admits at most two builds at once, then CreerCoreAsync runs a fixed order
 * of steps: obtain the resident donor, read the manifest format version, validate the package,
 * import it with the donor's toon shader, shrink an oversized albedo, judge the memory and
 * geometry budgets, build an inactive root, load the portrait, and measure what the result owns.
 * Every refusal goes through Refuser, which disposes the Gabarit, so callers must check Ok. The
 * donor is loaded once per session in static state guarded by generation counters and a deadline.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json.Linq;
using GLTFast;

namespace Refonte.Hermes
{
    /// <summary>
    /// Fabrique Runtime d'UN corps installé depuis un package de personnage : lecture du format,
    /// validation du package, import glTFast, réduction éventuelle de l'albédo, jugement des
    /// budgets mémoire et géométrie, puis montage du corps à partir du donneur résident.
    /// </summary>
    public static partial class HermesRuntimeCharacterFactory
    {
        /// <summary>
        /// Refuser, the portrait checks and the depth cut-off in FindDeep all use this token, so a
        /// single log filter catches every rejection they report.
        /// </summary>
        public const string RefusalTag = "CHR_RUNTIME_REFUSE";
        public const string LogTag = "[HermesRuntimeCharacterFactory]";

        /// <summary>
        /// Assumed when the manifest or its key is absent, and also the lowest version that
        /// TryLirePackageFormatVersion accepts.
        /// </summary>
        public const int SupportedPackageFormatVersion = 1;
        public const int PlusHautFormatLu = 2;
        /// <summary>
        /// Key read from manifest.json by TryLirePackageFormatVersion; its value may be a JSON
        /// integer or a numeric string.
        /// </summary>
        public const string PackageFormatVersionKey = "package_format_version";

        // ----- budgets RUNTIME d'un corps SOLVEDEX (mémoire autant que triangles) -----

        public const int BudgetTextureMaxEdgePx = 1024;               // côté max d'une texture décodée
        /// <summary>
        /// Compared with OctetsTextures, the summed estimate over every distinct texture found in
        /// the import. Example: a 1024x1024 RGBA32 albedo with a full mip chain estimates 4,194,304
        /// × 4/3 = 5,592,405 bytes, which stays under the 8,388,608 limit.
        /// </summary>
        public const long BudgetTexturesDecodeesOctets = 8 * 1024 * 1024; // 8 Mio, toutes textures décodées
        /// <summary>
        /// An albedo whose longer side is above 1024 but at most this value is shrunk to a copy;
        /// anything larger is refused without shrinking.
        /// </summary>
        public const int BudgetTextureSourceMaxEdgePx = 4096;         // côté max d'un albédo source réductible
        public const int BudgetTrianglesMax = 60000;
        /// <summary>
        /// Compared with the count of distinct quantized positions from CompterLesSommetsSoudes,
        /// not with mesh.vertexCount.
        /// </summary>
        public const int BudgetSommetsSoudesMax = 65534;
        /// <summary>
        /// Applied twice: to the estimated import total in MesurerEtJugerLesBudgets, and to the
        /// measured owned bytes after the body is built.
        /// </summary>
        public const long BudgetGabaritOctets = 32 * 1024 * 1024;     // 32 Mio
        /// <summary>
        /// CompterLesSommetsSoudes hard-codes the inverse of this value (10000) instead of reading
        /// the constant, so the two must change together.
        /// </summary>
        private const float EpsilonDeSoudure = 1.0E-04f;
        /// <summary>
        /// NoterSegment logs a warning and adds a journal line for any measured pass longer than
        /// this.
        /// </summary>
        public const double BudgetDeFrameSecondes = 4d / 1000.0;  // 4 ms par passe

        /// <summary>Fabrications simultanées maximales.</summary>
        private const int FabricationsSimultanees = 2;

        /// <summary>Délai au-delà duquel une génération de chargement du donneur est abandonnée.</summary>
        public const double EcheanceDuDonneurSecondes = 30d;

        /// <summary>Générations d'écheance max avant renonciation.</summary>
        public const int GenerationsEnEcheanceMaximales = 2;

        /// <summary>
        /// Raised before each new donor load and by the bench reset; a load that finishes under an
        /// older number publishes nothing.
        /// </summary>
        private static int generationDuDonneur;
        /// <summary>
        /// Number of donor loads that hit the deadline in this session.
        /// </summary>
        private static int generationsEnEcheance;
        /// <summary>
        /// Makes sure the abandon warning is written once, however many later calls are refused.
        /// </summary>
        private static bool abandonJournalise;

        /// <summary>
        /// Set only by a donor load that succeeds under the current generation; once set,
        /// ChargerDonneurAsync returns it without starting a new load.
        /// </summary>
        private static HermesRuntimeDonorTemplate donneurResident;
        /// <summary>
        /// The in-flight or most recent load task; concurrent callers receive this same task.
        /// </summary>
        private static Task<HermesRuntimeDonorTemplate> donneurEnChargement;
        /// <summary>
        /// The four face assets requested with the donor, in request order: overlay material, atlas
        /// texture, atlas mask, atlas text.
        /// </summary>
        private static UnityEngine.Object[] actifsDuVisageResidents;

        /// <summary>Borne du démarrage : passé ce délai, le démarrage continue SANS le donneur et
        /// le chargement se poursuit paresseusement.</summary>
        public const double BorneDuDemarrageSecondes = 4d;

        /// <summary>Portrait `portrait.png` : budget en octets et en pixels. Un portrait hors
        /// budget n'est pas chargé, le corps reste.</summary>
        public const long BudgetPortraitOctets = 2 * 1024 * 1024;
        /// <summary>
        /// Applied to each side separately, from the PNG header, before the image is decoded.
        /// </summary>
        public const int BudgetPortraitEdgePx = 1024;

        /// <summary>Nom du modèle recherché sous le châssis du donneur.</summary>
        public const string NomDuModeleDuDonneur = "Avocado";

        /// <summary>
        /// Tag on the warning NoterSegment writes when a pass exceeds BudgetDeFrameSecondes.
        /// </summary>
        public const string FrameBudgetTag = "CHR_FRAME_BUDGET_DEPASSE";
        /// <summary>
        /// Recursion depth at which FindDeep stops going down a branch and logs a warning.
        /// </summary>
        public const int BudgetProfondeurDeParcours = 128;

        /// <summary>
        /// Both the result of one build and the owner of everything created for it; Dispose
        /// destroys the roots, the registered objects, the portrait and the imported package.
        /// </summary>
        public sealed class Gabarit : IDisposable
        {
            /// <summary>
            /// CreerCoreAsync reads Ok after the build step; Refuser forces it to false and sets
            /// Raison to "motif : detail".
            /// </summary>
            public bool Ok;
            public string Raison;

            public Character Character;
            public GameObject Racine;           // posée sous le porteur fourni ; inactive le temps du montage
            /// <summary>
            /// Filled only when conserverLImportBrut is true; otherwise the raw import is destroyed
            /// as soon as the budgets have passed.
            /// </summary>
            public GameObject RacineBrute;      // import glTF brut, conservé seulement à la demande
            public CosmeticAnchors Anchors;
            public float HatFitRadius;

            public string Slug;
            public string CharacterId;
            public string DisplayName;
            public string PackageHash;
            public int PackageFormatVersion;
            public Texture2D Portrait; // portrait.png, sous budget — null toléré
            /// <summary>
            /// Filled only in play mode by the background portrait loader; in edit mode it stays
            /// null.
            /// </summary>
            public Color32[] TexelsDuPortrait;
            public Texture2D AlbedoReduit;  // si l'albédo source était trop grand : copie réduite (à détruire)
            /// <summary>
            /// mesh.vertexCount as imported, before any welding; SommetsSoudes counts distinct
            /// positions quantized to 1e-4.
            /// </summary>
            public int SommetsBruts;
            public int SommetsSoudes;
            public int Triangles;           // somme des indexCount / 3
            public int TextureLargeur;      // taille de l'albédo APRÈS l'éventuel rééchantillonnage
            public int TextureHauteur;
            public long OctetsTextures;     // estimation décodée, mip inclus si chaîne pleine
            public long OctetsMeshes;       // vertexCount × stride + indices
            /// <summary>
            /// Estimate made before building, equal to OctetsMeshes plus OctetsTextures;
            /// OctetsEstimes exposes the same value.
            /// </summary>
            public long OctetsTotal;
            /// <summary>
            /// Covers only LoadPackageAsync. BuildSeconds is the total time minus this, so it
            /// includes the donor wait, validation, budget checks, building and the portrait.
            /// </summary>
            public double ImportSeconds;
            public double BuildSeconds;
            /// <summary>
            /// Kept by NoterSegment: the longest measured pass, its name and the number of passes
            /// recorded.
            /// </summary>
            public double PasseLaPlusLongueSeconds;
            public int SegmentsMesures;
            public string PasseLaPlusLongue;
            /// <summary>
            /// The imported package; Liberer destroys its root object and then disposes it.
            /// </summary>
            internal HermesRuntimeCompilerCore.LoadedPackage loaded;
            internal Dictionary<int, string> origines;
            public bool Recharge;

            // Ce que CE gabarit possède, mesuré par MesurerCeQueJePossede ; remis à zéro à la libération.
            public long OctetsPossedes;
            /// <summary>
            /// Objects destroyed by Dispose; Posseder skips nulls and duplicates, and the albedo
            /// copy is added here directly.
            /// </summary>
            internal readonly List<UnityEngine.Object> aDetruire = new List<UnityEngine.Object>();

            // Appelée une seule fois, en tête de la libération.
            public System.Action ALaLiberation;
            public readonly System.Collections.Generic.List<string> Journal = new System.Collections.Generic.List<string>();

            /// <summary>
            /// Read-only alias of OctetsTotal, the pre-build estimate rather than the measured
            /// OctetsPossedes.
            /// </summary>
            public long OctetsEstimes { get { return OctetsTotal; } }

            /// <summary>A appeler pour TOUT actif créé (matériau, mesh, texture, copie réduite…) afin
            /// qu'il soit detruit par <see cref="Dispose"/>.</summary>
            internal void Posseder(UnityEngine.Object cree)
            {
                // Contains is a linear scan, so each registration costs time in proportion to the
                // list length.
                if (cree == null || aDetruire.Contains(cree)) return;
                aDetruire.Add(cree);
            }
            /// <summary>
            /// Gathers every object the Gabarit can reach (registered objects, portrait, package
            /// resources, all components and GameObjects under both roots) and adds up their costs.
            /// Example: a 1024x1024 RGBA32 texture with mips estimates 5,592,405 bytes, which is
            /// counted as 11,188,906 (doubled plus 4096) whenever the profiler reports less.
            /// </summary>
            internal long MesurerCeQueJePossede()
            {
                // The set removes objects reached by more than one path, such as a mesh that is
                // both registered and a package resource, so it is counted once.
                var possedes = new HashSet<UnityEngine.Object>(aDetruire);
                if (Portrait != null) possedes.Add(Portrait);
                if (loaded != null) foreach (var actif in loaded.RessourcesPossedees()) possedes.Add(actif);
                // The true argument includes inactive children, which matters while Racine is
                // still deactivated during a build.
                foreach (var racine in new[] { Racine, RacineBrute }) if (racine != null)
                    foreach (var composant in racine.GetComponentsInChildren<Component>(true))
                        if (composant != null) { possedes.Add(composant); possedes.Add(composant.gameObject); }

                // Le coût retenu d'un actif est le plus haut entre la mesure du moteur et
                // l'estimation doublée (copie CPU incluse) d'une texture ou d'un mesh.
                long octetsPossedes = 0L;
                foreach (var actif in possedes)
                {
                    if (actif == null) continue;
                    long vu = UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(actif);
                    if (actif is Texture texture)
                        vu = Math.Max(vu, 2L * EstimerLesOctetsDeTexture(texture) + 4096L);
                    if (actif is Mesh mesh)
                        vu = Math.Max(vu, 2L * EstimerLesOctetsDeMesh(mesh) + 4096L);
                    octetsPossedes += vu;
                }
                // Also stores the result in OctetsPossedes, which CreerCoreAsync then compares
                // with BudgetGabaritOctets.
                return OctetsPossedes = octetsPossedes;
            }

            /// <summary>
            /// Mesuré, comme toute la fabrique : la LIBÉRATION d'un corps est un coût, pas un silence.
            /// </summary>
            public static readonly Unity.Profiling.ProfilerMarker MarqueurDeLiberation
                = new Unity.Profiling.ProfilerMarker("SOLVEDEX.Gabarit.Liberation");

            public void Dispose()
            {
                // The marker times the whole release, callback included.
                using (MarqueurDeLiberation.Auto()) Liberer();
            }
            void Liberer()
            {
                // La réciproque avant tout, une seule fois.
                var liberation = ALaLiberation;
                // Clearing the field before the call means a Dispose triggered from inside the
                // callback finds nothing left to invoke.
                ALaLiberation = null;
                if (liberation != null) liberation();
                // Destroying a root also destroys its children. In play mode Destroy takes effect
                // at the end of the frame, so the fields are cleared now but the objects remain
                // until then.
                DetruireObjet(Racine); Racine = null;
                DetruireObjet(RacineBrute); RacineBrute = null;
                Character = null; Anchors = null;
                for (int i = 0; i < aDetruire.Count; i++) DetruireObjet(aDetruire[i]);
                aDetruire.Clear();
                if (Portrait != null) { DetruireObjet(Portrait); Portrait = null; }
                // The package root is destroyed separately because, without conserverLImportBrut,
                // it is not referenced by RacineBrute.
                if (loaded != null) { DetruireObjet(loaded.root); loaded.Dispose(); loaded = null; }
                // Reset so that a later measurement reflects the released state.
                OctetsPossedes = 0L;
            }
        }

        /// <summary>Chargement de donneur substituable par les bancs d'essai.</summary>
        public sealed class ChargementDeBanc
        {
            /// <summary>
            /// Defaults stand for a load that finishes at once and yields no donor.
            /// </summary>
            public Func<bool> Fini = () => true;
            public Func<HermesRuntimeDonorTemplate> Donneur = () => null;
        }

        /// <summary>
        /// Point d'entrée : au plus <see cref="FabricationsSimultanees"/> fabrications à la fois,
        /// les suivantes attendent leur tour.
        /// </summary>
        public static async Task<Gabarit> CreerAsync(string packageDirectory, string expectedPackageHash = null, Transform porteur = null, GLTFast.IDeferAgent deferAgent = null, bool conserverLImportBrut = false, Action<float> progression = null)
        {
            // Registers the call at the body-factory gate before any waiting.
            CreationDerivativesGarde.Entree(CreationDerivativesGarde.Porte.FabriqueDeCorps, "HermesRuntimeCharacterFactory.CreerAsync");
            // Waits at the frame-budget agent's entry gate before asking for a build slot.
            await HermesFrameBudgetDeferAgent.PorteDEntree();
            // A local copy makes sure Rendre goes to the same instance whose Prendre succeeded,
            // even if the static field were reassigned meanwhile.
            var places = HermesRuntimeCharacterFactory.places;
            await places.Prendre();
            // The slot is handed back whether the build succeeds, is refused or throws.
            try { return await CreerCoreAsync(packageDirectory, expectedPackageHash, porteur, deferAgent, conserverLImportBrut, progression); }
            finally { places.Rendre(); }
        }

        /// <summary>Fabrications en vol.</summary>
        public static int FabriquesActives { get { return places.Prises; } }

        static HermesPlacesDeFabrique places = new HermesPlacesDeFabrique(FabricationsSimultanees);

        /// <summary>
        /// Always returns a Gabarit: exceptions thrown inside the try become a refusal named
        /// "exception-" plus the exception type, and refusals leave the Gabarit disposed with Ok
        /// false.
        /// </summary>
        private static async Task<Gabarit> CreerCoreAsync(string packageDirectory, string expectedPackageHash = null, Transform porteur = null, GLTFast.IDeferAgent deferAgent = null, bool conserverLImportBrut = false, Action<float> progression = null)
        {
            var gabarit = new Gabarit();
            if (deferAgent == null)
            {
                // In edit mode import steps run without interruption; in play mode they are spread
                // across frames by a frame-budget agent.
                if (!Application.isPlaying) deferAgent = new UninterruptedDeferAgent();
                else deferAgent = new HermesFrameBudgetDeferAgent(0.002f, false);
            }
            HermesRuntimeCompilerCore.LoadedPackage loaded = null;
            GameObject racine = null;
            var total = Stopwatch.StartNew();
            try
            {
                // In play mode this is null after two timed-out generations, after a timeout, a
                // stale generation, a missing asset or a load exception.
                var donor = await ChargerDonneurAsync();
                if (donor == null)
                    return Refuser(gabarit, "donor-template-absent",
                        "donor template absent de Resources/Refonte/HermesRuntimeDonorTemplate");
                // Any exception thrown by Validate is caught below and turned into a refusal.
                donor.Validate();
                progression?.Invoke(0.05f);

                // Le format du package se LIT avant tout (fail-closed, aucun import avant le refus).
                if (!TryLirePackageFormatVersion(packageDirectory, out var formatVersion,
                        out var raisonVersion))
                    return Refuser(gabarit, "package-format-version-inconnu", raisonVersion);
                gabarit.PackageFormatVersion = formatVersion;

                var package = await HermesRuntimeCompilerCore.ValidatePackageAsync(packageDirectory, expectedPackageHash, Application.isPlaying);
                gabarit.Slug = package.slug;
                gabarit.CharacterId = package.characterId;
                gabarit.DisplayName = package.displayName;
                gabarit.PackageHash = package.packageHash;

                // The generator uses the donor's shader, which is what the check after the import
                // compares against.
                var toonGen = new HermesToonMaterialGenerator(donor.ToonShader);
                var chronoImport = System.Diagnostics.Stopwatch.StartNew();
                loaded = await HermesRuntimeCompilerCore.LoadPackageAsync(package, null, toonGen, deferAgent ?? new UninterruptedDeferAgent());
                gabarit.ImportSeconds = chronoImport.Elapsed.TotalSeconds;
                gabarit.loaded = loaded;
                progression?.Invoke(0.20f);

                var source = loaded.source;
                // Refused when the import produced no material or a material that does not use the
                // donor's toon shader.
                if (source.material == null || source.material.shader != donor.ToonShader)
                    return Refuser(gabarit, "materiau-toon-absent",
                        "le chemin nominal IMaterialGenerator n'a pas produit le shader toon attendu");
                // Côté RUNTIME l'importeur ne rééchantillonne JAMAIS : un albédo trop grand est
                // réduit une seule fois en copie.
                var ecartAlbedo = ReechantillonnerLAlbedoSiNecessaire(gabarit, source);
                // After shrinking, source.albedo and the material's main texture point to the
                // copy, so the dimensions recorded by the budget step are the copy's.
                if (ecartAlbedo != null) return Refuser(gabarit, "texture-source-hors-limite", ecartAlbedo);

                // Runs after the albedo is shrunk, so a 2048-pixel albedo is judged as its
                // 1024-pixel copy.
                var ecart = MesurerEtJugerLesBudgets(gabarit, source);
                if (ecart != null) return Refuser(gabarit, "budget-runtime-depasse", ecart);

                // The raw import is kept or destroyed before the body is built from the donor.
                if (conserverLImportBrut) gabarit.RacineBrute = loaded.root;
                else DetruireObjet(loaded.root);

                racine = new GameObject("~ChrRuntime_" + package.slug);
                gabarit.Racine = racine;
                // false keeps the local transform instead of preserving the world position under
                // the carrier.
                if (porteur != null) racine.transform.SetParent(porteur, false);
                // Deactivated so that the partly built body is never rendered or updated while it
                // is being assembled.
                racine.SetActive(false);

                var invisible = new HermesFabricationInvisible(deferAgent, racine.transform);
                // Rendre runs in finally, so the invisible-build helper is released even when
                // Construire throws.
                try { await Construire(gabarit, donor, package, source, racine, invisible, progression); }
                finally { invisible.Rendre(); }
                // On a failed build the root is destroyed and the Gabarit returned as it is,
                // without another call to Refuser.
                if (!gabarit.Ok)
                {
                    DetruireObjet(racine);
                    return gabarit;
                }
                gabarit.Racine = racine;

                if (Application.isPlaying)
                {
                    // Play mode decodes the portrait in the background at 256 pixels and also
                    // returns its texels; edit mode goes through the synchronous, budget-checked
                    // loader.
                    var portrait = await HermesImagesEnFond.ChargerPortraitReduit(package.directory, 256, default(CancellationToken), null);
                    gabarit.Portrait = portrait != null ? portrait.texture : null;
                    gabarit.TexelsDuPortrait = portrait != null ? portrait.texels : null;
                }
                else
                {
                    gabarit.Portrait = ChargerLePortrait(package.directory, gabarit.Journal);
                }
                gabarit.BuildSeconds = total.Elapsed.TotalSeconds - gabarit.ImportSeconds;
                // The final check measures the objects actually owned after building, not the
                // earlier estimate; going over 32 MiB refuses and disposes the whole body.
                gabarit.MesurerCeQueJePossede();
                if (gabarit.OctetsPossedes > BudgetGabaritOctets)
                    return Refuser(gabarit, "residence-runtime-depassee", gabarit.OctetsPossedes + " > " + BudgetGabaritOctets);

                progression?.Invoke(1f);
                UnityEngine.Debug.Log($"{LogTag} CHR_RUNTIME_OK slug={package.slug} packageHash={Prefix(package.packageHash)} formatVersion={formatVersion} hatFitRadius={F(gabarit.HatFitRadius)} sommetsBruts={gabarit.SommetsBruts} sommetsSoudes={gabarit.SommetsSoudes} triangles={gabarit.Triangles} texture={gabarit.TextureLargeur}x{gabarit.TextureHauteur} octets={gabarit.OctetsTotal} octetsPossedes={gabarit.OctetsPossedes} importSeconds={F6(gabarit.ImportSeconds)} buildSeconds={F6(gabarit.BuildSeconds)} passeLaPlusLongue={gabarit.PasseLaPlusLongue}@{F6(gabarit.PasseLaPlusLongueSeconds)}s");
                return gabarit;
            }
            catch (Exception ex)
            {
                // Racine may still be null here if the exception came before it was created;
                // DetruireObjet ignores null.
                DetruireObjet(racine);
                return Refuser(gabarit, "exception-" + ex.GetType().Name, ex.Message);
            }
        }

        // --- donneur résident ------------------------------------------------------------------

        internal static Task<HermesRuntimeDonorTemplate> ChargerDonneurAsync()
        {
            if (!Application.isPlaying)
                return Task.FromResult(Resources.Load<HermesRuntimeDonorTemplate>("Refonte/HermesRuntimeDonorTemplate"));
            if (donneurResident != null)
                return Task.FromResult(donneurResident);
            // A task that finished while donneurResident is still null means the last attempt
            // timed out, went stale, found nothing or failed, so a new attempt is allowed.
            if (donneurEnChargement == null || (donneurEnChargement.IsCompleted && donneurResident == null))
            {
                if (generationsEnEcheance >= GenerationsEnEcheanceMaximales)
                {
                    if (!abandonJournalise)
                    {
                        abandonJournalise = true;
                        UnityEngine.Debug.LogWarning("[HermesRuntime] DONNEUR_RESIDENT_ABANDONNE generations_en_echeance=" + generationsEnEcheance + " consequence=donneur-indisponible-pour-la-seance refus-immediats");
                    }
                    return Task.FromResult<HermesRuntimeDonorTemplate>(null);
                }
                // Pre-increment gives the new load its own generation number before it starts.
                donneurEnChargement = ChargerLeDonneurResidentAsync(++generationDuDonneur);
            }
            return donneurEnChargement;
        }

        public static int GenerationDuDonneur { get { return generationDuDonneur; } }

        public static int GenerationsEnEcheance { get { return generationsEnEcheance; } }

        /// <summary>
        /// Real time, unaffected by Time.timeScale, so pausing the game does not freeze the donor
        /// deadline.
        /// </summary>
        public static double HorlogeDuDonneur()
        {
            return Time.realtimeSinceStartupAsDouble;
        }

        public static async Task UneImageDuDonneur()
        {
            // In play mode this waits one rendered frame; outside play mode it only yields back to
            // the scheduler.
            if (Application.isPlaying) await Awaitable.NextFrameAsync(default(CancellationToken));
            else await Task.Yield();
        }

        public static HermesRuntimeDonorTemplate DonneurResident { get { return donneurResident; } }

        public static double DonneurResidentMs { get; private set; }

        public static int DonneurResidentImages { get; private set; }

        private static async Task<HermesRuntimeDonorTemplate> ChargerLeDonneurResidentAsync(int generation)
        {
            var chrono = Stopwatch.StartNew();
            int image = Time.frameCount;
            double debut = HorlogeDuDonneur();
            try
            {
                // The five requests are issued together and finish independently; only the first
                // one, the donor, decides whether the load succeeds.
                var demandes = new ResourceRequest[]
                {
                    Resources.LoadAsync<HermesRuntimeDonorTemplate>("Refonte/HermesRuntimeDonorTemplate"),
                    Resources.LoadAsync<Material>("Refonte/Face/CreatureFaceOverlay"),
                    Resources.LoadAsync<Texture2D>("Refonte/Face/face_atlas_v3"),
                    Resources.LoadAsync<Texture2D>("Refonte/Face/face_atlas_v3_masque"),
                    Resources.LoadAsync<TextAsset>("Refonte/Face/face_atlas_v3"),
                };
                while (true)
                {
                    bool fini = true;
                    // The loop ends only when every request reports isDone, including the face
                    // assets.
                    foreach (var demande in demandes)
                        if (!demande.isDone) fini = false;
                    if (fini) break;

                    double attente = HorlogeDuDonneur() - debut;
                    if (attente >= EcheanceDuDonneurSecondes)
                    {
                        generationsEnEcheance++;
                        DonneurResidentMs = chrono.Elapsed.TotalMilliseconds;
                        UnityEngine.Debug.LogWarning("[HermesRuntime] DONNEUR_RESIDENT_ECHEANCE generation=" + generation
                            + " attente_s=" + attente.ToString("0.0", CultureInfo.InvariantCulture)
                            + " echeance_s=" + EcheanceDuDonneurSecondes.ToString("0", CultureInfo.InvariantCulture)
                            + " consequence=generation-terminale "
                            + (generationsEnEcheance >= GenerationsEnEcheanceMaximales ? "donneur-indisponible-pour-la-seance" : "usage-suivant-relance-une-generation-neuve"));
                        // Returning null leaves donneurResident empty, so the next
                        // ChargerDonneurAsync call starts a new generation unless the timeout
                        // limit has been reached.
                        return null;
                    }
                    await UneImageDuDonneur();
                }

                // The generation no longer matches when the bench reset ran during the load; the
                // result is then dropped so a reset session never receives an old donor.
                if (generation != generationDuDonneur)
                {
                    UnityEngine.Debug.LogWarning("[HermesRuntime] DONNEUR_RESIDENT_PERIME generation=" + generation + " courante=" + generationDuDonneur + " consequence=rien-de-publie");
                    return null;
                }

                var donneur = demandes[0].asset as HermesRuntimeDonorTemplate;
                DonneurResidentMs = chrono.Elapsed.TotalMilliseconds;
                // Number of frames the load spanned, measured from Time.frameCount.
                DonneurResidentImages = Time.frameCount - image;
                if (donneur == null)
                {
                    UnityEngine.Debug.LogWarning("[HermesRuntime] DONNEUR_RESIDENT_ABSENT ms=" + DonneurResidentMs.ToString("0", CultureInfo.InvariantCulture) + " consequence=premier-usage-relance-le-chargement");
                    return null;
                }
                donneurResident = donneur;
                // Face assets are kept even when some are null; the log reports only whether the
                // first one, the overlay material, loaded.
                actifsDuVisageResidents = new UnityEngine.Object[] { demandes[1].asset, demandes[2].asset, demandes[3].asset, demandes[4].asset };
                UnityEngine.Debug.Log("[HermesRuntime] DONNEUR_RESIDENT ms=" + DonneurResidentMs.ToString("0.0", CultureInfo.InvariantCulture)
                    + " images=" + DonneurResidentImages
                    + " visage=" + (actifsDuVisageResidents[0] != null ? 1 : 0));
                return donneur;
            }
            catch (Exception ex)
            {
                // An exception ends like a missing asset: null, with no change to the timeout
                // counter.
                DonneurResidentMs = chrono.Elapsed.TotalMilliseconds;
                UnityEngine.Debug.LogWarning("[HermesRuntime] DONNEUR_RESIDENT_ECHEC erreur=" + ex.GetType().Name + " ms=" + DonneurResidentMs.ToString("0", CultureInfo.InvariantCulture) + " consequence=premier-usage-relance-le-chargement");
                return null;
            }
        }

        /// <summary>
        /// Startup coroutine; it does nothing outside play mode and waits at most
        /// BorneDuDemarrageSecondes for the donor.
        /// </summary>
        public static IEnumerator PrechargerLeDonneur()
        {
            if (!Application.isPlaying) yield break;
            yield return AttendreLeDonneur(ChargerDonneurAsync(), BorneDuDemarrageSecondes, () => Time.realtimeSinceStartupAsDouble, null);
        }

        /// <summary>
        /// Polls once per yield with an injectable clock and reports one outcome to issue:
        /// "depassement", "echec", "resident" or "absent". Going past the bound only stops the
        /// waiting; the load task keeps running and is used lazily later.
        /// </summary>
        public static IEnumerator AttendreLeDonneur(Task<HermesRuntimeDonorTemplate> chargement, double borne, Func<double> horloge, Action<string> issue)
        {
            double debut = horloge();
            while (chargement != null && !chargement.IsCompleted)
            {
                double attente = horloge() - debut;
                if (attente >= borne)
                {
                    UnityEngine.Debug.LogWarning("[HermesRuntime] DONNEUR_RESIDENT_DEPASSEMENT attente_s=" + attente.ToString("0.0", CultureInfo.InvariantCulture)
                        + " borne_s=" + borne.ToString("0.0", CultureInfo.InvariantCulture)
                        + " consequence=demarrage-continue repli=chargement-paresseux");
                    issue?.Invoke("depassement");
                    yield break;
                }
                yield return null;
            }
            // A null task skips the loop above and is reported as a failure named
            // aucun-chargement.
            if (chargement == null || chargement.IsFaulted || chargement.IsCanceled)
            {
                string erreur = chargement == null ? "aucun-chargement"
                    : chargement.IsCanceled ? "annule"
                    : chargement.Exception.GetBaseException().GetType().Name;
                UnityEngine.Debug.LogWarning("[HermesRuntime] DONNEUR_RESIDENT_ECHEC erreur=" + erreur + " consequence=demarrage-continue repli=chargement-paresseux");
                issue?.Invoke("echec");
                yield break;
            }
            issue?.Invoke(chargement.Result != null ? "resident" : "absent");
        }

        /// <summary>
        /// Incrementing the generation makes any load still in flight stale, so it publishes
        /// nothing; the timeout counter and the abandon flag are cleared so loading can start over.
        /// </summary>
        public static void OublierLeDonneurResidentPourLesBancs()
        {
            donneurResident = null;
            donneurEnChargement = null;
            actifsDuVisageResidents = null;
            DonneurResidentMs = 0d;
            DonneurResidentImages = 0;
            generationDuDonneur++;
            generationsEnEcheance = 0;
            abandonJournalise = false;
        }

        // --- câblage du Character ----------------------------------------------------------------

        private static string ConfigurerLeCharacter(CharacterPlayer character, GameObject chassis, SkinnedMeshRenderer bodyRenderer, HermesRuntimeBodyPasses.SliceResult slices, Renderer pancakeRenderer, Material bodyMaterial, Color identityColor, AnimatorOverrideController gameplayController, AnimatorOverrideController uiController, Action<string> journal)
        {
            var piedGauche = HermesRuntimeBodyPasses.RequiredRenderer(chassis, "Avo_LFoot");
            var mainGauche = HermesRuntimeBodyPasses.RequiredRenderer(chassis, "Avo_LHand");
            var piedDroit = HermesRuntimeBodyPasses.RequiredRenderer(chassis, "Avo_RFoot");
            var mainDroite = HermesRuntimeBodyPasses.RequiredRenderer(chassis, "Avo_RHand");
            // Fixed order: body, bottom slice, left foot, left hand, right foot, right hand, top
            // slice; the journal line below assumes these seven.
            character.colorableBits = new Renderer[] { bodyRenderer, slices.bottomRenderer, piedGauche, mainGauche, piedDroit, mainDroite, slices.topRenderer };
            character.squishableBits = new GameObject[] { bodyRenderer.gameObject };
            // The squished state is the parent object of the pancake renderer, not the renderer
            // itself.
            character.bodySquished = pancakeRenderer.transform.parent.gameObject;
            character.bodyNormal = new GameObject[] { bodyRenderer.gameObject };
            character.bodySliced = new GameObject[] { slices.bottomRenderer.gameObject };
            character.faceplate = null;
            character._bodyMatNormal = bodyMaterial;
            character._bodyMatTeamOne = bodyMaterial;
            character._bodyMatTeamTwo = bodyMaterial;
            character.useImpactSliceDirection = true;
            character.colorDefault = identityColor;
            // The result of this write is not checked; only the visibleBits write below can fail
            // the wiring.
            EcrireChampNonPublic(character, "_discColor", identityColor);
            if (gameplayController != null) character.animControllerGameplay = gameplayController;
            if (uiController != null) character.animControllerUI = uiController;
            // Every renderer under the chassis, inactive ones included, becomes the list that
            // Character shows and hides.
            if (!EcrireChampNonPublic(character, "visibleBits", chassis.GetComponentsInChildren<Renderer>(true)))
                return "champ `visibleBits` introuvable sur Character : le gabarit ne saurait pas se montrer ni se cacher (contrat de Character.SetVisible)";
            // These references come from the donor copy and are only checked here, not set.
            if (character.deathSlice == null || character.leftHandJoint == null || character.rightHandJoint == null
                || character.hatJoint == null || character.faceJoint == null || character.leftDisc == null || character.rightDisc == null)
                return "une référence gameplay du donneur est restée nulle (deathSlice/joints/disques/hat)";
            journal("- Character câblé : colorableBits=7, bodyNormal/bodySliced/squish repointés, couleur d'identité RGBA "
                + F(identityColor.r) + "/" + F(identityColor.g) + "/" + F(identityColor.b)
                + ", controllers=" + (gameplayController != null ? gameplayController.name : "(donneur)")
                + "/" + (uiController != null ? uiController.name : "(donneur)") + ".");
            return null;
        }

        /// <summary>
        /// Bascule du script de gameplay : le `CharacterPlayer` recopié du donneur est remplacé par
        /// un `HermesCharacter`, et ses champs d'instance modifiables y sont recopiés.
        /// </summary>
        private static HermesCharacter RemplacerParHermesCharacter(CharacterPlayer donneur, Action<string> journal)
        {
            var objet = donneur.gameObject;
            var champs = new List<KeyValuePair<FieldInfo, object>>();
            const BindingFlags drapeaux = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = typeof(CharacterPlayer); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var champ in type.GetFields(drapeaux))
                    if (!champ.IsInitOnly && !champ.IsLiteral)
                        champs.Add(new KeyValuePair<FieldInfo, object>(champ, champ.GetValue(donneur)));
            }
            // Destroyed immediately, so the old component is gone from the object before the new
            // one is added in the same call.
            UnityEngine.Object.DestroyImmediate(donneur);
            var hermes = objet.AddComponent<HermesCharacter>();
            // If AddComponent yields nothing, the captured values are dropped and the caller
            // receives null.
            if (hermes == null) return null;
            for (int i = 0; i < champs.Count; i++)
            {
                try { champs[i].Key.SetValue(hermes, champs[i].Value); }
                catch (Exception ex)
                {
                    journal("- ATTENTION : champ `" + champs[i].Key.Name + "` non recopié à la bascule (" + ex.GetType().Name + ").");
                }
            }
            // The count covers every captured field, including any that failed and were logged
            // above.
            journal("- Bascule de script : CharacterPlayer → HermesCharacter (" + champs.Count + " champs recopiés).");
            return hermes;
        }

        /// <summary>
        /// Puts the chassis in its default gag state: normal body shown, death, squished and slice
        /// objects hidden; a name that is not found is skipped.
        /// </summary>
        static void EtatDeGagParDefaut(GameObject chassis)
        {
            SetActive(FindDeep(chassis.transform, "Avo_Body"), true);
            SetActive(FindDeep(chassis.transform, "Avo_Body_Death"), false);
            SetActive(FindDeep(chassis.transform, "Squished"), false);
            SetActive(FindDeep(chassis.transform, "DeathSlice"), false);
        }

        /// <summary>
        /// Lit `package_format_version` dans le manifest. Pas de manifest ou clé absente : v1.
        /// Une version annoncée mais illisible ou non lue par ce client est refusée fail-closed.
        /// </summary>
        /// <returns>vrai si le format est lisible ; `raison` porte le détail du refus.</returns>
        public static bool TryLirePackageFormatVersion(string packageDirectory, out int version, out string raison)
        {
            version = SupportedPackageFormatVersion; raison = null;
            JObject manifest;
            try
            {
                // A null directory is treated as the empty string, so the manifest path becomes
                // relative.
                var manifestPath = Path.Combine(packageDirectory ?? "", "manifest.json");
                if (!File.Exists(manifestPath)) return true;
                manifest = HermesRuntimeCompilerCore.LireObjetMetadonnees(manifestPath);
            }
            catch (Exception) { return true; }

            try
            {
                JToken value = manifest[PackageFormatVersionKey];
                if (value == null || value.Type == JTokenType.Null) return true;
                // Read as long so that a number outside the int range is compared and refused
                // rather than overflowing during parsing.
                long versionLue;
                if (value.Type == JTokenType.Integer) versionLue = value.Value<long>();
                else if (value.Type != JTokenType.String || !long.TryParse((string)value, NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out versionLue))
                {
                    // Un format ANNONCÉ mais illisible ne vaut PAS la v1 — fail-closed.
                    raison = $"manifest.{PackageFormatVersionKey} n'est pas un entier ({value.Type}) — format de package illisible, refusé fail-closed.";
                    return false;
                }

                if (versionLue < SupportedPackageFormatVersion || !HermesPackageFormats.Lit(versionLue))
                {
                    raison = $"manifest.{PackageFormatVersionKey}={versionLue} hors des formats lus par ce client [{HermesPackageFormats.VersionsLues}] — ce jeu ne sait pas lire ce format de package : refusé (mise à jour du client requise).";
                    return false;
                }
                // Narrowed to int only after the version has passed both checks.
                version = (int)versionLue;
                return true;
            }
            catch (Exception ex)
            {
                raison = $"manifest.{PackageFormatVersionKey} illisible ({ex.GetType().Name}) — une version DECLAREE que ce client ne sait pas lire ne vaut pas la version 1 : refusé fail-closed.";
                return false;
            }
        }

        /// <summary>
        /// Budgets RUNTIME (mémoire + géométrie) : renvoie le motif du dépassement, ou null.
        /// </summary>
        private static string MesurerEtJugerLesBudgets(HermesRuntimeCharacterFactory.Gabarit gabarit, HermesRuntimeCompilerCore.SourceMesh source)
        {
            var mesh = source.mesh;
            gabarit.SommetsBruts = mesh.vertexCount;
            gabarit.SommetsSoudes = CompterLesSommetsSoudes(mesh);
            gabarit.Triangles = CompterLesTriangles(mesh);

            var texture = source.albedo;
            gabarit.TextureLargeur = texture != null ? texture.width : 0;
            gabarit.TextureHauteur = texture != null ? texture.height : 0;
            // Fills OctetsTextures, OctetsMeshes and OctetsTotal, which every later check reads.
            MesurerLImportEntier(gabarit, source);
            if (texture != null)
            {
                if (Mathf.Max(texture.width, texture.height) > BudgetTextureMaxEdgePx)
                    return $"texture d'albédo {texture.width}x{texture.height} px > plafond {BudgetTextureMaxEdgePx} px. Au RUNTIME aucun importeur ne la rééchantillonne : elle décoderait NON COMPRESSÉE ({gabarit.OctetsTextures} o). Le package doit déclarer son `creature.runtime.glb` (albédo ≤ {BudgetTextureMaxEdgePx}).";
            }
            if (gabarit.OctetsTextures > BudgetTexturesDecodeesOctets)
                return $"textures décodées {gabarit.OctetsTextures} o > plafond {BudgetTexturesDecodeesOctets} o.";
            if (gabarit.Triangles > BudgetTrianglesMax)
                return $"mesh à {gabarit.Triangles} triangles > plafond {BudgetTrianglesMax} (la pipeline décime à 50 000).";
            if (gabarit.SommetsSoudes > BudgetSommetsSoudesMax)
                return $"mesh à {gabarit.SommetsSoudes} sommets APRÈS SOUDURE ({gabarit.SommetsBruts} bruts) > plafond {BudgetSommetsSoudesMax}.";
            if (gabarit.OctetsTotal > BudgetGabaritOctets)
                return $"gabarit estimé à {gabarit.OctetsTotal} o > plafond {BudgetGabaritOctets} o (textures {gabarit.OctetsTextures} + meshes {gabarit.OctetsMeshes}).";
            return null;
        }

        /// <summary>
        /// Réduit une seule fois un albédo plus grand que <see cref="BudgetTextureMaxEdgePx"/> en
        /// copie possédée par le gabarit. Renvoie le motif du refus, ou null.
        /// </summary>
        private static string ReechantillonnerLAlbedoSiNecessaire(Gabarit gabarit, HermesRuntimeCompilerCore.SourceMesh source)
        {
            var albedo = source.albedo;
            if (albedo == null) return null;
            int cote = Mathf.Max(albedo.width, albedo.height);
            if (cote <= BudgetTextureMaxEdgePx) return null;
            if (cote > BudgetTextureSourceMaxEdgePx)
                return $"albédo source {albedo.width}x{albedo.height} px > plafond de source {BudgetTextureSourceMaxEdgePx} px : le décoder pour le réduire coûterait déjà la mémoire qu'on refuse. Le package doit être RÉGÉNÉRÉ.";
            // With no graphics device and no CPU fallback enabled, shrinking is impossible and the
            // texture is refused.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null && !HermesFabriqueSansGpu.Actif)
                return $"albédo {albedo.width}x{albedo.height} px à réduire, mais aucun périphérique graphique : le rééchantillonnage est impossible et garder la texture pleine coûterait {EstimerLesOctetsDeTexture(albedo)} o.";

            float facteur = (float)BudgetTextureMaxEdgePx / cote;
            int largeur = Mathf.Max(1, Mathf.RoundToInt(albedo.width * facteur));
            int hauteur = Mathf.Max(1, Mathf.RoundToInt(albedo.height * facteur));
            Texture2D reduit = null;
            if (HermesFabriqueSansGpu.Actif)
            {
                try
                {
                    reduit = new Texture2D(largeur, hauteur, TextureFormat.RGBA32, true);
                    reduit.name = (albedo.name ?? "albedo") + "_1024";
                    reduit.SetPixels32(HermesFabriqueSansGpu.LireTexels(albedo, largeur, hauteur));
                    reduit.Apply(true, false);
                }
                catch (Exception ex)
                {
                    DetruireObjet(reduit);
                    return $"rééchantillonnage de l'albédo {albedo.width}x{albedo.height} impossible ({ex.GetType().Name} : {ex.Message}).";
                }
            }
            else
            {
                // The GPU path renders into a temporary sRGB target and reads it back; the
                // previously active render texture is restored and the temporary target released
                // in finally, even when the copy fails.
                var cible = RenderTexture.GetTemporary(largeur, hauteur, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                var actif = RenderTexture.active;
                try
                {
                    cible.filterMode = FilterMode.Bilinear;
                    Graphics.Blit(albedo, cible);
                    // ReadPixels reads from the active render texture, so this assignment must
                    // come before it.
                    RenderTexture.active = cible;
                    reduit = new Texture2D(largeur, hauteur, TextureFormat.RGBA32, true);
                    reduit.name = (albedo.name ?? "albedo") + "_1024";
                    reduit.ReadPixels(new Rect(0f, 0f, largeur, hauteur), 0, 0);
                    // Generates the mip chain and keeps a readable CPU copy, because the second
                    // argument is false.
                    reduit.Apply(true, false);
                }
                catch (Exception ex)
                {
                    DetruireObjet(reduit);
                    return $"rééchantillonnage de l'albédo {albedo.width}x{albedo.height} impossible ({ex.GetType().Name} : {ex.Message}).";
                }
                finally
                {
                    RenderTexture.active = actif;
                    RenderTexture.ReleaseTemporary(cible);
                }
            }
            gabarit.Journal.Add($"- Albédo RÉÉCHANTILLONNÉ {albedo.width}x{albedo.height} → {largeur}x{hauteur} (le runtime n'a pas d'importeur pour le faire).");
            // Swapping the copy into source and material means the budget step and the built body
            // both use the reduced texture.
            source.albedo = reduit;
            if (source.material != null) source.material.mainTexture = reduit;
            gabarit.aDetruire.Add(reduit);
            gabarit.AlbedoReduit = reduit;
            return null;
        }

        /// <summary>
        /// Rounds each coordinate to a 1e-4 grid, combines the three integers into one long key,
        /// and returns the number of distinct keys. Example: x = 0.00001 and x = 0.00004 both scale
        /// to 0.1 and 0.4 and round to 0, so those two vertices count once.
        /// </summary>
        internal static int CompterLesSommetsSoudes(Mesh mesh)
        {
            var sommets = mesh.vertices;
            if (sommets == null || sommets.Length == 0) return 0;
            float echelle = 10000f; // inverse de EpsilonDeSoudure
            var cles = new HashSet<long>();
            for (int i = 0; i < sommets.Length; i++)
            {
                long x = (long)Mathf.Round(sommets[i].x * echelle);
                long y = (long)Mathf.Round(sommets[i].y * echelle);
                long z = (long)Mathf.Round(sommets[i].z * echelle);
                cles.Add(x * 73856093L ^ y * 19349663L ^ z * 83492791L);
            }
            return cles.Count;
        }

        /// <summary>
        /// Adds up the index counts of all submeshes and divides by three. Example: submeshes with
        /// 300 and 600 indices give 300 triangles.
        /// </summary>
        internal static int CompterLesTriangles(Mesh mesh)
        {
            int indices = 0;
            for (int i = 0; i < mesh.subMeshCount; i++) indices += (int)mesh.GetIndexCount(i);
            return indices / 3;
        }

        /// <summary>
        /// Collects each mesh and texture reachable from the import once, by reference: package
        /// resources, MeshFilters, skinned renderers, every texture slot of every renderer
        /// material, and the source albedo and mesh. The summed estimates become OctetsMeshes,
        /// OctetsTextures and OctetsTotal.
        /// </summary>
        private static void MesurerLImportEntier(Gabarit gabarit, HermesRuntimeCompilerCore.SourceMesh source)
        {
            var racine = source.root;
            var meshes = new List<Mesh>();
            var textures = new List<Texture>();
            if (gabarit.loaded != null)
            {
                foreach (var actif in gabarit.loaded.RessourcesPossedees())
                {
                    if (actif is Mesh mesh) AjouterUneFois(meshes, mesh);
                    if (actif is Texture texture) AjouterUneFois(textures, texture);
                }
            }
            var filtres = racine != null ? racine.GetComponentsInChildren<MeshFilter>(true) : new MeshFilter[0];
            for (int i = 0; i < filtres.Length; i++) AjouterUneFois(meshes, filtres[i].sharedMesh);
            var rendus = racine != null ? racine.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            for (int i = 0; i < rendus.Length; i++)
            {
                var skinned = rendus[i] as SkinnedMeshRenderer;
                if (skinned != null) AjouterUneFois(meshes, skinned.sharedMesh);
                var materiaux = rendus[i].sharedMaterials;
                for (int j = 0; materiaux != null && j < materiaux.Length; j++) AjouterLesTexturesDe(textures, materiaux[j]);
            }
            AjouterUneFois(textures, source.albedo);
            AjouterUneFois(meshes, source.mesh);

            long octetsMeshes = 0L;
            for (int i = 0; i < meshes.Count; i++) octetsMeshes += EstimerLesOctetsDeMesh(meshes[i]);
            long octetsTextures = 0L;
            for (int i = 0; i < textures.Count; i++) octetsTextures += EstimerLesOctetsDeTexture(textures[i]);
            gabarit.OctetsMeshes = octetsMeshes;
            gabarit.OctetsTextures = octetsTextures;
            gabarit.OctetsTotal = octetsMeshes + octetsTextures;
        }

        /// <summary>
        /// Because T is a UnityEngine.Object, the null check uses Unity's overloaded equality, so
        /// destroyed objects are skipped as well; the duplicate check is a linear scan by
        /// reference.
        /// </summary>
        private static void AjouterUneFois<T>(List<T> liste, T valeur) where T : UnityEngine.Object
        {
            if (valeur == null) return;
            for (int i = 0; i < liste.Count; i++)
                if (ReferenceEquals(liste[i], valeur)) return;
            liste.Add(valeur);
        }

        /// <summary>
        /// Reads every texture property the material declares, so textures outside the main slot
        /// are counted too; materials with no shader are ignored.
        /// </summary>
        internal static void AjouterLesTexturesDe(List<Texture> textures, Material materiau)
        {
            if (materiau == null || materiau.shader == null) return;
            var proprietes = materiau.GetTexturePropertyNames();
            for (int i = 0; proprietes != null && i < proprietes.Length; i++)
            {
                if (!string.IsNullOrEmpty(proprietes[i]) && materiau.HasProperty(proprietes[i]))
                    AjouterUneFois(textures, materiau.GetTexture(proprietes[i]));
            }
        }

        /// <summary>
        /// 4 bytes per texel by default, 3 for RGB24, 1 for DXT1, DXT5 and BC7; a mip chain adds
        /// one third. Example: 1024x1024 RGB24 with mips gives 3,145,728 × 4/3 = 4,194,304.
        /// Textures that are not Texture2D use 4 bytes per texel with no mip term.
        /// </summary>
        internal static long EstimerLesOctetsDeTexture(Texture texture)
        {
            if (texture == null) return 0L;
            var texture2D = texture as Texture2D;
            int octetsParTexel = 4;
            if (texture2D != null)
            {
                switch (texture2D.format)
                {
                    case TextureFormat.RGB24:
                        octetsParTexel = 3;
                        break;
                    case TextureFormat.DXT1:
                    case TextureFormat.DXT5:
                    case TextureFormat.BC7:
                        octetsParTexel = 1;
                        break;
                }
            }
            long octets = (long)texture.width * texture.height * octetsParTexel;
            if (texture2D != null && texture2D.mipmapCount > 1) return octets * 4L / 3L;
            return octets;
        }

        /// <summary>
        /// Vertex bytes use the sum of the strides of all vertex buffers, or 32 if that sum is
        /// zero; index bytes use 2 or 4 depending on indexFormat. Example: 10,000 vertices at
        /// stride 48 with 30,000 UInt16 indices give 480,000 + 60,000 = 540,000.
        /// </summary>
        internal static long EstimerLesOctetsDeMesh(Mesh mesh)
        {
            if (mesh == null) return 0L;
            long stride = 0L;
            for (int i = 0; i < mesh.vertexBufferCount; i++) stride += mesh.GetVertexBufferStride(i);
            if (stride <= 0L) stride = 32L;
            long indices = 0L;
            for (int i = 0; i < mesh.subMeshCount; i++) indices += mesh.GetIndexCount(i);
            long octetsParIndice = mesh.indexFormat == IndexFormat.UInt16 ? 2 : 4;
            return mesh.vertexCount * stride + indices * octetsParIndice;
        }

        // --- portrait ----------------------------------------------------------------------------

        public static Texture2D ChargerLePortrait(string packageDirectory, List<string> journal)
        {
            return ChargerLePortraitSousBudget(packageDirectory, journal, null);
        }

        /// <summary>
        /// Checks are ordered from cheapest to dearest: file exists, file size before reading,
        /// header dimensions before decoding, the caller's admettre veto, then decoding. Any
        /// refusal or exception returns null; the body itself is not affected.
        /// </summary>
        public static Texture2D ChargerLePortraitSousBudget(string packageDirectory, List<string> journal, Func<int, int, bool> admettre)
        {
            Texture2D portrait = null;
            try
            {
                var chemin = Path.Combine(packageDirectory ?? "", "portrait.png");
                if (!File.Exists(chemin)) return null;
                var info = new FileInfo(chemin);
                if (info.Length > BudgetPortraitOctets)
                {
                    UnityEngine.Debug.LogWarning($"{LogTag} {RefusalTag} cause=portrait-trop-lourd octets={info.Length} budget={BudgetPortraitOctets}");
                    return null;
                }
                var octets = File.ReadAllBytes(chemin);
                if (!HermesGlbPreControle.TryLireLesDimensions(octets, 0, octets.Length, out int largeur, out int hauteur))
                {
                    UnityEngine.Debug.LogWarning($"{LogTag} {RefusalTag} cause=portrait-en-tete-illisible");
                    return null;
                }
                if (largeur > BudgetPortraitEdgePx || hauteur > BudgetPortraitEdgePx)
                {
                    UnityEngine.Debug.LogWarning($"{LogTag} {RefusalTag} cause=portrait-trop-grand dimensions={largeur}x{hauteur} budget={BudgetPortraitEdgePx}");
                    return null;
                }
                if (admettre != null && !admettre(largeur, hauteur)) return null;
                // The 2x2 size is a placeholder that LoadImage replaces; the true argument marks
                // the texture non-readable after upload.
                portrait = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                if (!ImageConversion.LoadImage(portrait, octets, true))
                {
                    DetruireObjet(portrait);
                    return null;
                }
                portrait.name = "ChrPortrait";
                journal?.Add($"- Portrait : `portrait.png` chargé ({portrait.width}x{portrait.height}, {octets.Length} o).");
                return portrait;
            }
            catch (Exception)
            {
                DetruireObjet(portrait);
                return null;
            }
        }

        // --- utilitaires -------------------------------------------------------------------------

        public static Transform ModeleDuDonneur(Transform chassis)
        {
            // Depth-first search by exact name under the chassis; returns null if nothing is found
            // or the depth cap is reached.
            return FindDeep(chassis, NomDuModeleDuDonneur);
        }

        /// <summary>
        /// Clamps the normalized time to [0,1] and turns it into seconds; a zero-length clip
        /// samples at 0. Example: 0.5 on a 2 s clip samples at 1 s. The extremity followers are
        /// then driven from the root of the animator's hierarchy.
        /// </summary>
        public static void RuntimeSampleClip(Animator animator, AnimationClip clip, float normalizedTime)
        {
            float temps = clip.length > 0f ? Mathf.Clamp01(normalizedTime) * clip.length : 0f;
            clip.SampleAnimation(animator.gameObject, temps);
            HermesExtremityFollower.DriveAll(animator.transform.root.gameObject);
        }

        /// <summary>
        /// Returns the first clip whose name starts with "Idle" (ordinal, case-sensitive),
        /// otherwise the first clip, which may itself be null, or null when the controller has
        /// none.
        /// </summary>
        public static AnimationClip ResolveIdleClip(Animator animator)
        {
            var controller = animator.runtimeAnimatorController;
            if (controller == null) return null;
            var clips = controller.animationClips;
            for (int i = 0; i < clips.Length; i++)
                if (clips[i] != null && clips[i].name.StartsWith("Idle", StringComparison.Ordinal)) return clips[i];
            return clips.Length == 0 ? null : clips[0];
        }

        private static async Task BreakPoint(GLTFast.IDeferAgent agent)
        {
            // Does nothing without an agent, so build passes can yield without checking for null.
            if (agent != null) await agent.BreakPoint();
        }

        private static void Chrono(Gabarit gabarit, string nom, Stopwatch chrono)
        {
            NoterSegment(gabarit, nom, chrono.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Example: a 6 ms pass adds a journal line, becomes the longest pass if nothing longer has
        /// been seen, and, being over 4 ms, adds a warning and a second journal line.
        /// </summary>
        private static void NoterSegment(Gabarit gabarit, string nom, double secondes)
        {
            gabarit.SegmentsMesures++;
            gabarit.Journal.Add("- Passe `" + nom + "` : " + F6(secondes) + " s.");
            if (secondes > gabarit.PasseLaPlusLongueSeconds)
            {
                gabarit.PasseLaPlusLongueSeconds = secondes;
                gabarit.PasseLaPlusLongue = nom;
            }
            if (secondes > BudgetDeFrameSecondes)
            {
                UnityEngine.Debug.LogFormat(LogType.Warning, LogOption.NoStacktrace, null, "{0}",
                    LogTag + " " + FrameBudgetTag + " passe=" + nom + " ms=" + F6(secondes * 1000d)
                    + " budgetMs=" + F6(BudgetDeFrameSecondes * 1000d) + " slug=" + (gabarit.Slug ?? "(inconnu)")
                    + " consequence=une-frame-tenue-par-la-fabrication");
                gabarit.Journal.Add("- ⚠\uFE0F Passe `" + nom + "` HORS BUDGET de frame (" + F6(secondes) + " s > " + F6(BudgetDeFrameSecondes) + " s).");
            }
        }

        /// <summary>
        /// Always disposes the Gabarit, so every object it references is destroyed; Ok, Raison and
        /// Journal survive for the caller. Slug reads "(inconnu)" when the refusal comes before
        /// package validation.
        /// </summary>
        private static Gabarit Refuser(Gabarit gabarit, string motif, string detail)
        {
            gabarit.Ok = false;
            gabarit.Raison = motif + " : " + detail;
            UnityEngine.Debug.LogWarning(LogTag + " " + RefusalTag + " raison=" + motif + " slug=" + (gabarit.Slug ?? "(inconnu)") + " detail=" + detail);
            gabarit.Journal.Add("- REFUS " + motif + " : " + detail);
            gabarit.Dispose();
            return gabarit;
        }

        /// <summary>
        /// Walks declared fields from the runtime type up toward MonoBehaviour, so the most derived
        /// field with that name wins; returns false when none is found. A value of the wrong type
        /// makes SetValue throw, and that exception is not caught here.
        /// </summary>
        private static bool EcrireChampNonPublic(object cible, string nom, object valeur)
        {
            const BindingFlags drapeaux = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = cible.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var champ = type.GetField(nom, drapeaux);
                if (champ != null)
                {
                    champ.SetValue(cible, valeur);
                    return true;
                }
            }
            return false;
        }

        private static void SetActive(Transform transform, bool active)
        {
            if (transform != null) transform.gameObject.SetActive(active);
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame in play mode; outside play mode
        /// DestroyImmediate is required. Null and already-destroyed objects are ignored through
        /// Unity's equality.
        /// </summary>
        internal static void DetruireObjet(UnityEngine.Object cible)
        {
            if (cible == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(cible);
            else UnityEngine.Object.DestroyImmediate(cible);
        }

        private static Transform FindDeep(Transform root, string name)
        {
            return FindDeep(root, name, 0);
        }

        /// <summary>
        /// Pre-order search in which the root itself can match. Past 128 levels only that branch is
        /// abandoned, with a warning, and its siblings are still searched.
        /// </summary>
        private static Transform FindDeep(Transform root, string name, int profondeur)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            if (profondeur >= BudgetProfondeurDeParcours)
            {
                UnityEngine.Debug.LogWarning($"{LogTag} {RefusalTag} cause=hierarchie-trop-profonde profondeur={profondeur} budget={BudgetProfondeurDeParcours} consequence=parcours-interrompu");
                return null;
            }
            for (int i = 0; i < root.childCount; i++)
            {
                var trouve = FindDeep(root.GetChild(i), name, profondeur + 1);
                if (trouve != null) return trouve;
            }
            return null;
        }

        private static string Prefix(string sha)
        {
            // Keeps at most the first 12 characters, so short or empty values are logged as they
            // are.
            return string.IsNullOrEmpty(sha) ? "" : sha.Substring(0, Mathf.Min(12, sha.Length));
        }

        private static string F(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats with exactly three decimals, using the invariant culture.
        /// </summary>
        private static string F6(double value)
        {
            return value.ToString("0.000", CultureInfo.InvariantCulture);
        }
    }
}
