// Stand-in for UnityEngine.ImageConversion: reads a PNG or JPEG header's size and makes the texture that size, blank.
using System;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || !TryReadSize(data, out int width, out int height)) return false;
            // Unity decodes the image's pixels into the texture. This stub only resizes it, so the
            // image's pixels never reach the texture.
            tex.Reinitialize(width, height);
            tex.Apply(false, markNonReadable);
            return true;
        }

        private static bool TryReadSize(byte[] d, out int width, out int height)
        {
            width = height = 0;
            // PNG: signature, then the IHDR chunk with big-endian width and height.
            if (d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G')
            {
                width = BigEndian(d, 16, 4);
                height = BigEndian(d, 20, 4);
                return width > 0 && height > 0;
            }
            // JPEG: walk the segments to the first start-of-frame marker.
            if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < d.Length)
                {
                    if (d[i] != 0xFF) { i++; continue; }
                    byte marker = d[i + 1];
                    if (marker == 0xFF) { i++; continue; }
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = BigEndian(d, i + 5, 2);
                        width = BigEndian(d, i + 7, 2);
                        return width > 0 && height > 0;
                    }
                    if (marker == 0xD8 || marker == 0x01 || marker >= 0xD0 && marker <= 0xD7) { i += 2; continue; }
                    i += 2 + BigEndian(d, i + 2, 2);
                }
            }
            return false;
        }

        private static int BigEndian(byte[] d, int at, int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++) v = (v << 8) | d[at + i];
            return v;
        }
    }
}
