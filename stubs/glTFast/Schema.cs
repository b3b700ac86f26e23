// Stand-in for glTFast: the schema objects it hands to material generators, read from the glTF by SharpGLTF.
namespace GLTFast.Schema
{
    public class TextureTransform
    {
        public float[] offset = { 0f, 0f };
        public float rotation;
        public float[] scale = { 1f, 1f };
        public int texCoord = -1;
    }

    public class TextureInfoExtensions
    {
        public TextureTransform KHR_texture_transform;
    }

    public class TextureInfoBase
    {
        public int index = -1;
        public int texCoord;
        public TextureInfoExtensions Extensions;
    }

    public class TextureInfo : TextureInfoBase
    {
    }

    public class NormalTextureInfo : TextureInfoBase
    {
        public float scale = 1f;
    }

    public class PbrMetallicRoughness
    {
        public UnityEngine.Color BaseColor = UnityEngine.Color.white;
        public TextureInfo BaseColorTexture;
        public float metallicFactor = 1f;
        public float roughnessFactor = 1f;
        public TextureInfo MetallicRoughnessTexture;
    }

    public enum AlphaMode
    {
        Opaque,
        Mask,
        Blend,
    }

    public class MaterialBase
    {
        public string name;
        public PbrMetallicRoughness PbrMetallicRoughness;
        public NormalTextureInfo NormalTexture;
        public TextureInfo EmissiveTexture;
        public UnityEngine.Color Emissive = UnityEngine.Color.black;
        public AlphaMode GetAlphaMode() { return alphaMode; }
        public AlphaMode alphaMode;
        public float alphaCutoff = 0.5f;
        public bool doubleSided;
    }

    public class TextureBase
    {
        public string name;
        public int source = -1;
        public int sampler = -1;

        public int GetImageIndex() { return source; }
    }

    public class Image
    {
        public string name;
        public string uri;
        public string mimeType;
        public int bufferView = -1;
    }

    public class Node
    {
        public string name;
        public int mesh = -1;
        public int skin = -1;
        public int[] children = new int[0];
    }

    public class Scene
    {
        public string name;
        public int[] nodes = new int[0];
    }

    /// <summary>The parsed glTF, as far as the callers read it.</summary>
    public class Root
    {
        public MaterialBase[] Materials = new MaterialBase[0];
        public TextureBase[] Textures = new TextureBase[0];
        public Image[] Images = new Image[0];
        public Node[] Nodes = new Node[0];
        public Scene[] Scenes = new Scene[0];
        public int scene = -1;
    }
}
