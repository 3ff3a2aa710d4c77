// Stand-in of the Unity engine (UnityEngine, ImageConversion module): EncodeToPNG writes a real PNG
// (8-bit RGBA or RGB, zlib via System.IO.Compression); LoadImage reads 8-bit PNGs (grey, grey+alpha, RGB,
// RGBA, palette; non-interlaced).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            int w = tex.width, h = tex.height;
            bool alpha = tex.format != TextureFormat.RGB24;
            int bpp = alpha ? 4 : 3;
            Color32[] px = tex.GetPixels32();
            var raw = new byte[(w * bpp + 1) * h];
            int o = 0;
            for (int y = h - 1; y >= 0; y--) // PNG rows run top to bottom; texture rows bottom to top
            {
                raw[o++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            byte[] z;
            using (var ms = new MemoryStream())
            {
                using (var zs = new ZLibStream(ms, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
                z = ms.ToArray();
            }
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            WriteBE(ihdr, 0, (uint)w); WriteBE(ihdr, 4, (uint)h);
            ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z);
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 8) return false;
            try
            {
                // Only PNG data is decoded in this stub, so JPG bytes, which Unity's LoadImage
                // also accepts, make Decode fail on the signature check and return false with the
                // texture left unchanged.
                if (!Decode(data, out int w, out int h, out Color32[] px)) return false;
                tex.LoadPixels(w, h, px);
                tex.Apply(true, markNonReadable);
                return true;
            }
            catch (Exception) { return false; }
        }

        static void WriteBE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static uint ReadBE(byte[] b, int at) => (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]);

        static readonly uint[] s_Crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();
        static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (byte b in type) c = s_Crc[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (byte b in data) c = s_Crc[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4]; WriteBE(len, 0, (uint)data.Length);
            byte[] t = Encoding.ASCII.GetBytes(type);
            s.Write(len); s.Write(t); s.Write(data);
            var crc = new byte[4]; WriteBE(crc, 0, Crc(t, data));
            s.Write(crc);
        }

        static bool Decode(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0; px = null;
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < 8; i++) if (d[i] != sig[i]) return false;
            int pos = 8, depth = 0, ctype = 0, interlace = 0;
            var idat = new MemoryStream();
            byte[] palette = null, trns = null;
            while (pos + 8 <= d.Length)
            {
                int len = (int)ReadBE(d, pos);
                string type = Encoding.ASCII.GetString(d, pos + 4, 4);
                int body = pos + 8;
                if (type == "IHDR") { w = (int)ReadBE(d, body); h = (int)ReadBE(d, body + 4); depth = d[body + 8]; ctype = d[body + 9]; interlace = d[body + 12]; }
                else if (type == "PLTE") palette = d.Skip(body).Take(len).ToArray();
                else if (type == "tRNS") trns = d.Skip(body).Take(len).ToArray();
                else if (type == "IDAT") idat.Write(d, body, len);
                else if (type == "IEND") break;
                pos = body + len + 4;
            }
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
            int channels = ctype switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0) return false;
            byte[] raw;
            using (var zs = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress))
            using (var outp = new MemoryStream()) { zs.CopyTo(outp); raw = outp.ToArray(); }
            int stride = w * channels;
            var cur = new byte[stride];
            var prev = new byte[stride];
            px = new Color32[w * h];
            int rp = 0;
            for (int row = 0; row < h; row++)
            {
                byte filter = raw[rp++];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int x = raw[rp++];
                    cur[i] = (byte)(filter switch
                    {
                        1 => x + a,
                        2 => x + b,
                        3 => x + ((a + b) >> 1),
                        4 => x + Paeth(a, b, c),
                        _ => x
                    });
                }
                int y = h - 1 - row;
                for (int xx = 0; xx < w; xx++)
                {
                    int i = xx * channels;
                    Color32 col = ctype switch
                    {
                        0 => new Color32(cur[i], cur[i], cur[i], 255),
                        4 => new Color32(cur[i], cur[i], cur[i], cur[i + 1]),
                        2 => new Color32(cur[i], cur[i + 1], cur[i + 2], 255),
                        6 => new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]),
                        _ => new Color32(palette[cur[i] * 3], palette[cur[i] * 3 + 1], palette[cur[i] * 3 + 2], trns != null && cur[i] < trns.Length ? trns[cur[i]] : (byte)255)
                    };
                    px[y * w + xx] = col;
                }
                (prev, cur) = (cur, prev);
            }
            return true;
        }
        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
