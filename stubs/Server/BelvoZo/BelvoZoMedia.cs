// Stand-in for the BelvoZo marketplace's media files (its CDN): each listing's still, a small valid PNG
// (4×4, one colour picked from the slug, so different listings look different), and, for listings with a
// clip, a few bytes served as video/mp4 (an MP4 `ftyp` header and nothing playable).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Eltedor.Server.BelvoZo
{
    internal static class BelvoZoMedia
    {
        public const int ImageSize = 4;

        /// <summary>A 4×4 RGB PNG of one colour taken from the slug.</summary>
        public static byte[] Png(string slug)
        {
            uint hash = 2166136261;
            foreach (char c in slug ?? "") hash = (hash ^ c) * 16777619;
            byte r = (byte)(hash >> 16), g = (byte)(hash >> 8), b = (byte)hash;

            var raw = new MemoryStream();
            for (int y = 0; y < ImageSize; y++)
            {
                raw.WriteByte(0); // filter: none
                for (int x = 0; x < ImageSize; x++) { raw.WriteByte(r); raw.WriteByte(g); raw.WriteByte(b); }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true)) raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BigEndian(header, 0, ImageSize);
            BigEndian(header, 4, ImageSize);
            header[8] = 8;  // bits per channel
            header[9] = 2;  // colour type: RGB
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>An MP4 file's opening `ftyp` box and a `free` box holding <paramref name="note"/> (empty by
        /// default): enough to be taken for MP4, not to play.</summary>
        public static byte[] Mp4(string note = "")
        {
            var text = Encoding.UTF8.GetBytes(note);
            var mp4 = new MemoryStream();
            var box = new byte[4];
            BigEndian(box, 0, 24); mp4.Write(box); mp4.Write(Encoding.ASCII.GetBytes("ftypisom"));
            BigEndian(box, 0, 0x200); mp4.Write(box); mp4.Write(Encoding.ASCII.GetBytes("isommp41"));
            BigEndian(box, 0, (uint)(8 + text.Length)); mp4.Write(box); mp4.Write(Encoding.ASCII.GetBytes("free")); mp4.Write(text);
            return mp4.ToArray();
        }

        static void Chunk(Stream png, string type, byte[] data)
        {
            var length = new byte[4];
            BigEndian(length, 0, (uint)data.Length);
            png.Write(length);
            var typeBytes = Encoding.ASCII.GetBytes(type);
            png.Write(typeBytes);
            png.Write(data);
            uint crc = Crc32(Crc32(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
            var crcBytes = new byte[4];
            BigEndian(crcBytes, 0, crc);
            png.Write(crcBytes);
        }

        static void BigEndian(byte[] into, int at, uint value)
        {
            into[at] = (byte)(value >> 24);
            into[at + 1] = (byte)(value >> 16);
            into[at + 2] = (byte)(value >> 8);
            into[at + 3] = (byte)value;
        }

        static uint Crc32(uint crc, byte[] data)
        {
            foreach (byte d in data)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }
    }
}
