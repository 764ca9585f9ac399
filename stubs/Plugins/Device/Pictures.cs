// Part of the device stand-ins: the pictures they hand the app (the camera's blank placeholder photo, the
// signature pad's drawing), encoded as real PNG or JPEG files.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace AlnoVio.Stubs
{
    public static class Pictures
    {
        // An 8x8 mid-grey baseline JPEG: one component, flat quantisation, one-code Huffman tables, and a
        // single block whose DC difference and AC run are both zero.
        private static readonly byte[] GreyJpeg = BuildGreyJpeg();

        /// <summary>Writes a blank placeholder photo to path: JPEG for .jpg/.jpeg names, PNG otherwise.</summary>
        public static void WritePlaceholder(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".jpg" || ext == ".jpeg")
            {
                File.WriteAllBytes(path, GreyJpeg);
                return;
            }
            var rgba = new byte[8 * 8 * 4];
            for (var i = 0; i < rgba.Length; i++) rgba[i] = (byte)(i % 4 == 3 ? 255 : 128);
            File.WriteAllBytes(path, Png(8, 8, rgba));
        }

        /// <summary>Encodes 8-bit RGBA pixels (rows top to bottom) as a PNG file.</summary>
        public static byte[] Png(int width, int height, byte[] rgba)
        {
            var raw = new MemoryStream();
            for (var y = 0; y < height; y++)
            {
                raw.WriteByte(0); // filter: none
                raw.Write(rgba, y * width * 4, width * 4);
            }
            var data = raw.ToArray();
            var z = new MemoryStream();
            z.WriteByte(0x78);
            z.WriteByte(0x9C);
            using (var deflate = new DeflateStream(z, CompressionLevel.Optimal, true))
            {
                deflate.Write(data, 0, data.Length);
            }
            WriteUInt32(z, Adler32(data));

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var header = new MemoryStream();
            WriteUInt32(header, (uint)width);
            WriteUInt32(header, (uint)height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5); // 8 bits, RGBA, deflate, no filter, no interlace
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", z.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            WriteUInt32(s, (uint)data.Length);
            var typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            s.Write(typeAndData, 0, typeAndData.Length);
            WriteUInt32(s, Crc32(typeAndData));
        }

        private static void WriteUInt32(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24));
            s.WriteByte((byte)(v >> 16));
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (var d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }

        private static byte[] BuildGreyJpeg()
        {
            var s = new MemoryStream();
            void Put(params byte[] bytes) => s.Write(bytes, 0, bytes.Length);
            Put(0xFF, 0xD8);                                                                   // SOI
            Put(0xFF, 0xE0, 0, 16, 0x4A, 0x46, 0x49, 0x46, 0, 1, 1, 0, 0, 1, 0, 1, 0, 0);       // APP0 JFIF
            Put(0xFF, 0xDB, 0, 67, 0); for (var i = 0; i < 64; i++) Put(1);                    // DQT: all 1
            Put(0xFF, 0xC0, 0, 11, 8, 0, 8, 0, 8, 1, 1, 0x11, 0);                              // SOF0 8x8, 1 component
            foreach (var tableClass in new byte[] { 0x00, 0x10 })                               // DHT DC and AC:
            {                                                                                  // one 1-bit code for symbol 0
                Put(0xFF, 0xC4, 0, 20, tableClass, 1); for (var i = 0; i < 15; i++) Put(0); Put(0);
            }
            Put(0xFF, 0xDA, 0, 8, 1, 1, 0, 0, 63, 0);                                          // SOS
            Put(0x3F);                                                                         // DC diff 0, EOB, 1-padding
            Put(0xFF, 0xD9);                                                                   // EOI
            return s.ToArray();
        }
    }
}
