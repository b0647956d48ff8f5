using System;
using System.IO;
using System.IO.Compression;

namespace PdfStructureNET.Tests
{
    /// <summary>Reads an 8-bit PNG written by the engine: its size, channels and pixels.</summary>
    class Png
    {
        public int Width, Height, Channels;
        public byte[] Pixels;

        public Png(string path)
        {
            byte[] f = File.ReadAllBytes(path);
            var idat = new MemoryStream();
            for (int i = 8; i < f.Length; )
            {
                int len = (f[i] << 24) | (f[i + 1] << 16) | (f[i + 2] << 8) | f[i + 3];
                string type = System.Text.Encoding.ASCII.GetString(f, i + 4, 4);
                if (type == "IHDR")
                {
                    Width = (f[i + 8] << 24) | (f[i + 9] << 16) | (f[i + 10] << 8) | f[i + 11];
                    Height = (f[i + 12] << 24) | (f[i + 13] << 16) | (f[i + 14] << 8) | f[i + 15];
                    Channels = new[] { 1, 0, 3, 0, 2, 0, 4 }[f[i + 17]];
                }
                if (type == "IDAT")
                    idat.Write(f, i + 8, len);
                i += len + 12;
            }
            var raw = new MemoryStream();
            idat.Position = 0;
            new ZLibStream(idat, CompressionMode.Decompress).CopyTo(raw);
            byte[] r = raw.ToArray();
            // The engine writes every row unfiltered (filter byte 0).
            int stride = Width * Channels;
            Pixels = new byte[stride * Height];
            for (int y = 0; y < Height; y++)
            {
                if (r[y * (stride + 1)] != 0)
                    throw new InvalidDataException("filtered PNG row");
                Array.Copy(r, y * (stride + 1) + 1, Pixels, y * stride, stride);
            }
        }

        public byte[] At(int x, int y) => Pixels.AsSpan((y * Width + x) * Channels, Channels).ToArray();
    }
}
