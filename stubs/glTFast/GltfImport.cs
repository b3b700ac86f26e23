// Stand-in for glTFast: GltfImport reads glTF and GLB through SharpGLTF and builds the engine's meshes, textures, materials and GameObjects from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GLTFast.Addons;
using GLTFast.Loading;
using GLTFast.Logging;
using GLTFast.Materials;
using GLTFast.Schema;
using UnityEngine;
using G = SharpGLTF.Schema2;
using N = System.Numerics;

namespace GLTFast
{
    public abstract class GltfImportBase : IGltfReadable, IDisposable
    {
        protected readonly List<ImportAddonInstance> addons = new List<ImportAddonInstance>();

        public void AddImportAddonInstance(ImportAddonInstance importAddon)
        {
            if (importAddon != null && !addons.Contains(importAddon)) addons.Add(importAddon);
        }

        public T GetImportAddonInstance<T>() where T : ImportAddonInstance
        {
            return addons.OfType<T>().FirstOrDefault();
        }

        public abstract int MaterialCount { get; }
        public abstract int TextureCount { get; }
        public abstract int ImageCount { get; }
        public abstract Texture2D GetTexture(int index = 0);
        public abstract Texture2D GetImage(int index = 0);
        public abstract UnityEngine.Material GetMaterial(int index = 0);
        public abstract UnityEngine.Material GetDefaultMaterial();
        public abstract MaterialBase GetSourceMaterial(int index = 0);
        public abstract Root GetSourceRoot();
        public abstract void Dispose();

        /// <summary>Images are decoded as stored and the UVs are flipped instead, so no texture is upside down.</summary>
        public virtual bool IsTextureYFlipped(int index = 0) { return false; }
    }

    /// <summary>
    /// Loads a glTF, then instantiates its scenes. Coordinates go from glTF's right-handed space to the
    /// engine's left-handed one as glTFast does: X is negated, triangles are turned round, V is flipped.
    /// </summary>
    public class GltfImport : GltfImportBase
    {
        private readonly IDownloadProvider downloadProvider;
        private readonly IDeferAgent deferAgent;
        private readonly IMaterialGenerator materialGenerator;
        private readonly ICodeLogger logger;

        private G.ModelRoot model;
        private Root root;
        private ImportSettings settings = new ImportSettings();
        private Texture2D[] images = new Texture2D[0];
        private Texture2D[] textures = new Texture2D[0];
        private UnityEngine.Material[] materials = new UnityEngine.Material[0];
        private UnityEngine.Mesh[] meshes = new UnityEngine.Mesh[0];
        private int[][] meshMaterials = new int[0][];
        private UnityEngine.Material defaultMaterial;
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

        public GltfImport(IDownloadProvider downloadProvider = null, IDeferAgent deferAgent = null, IMaterialGenerator materialGenerator = null, ICodeLogger logger = null)
        {
            this.downloadProvider = downloadProvider ?? new DefaultDownloadProvider();
            this.deferAgent = deferAgent ?? new UninterruptedDeferAgent();
            this.materialGenerator = materialGenerator ?? MaterialGenerator.GetDefaultMaterialGenerator();
            this.logger = logger;
            this.materialGenerator.SetLogger(logger);
        }

        public bool LoadingDone { get; private set; }
        public bool LoadingError { get; private set; }

        public override int MaterialCount => materials.Length;
        public override int TextureCount => textures.Length;
        public override int ImageCount => images.Length;
        public int SceneCount => model?.LogicalScenes.Count ?? 0;
        public int? DefaultSceneIndex => model?.DefaultScene?.LogicalIndex;

