/*
 * Decodes baseline sequential Huffman JPEG data into a row-major RGBA byte array with four bytes
 * per pixel and alpha 255. Rgba wraps Lesen, so any exception becomes a null result with an error
 * text. Lesen walks the marker segments and collects quantization tables, Huffman tables built by
 * Bauen, and the frame components. It then hands the first scan to Scan, which strips byte
 * stuffing. Strom reads those bytes as bits, Symbol and Erweitern decode them, and Idct turns each
 * dequantized block into per-component sample planes that are combined into pixels, with Probe
 * resampling subsampled chroma.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
namespace DalveVik.Skins
{
    public static class SzeneJpeg
    {
        /// <summary>
        /// Largest accepted width or height in pixels; Lesen rejects frames outside 1 to this
        /// value.
        /// </summary>
        public const int MaxKante = 3840;
        /// <summary>
        /// On success breite and hoehe hold the image size and fehler is null; on failure the
        /// result is null and fehler holds a message, keeping any text Lesen had already set before
        /// an exception.
        /// </summary>
        public static byte[] Rgba(byte[] daten, out int breite, out int hoehe, out string fehler)
        {
            breite = 0; hoehe = 0; fehler = null;
            try { return Lesen(daten, out breite, out hoehe, out fehler); }
            catch { fehler = fehler ?? "JPEG nicht lesbar"; return null; }
        }
        /// <summary>
        /// Maps the n-th coefficient in JPEG zigzag order to its row-major index in the 8x8 block,
        /// used when placing decoded AC values.
        /// </summary>
        static readonly int[] Zickzack = {
             0, 1, 8,16, 9, 2, 3,10,17,24,32,25,18,11, 4, 5,12,19,26,33,
            40,48,41,34,27,20,13, 6, 7,14,21,28,35,42,49,56,57,50,43,36,
            29,22,15,23,30,37,44,51,58,59,52,45,38,31,39,46,53,60,61,54,
            47,55,62,63 };
        /// <summary>
        /// Cosine factors computed once and shared by every Idct call.
        /// </summary>
        static readonly double[,] Cos = CosBauen();
        /// <summary>
        /// Canonical Huffman lookup: for each code length 1 to 16, Min and Max hold the first and
        /// last code of that length (Max is -1 when there is none), and Zeiger holds the index of
        /// that length's first symbol in Werte; Da marks a defined table.
        /// </summary>
        sealed class Tabelle
        {
            public bool Da;
            public int[] Max = new int[17], Min = new int[17], Zeiger = new int[17];
            public byte[] Werte = new byte[0];
        }
        /// <summary>
        /// One frame component: its id, sampling factors H and V, quantization table index Q, DC
        /// and AC table indices set by the scan header, and Block, its decoded sample plane padded
        /// to whole MCUs.
        /// </summary>
        sealed class Teil
        {
            public int Id, H, V, Q, Dc, Ac;
            public int[] Block;
        }
        static byte[] Lesen(byte[] daten, out int breite, out int hoehe, out string fehler)
        {
            breite = 0; hoehe = 0; fehler = null;
            // The data must start with the 0xFF 0xD8 start-of-image marker.
            if (daten == null || daten.Length < 4 || daten[0] != 0xFF || daten[1] != 0xD8) { fehler = "Kein JPEG"; return null; }
            int[][] quant = new int[4][];
            // DC (class 0) and AC tables, four slots each, pre-filled so that a table that was
            // never defined is caught by its Da flag instead of a null reference.
            Tabelle[] huftGleich = new Tabelle[4], huftWechsel = new Tabelle[4];
            for (int k = 0; k < 4; k++) { huftGleich[k] = new Tabelle(); huftWechsel[k] = new Tabelle(); }
            Teil[] teile = null; int anzahl = 0;
            byte[] scan = null;
            int p = 2;
            while (p + 1 < daten.Length)
            {
                while (p < daten.Length && daten[p] != 0xFF) { fehler = "JPEG-Marke fehlt"; return null; }
                while (p < daten.Length && daten[p] == 0xFF) p++;
                if (p >= daten.Length) break;
                int marke = daten[p++];
                // End-of-image before any scan leaves scan null, which is reported after the loop.
                if (marke == 0xD9) break;
                // Start of scan: assigns DC and AC tables to each listed component, then requires
                // spectral range 0 to 63 and no successive approximation, so only sequential scans
                // pass.
                if (marke == 0xDA)
                {
                    if (p + 2 > daten.Length) { fehler = "JPEG abgeschnitten"; return null; }
                    int laenge = (daten[p] << 8) | daten[p + 1];
                    if (laenge < 8 || p + laenge > daten.Length) { fehler = "JPEG abgeschnitten"; return null; }
                    int zahl = daten[p + 2];
                    if (zahl < 1 || zahl > 3 || teile == null) { fehler = "JPEG-Komponenten ungültig"; return null; }
                    int o = 3;
                    for (int k = 0; k < zahl; k++)
                    {
                        int id = daten[p + o], art = daten[p + o + 1];
                        Teil t = Finde(teile, anzahl, id);
                        if (t == null) { fehler = "JPEG-Komponente fehlt"; return null; }
                        t.Dc = art >> 4; t.Ac = art & 15;
                        o += 2;
                    }
                    byte anfang = daten[p + o]; int ende = daten[p + o + 1], naeherung = daten[p + o + 2];
                    if (anfang != 0 || ende != 63 || naeherung != 0) { fehler = "Progressives JPEG wird nicht gezeichnet"; return null; }
                    // Skips the scan header; the entropy-coded data follows directly, and only
                    // this first scan is decoded before the loop is left.
                    p += laenge;
                    scan = Scan(daten, ref p, out fehler);
                    if (scan == null) return null;
                    break;
                }
                if (p + 2 > daten.Length) { fehler = "JPEG abgeschnitten"; return null; }
                int seg = (daten[p] << 8) | daten[p + 1];
                if (seg < 2 || p + seg > daten.Length) { fehler = "JPEG abgeschnitten"; return null; }
                // Progressive frame types are refused here, and the next check refuses every other
                // frame type except baseline 0xC0.
                if (marke == 0xC2 || marke == 0xC6 || marke == 0xCA || marke == 0xCE) { fehler = "Progressives JPEG wird nicht gezeichnet"; return null; }
                if (marke == 0xC1 || marke == 0xC3 || marke == 0xC5 || marke == 0xC7 || marke == 0xC9 || marke == 0xCB || marke == 0xCD || marke == 0xCF) { fehler = "JPEG-Art wird nicht gezeichnet"; return null; }
                if (marke == 0xC0)
                {
                    // The frame header after the length holds sample precision, height, width and
                    // component count, then three bytes per component.
                    byte tiefe = daten[p + 2];
                    hoehe = (daten[p + 3] << 8) | daten[p + 4];
                    breite = (daten[p + 5] << 8) | daten[p + 6];
                    anzahl = daten[p + 7];
                    if (tiefe != 8) { fehler = "JPEG-Tiefe wird nicht gezeichnet"; return null; }
                    if (breite < 1 || hoehe < 1 || breite > MaxKante || hoehe > MaxKante) { fehler = "Bildmaß außerhalb 1 bis 3840"; return null; }
                    // Only one or three components are allowed, and the segment must be long
                    // enough for every component entry.
                    if ((anzahl != 1 && anzahl != 3) || seg < 8 + anzahl * 3) { fehler = "JPEG-Komponenten ungültig"; return null; }
                    teile = new Teil[anzahl];
                    for (int k = 0; k < anzahl; k++)
                    {
                        int stelle = p + 8 + k * 3;
                        teile[k] = new Teil { Id = daten[stelle], H = daten[stelle + 1] >> 4, V = daten[stelle + 1] & 15, Q = daten[stelle + 2] };
                        // H and V come from the high and low nibble; only factors 1 and 2 and
                        // table indices 0 to 3 are accepted.
                        if (teile[k].H < 1 || teile[k].H > 2 || teile[k].V < 1 || teile[k].V > 2 || teile[k].Q > 3) { fehler = "JPEG-Abtastung wird nicht gezeichnet"; return null; }
                    }
                }
                else if (marke == 0xDB)
                {
                    // A quantization segment may hold several tables; only 8-bit tables (precision
                    // nibble 0) are read, 64 values each, kept in their stored zigzag order.
                    int o = p + 2, ende = p + seg;
                    while (o < ende)
                    {
                        byte kopf = daten[o++]; int nummer = kopf & 15, art = kopf >> 4;
                        if (nummer > 3 || art != 0 || o + 64 > ende) { fehler = "Quantisierungstabelle ungültig"; return null; }
                        quant[nummer] = new int[64];
                        for (int k = 0; k < 64; k++) quant[nummer][k] = daten[o++];
                    }
                }
                else if (marke == 0xC4)
                {
                    int o = p + 2, ende = p + seg;
                    while (o < ende)
                    {
                        // Class nibble 0 selects a DC table and any other value an AC table; one
                        // segment may define several tables.
                        byte kopf = daten[o++]; int nummer = kopf & 15; Tabelle[] ziel = (kopf >> 4) == 0 ? huftGleich : huftWechsel;
                        if (nummer > 3 || o + 16 > ende) { fehler = "Huffman-Tabelle ungültig"; return null; }
                        byte[] bits = new byte[17]; int anzahlWerte = 0;
                        // Code counts for lengths 1 to 16; their sum is the number of symbol bytes
                        // that follow.
                        for (int k = 1; k <= 16; k++) { bits[k] = daten[o++]; anzahlWerte += bits[k]; }
                        if (o + anzahlWerte > ende) { fehler = "Huffman-Tabelle ungültig"; return null; }
                        byte[] werte = new byte[anzahlWerte];
                        for (int k = 0; k < anzahlWerte; k++) werte[k] = daten[o++];
                        ziel[nummer] = Bauen(bits, werte);
                    }
                }
                // seg includes its own two length bytes, so this lands on the next marker.
                p += seg;
            }
            if (scan == null || teile == null) { fehler = "JPEG ohne Bilddaten"; return null; }
            int hStufe = 1, vStufe = 1;
            for (int k = 0; k < anzahl; k++) { if (teile[k].H > hStufe) hStufe = teile[k].H; if (teile[k].V > vStufe) vStufe = teile[k].V; }
            // MCU grid size, rounded up. Example: breite 100 with largest horizontal factor 2
            // gives (100 + 15) / 16 = 7 MCU columns, so a component with H 2 gets a plane 112
            // samples wide and one with H 1 gets 56.
            int spalten = (breite + hStufe * 8 - 1) / (hStufe * 8);
            int reihen = (hoehe + vStufe * 8 - 1) / (vStufe * 8);
            long gesamt = 0;
            for (int k = 0; k < anzahl; k++) { int bw = spalten * teile[k].H * 8, bh = reihen * teile[k].V * 8; gesamt += (long)bw * bh; teile[k].Block = new int[bw * bh]; }
            // Caps the combined size of all padded planes before any decoding starts.
            if (gesamt > 44236800) { fehler = "JPEG überschreitet die Ausgabegrenze"; return null; }
            Strom strom = new Strom(scan);
            int[] wert = new int[64];
            double[] raum = new double[64];
            // One DC predictor per component, starting at zero; each block's DC value is the
            // running sum of decoded differences.
            int[] alt = new int[anzahl];
            for (int reihe = 0; reihe < reihen; reihe++) for (int spalte = 0; spalte < spalten; spalte++)
            {
                for (int k = 0; k < anzahl; k++)
                {
                    Teil t = teile[k];
                    // The tables are checked here because the scan header assigns them only after
                    // the frame and table segments have been read.
                    if (quant[t.Q] == null || !huftGleich[t.Dc].Da || !huftWechsel[t.Ac].Da) { fehler = "JPEG-Tabelle fehlt"; return null; }
                    int breit = spalten * t.H * 8;
                    // Within an MCU a component contributes V rows of H blocks, decoded in that
                    // order from the interleaved stream.
                    for (int v = 0; v < t.V; v++) for (int h = 0; h < t.H; h++)
                    {
                        Array.Clear(wert, 0, 64);
                        int klasse = Symbol(strom, huftGleich[t.Dc]);
                        if (klasse < 0) { fehler = "JPEG abgeschnitten"; return null; }
                        // The DC symbol gives the bit count of the difference, and Erweitern turns
                        // that many raw bits into a signed value.
                        int diff = klasse == 0 ? 0 : Erweitern(strom.Nehmen(klasse), klasse);
                        alt[k] += diff; wert[0] = alt[k] * quant[t.Q][0];
                        int n = 1;
                        while (n < 64)
                        {
                            int kopf = Symbol(strom, huftWechsel[t.Ac]);
                            if (kopf < 0) { fehler = "JPEG abgeschnitten"; return null; }
                            int lauf = kopf >> 4, bits = kopf & 15;
                            // The high nibble of an AC symbol is the zero run and the low nibble
                            // the bit count; 0x00 ends the block with the remaining coefficients
                            // zero, and 0xF0 skips 16 zeros.
                            if (bits == 0) { if (lauf != 15) break; n += 16; continue; }
                            n += lauf; if (n > 63) { fehler = "JPEG-Block ungültig"; return null; }
                            // n is the zigzag position, so the quantizer is indexed by n while the
                            // result is stored at the matching row-major position.
                            wert[Zickzack[n]] = Erweitern(strom.Nehmen(bits), bits) * quant[t.Q][n]; n++;
                        }
                        Idct(wert, raum);
                        int xBasis = (spalte * t.H + h) * 8, yBasis = (reihe * t.V + v) * 8;
                        // Adds the level shift of 128, clamps to 0..255 and writes the 8x8 block
                        // into the component plane at its MCU position.
                        for (int y = 0; y < 8; y++) { int stelle = (yBasis + y) * breit + xBasis; for (int x = 0; x < 8; x++) { int pixelWert = (int)Math.Round(raum[y * 8 + x]) + 128; if (pixelWert < 0) pixelWert = 0; if (pixelWert > 255) pixelWert = 255; t.Block[stelle + x] = pixelWert; } }
                    }
                }
            }
            byte[] ausgabe = new byte[breite * hoehe * 4];
            // Grayscale: the single plane is copied into R, G and B.
            if (anzahl == 1)
            {
                int bw = spalten * teile[0].H * 8;
                for (int y = 0; y < hoehe; y++) for (int x = 0; x < breite; x++) { byte wertb = (byte)teile[0].Block[y * bw + x]; int pos = (y * breite + x) * 4; ausgabe[pos] = ausgabe[pos + 1] = ausgabe[pos + 2] = wertb; ausgabe[pos + 3] = 255; }
                return ausgabe;
            }
            // Plane widths and chroma plane heights; luminance is read at (x, y) directly, while
            // the chroma planes are resampled through Probe.
            int yb = spalten * teile[0].H * 8, cb1 = spalten * teile[1].H * 8, cb2 = spalten * teile[2].H * 8;
            int cv1 = reihen * teile[1].V * 8, cv2 = reihen * teile[2].V * 8;
            for (int y = 0; y < hoehe; y++) for (int x = 0; x < breite; x++)
            {
                int ye = teile[0].Block[y * yb + x];
                int cb = Probe(teile[1].Block, cb1, cv1, x, y, teile[1].H, teile[1].V, hStufe, vStufe);
                int cr = Probe(teile[2].Block, cb2, cv2, x, y, teile[2].H, teile[2].V, hStufe, vStufe);
                // Fixed-point JFIF YCbCr-to-RGB conversion with factors scaled by 256. Example: ye
                // 100 and cr 228 give 100 + (359 * 100 >> 8) = 100 + 140 = 240 for red.
                int rot = ye + ((359 * (cr - 128)) >> 8);
                int gruen = ye - ((88 * (cb - 128) + 183 * (cr - 128)) >> 8);
                int blau = ye + ((454 * (cb - 128)) >> 8);
                if (rot < 0) rot = 0; if (rot > 255) rot = 255;
                if (gruen < 0) gruen = 0; if (gruen > 255) gruen = 255;
                if (blau < 0) blau = 0; if (blau > 255) blau = 255;
                int pos = (y * breite + x) * 4; ausgabe[pos] = (byte)rot; ausgabe[pos + 1] = (byte)gruen; ausgabe[pos + 2] = (byte)blau; ausgabe[pos + 3] = 255;
            }
            return ausgabe;
        }
        /// <summary>
        /// Bilinearly samples a plane with h/hmax by v/vmax resolution at the centre of image pixel
        /// (x, y), clamping neighbours to the plane edges. Example: h 1, hmax 2 and x 3 give fx =
        /// 3.5 / 2 - 0.5 = 1.25, so samples 1 and 2 are mixed 0.75 to 0.25.
        /// </summary>
        static int Probe(int[] ebene, int bw, int bh, int x, int y, int h, int v, int hmax, int vmax)
        {
            double fx = ((x + 0.5) * h) / hmax - 0.5, fy = ((y + 0.5) * v) / vmax - 0.5;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy), x1 = x0 + 1, y1 = y0 + 1;
            double gx = fx - x0, gy = fy - y0;
            if (x0 < 0) x0 = 0; if (y0 < 0) y0 = 0; if (x1 < 0) x1 = 0; if (y1 < 0) y1 = 0;
            if (x0 >= bw) x0 = bw - 1; if (x1 >= bw) x1 = bw - 1; if (y0 >= bh) y0 = bh - 1; if (y1 >= bh) y1 = bh - 1;
            int p = (int)Math.Round(ebene[y0 * bw + x0] * (1 - gx) * (1 - gy) + ebene[y0 * bw + x1] * gx * (1 - gy) + ebene[y1 * bw + x0] * (1 - gx) * gy + ebene[y1 * bw + x1] * gx * gy);
            return p < 0 ? 0 : (p > 255 ? 255 : p);
        }
        /// <summary>
        /// Linear search by component id; returns null when no frame component has that id.
        /// </summary>
        static Teil Finde(Teil[] teile, int n, int id)
        {
            for (int k = 0; k < n; k++) if (teile[k].Id == id) return teile[k];
            return null;
        }
        /// <summary>
        /// Copies entropy-coded bytes from p onward, turning each stuffed 0xFF 0x00 into 0xFF and
        /// skipping extra 0xFF fill bytes. It succeeds only on reaching end-of-image, refuses
        /// restart and other markers, and fails if the data ends first.
        /// </summary>
        static byte[] Scan(byte[] daten, ref int p, out string fehler)
        {
            fehler = null;
            MemoryStream ausgabe = new MemoryStream();
            while (p < daten.Length)
            {
                byte b = daten[p++];
                if (b != 0xFF) { ausgabe.WriteByte(b); continue; }
                if (p >= daten.Length) break;
                byte folge = daten[p++];
                while (folge == 0xFF && p < daten.Length) folge = daten[p++];
                if (folge == 0)
                {
                    ausgabe.WriteByte(0xFF); continue;
                }
                if (folge == 0xD9) return ausgabe.ToArray();
                if (folge >= 0xD0 && folge <= 0xD7)
                {
                    fehler = "JPEG-Neustart wird nicht gezeichnet"; return null;
                }
                fehler = "JPEG-Marke im Bild"; return null;
            }
            fehler = "JPEG ohne Ende";
            return null;
        }
        /// <summary>
        /// Codes of one length are consecutive, and the next length starts at the last code plus
        /// one, shifted left. Example: no 1-bit codes and two 2-bit codes give 00 and 01 for
        /// Werte[0] and Werte[1], and 3-bit codes start at 100.
        /// </summary>
        static Tabelle Bauen(byte[] bits, byte[] werte)
        {
            Tabelle t = new Tabelle { Werte = werte, Da = true };
            int code = 0, zeiger = 0;
            for (int len = 1; len <= 16; len++)
            {
                if (bits[len] == 0) { t.Max[len] = -1; code <<= 1; continue; }
                t.Zeiger[len] = zeiger; t.Min[len] = code;
                zeiger += bits[len]; code += bits[len]; t.Max[len] = code - 1; code <<= 1;
            }
            return t;
        }
        /// <summary>
        /// Reads bits most significant first and returns a symbol as soon as the code so far is not
        /// above the largest code of its length; returns -1 when the bits run out or no code of up
        /// to 16 bits matches.
        /// </summary>
        static int Symbol(Strom strom, Tabelle tabelle)
        {
            int wert = 0;
            for (int bitanzahl = 1; bitanzahl <= 16; bitanzahl++)
            {
                int bit = strom.Bit(); if (bit < 0) return -1;
                wert = (wert << 1) | bit;
                if (tabelle.Max[bitanzahl] >= 0 && wert <= tabelle.Max[bitanzahl]) return tabelle.Werte[tabelle.Zeiger[bitanzahl] + wert - tabelle.Min[bitanzahl]];
            }
            return -1;
        }
        /// <summary>
        /// Turns raw bits into the signed JPEG value, with the lower half mapping to negatives.
        /// Example: bits 3 and wert 2 (below 4) give 2 - 8 + 1 = -5, while wert 6 stays 6.
        /// </summary>
        static int Erweitern(int wert, int bits)
        {
            if (bits <= 0) return 0;
            int groesse = 1 << (bits - 1);
            if (wert < groesse) wert += (-1 << bits) + 1;
            return wert;
        }
        /// <summary>
        /// Direct 2D inverse DCT of a row-major 8x8 block: each output at row basis and column
        /// spalte sums all 64 coefficients times cosine factors, with 1/sqrt(2) for zero
        /// frequencies and an overall 1/4; the caller adds 128 afterwards.
        /// </summary>
        static void Idct(int[] koeff, double[] ziel)
        {
            for (int basis = 0; basis < 8; basis++)
            {
                for (int spalte = 0; spalte < 8; spalte++)
                {
                    double summe = 0;
                    for (int reihe = 0; reihe < 8; reihe++) for (int link = 0; link < 8; link++)
                    {
                        double ml = link == 0 ? 0.7071067811865476 : 1, mr = reihe == 0 ? 0.7071067811865476 : 1;
                        summe += ml * mr * koeff[reihe * 8 + link] * Cos[spalte, link] * Cos[basis, reihe];
                    }
                    ziel[basis * 8 + spalte] = summe / 4;
                }
            }
        }
        static double[,] CosBauen()
        {
            double[,] tabelle = new double[8, 8];
            // Entry [x, k] is cos((2x + 1) k pi / 16), the basis factor for position x and
            // frequency k.
            for (int basis = 0; basis < 8; basis++) for (int k = 0; k < 8; k++) tabelle[basis, k] = Math.Cos(((2 * basis + 1) * k * Math.PI) / 16.0);
            return tabelle;
        }
        /// <summary>
        /// Reads the unstuffed scan bytes as a bit stream, most significant bit first.
        /// </summary>
        sealed class Strom
        {
            readonly byte[] daten; int index, rest, puffer;
            public Strom(byte[] daten) { this.daten = daten; }
            public int Bit()
            {
                // Loads the next byte only when the current one is used up; -1 signals the end of
                // the data.
                if (rest == 0) { if (index >= daten.Length) return -1; puffer = daten[index++]; rest = 8; }
                rest--; return (puffer >> rest) & 1;
            }
            /// <summary>
            /// Reads n bits as an unsigned number, returning 0 if the data ends midway.
            /// </summary>
            public int Nehmen(int n) { int wert = 0; for (int k = 0; k < n; k++) { int bit = Bit(); if (bit < 0) return 0; wert = (wert << 1) | bit; } return wert; }
        }
    }
}
