/*
 * Encodes and decodes PNG images in memory. Kodieren and KodierenRgba write 8-bit RGB or RGBA with
 * filter 0 on every row, one IDAT chunk compressed by Zlib, and a CRC-32 after each chunk written
 * by Chunk. Lesen walks the chunks, joins the IDAT data, strips the zlib framing, inflates it,
 * reverses the row filters, and returns four bytes per pixel. CrcTabelle is built once and shared
 * by every chunk write.
 */
using System;
using System.IO;

namespace DalveVik.Skins
{
    public static class SzenePng
    {
        static readonly uint[] CrcTabelle = CrcBauen();

        /// <summary>
        /// Fills w*h*3 bytes before encoding, so w=2 and h=2 gives 12 bytes.
        /// </summary>
        public static byte[] Fläche(int w, int h, byte r, byte g, byte b)
        {
            byte[] rgb = new byte[w * h * 3];
            for (int i = 0; i < rgb.Length; i += 3) { rgb[i] = r; rgb[i + 1] = g; rgb[i + 2] = b; }
            return Kodieren(rgb, w, h);
        }

        /// <summary>
        /// rgb must hold w*h*3 bytes in row order. Each row gains a leading filter byte, so w=2 and
        /// h=1 gives zeile 6 and a raw buffer of 7 bytes.
        /// </summary>
        public static byte[] Kodieren(byte[] rgb, int w, int h)
        {
            int zeile = w * 3;
            byte[] raw = new byte[h * (zeile + 1)];
            for (int y = 0; y < h; y++)
            {
                raw[y * (zeile + 1)] = 0; // Filter 0
                Buffer.BlockCopy(rgb, y * zeile, raw, y * (zeile + 1) + 1, zeile);
            }
            byte[] dat = Zlib(raw);
            MemoryStream ms = new MemoryStream();
            byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 }; ms.Write(sig, 0, 8);
            byte[] ihdr = new byte[13];
            Schreib(ihdr, 0, w); Schreib(ihdr, 4, h);
            // IHDR bytes 10 to 12 (compression, filter, interlace) stay zero.
            ihdr[8] = 8; ihdr[9] = 2; // 8 Bit RGB
            Chunk(ms, "IHDR", ihdr);
            Chunk(ms, "IDAT", dat);
            Chunk(ms, "IEND", new byte[0]);
            return ms.ToArray();
        }


