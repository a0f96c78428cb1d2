// Stand-in for SignaturePad.Forms, the touch pad a driver signs on. A touch screen is a device:
// the pad stays blank until the host hands it strokes (the `sign` command); the image it then
// returns is a small PNG drawn from those strokes. Called members only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    /// <summary>
    /// Keeps the strokes that AddStroke hands in and, when an image is asked for, draws each stroke
    /// as straight segments into a grayscale pixel grid, which Png encodes by hand, writing out
    /// zlib's Adler-32 and PNG's CRC-32 checksums in code.
    /// </summary>
    public enum SignatureImageFormat { Png, Jpeg }

    public class SignaturePadView : ContentView
    {
        readonly List<Point[]> _strokes = new List<Point[]>();

        public string CaptionText { get; set; }
        public double CaptionFontSize { get; set; }
        public string ClearText { get; set; }
        public Color StrokeColor { get; set; }

        public bool IsBlank => _strokes.Count == 0;

        /// <summary>The host's touch screen: one stroke through the given points.</summary>
        public void AddStroke(IEnumerable<Point> points) => _strokes.Add(points.ToArray());

        /// <summary>
        /// Unlike SignaturePad.Forms, which encodes a JPEG when Jpeg is asked for and draws in the
        /// stroke colour, this stub always returns a PNG, ignores format, and reduces both colours
        /// to gray levels.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor, Color fillColor, bool shouldCrop = true, bool keepAspectRatio = true)
        {
            if (IsBlank)
                return Task.FromResult<Stream>(null);
            var points = _strokes.SelectMany(s => s).ToList();
            int x0 = shouldCrop ? (int)points.Min(p => p.X) : 0, y0 = shouldCrop ? (int)points.Min(p => p.Y) : 0;
            int width = (int)points.Max(p => p.X) - x0 + 1, height = (int)points.Max(p => p.Y) - y0 + 1;
            byte ink = Gray(strokeColor), paper = Gray(fillColor);
            var pixels = new byte[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y, x] = paper;
            foreach (var stroke in _strokes)
                for (int i = 0; i < stroke.Length; i++)
                {
                    var a = stroke[Math.Max(0, i - 1)];
                    var b = stroke[i];
                    int steps = (int)Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)) + 1;
                    for (int s = 0; s <= steps; s++)
                        pixels[(int)(a.Y + (b.Y - a.Y) * s / steps) - y0, (int)(a.X + (b.X - a.X) * s / steps) - x0] = ink;
                }
            return Task.FromResult<Stream>(new MemoryStream(Png(pixels)));
        }

        static byte Gray(Color c) => (byte)(255 * (0.299 * c.R + 0.587 * c.G + 0.114 * c.B));

        /// <summary>An 8-bit grayscale PNG of the pixels.</summary>
        static byte[] Png(byte[,] pixels)
        {
            int height = pixels.GetLength(0), width = pixels.GetLength(1);
            var raw = new MemoryStream();
            for (int y = 0; y < height; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                    raw.WriteByte(pixels[y, x]);
            }
            var data = raw.ToArray();
            var idat = new MemoryStream();
            idat.WriteByte(0x78);
            idat.WriteByte(0x01);
            using (var deflate = new DeflateStream(idat, CompressionLevel.Optimal, true))
                deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            WriteUInt(idat, (b << 16) | a);

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteUInt(header, (uint)width);
            WriteUInt(header, (uint)height);
            header.Write(new byte[] { 8, 0, 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", header.ToArray());
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            WriteUInt(png, (uint)data.Length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var d in body)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            WriteUInt(png, crc ^ 0xFFFFFFFF);
        }

        static void WriteUInt(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }
    }
}
