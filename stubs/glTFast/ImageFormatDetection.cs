// Stand-in for glTFast: tells PNG and JPEG image bytes apart by their leading signature.
using System;

namespace GLTFast
{
    public static class ImageFormatDetection
    {
        public static bool IsPngOrJpeg(ReadOnlySpan<byte> data)
        {
            bool png = data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47
                && data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A;
            bool jpeg = data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
            return png || jpeg;
        }
    }
}
