using System;
using System.IO;
using System.IO.Compression;

namespace PdfStructureNET.Tests
{
    /// <summary>Reads an 8-bit PNG written by the engine: its size, channels, chunks and pixels.</summary>
    class Png
    {
        public int Width, Height, Channels;
        public byte[] Pixels;
        public string Chunks = "";

        public Png(string path)
        {
            byte[] f = File.ReadAllBytes(path);
            var idat = new MemoryStream();
            for (int i = 8; i < f.Length; )
            {
                int len = (f[i] << 24) | (f[i + 1] << 16) | (f[i + 2] << 8) | f[i + 3];
                string type = System.Text.Encoding.ASCII.GetString(f, i + 4, 4);
                Chunks += type + " ";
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
            int stride = Width * Channels, n = Channels;
            Pixels = new byte[stride * Height];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < stride; x++)
                {
                    int a = x >= n ? Pixels[y * stride + x - n] : 0, b = y > 0 ? Pixels[(y - 1) * stride + x] : 0;
                    int c = x >= n && y > 0 ? Pixels[(y - 1) * stride + x - n] : 0, p = a + b - c;
                    int pred = new[] { 0, a, b, (a + b) / 2,
                        Math.Abs(p - a) <= Math.Abs(p - b) && Math.Abs(p - a) <= Math.Abs(p - c) ? a : Math.Abs(p - b) <= Math.Abs(p - c) ? b : c }[r[y * (stride + 1)]];
                    Pixels[y * stride + x] = (byte)(r[y * (stride + 1) + 1 + x] + pred);
                }
        }

        public byte[] At(int x, int y) => Pixels.AsSpan((y * Width + x) * Channels, Channels).ToArray();
    }
}
