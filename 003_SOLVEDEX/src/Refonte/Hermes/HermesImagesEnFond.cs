/*
 * Loads local PNG/JPEG images into Unity textures through file URIs read by UnityWebRequest, reads
 * texels back from the GPU, and shrinks an optional portrait by alpha-weighted block averaging.
 * Raw image bytes, whether from ChargerOctets or from the glTFast loader, are first written to a
 * temporary file in a per-process session folder, loaded through ChargerFichier, and deleted in a
 * finally block. The session folder is held by an exclusively opened owner file, so another
 * process's sweep skips it while it is live. Session keeps a reference count: it starts at 1, each
 * Creer adds one, and each Effacer or Dispose removes one. The owner file is closed once the count
 * reaches zero. Waits can go through Attendre, which pauses the agent's slice measurement while
 * they run.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GLTFast;
using GLTFast.Addons;
using GLTFast.Schema;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace Refonte.Hermes
{
    /// <summary>Charge et lit les images des modèles, hors du thread principal quand c'est possible.</summary>
    public static class HermesImagesEnFond
    {
        /// <summary>
        /// Lazily loaded from Resources by LireNiveau on its first fallback read, then reused for
        /// later calls.
        /// </summary>
        private static Shader shaderLectureMip;

        /// <summary>Prépare le portrait optionnel d'un GLB local sans digérer ni agrandir l'image.</summary>
        public static async Task<PortraitReduit> ChargerPortraitReduit(string dossier, int cote, CancellationToken annulation = default, IDeferAgent agent = null)
        {
            // Cancellation still propagates. Any other failure is logged and becomes null, so a
            // missing or unreadable portrait is simply absent.
            try { return await ChargerPortraitReduitCore(dossier, cote, annulation, agent); }
            catch (OperationCanceledException) { throw; }
            catch (Exception erreur)
            {
                // Only the exception type name is logged, not its message or the path.
                Debug.LogWarning("CHR_PORTRAIT_REFUSE raison=" + erreur.GetType().Name);
                return null;
            }
        }

        private static async Task<PortraitReduit> ChargerPortraitReduitCore(string dossier, int cote, CancellationToken annulation, IDeferAgent agent)
        {
            var chemin = Path.Combine(dossier, "portrait.png");
            // This cheap pre-check runs on the thread pool before any decoding. It rejects a
            // missing file, a file over 2 MiB, or header dimensions outside 1..1024, and returns
            // null without creating any texture.
            if (!await Attendre(Task.Run(() => {
                var information = new FileInfo(chemin);
                if (!information.Exists || information.Length > 2 * 1024 * 1024) return false;
                var octets = File.ReadAllBytes(chemin);
                return HermesGlbPreControle.TryLireLesDimensions(octets, 0, octets.Length, out var largeur, out var hauteur)
                    && largeur > 0 && hauteur > 0 && largeur <= 1024 && hauteur <= 1024;
            }, annulation), agent)) return null;
            Texture2D source = null, texture = null;
            try
            {
                // Sans GPU, la texture source reste lisible pour être lue côté CPU.
                var lectureEditeur = HermesFabriqueSansGpu.Actif;
                // The portrait is loaded as colour data (not linear) without mips. It stays
                // CPU-readable only in no-GPU mode, where it is read with GetPixels32.
                source = await ChargerFichier(chemin, false, lectureEditeur, false, annulation, agent: agent);
                var largeur = source.width;
                var hauteur = source.height;
                // The decoded size is checked again because the file could be replaced between the
                // pre-check and the load.
                if (largeur > 1024 || hauteur > 1024) throw new InvalidDataException("portrait-change-pendant-la-lecture");
                Color32[] pixels;
                if (lectureEditeur)
                {
                    // La texture est lisible : ses texels sont lus directement.
                    pixels = source.GetPixels32();
                }
                else
                {
                    // Le readback GPU est natif ; la reduction s'execute ensuite hors fond principal.
                    pixels = await Attendre(LireTexels(source, largeur, hauteur), agent);
                }
                if (agent != null) await agent.BreakPoint();
                var reduit = await Attendre(Task.Run(() => {
                    // The step is the ceiling of the longer side divided by cote. For example,
                    // 1000×600 with cote 256 gives (1000+255)/256 = 4, so the result is 250×150.
                    var pas = Math.Max(1, (Math.Max(largeur, hauteur) + cote - 1) / cote);
                    var texels = ReduireLesTexels(pixels, largeur, hauteur, pas, out var largeurFinale, out var hauteurFinale);
                    return new PortraitReduit { texels = texels, largeur = largeurFinale, hauteur = hauteurFinale };
                }, annulation), agent);
                // After Apply with makeNoLongerReadable, the texture keeps no CPU copy; the
                // reduced texels stay available in reduit.texels.
                texture = new Texture2D(reduit.largeur, reduit.hauteur, TextureFormat.RGBA32, false) { name = "ChrPortrait", wrapMode = TextureWrapMode.Clamp };
                texture.SetPixels32(reduit.texels);
                texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                reduit.texture = texture;
                // Clearing the local hands ownership to the caller, so the finally block destroys
                // only the source texture.
                texture = null;
                return reduit;
            }
            finally
            {
                // Les textures intermédiaires sont détruites même en annulation ou en erreur.
                HermesRuntimeCosmeticAssembly.DestroyObject(source);
                HermesRuntimeCosmeticAssembly.DestroyObject(texture);
            }
        }

        /// <summary>Réduit l'image par blocs de pas × pas, en moyenne des couleurs pondérée par l'alpha.</summary>
        public static Color32[] ReduireLesTexels(Color32[] source, int largeur, int hauteur, int pas, out int largeurReduite, out int hauteurReduite)
        {
            // A step below 1 is treated as 1.
            pas = Math.Max(1, pas);
            largeurReduite = Math.Max(1, largeur / pas);
            hauteurReduite = Math.Max(1, hauteur / pas);
            // No reduction is possible when the step is 1, the array is missing or too short, or a
            // side is smaller than one block. The same array is then returned with the original
            // dimensions. For example, a width of 3 with a step of 4 returns the source unchanged.
            if (pas == 1 || source == null || source.Length < largeur * hauteur || largeur < pas || hauteur < pas)
            {
                largeurReduite = largeur;
                hauteurReduite = hauteur;
                return source;
            }
            // Rows and columns that do not fill a whole block are dropped. A width of 1001 with a
            // step of 4 keeps 250 blocks and ignores the last column.
            var reduit = new Color32[largeurReduite * hauteurReduite];
            var surface = pas * pas;
            for (int y = 0; y < hauteurReduite; y++)
            {
                for (int x = 0; x < largeurReduite; x++)
                {
                    // Each channel is summed weighted by its texel's alpha, so transparent texels
                    // do not darken the block's colour.
                    int rouge = 0, vert = 0, bleu = 0, alpha = 0;
                    for (int dy = 0; dy < pas; dy++)
                    {
                        var debut = (y * pas + dy) * largeur + x * pas;
                        for (int dx = 0; dx < pas; dx++)
                        {
                            var texel = source[debut + dx];
                            rouge += texel.r * texel.a;
                            vert += texel.g * texel.a;
                            bleu += texel.b * texel.a;
                            alpha += texel.a;
                        }
                    }
                    // A fully transparent block keeps the default (0,0,0,0). Otherwise, colour is
                    // divided by total alpha and alpha by the block area. For example, in a 2×2
                    // block holding one opaque red texel, red = 255·255/255 = 255 and alpha =
                    // 255/4 = 63.
                    if (alpha > 0)
                        reduit[y * largeurReduite + x] = new Color32((byte)(rouge / alpha), (byte)(vert / alpha), (byte)(bleu / alpha), (byte)(alpha / surface));
                }
            }
            return reduit;
        }

        /// <summary>Charge une image locale PNG/JPEG en texture par UnityWebRequest.</summary>
        /// <param name="chemin">Fichier PNG/JPEG local.</param>
        /// <param name="lineaire">Vrai pour des données normales ou métalliques, faux pour la couleur.</param>
        /// <param name="lisible">Garde la texture lisible côté CPU.</param>
        /// <param name="mips">Chaîne de mips pour ne pas zoomer un détail fin en mipmap zéro.</param>
        /// <param name="nombreDeMips">Nombre maximal choisi par l'appelant ; -1 laisse Unity utiliser la chaîne complète.</param>
        public static async Task<Texture2D> ChargerFichier(string chemin, bool lineaire, bool lisible, bool mips, CancellationToken annulation = default, int nombreDeMips = -1, IDeferAgent agent = null)
        {
            var parametres = DownloadedTextureParams.Default;
            parametres.linearColorSpace = lineaire;
            parametres.readable = lisible;
            parametres.mipmapChain = mips;
            parametres.mipmapCount = nombreDeMips;
            // The path is made absolute and turned into a file URI so UnityWebRequest reads the
            // local file. The using statement disposes the request once the texture has been
            // extracted.
            using var requête = new UnityWebRequest(new Uri(Path.GetFullPath(chemin)).AbsoluteUri, UnityWebRequest.kHttpVerbGET,
                new DownloadHandlerTexture(parametres), null);
            // The timeout is in seconds.
            requête.timeout = 30;
            var operation = requête.SendWebRequest();
            // Completion is polled once per frame, or per yield outside Play Mode. Cancellation
            // aborts the request and then throws OperationCanceledException.
            while (!operation.isDone)
            {
                if (annulation.IsCancellationRequested) { requête.Abort(); annulation.ThrowIfCancellationRequested(); }
                await Attendre(ImageSuivante(), agent);
            }
            // A decode failure is raised as InvalidDataException and any other request failure as
            // IOException. ChargerPortraitReduit turns both into null.
            if (requête.result == UnityWebRequest.Result.DataProcessingError) throw new InvalidDataException("image-locale:" + requête.error);
            if (requête.result != UnityWebRequest.Result.Success) throw new IOException("image-locale:" + requête.error);
            // The caller owns the returned texture and must destroy it.
            var texture = DownloadHandlerTexture.GetContent(requête);
            if (texture == null) throw new InvalidDataException("image-locale-vide");
            return texture;
        }

        /// <summary>Écrit les octets dans un fichier temporaire puis les charge comme une image locale.</summary>
        public static async Task<Texture2D> ChargerOctets(byte[] octets, bool lineaire, bool lisible, bool mips, int nombreDeMips, IDeferAgent agent)
        {
            HermesImagesTemporaires.Fichier fichier = null;
            try
            {
                // The temporary file is created through the session and counts as one reference on
                // it until Effacer runs.
                fichier = await Attendre(HermesImagesTemporaires.Creer(octets), agent);
                // No cancellation token is passed, so this load can only end by completing or
                // failing.
                return await ChargerFichier(fichier.Chemin, lineaire, lisible, mips, annulation: default, nombreDeMips: nombreDeMips, agent: agent);
            }
            finally
            {
                // The file is deleted whether the load succeeds or throws, and its session
                // reference is released.
                if (fichier != null) await Attendre(fichier.Effacer(), agent);
            }
        }

        /// <summary>Suspend la mesure de tranche de l'agent pendant l'attente.</summary>
        private static async Task Attendre(Task attente, IDeferAgent agent)
        {
            // Agents that are not IHermesMesureDeTranche, or a null agent, simply await the task.
            // Reprendre runs even when the awaited task faults.
            var mesure = agent as IHermesMesureDeTranche;
            mesure?.Suspendre();
            try { await attente; }
            finally { mesure?.Reprendre(); }
        }

        /// <summary>
        /// Same as the non-generic overload, but the awaited result is passed through.
        /// </summary>
        private static async Task<T> Attendre<T>(Task<T> attente, IDeferAgent agent)
        {
            var mesure = agent as IHermesMesureDeTranche;
            mesure?.Suspendre();
            try { return await attente; }
            finally { mesure?.Reprendre(); }
        }

        /// <summary>Lit les couleurs d'une texture.</summary>
        public static async Task<Color[]> LireCouleurs(Texture texture, int largeur, int hauteur)
        {
            // The readback happens first, then the conversion to Color runs on the thread pool
            // with alpha kept.
            var octets = await LireTexels(texture, largeur, hauteur);
            return await Task.Run(() => HermesFabriqueSansGpu.EnCouleurs(octets, sansAlpha: false));
        }

        /// <summary>Lit les texels d'une texture par readback GPU, en lecture synchrone si l'asynchrone manque.</summary>
        public static async Task<Color32[]> LireTexels(Texture texture, int largeur, int hauteur, RenderTextureReadWrite espace = RenderTextureReadWrite.Default)
        {
            // In no-GPU mode, the CPU implementation is used instead of any render texture.
            if (HermesFabriqueSansGpu.Actif) return HermesFabriqueSansGpu.LireTexels(texture, largeur, hauteur);
            // Blit scales the source into a temporary ARGB32 buffer of the requested size. The
            // buffer is released in the outer finally, after the async readback has completed.
            var tampon = RenderTexture.GetTemporary(largeur, hauteur, 0, RenderTextureFormat.ARGB32, espace);
            try
            {
                Graphics.Blit(texture, tampon);
                if (SystemInfo.supportsAsyncGPUReadback) return await LireRendu(tampon);

                // L'API synchrone peut attendre le GPU ; elle reste une solution de secours explicite.
                Debug.LogWarning("CHR_IMAGE_LECTURE_SYNCHRONE raison=readback-asynchrone-indisponible");
                // The active render target is saved and restored in the finally block, so
                // ReadPixels, which reads from the active target, does not disturb other
                // rendering.
                var precedente = RenderTexture.active;
                var image = new Texture2D(largeur, hauteur, TextureFormat.RGBA32, false);
                try
                {
                    RenderTexture.active = tampon;
                    image.ReadPixels(new Rect(0, 0, largeur, hauteur), 0, 0);
                    image.Apply(false);
                    return image.GetPixels32();
                }
                finally
                {
                    RenderTexture.active = precedente;
                    HermesRuntimeCosmeticAssembly.DestroyObject(image);
                }
            }
            finally { RenderTexture.ReleaseTemporary(tampon); }
        }


        /// <summary>Lit un rendu déjà prêt par readback GPU asynchrone.</summary>
        public static Task<Color32[]> LireRendu(RenderTexture rendu) => LireNiveauDirect(rendu, 0);

        /// <summary>Lit un mip GPU directement, ou le recopie d'abord si le format refuse une lecture directe.</summary>
        public static async Task<Color32[]> LireNiveau(Texture source, int niveau)
        {
            if (HermesFabriqueSansGpu.Actif) return HermesFabriqueSansGpu.LireNiveau(source, niveau);
            // Formats that support ReadPixels are read straight from the requested mip. Other
            // formats are first blitted through the LectureMip shader into an ARGB32 buffer.
            if (SystemInfo.IsFormatSupported(source.graphicsFormat, UnityEngine.Experimental.Rendering.FormatUsage.ReadPixels))
                return await LireNiveauDirect(source, niveau);

            // If the shader cannot be found, InvalidOperationException is thrown instead of a
            // silent wrong read.
            if (shaderLectureMip == null) shaderLectureMip = Resources.Load<Shader>("Refonte/LectureMip");
            if (shaderLectureMip == null) throw new InvalidOperationException("shader-lecture-mip-absent");
            var materiau = new Material(shaderLectureMip);
            // Une source SRGB est recopiée dans un tampon sRGB, les autres dans un tampon linéaire.
            var lineaire = !UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(source.graphicsFormat);
            // Mip dimensions are the base size shifted by the level, with a minimum of 1. For
            // example, a width of 512 at level 3 gives 64, and a width of 2 at level 3 gives 1.
            var tampon = RenderTexture.GetTemporary(Math.Max(1, source.width >> niveau), Math.Max(1, source.height >> niveau),
                0, RenderTextureFormat.ARGB32, lineaire ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            try
            {
                // The shader's _Mip value selects which level of the source is sampled into the
                // buffer.
                materiau.SetFloat("_Mip", niveau);
                Graphics.Blit(source, tampon, materiau);
                // The buffer already holds the chosen level, so its level 0 is read.
                return await LireNiveauDirect(tampon, 0);
            }
            finally { RenderTexture.ReleaseTemporary(tampon); HermesRuntimeCosmeticAssembly.DestroyObject(materiau); }
        }

        private static async Task<Color32[]> LireNiveauDirect(Texture rendu, int niveau)
        {
            // This is called before any GPU request, with a label holding the texture name, or
            // "null" when there is no texture.
            HermesFabriqueSansGpu.InterdireLeGpu("LireNiveauDirect:" + (rendu != null ? rendu.name : "null"));
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // the readback callback.
            var fin = new TaskCompletionSource<Color32[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            AsyncGPUReadback.Request(rendu, niveau, TextureFormat.RGBA32, demande => {
                try
                {
                    if (demande.hasError) throw new InvalidOperationException("lecture-gpu-refusee");
                    // ToArray copies the readback data into a managed array while the callback
                    // still runs. TrySet is used so that only the first outcome is kept.
                    fin.TrySetResult(demande.GetData<Color32>().ToArray());
                }
                catch (Exception erreur) { fin.TrySetException(erreur); }
            });
            return await fin.Task;
        }

        /// <summary>Attend l'image suivante en Play Mode ; hors Play Mode, cède simplement la main.</summary>
        internal static async Task ImageSuivante()
        {
            // Application.exitCancellationToken ends the wait when Play Mode exits.
            if (Application.isPlaying) await Awaitable.NextFrameAsync(Application.exitCancellationToken);
            else await Task.Yield();
        }

        /// <summary>Portrait réduit : texture finale, texels et dimensions.</summary>
        public sealed class PortraitReduit { public Texture2D texture; public Color32[] texels; public int largeur, hauteur; }
    }

    /// <summary>Chargeur d'images glTFast passant par un fichier temporaire.</summary>
    internal sealed class HermesDecodeurImagesEnFond : ImportAddonInstance, ITextureImageLoader
    {
        /// <summary>
        /// The addon claims no glTF extension. Inject registers this instance with the import, and
        /// it holds no resources to release.
        /// </summary>
        public override bool SupportsGltfExtension(string nom) => false;
        public override void Inject(GltfImportBase import) => import.AddImportAddonInstance(this);
        public override void Inject(IInstantiator instantiator) { }
        public override void Dispose() { }

        /// <summary>
        /// Returning false here means no texture is claimed by image index, so only the byte-buffer
        /// path below applies.
        /// </summary>
        public bool IsAbleToLoad(TextureBase texture, out int imageIndex)
        {
            imageIndex = -1;
            return false;
        }

        /// <summary>
        /// Only buffers detected as PNG or JPEG are accepted.
        /// </summary>
        public bool IsAbleToLoad(ReadOnlySpan<byte> data)
            => ImageFormatDetection.IsPngOrJpeg(data);

        public async Task<ImageResult> LoadImage(Unity.Collections.NativeArray<byte>.ReadOnly data, bool linear, bool readable, bool generateMipMaps, CancellationToken cancellationToken)
        {
            // The native buffer is copied to a managed array before being written to the temporary
            // file.
            var fichier = data.ToArray();
            HermesImagesTemporaires.Fichier session = null;
            try
            {
                session = await HermesImagesTemporaires.Creer(fichier, cancellationToken);
                // In no-GPU mode the texture is forced readable so it can be read on the CPU. It
                // is then marked non-readable when the importer did not ask for readability.
                var lisible = readable || HermesFabriqueSansGpu.Actif;
                var texture = await HermesImagesEnFond.ChargerFichier(session.Chemin, linear, lisible, generateMipMaps, cancellationToken);
                if (!readable) HermesFabriqueSansGpu.DeclarerNonLisible(texture);
                return new ImageResult(texture, false);
            }
            finally
            {
                // Efface meme une annulation pendant que le worker ecrit le fichier.
                if (session != null) await session.Effacer();
            }
        }
    }

    /// <summary>Fichier temporaire standard borné à la session du processus.</summary>
    internal static class HermesImagesTemporaires
    {
        /// <summary>
        /// Created on first use by Courante and kept for the rest of the process.
        /// </summary>
        private static Session session;

        /// <summary>
        /// Session folders live under "images-de-fabrication" in the application data root.
        /// </summary>
        private static Session Courante => session ?? (session = new Session(System.IO.Path.Combine(SOLVEDEX.Online.SolvedexRacineDeDonnees.Racine, "images-de-fabrication")));

        /// <summary>Démarre la session et le ramassage avant le chargement de la première scène.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Demarrer() => ObserverLeDemarrage(Courante);

        /// <summary>
        /// Demarrer does not await this task. Any setup failure is caught and logged by type name
        /// here instead of going unobserved.
        /// </summary>
        private static async System.Threading.Tasks.Task ObserverLeDemarrage(Session valeur)
        {
            try { await valeur.Prete; }
            catch (Exception erreur) { UnityEngine.Debug.LogWarning("CHR_IMAGES_TEMPORAIRES raison=" + erreur.GetType().Name); }
        }

        /// <summary>Écrit les octets dans un fichier temporaire de la session courante.</summary>
        internal static System.Threading.Tasks.Task<Fichier> Creer(byte[] octets, System.Threading.CancellationToken annulation = default) => Courante.Creer(octets, annulation);

        /// <summary>Dossier de session verrouillé par un fichier propriétaire ; les dossiers orphelins sont ramassés.</summary>
        internal sealed class Session : IDisposable
        {
            private readonly string racine;
            private System.IO.FileStream proprietaire;
            private readonly object synchronisation = new object();
            /// <summary>
            /// Starts at 1 for the session's own hold, which Dispose releases.
            /// </summary>
            private int references = 1;
            private bool fermee;
            /// <summary>
            /// The closing task, set when the reference count reaches zero. Until then it is an
            /// already-completed task.
            /// </summary>
            internal System.Threading.Tasks.Task Fin { get; private set; } = System.Threading.Tasks.Task.CompletedTask;
            internal readonly string Dossier;
            internal readonly System.Threading.Tasks.Task Prete;
            internal Session(string racine)
            {
                this.racine = System.IO.Path.GetFullPath(racine);
                // Each session gets its own folder named session-<32 hex digits>.
                Dossier = System.IO.Path.Combine(this.racine, "session-" + Guid.NewGuid().ToString("N"));
                // Setup runs on the thread pool. The owner file is opened with FileMode.CreateNew
                // and FileShare.None before the folder is created, so the folder is never present
                // without its lock. The sweep that follows fails to open this session's own owner
                // file and therefore skips it.
                Prete = System.Threading.Tasks.Task.Run(() => {
                    System.IO.Directory.CreateDirectory(this.racine);
                    // Le propriétaire verrouillé reste ouvert jusqu'à la fermeture de la session ; libéré, il rend le dossier ramassable.
                    proprietaire = new System.IO.FileStream(Dossier + ".proprietaire", System.IO.FileMode.CreateNew,
                        System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
                    System.IO.Directory.CreateDirectory(Dossier);
                    Ramasser(this.racine);
                });
            }

            internal async System.Threading.Tasks.Task<Fichier> Creer(byte[] octets, System.Threading.CancellationToken annulation = default)
            {
                // The reference is taken under the lock, so a closed session refuses new files and
                // the count cannot reach zero while a file is being created.
                lock (synchronisation)
                {
                    if (fermee) throw new ObjectDisposedException(nameof(Session));
                    references++;
                }
                var fichier = new Fichier(this, System.IO.Path.Combine(Dossier, Guid.NewGuid().ToString("N") + ".image"));
                // Prete is awaited so the folder exists before writing. On failure or
                // cancellation, Effacer removes any partial file and releases the reference.
                try { await Prete; await System.Threading.Tasks.Task.Run(() => System.IO.File.WriteAllBytes(fichier.Chemin, octets), annulation); return fichier; }
                catch { await fichier.Effacer(); throw; }
            }

            /// <summary>
            /// Calling Dispose more than once releases the initial reference only once.
            /// </summary>
            public void Dispose()
            {
                lock (synchronisation)
                {
                    if (fermee) return;
                    fermee = true;
                    Rendre();
                }
            }

            /// <summary>
            /// When the last reference is released, the owner file is closed on the thread pool,
            /// which makes the folder collectable by a later sweep.
            /// </summary>
            internal void Rendre()
            {
                lock (synchronisation)
                    if (--references == 0) Fin = System.Threading.Tasks.Task.Run(Fermer);
            }

            private async System.Threading.Tasks.Task Fermer()
            {
                // A failed setup is ignored here so that an owner stream opened before the failure
                // still gets closed.
                try { await Prete.ConfigureAwait(false); } catch { }
                proprietaire?.Dispose();
            }

            /// <summary>
            /// Opening an owner file exclusively succeeds only if no process holds it. The flat
            /// files and the folder are then deleted, unless the folder is a reparse point. Any IO
            /// or access error skips that entry, and a folder containing subfolders fails to delete
            /// and is left in place.
            /// </summary>
            internal static void Ramasser(string racine)
            {
                foreach (var propriete in System.IO.Directory.EnumerateFiles(racine, "session-*.proprietaire"))
                {
                    // The folder path is the owner path with its ".proprietaire" suffix removed.
                    var dossier = propriete.Substring(0, propriete.Length - ".proprietaire".Length);
                    try
                    {
                        using (new System.IO.FileStream(propriete, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None))
                        {
                            if (System.IO.Directory.Exists(dossier) && (System.IO.File.GetAttributes(dossier) & System.IO.FileAttributes.ReparsePoint) == 0)
                            {
                                foreach (var ancien in System.IO.Directory.EnumerateFiles(dossier)) System.IO.File.Delete(ancien);
                                System.IO.Directory.Delete(dossier);
                            }
                        }
                        // The owner file is deleted only after the using block has released its
                        // handle.
                        System.IO.File.Delete(propriete);
                    }
                    catch (System.IO.IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // Fichiers isolés à la racine : supprimés dès qu'aucun processus ne les tient ouverts.
                foreach (var motif in new[] { "image-*.image", "rejeu-*.png" })
                    foreach (var ancien in System.IO.Directory.EnumerateFiles(racine, motif))
                        try
                        {
                            // Opening with FileShare.None fails while another handle is open, so
                            // only files no longer held are deleted.
                            using (new System.IO.FileStream(ancien, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None)) { }
                            System.IO.File.Delete(ancien);
                        }
                        catch (System.IO.IOException) { }
                        catch (UnauthorizedAccessException) { }
            }
        }

        internal sealed class Fichier
        {
            private Session session;
            internal readonly string Chemin;
            internal Fichier(Session session, string chemin) { this.session = session; Chemin = chemin; }

            internal async System.Threading.Tasks.Task Effacer()
            {
                // Exchange makes only the first Effacer call delete the file and release the
                // reference; later calls return at once.
                var valeur = System.Threading.Interlocked.Exchange(ref session, null);
                if (valeur == null) return;
                // Deletion errors are swallowed, but the session reference is still released in
                // the finally block.
                try { await System.Threading.Tasks.Task.Run(() => System.IO.File.Delete(Chemin)); }
                catch (System.IO.IOException) { }
                catch (UnauthorizedAccessException) { }
                finally { valeur.Rendre(); }
            }
        }
    }
}
