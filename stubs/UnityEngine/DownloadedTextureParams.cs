// Stand-in for the Unity engine: the options of a texture download (colour space, readability, mip chain), held as values.
namespace UnityEngine.Networking
{
    public struct DownloadedTextureParams
    {
        public bool linearColorSpace;
        public bool readable;
        public bool mipmapChain;
        public int mipmapCount;

        public static DownloadedTextureParams Default
        {
            get { return new DownloadedTextureParams { readable = true, mipmapChain = true, mipmapCount = -1 }; }
        }
    }
}