        /// <summary>
        /// Handles 8-bit grey, RGB or RGBA PNGs without interlacing. On failure it returns null and
        /// puts a German message in fehler, and w and h may already be set from IHDR.
        /// </summary>
        public static byte[] Lesen(byte[] png, out int w, out int h, out string fehler)
        {
            w = 0; h = 0; fehler = null;
            if (png == null || png.Length < 8) { fehler = "PNG zu kurz"; return null; }
            if (png[0] != 137 || png[1] != 80) { fehler = "Kein PNG"; return null; }
            int o = 8, bd = 0, tp = -1, fu = 0, intr = 1;
            byte[] dat = null;
            using (MemoryStream alles = new MemoryStream())
            {
                // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence
                // the step of 12 + len. Chunks other than IHDR, IDAT and IEND are skipped.
                while (o + 8 <= png.Length)
                {
                    int len = LesInt(png, o);
                    // LesInt gives a negative value when the top bit is set. That case is caught
                    // here together with chunks that run past the end.
                    if (len < 0 || o + 12 + len > png.Length) { fehler = "PNG abgeschnitten"; return null; }
                    string typ = System.Text.Encoding.ASCII.GetString(png, o + 4, 4);
                    if (typ == "IHDR") { w = LesInt(png, o + 8); h = LesInt(png, o + 12); bd = png[o + 16]; tp = png[o + 17]; intr = png[o + 20]; }
                    else if (typ == "IDAT") alles.Write(png, o + 8, len);
                    else if (typ == "IEND") break;
                    o += 12 + len;
                }
                dat = alles.ToArray();
            }
            // Both sides are bounded by SzeneJpeg.MaxKante.
            if (w < 1 || h < 1 || w > SzeneJpeg.MaxKante || h > SzeneJpeg.MaxKante) { fehler = "Bildmaß außerhalb 1 bis 3840"; return null; }
            if (bd != 8 || intr != 0 || (tp != 6 && tp != 2 && tp != 0)) { fehler = "PNG-Art nicht unterstützt"; return null; }
            if (dat == null || dat.Length < 6) { fehler = "PNG ohne Bilddaten"; return null; }
            // Grey has 1 channel, RGB 3 and RGBA 4. bedarf counts the filter byte of each row, so
            // w=10 RGBA gives zeile 40 and 41 bytes per row.
            int kanäle = tp == 6 ? 4 : (tp == 2 ? 3 : 1), zeile = w * kanäle;
            int bedarf = h * (zeile + 1);
            byte[] raw = new byte[bedarf];
            int gelesen = 0;
            try
            {
                // Skips the 2-byte zlib header and the 4-byte Adler-32 trailer, because
                // DeflateStream expects raw deflate data.
                using (MemoryStream sp = new MemoryStream(dat, 2, dat.Length - 6))
                using (System.IO.Compression.DeflateStream z = new System.IO.Compression.DeflateStream(sp, System.IO.Compression.CompressionMode.Decompress))
                {
                    // Read can return fewer bytes than requested, so this loops until the buffer
                    // is full or the stream ends.
                    while (gelesen < bedarf)
                    {
                        int n = z.Read(raw, gelesen, bedarf - gelesen);
                        if (n <= 0) break;
                        gelesen += n;
                    }
                }
            }
            catch { fehler = "PNG nicht entpackbar"; return null; }
            if (gelesen < bedarf) { fehler = "PNG zu wenig Zeilen"; return null; }
            byte[] bild = new byte[h * zeile];
            // Starts as zeros so the first row's Up, Average and Paeth filters see an all-zero row
            // above.
            byte[] vorige = new byte[zeile];
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (zeile + 1)], start = y * (zeile + 1) + 1;
                byte[] akt = new byte[zeile];
                for (int i = 0; i < zeile; i++)
                {
                    // Neighbours are the same channel of the previous pixel, kanäle bytes back,
                    // and count as 0 before the row starts.
                    int links = i >= kanäle ? akt[i - kanäle] : 0;
                    int drüber = vorige[i];
                    int diagonal = i >= kanäle ? vorige[i - kanäle] : 0;
                    int x = raw[start + i];
                    if (filter == 1) x += links;                   // Sub
                    else if (filter == 2) x += drüber;             // Up
                    else if (filter == 3) x += (links + drüber) / 2; // Average
                    else if (filter == 4) x += Paeth(links, drüber, diagonal); // Paeth
                    else if (filter != 0) { fehler = "PNG-Filter unbekannt"; return null; }
                    // The cast wraps modulo 256: Sub with raw 10 and left 250 gives 260, which is
                    // stored as 4.
                    akt[i] = (byte)x;
                }
                Buffer.BlockCopy(akt, 0, bild, y * zeile, zeile);
                vorige = akt;
            }
            // Grey is copied into R, G and B, and missing alpha becomes 255.
            byte[] rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                int s = y * zeile + x * kanäle, d = (y * w + x) * 4;
                if (kanäle == 1) { rgba[d] = rgba[d + 1] = rgba[d + 2] = bild[s]; rgba[d + 3] = 255; }
                else
                {
                    rgba[d] = bild[s];
                    rgba[d + 1] = bild[s + 1];
                    rgba[d + 2] = bild[s + 2];
                    rgba[d + 3] = kanäle == 4 ? bild[s + 3] : (byte)255;
                }
            }
            return rgba;
        }

        /// <summary>
        /// Same layout as Kodieren, but the input holds w*h*4 bytes and the colour type is 6.
        /// </summary>
        public static byte[] KodierenRgba(byte[] rgba, int w, int h)
        {
            int zeile = w * 4; byte[] raw = new byte[h * (zeile + 1)];
            for (int y = 0; y < h; y++) { raw[y * (zeile + 1)] = 0; Buffer.BlockCopy(rgba, y * zeile, raw, y * (zeile + 1) + 1, zeile); }
            MemoryStream ms = new MemoryStream(); byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 }; ms.Write(sig, 0, 8);
            byte[] ihdr = new byte[13]; Schreib(ihdr, 0, w); Schreib(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(ms, "IHDR", ihdr); Chunk(ms, "IDAT", Zlib(raw)); Chunk(ms, "IEND", new byte[0]); return ms.ToArray();
        }

        /// <summary>
        /// Picks whichever of left, above and diagonal is closest to left+above-diagonal, with ties
        /// going to left, then above. Example: a=10, b=20, c=5 gives p=25 and distances 15, 5 and
        /// 20, so the result is 20.
        /// </summary>
        static int Paeth(int a, int b, int c) { int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c); return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c); }

        /// <summary>
        /// Wraps the deflate output in a zlib stream: the 0x78 0x9C header, the data, then a
        /// big-endian Adler-32 of the uncompressed bytes.
        /// </summary>
        static byte[] Zlib(byte[] raw)
        {
            MemoryStream ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            // leaveOpen keeps ms usable. Disposing the stream flushes the last block, so the
            // trailer must come after this using statement.
            using (System.IO.Compression.DeflateStream z = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionLevel.Fastest, true))
                z.Write(raw, 0, raw.Length);
            uint a = 1, b = 0;
            for (int i = 0; i < raw.Length; i++) { a = (a + raw[i]) % 65521; b = (b + a) % 65521; }
            uint pruefung = (b << 16) | a;
            ms.WriteByte((byte)((pruefung >> 24) & 255)); ms.WriteByte((byte)((pruefung >> 16) & 255));
            ms.WriteByte((byte)((pruefung >> 8) & 255)); ms.WriteByte((byte)(pruefung & 255));
            return ms.ToArray();
        }
        /// <summary>
        /// The CRC covers the type and the data but not the length field.
        /// </summary>
        static void Chunk(Stream ms, string typ, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(typ);
            byte[] len = new byte[4]; Schreib(len, 0, data.Length);
            ms.Write(len, 0, 4); ms.Write(t, 0, 4);
            if (data.Length > 0) ms.Write(data, 0, data.Length);
            byte[] tmp = new byte[4 + data.Length];
            Buffer.BlockCopy(t, 0, tmp, 0, 4);
            if (data.Length > 0) Buffer.BlockCopy(data, 0, tmp, 4, data.Length);
            byte[] crc = new byte[4]; Schreib(crc, 0, (int)Crc(tmp));
            ms.Write(crc, 0, 4);
        }
        /// <summary>
        /// Builds the reflected CRC-32 table that PNG uses.
        /// </summary>
        static uint[] CrcBauen()
        {
            uint[] tab = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = ((c & 1) != 0) ? (0xEDB88320u ^ (c >> 1)) : (c >> 1);
                tab[n] = c;
            }
            return tab;
        }
        static uint Crc(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++) c = CrcTabelle[(c ^ data[i]) & 255] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }
        /// <summary>
        /// Writes big-endian, the byte order PNG uses for integers.
        /// </summary>
        static void Schreib(byte[] z, int o, int v) { z[o] = (byte)((v >> 24) & 255); z[o + 1] = (byte)((v >> 16) & 255); z[o + 2] = (byte)((v >> 8) & 255); z[o + 3] = (byte)(v & 255); }
        static int LesInt(byte[] z, int o) { return (z[o] << 24) | (z[o + 1] << 16) | (z[o + 2] << 8) | z[o + 3]; }
    }
}