        public override Texture2D GetTexture(int index = 0) { return index >= 0 && index < textures.Length ? textures[index] : null; }
        public override Texture2D GetImage(int index = 0) { return index >= 0 && index < images.Length ? images[index] : null; }
        public override UnityEngine.Material GetMaterial(int index = 0) { return index >= 0 && index < materials.Length ? materials[index] : null; }
        public override MaterialBase GetSourceMaterial(int index = 0) { return root != null && index >= 0 && index < root.Materials.Length ? root.Materials[index] : null; }
        public override Root GetSourceRoot() { return root; }
        public UnityEngine.Mesh[] GetMeshes() { return (UnityEngine.Mesh[])meshes.Clone(); }
        public string GetSceneName(int sceneIndex) { return model != null && sceneIndex >= 0 && sceneIndex < model.LogicalScenes.Count ? model.LogicalScenes[sceneIndex].Name : null; }

        public override UnityEngine.Material GetDefaultMaterial()
        {
            return defaultMaterial ?? (defaultMaterial = materialGenerator.GetDefaultMaterial(false));
        }

        public Task<bool> LoadFile(string localPath, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(localPath);
            }
            catch (Exception e)
            {
                Fail("Reading " + localPath + ": " + e.Message);
                return Task.FromResult(false);
            }
            return Load(data, uri ?? new Uri(Path.GetFullPath(localPath)), importSettings, cancellationToken);
        }

        public Task<bool> Load(string url, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            return Load(new Uri(url, UriKind.RelativeOrAbsolute), importSettings, cancellationToken);
        }

        public async Task<bool> Load(Uri url, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            IDownload download = await downloadProvider.Request(url);
            if (download == null || !download.Success)
            {
                Fail("Download of " + url + " failed: " + download?.Error);
                return false;
            }
            return await Load(download.Data, url, importSettings, cancellationToken);
        }

        public Task<bool> LoadGltfBinary(byte[] bytes, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            return Load(bytes, uri, importSettings, cancellationToken);
        }

        public Task<bool> LoadGltfJson(string json, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            return Load(System.Text.Encoding.UTF8.GetBytes(json), uri, importSettings, cancellationToken);
        }

        /// <summary>Parses the bytes (GLB or JSON), reading the files they name through the download provider, then builds the assets.</summary>
        public async Task<bool> Load(byte[] data, Uri uri = null, ImportSettings importSettings = null, CancellationToken cancellationToken = default)
        {
            settings = importSettings ?? new ImportSettings();
            try
            {
                var context = G.ReadContext.Create(name => ReadSatellite(uri, name));
                context.Validation = SharpGLTF.Validation.ValidationMode.TryFix;
                using (var stream = new MemoryStream(data, false))
                {
                    model = context.ReadSchema2(stream);
                }
                root = BuildRoot(model);
                await deferAgent.BreakPoint();
                cancellationToken.ThrowIfCancellationRequested();
                await BuildImages(cancellationToken);
                BuildMaterials();
                await deferAgent.BreakPoint();
                BuildMeshes();
                await deferAgent.BreakPoint();
                LoadingDone = true;
                return true;
            }
            catch (OperationCanceledException)
            {
                LoadingError = true;
                LoadingDone = true;
                throw;
            }
            catch (Exception e)
            {
                Fail(e.Message);
                return false;
            }
        }

        private void Fail(string message)
        {
            LoadingError = true;
            LoadingDone = true;
            if (logger != null) logger.Error(LogCode.None, message);
            else Debug.LogError("glTF import failed: " + message);
        }

        private ArraySegment<byte> ReadSatellite(Uri baseUri, string name)
        {
            Uri target;
            if (baseUri != null && baseUri.IsAbsoluteUri) target = new Uri(baseUri, name);
            else target = new Uri(name, UriKind.RelativeOrAbsolute);
            IDownload download = downloadProvider.Request(target).GetAwaiter().GetResult();
            if (download == null || !download.Success || download.Data == null)
            {
                throw new IOException("Resource " + name + " could not be read: " + download?.Error);
            }
            return new ArraySegment<byte>(download.Data);
        }

        private static Color ToColor(N.Vector4 v) { return new Color(v.X, v.Y, v.Z, v.W); }

