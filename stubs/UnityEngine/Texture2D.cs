// Stands in for the Unity engine's UnityEngine.Texture2D: it holds its pixels in memory and writes them
// out as PNG. There is no screen to read from and no graphics card to upload to.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Texture2D : Texture
    {
        // Pixels start out clear, rows bottom first as in the engine.
        private static readonly byte[] pngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] crcTable;

        private Color[] m_Pixels;

        // A blank 64 x 64 texture, as art that is not shipped.
        internal Texture2D() : this(64, 64)
        {
        }

        public Texture2D(int width, int height)
        {
            if (width < 0 || height < 0) {
                throw new ArgumentException("Failed to create texture because of invalid parameters.");
            }
            SetSize(width, height);
        }

        private void SetSize(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color[width * height];
        }

        // The size changes and the old pixels are dropped, as in the engine.
        public bool Resize(int width, int height)
        {
            SetSize(Math.Max(0, width), Math.Max(0, height));
            return true;
        }

        // Copies from the screen, which is never drawn here: the area read comes out black.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            int w = (int)source.width, h = (int)source.height;
            for (int y = Math.Max(0, destY); y < Math.Min(m_Height, destY + h); y++) {
                for (int x = Math.Max(0, destX); x < Math.Min(m_Width, destX + w); x++) {
                    m_Pixels[y * m_Width + x] = Color.black;
                }
            }
        }

        // Uploads to the graphics card in the engine; here the pixels already are where they are used.
        public void Apply()
        {
        }

        // Takes the size of a PNG image. Its pixels are not decoded (nothing is ever drawn): the texture
        // comes out blank at that size.
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) {
                return false;
            }
            for (int i = 0; i < pngSignature.Length; i++) {
                if (data[i] != pngSignature[i]) {
                    return false;
                }
            }
            SetSize(ReadInt(data, 16), ReadInt(data, 20));
            return true;
        }

        // An 8-bit RGBA PNG of the pixels, rows top first.
        public byte[] EncodeToPNG()
        {
            byte[] raw = new byte[(m_Width * 4 + 1) * m_Height];
            int n = 0;
            for (int y = m_Height - 1; y >= 0; y--) {
                raw[n++] = 0;
                for (int x = 0; x < m_Width; x++) {
                    Color c = m_Pixels[y * m_Width + x];
                    raw[n++] = ToByte(c.r);
                    raw[n++] = ToByte(c.g);
                    raw[n++] = ToByte(c.b);
                    raw[n++] = ToByte(c.a);
                }
            }
            MemoryStream zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            using (DeflateStream deflate = new DeflateStream(zlib, CompressionLevel.Optimal, true)) {
                deflate.Write(raw, 0, raw.Length);
            }
            WriteInt(zlib, Adler32(raw));

            MemoryStream png = new MemoryStream();
            png.Write(pngSignature, 0, pngSignature.Length);
            MemoryStream header = new MemoryStream();
            WriteInt(header, (uint)m_Width);
            WriteInt(header, (uint)m_Height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte ToByte(float value)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
        }

        private static int ReadInt(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        private static void WriteInt(Stream stream, uint value)
        {
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            WriteInt(stream, (uint)data.Length);
            stream.Write(typeBytes, 0, 4);
            stream.Write(data, 0, data.Length);
            uint crc = 0xFFFFFFFF;
            crc = Crc(crc, typeBytes);
            crc = Crc(crc, data);
            WriteInt(stream, crc ^ 0xFFFFFFFF);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            if (crcTable == null) {
                crcTable = new uint[256];
                for (uint i = 0; i < 256; i++) {
                    uint c = i;
                    for (int k = 0; k < 8; k++) {
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    }
                    crcTable[i] = c;
                }
            }
            foreach (byte b in data) {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }

        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte d in data) {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }
}