        private static TextureInfo TextureInfoOf(G.MaterialChannel? channel)
        {
            if (channel == null || channel.Value.Texture == null) return null;
            G.MaterialChannel c = channel.Value;
            var info = new TextureInfo { index = c.Texture.LogicalIndex, texCoord = c.TextureCoordinate };
            if (c.TextureTransform != null)
            {
                info.Extensions = new TextureInfoExtensions
                {
                    KHR_texture_transform = new Schema.TextureTransform
                    {
                        offset = new[] { c.TextureTransform.Offset.X, c.TextureTransform.Offset.Y },
                        scale = new[] { c.TextureTransform.Scale.X, c.TextureTransform.Scale.Y },
                        rotation = c.TextureTransform.Rotation,
                        texCoord = c.TextureTransform.TextureCoordinateOverride ?? -1,
                    },
                };
            }
            return info;
        }

        private static Root BuildRoot(G.ModelRoot model)
        {
            var r = new Root();
            r.Materials = model.LogicalMaterials.Select(m =>
            {
                G.MaterialChannel? baseColor = m.FindChannel("BaseColor");
                G.MaterialChannel? metal = m.FindChannel("MetallicRoughness");
                G.MaterialChannel? emissive = m.FindChannel("Emissive");
                return new MaterialBase
                {
                    name = m.Name,
                    PbrMetallicRoughness = new PbrMetallicRoughness
                    {
                        BaseColor = baseColor != null ? ToColor(baseColor.Value.Color) : Color.white,
                        BaseColorTexture = TextureInfoOf(baseColor),
                        MetallicRoughnessTexture = TextureInfoOf(metal),
                    },
                    NormalTexture = m.FindChannel("Normal")?.Texture != null ? new NormalTextureInfo { index = m.FindChannel("Normal").Value.Texture.LogicalIndex } : null,
                    EmissiveTexture = TextureInfoOf(emissive),
                    alphaMode = m.Alpha == G.AlphaMode.BLEND ? Schema.AlphaMode.Blend : m.Alpha == G.AlphaMode.MASK ? Schema.AlphaMode.Mask : Schema.AlphaMode.Opaque,
                    alphaCutoff = m.AlphaCutoff,
                    doubleSided = m.DoubleSided,
                };
            }).ToArray();
            r.Textures = model.LogicalTextures.Select(t => new TextureBase { name = t.Name, source = t.PrimaryImage?.LogicalIndex ?? -1, sampler = t.Sampler?.LogicalIndex ?? -1 }).ToArray();
            r.Images = model.LogicalImages.Select(i => new Schema.Image { name = i.Name, mimeType = i.Content.MimeType }).ToArray();
            r.Nodes = model.LogicalNodes.Select(n => new Schema.Node
            {
                name = n.Name,
                mesh = n.Mesh?.LogicalIndex ?? -1,
                skin = n.Skin?.LogicalIndex ?? -1,
                children = n.VisualChildren.Select(c => c.LogicalIndex).ToArray(),
            }).ToArray();
            r.Scenes = model.LogicalScenes.Select(s => new Schema.Scene { name = s.Name, nodes = s.VisualChildren.Select(c => c.LogicalIndex).ToArray() }).ToArray();
            r.scene = model.DefaultScene?.LogicalIndex ?? -1;
            return r;
        }

        /// <summary>Decodes each image once (through an add-on image loader when one takes it); textures share their image's texture.</summary>
        private async Task BuildImages(CancellationToken cancellationToken)
        {
            images = new Texture2D[model.LogicalImages.Count];
            ITextureImageLoader loader = addons.OfType<ITextureImageLoader>().FirstOrDefault();
            for (int i = 0; i < images.Length; i++)
            {
                byte[] bytes = model.LogicalImages[i].Content.Content.ToArray();
                if (bytes.Length == 0) continue;
                Texture2D texture = null;
                if (loader != null && loader.IsAbleToLoad(bytes))
                {
                    var native = new Unity.Collections.NativeArray<byte>(bytes, Unity.Collections.Allocator.Temp);
                    ImageResult result = await loader.LoadImage(new Unity.Collections.NativeArray<byte>.ReadOnly(native), false, settings.TexturesReadable, settings.GenerateMipMaps, cancellationToken);
                    texture = result.Texture;
                    if (result.DisposeTexture && texture != null) owned.Add(texture);
                }
                else
                {
                    texture = new Texture2D(2, 2);
                    if (texture.LoadImage(bytes, !settings.TexturesReadable))
                    {
                        owned.Add(texture);
                    }
                    else
                    {
                        logger?.Error(LogCode.TextureLoadFailed, "image " + i);
                        texture = null;
                    }
                }
                if (texture != null && string.IsNullOrEmpty(texture.name)) texture.name = model.LogicalImages[i].Name ?? ("image_" + i);
                images[i] = texture;
                await deferAgent.BreakPoint();
            }
            textures = root.Textures.Select(t => t.source >= 0 && t.source < images.Length ? images[t.source] : null).ToArray();
        }

        private void BuildMaterials()
        {
            materials = new UnityEngine.Material[root.Materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                materials[i] = materialGenerator.GenerateMaterial(root.Materials[i], this, false);
                if (materials[i] != null) owned.Add(materials[i]);
            }
        }

        private static Vector3 Point(N.Vector3 v) { return new Vector3(-v.X, v.Y, v.Z); }

        /// <summary>One engine mesh per glTF mesh, one submesh per primitive.</summary>
        private void BuildMeshes()
        {
            meshes = new UnityEngine.Mesh[model.LogicalMeshes.Count];
            meshMaterials = new int[meshes.Length][];
            for (int m = 0; m < meshes.Length; m++)
            {
                G.Mesh source = model.LogicalMeshes[m];
                var positions = new List<Vector3>();
                var normals = new List<Vector3>();
                var tangents = new List<Vector4>();
                var uv0 = new List<Vector2>();
                var uv1 = new List<Vector2>();
                var colors = new List<Color>();
                var weights = new List<BoneWeight>();
                var submeshes = new List<int[]>();
                var submeshMaterials = new List<int>();
                bool hasNormals = true, hasTangents = true, hasUv0 = true, hasUv1 = true, hasColors = false, hasWeights = false;
                foreach (G.MeshPrimitive primitive in source.Primitives)
                {
                    if (primitive.DrawPrimitiveType != G.PrimitiveType.TRIANGLES) continue;
                    G.Accessor position = primitive.GetVertexAccessor("POSITION");
                    if (position == null) continue;
                    int start = positions.Count;
                    int count = position.Count;
                    foreach (N.Vector3 p in position.AsVector3Array()) positions.Add(Point(p));

                    G.Accessor normal = primitive.GetVertexAccessor("NORMAL");
                    hasNormals &= normal != null;
                    if (normal != null) foreach (N.Vector3 n in normal.AsVector3Array()) normals.Add(Point(n));
                    else normals.AddRange(Enumerable.Repeat(Vector3.zero, count));

                    G.Accessor tangent = primitive.GetVertexAccessor("TANGENT");
                    hasTangents &= tangent != null;
                    if (tangent != null) foreach (N.Vector4 t in tangent.AsVector4Array()) tangents.Add(new Vector4(-t.X, t.Y, t.Z, -t.W));
                    else tangents.AddRange(Enumerable.Repeat(Vector4.zero, count));

                    G.Accessor tex0 = primitive.GetVertexAccessor("TEXCOORD_0");
                    hasUv0 &= tex0 != null;
                    if (tex0 != null) foreach (N.Vector2 t in tex0.AsVector2Array()) uv0.Add(new Vector2(t.X, 1f - t.Y));
                    else uv0.AddRange(Enumerable.Repeat(Vector2.zero, count));

                    G.Accessor tex1 = primitive.GetVertexAccessor("TEXCOORD_1");
                    hasUv1 &= tex1 != null;
                    if (tex1 != null) foreach (N.Vector2 t in tex1.AsVector2Array()) uv1.Add(new Vector2(t.X, 1f - t.Y));
                    else uv1.AddRange(Enumerable.Repeat(Vector2.zero, count));

                    G.Accessor color = primitive.GetVertexAccessor("COLOR_0");
                    if (color != null)
                    {
                        hasColors = true;
                        if (color.Dimensions == G.DimensionType.VEC3) foreach (N.Vector3 c in color.AsVector3Array()) colors.Add(new Color(c.X, c.Y, c.Z, 1f));
                        else foreach (N.Vector4 c in color.AsVector4Array()) colors.Add(new Color(c.X, c.Y, c.Z, c.W));
                    }
                    else
                    {
                        colors.AddRange(Enumerable.Repeat(Color.white, count));
                    }

                    G.Accessor joints = primitive.GetVertexAccessor("JOINTS_0");
                    G.Accessor jointWeights = primitive.GetVertexAccessor("WEIGHTS_0");
                    if (joints != null && jointWeights != null)
                    {
                        hasWeights = true;
                        var j = joints.AsVector4Array();
                        var w = jointWeights.AsVector4Array();
                        for (int i = 0; i < count; i++)
                        {
                            weights.Add(new BoneWeight
                            {
                                boneIndex0 = (int)j[i].X, boneIndex1 = (int)j[i].Y, boneIndex2 = (int)j[i].Z, boneIndex3 = (int)j[i].W,
                                weight0 = w[i].X, weight1 = w[i].Y, weight2 = w[i].Z, weight3 = w[i].W,
                            });
                        }
                    }
                    else
                    {
                        weights.AddRange(Enumerable.Repeat(new BoneWeight(), count));
                    }

                    var triangles = new List<int>();
                    foreach (var (a, b, c) in primitive.GetTriangleIndices())
                    {
                        triangles.Add(start + a);
                        triangles.Add(start + c);
                        triangles.Add(start + b);
                    }
                    submeshes.Add(triangles.ToArray());
                    submeshMaterials.Add(primitive.Material?.LogicalIndex ?? -1);
                }

                var mesh = new UnityEngine.Mesh { name = string.IsNullOrEmpty(source.Name) ? "Mesh" + m : source.Name };
                if (positions.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(positions);
                if (hasNormals) mesh.SetNormals(normals);
                if (hasTangents) mesh.SetTangents(tangents);
                if (hasUv0) mesh.SetUVs(0, uv0);
                if (hasUv1) mesh.SetUVs(1, uv1);
                if (hasColors) mesh.SetColors(colors);
                if (hasWeights) mesh.boneWeights = weights.ToArray();
                mesh.subMeshCount = submeshes.Count;
                for (int s = 0; s < submeshes.Count; s++) mesh.SetTriangles(submeshes[s], s);
                if (!hasNormals) mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                meshes[m] = mesh;
                meshMaterials[m] = submeshMaterials.ToArray();
                owned.Add(mesh);
            }
        }

        /// <summary>glTF matrices to engine matrices: transposed from row-vector form, then mirrored on X.</summary>
        private static Matrix4x4 ToMatrix(N.Matrix4x4 m)
        {
            var r = new Matrix4x4
            {
                m00 = m.M11, m01 = m.M21, m02 = m.M31, m03 = m.M41,
                m10 = m.M12, m11 = m.M22, m12 = m.M32, m13 = m.M42,
                m20 = m.M13, m21 = m.M23, m22 = m.M33, m23 = m.M43,
                m30 = m.M14, m31 = m.M24, m32 = m.M34, m33 = m.M44,
            };
            r.m01 = -r.m01; r.m02 = -r.m02; r.m03 = -r.m03;
            r.m10 = -r.m10; r.m20 = -r.m20; r.m30 = -r.m30;
            return r;
        }

        public Task<bool> InstantiateMainSceneAsync(Transform parent, CancellationToken cancellationToken = default)
        {
            int scene = model?.DefaultScene?.LogicalIndex ?? 0;
            return InstantiateSceneAsync(parent, scene, cancellationToken);
        }

        public Task<bool> InstantiateMainSceneAsync(IInstantiator instantiator, CancellationToken cancellationToken = default)
        {
            return InstantiateMainSceneAsync((Transform)null, cancellationToken);
        }

        /// <summary>Builds the scene's node tree under the parent, with a mesh renderer (skinned when the node has a skin) on each mesh node.</summary>
        public async Task<bool> InstantiateSceneAsync(Transform parent, int sceneIndex = 0, CancellationToken cancellationToken = default)
        {
            if (model == null || LoadingError || sceneIndex < 0 || sceneIndex >= model.LogicalScenes.Count)
            {
                return false;
            }
            var objects = new Dictionary<int, GameObject>();
            foreach (G.Node node in model.LogicalScenes[sceneIndex].VisualChildren)
            {
                CreateNode(node, parent, objects);
            }
            await deferAgent.BreakPoint();
            cancellationToken.ThrowIfCancellationRequested();
            foreach (KeyValuePair<int, GameObject> pair in objects)
            {
                G.Node node = model.LogicalNodes[pair.Key];
                if (node.Mesh == null) continue;
                UnityEngine.Mesh mesh = meshes[node.Mesh.LogicalIndex];
                UnityEngine.Material[] shared = meshMaterials[node.Mesh.LogicalIndex].Select(i => i >= 0 ? GetMaterial(i) : GetDefaultMaterial()).ToArray();
                if (node.Skin != null)
                {
                    G.Skin skin = node.Skin;
                    var bones = new Transform[skin.JointsCount];
                    var bindposes = new Matrix4x4[skin.JointsCount];
                    for (int j = 0; j < skin.JointsCount; j++)
                    {
                        var (joint, inverseBind) = skin.GetJoint(j);
                        bones[j] = objects.TryGetValue(joint.LogicalIndex, out GameObject bone) ? bone.transform : null;
                        bindposes[j] = ToMatrix(inverseBind);
                    }
                    mesh.bindposes = bindposes;
                    SkinnedMeshRenderer renderer = pair.Value.AddComponent<SkinnedMeshRenderer>();
                    renderer.sharedMesh = mesh;
                    renderer.bones = bones;
                    renderer.rootBone = skin.Skeleton != null && objects.TryGetValue(skin.Skeleton.LogicalIndex, out GameObject skeleton) ? skeleton.transform : bones.FirstOrDefault();
                    renderer.sharedMaterials = shared;
                }
                else
                {
                    pair.Value.AddComponent<MeshFilter>().sharedMesh = mesh;
                    pair.Value.AddComponent<MeshRenderer>().sharedMaterials = shared;
                }
            }
            return true;
        }

        private void CreateNode(G.Node node, Transform parent, Dictionary<int, GameObject> objects)
        {
            var go = new GameObject(string.IsNullOrEmpty(node.Name) ? "Node-" + node.LogicalIndex : node.Name);
            objects[node.LogicalIndex] = go;
            Transform t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            SharpGLTF.Transforms.AffineTransform local = node.LocalTransform.GetDecomposed();
            t.localPosition = Point(local.Translation);
            N.Quaternion q = local.Rotation;
            t.localRotation = new Quaternion(q.X, -q.Y, -q.Z, q.W);
            t.localScale = new Vector3(local.Scale.X, local.Scale.Y, local.Scale.Z);
            foreach (G.Node child in node.VisualChildren)
            {
                CreateNode(child, t, objects);
            }
        }

        /// <summary>Destroys the meshes, textures and materials the import made.</summary>
        public override void Dispose()
        {
            foreach (UnityEngine.Object o in owned)
            {
                if (o != null) UnityEngine.Object.Destroy(o);
            }
            owned.Clear();
            foreach (ImportAddonInstance addon in addons) addon.Dispose();
            addons.Clear();
            model = null;
        }
    }
}
