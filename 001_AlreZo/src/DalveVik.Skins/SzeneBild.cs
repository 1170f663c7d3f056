/*
 * Renders a scene document at a given time into an RGB8 buffer, optionally PNG-encoded, and keeps
 * three caches behind one lock: decoded images keyed by file stamp, scaled backgrounds keyed by
 * stamp and output size, and finished frames of still scenes. Rgb validates the input, maps the
 * time through the document's time course, then filters and sorts the visible layers. It then
 * either returns a cached still frame or starts from a copy of the scaled background, draws each
 * layer as a mesh or a flat quad, and draws particles last. The Letzte* properties describe the
 * most recent render, and the cache counters and CacheLeeren read or reset all three caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalveVik.Skins
{
    /// <summary>Ein entpacktes Szenenbild, Px ist RGBA zeilenweise von oben.</summary>
    public sealed class SzeneBildQuelle
    {
        /// <summary>
        /// Px holds W*H*4 bytes, and every reader here indexes it as (y*W+x)*4 with alpha at offset
        /// 3.
        /// </summary>
        public int W, H;
        public byte[] Px;
    }

    /// <summary>
    /// Zeichnet ein Szenendokument zu einer Uhrzeit in RGB8 (r-g-b, Zeilen von oben).
    /// Die Uhr wird mit dem Zeitlauf abgebildet; Hintergrund füllt die Ausgabe, dann die
    /// sichtbaren Ebenen nach Reihenfolge (spätere oben), dann die Partikel.
    /// Ausgabe w x h zur Komposition ZielBreite x ZielHoehe: sx = w/ZielBreite, sy = h/ZielHoehe.
    /// </summary>
    public static class SzeneBild
    {
        /// <summary>
        /// Guards all three caches and the Letzte* properties; Quelle and Hintergrund touch the
        /// caches without locking, so they are only called from Rgb while this lock is held.
        /// </summary>
        static readonly object Tor = new object();
        /// <summary>
        /// Decoded images keyed by Quelle's stamp, so a file rewritten with a new length or write
        /// time is decoded again; within this class only CacheLeeren empties it.
        /// </summary>
        static readonly Dictionary<string, SzeneBildQuelle> quellen = new Dictionary<string, SzeneBildQuelle>();
        /// <summary>
        /// Scaled backgrounds keyed by stamp plus output size, emptied entirely once it holds four
        /// entries; entries are handed out uncloned, so callers must copy before drawing.
        /// </summary>
        static readonly Dictionary<string, byte[]> gruende = new Dictionary<string, byte[]>();
        /// <summary>
        /// Finished frames of still scenes, emptied entirely once it holds eight entries; frames go
        /// in and come out as clones, so callers cannot alter the cached copy.
        /// </summary>
        static readonly Dictionary<string, byte[]> statik = new Dictionary<string, byte[]>();

        /// <summary>
        /// A render that fails before the cache lookup leaves the previous value in place.
        /// </summary>
        public static bool LetzterStatikTreffer { get; private set; }
        public static bool LetzterHintergrundTreffer { get; private set; }
        public static string LetzteAbtastung { get; private set; }
        /// <summary>
        /// Written in the finally block, so renders that fail inside the lock are timed too, while
        /// early validation failures leave the previous value.
        /// </summary>
        public static long LetzteDauerMs { get; private set; }

        public static int CacheZahl { get { lock (Tor) return quellen.Count + gruende.Count + statik.Count; } }
        public static long CacheBytes
        {
            get { lock (Tor) return quellen.Values.Sum(q => (long)q.Px.Length) + gruende.Values.Sum(b => (long)b.Length) + statik.Values.Sum(b => (long)b.Length); }
        }

        public static void CacheLeeren()
        {
            lock (Tor) { quellen.Clear(); gruende.Clear(); statik.Clear(); }
        }

        /// <summary>
        /// Renders at the composition's own size, so sx and sy are both 1; a null document still
        /// reaches the validation in the main overload.
        /// </summary>
        public static byte[] Rgb(SzeneDokument d, int zeit, int maus, out string fehler)
        {
            return Rgb(d, zeit, maus, d == null ? 0 : d.ZielBreite, d == null ? 0 : d.ZielHoehe, out fehler);
        }

        /// <summary>
        /// The raw frame comes back through rgb as well; both results are null when rendering
        /// fails.
        /// </summary>
        public static byte[] Png(SzeneDokument d, int zeit, int maus, int w, int h, out byte[] rgb, out string fehler)
        {
            rgb = Rgb(d, zeit, maus, w, h, out fehler);
            return rgb == null ? null : SzenePng.Kodieren(rgb, w, h);
        }

        /// <summary>
        /// Returns a fresh array of w*h*3 bytes, or null with fehler set.
        /// </summary>
        public static byte[] Rgb(SzeneDokument d, int zeit, int maus, int w, int h, out string fehler)
        {
            Stopwatch uhr = Stopwatch.StartNew();
            fehler = SzeneDokument.Pruefen(d);
            if (fehler != null) return null;
            if (w < 1 || h < 1) { fehler = "Ausgabegröße ungültig"; return null; }
            // The whole render runs under the lock, so concurrent calls are serialized.
            lock (Tor)
            {
                try
                {
                    // From here on only the mapped time t is used, for layer windows, keyframe
                    // poses and particle positions.
                    int t = SzeneZeit.Abbilden(d.Zeitlauf, zeit, d.DauerMs);
                    // Scale from composition to output pixels, e.g. 400 output pixels for an
                    // 800-wide composition gives sx = 0.5.
                    double sx = (double)w / d.ZielBreite, sy = (double)h / d.ZielHoehe;
                    LetzteAbtastung = "naechster-nachbar";
                    // Only layers whose inclusive window VonMs..BisMs contains t are kept, lowest
                    // Reihenfolge first, so later layers paint over earlier ones.
                    List<SzeneEbene> ebenen = d.Ebenen.Where(e => e.Sichtbar && t >= e.VonMs && t <= e.BisMs).OrderBy(e => e.Reihenfolge).ToList();
                    List<SzenePartikel> partikel = d.Partikel.Where(p => p.Anzahl > 0).ToList();
                    // Statik: ohne Bewegung hängt das Bild nur an Dokument, Bildern, Maß und Maus.
                    bool still = partikel.Count == 0 && !ebenen.Any(SzeneNetz.Animiert);
                    string stempel, schluessel = null;
                    // The background is loaded before the cache lookup because its stamp is part
                    // of the still key.
                    SzeneBildQuelle grund = Quelle(d.Hintergrund, out stempel, out fehler);
                    if (grund == null) return null;
                    if (still)
                    {
                        // The key combines the hash of the document's JSON, the background stamp
                        // and the output size; layer stamps are appended below, so a changed image
                        // file misses even when the document is unchanged.
                        StringBuilder k = new StringBuilder(Sha(Json.Bytes(d))).Append('|').Append(stempel).Append('|').Append(w).Append('x').Append(h);
                        // The mouse only shifts layers with nonzero parallax, so it enters the key
                        // only then and all mouse positions otherwise share one entry.
                        if (ebenen.Any(e => e.Parallax != 0)) k.Append("|maus=").Append(maus);
                        foreach (SzeneEbene e in ebenen)
                        {
                            string s; if (Quelle(e.Asset, out s, out fehler) == null) return null;
                            // The index into the full layer list records which layers passed the
                            // time filter, so different visible sets at different times get
                            // different keys.
                            k.Append('|').Append(d.Ebenen.IndexOf(e)).Append('=').Append(s);
                        }
                        schluessel = k.ToString();
                        byte[] fertig;
                        if (statik.TryGetValue(schluessel, out fertig))
                        {
                            LetzterStatikTreffer = true; LetzterHintergrundTreffer = true;
                            return (byte[])fertig.Clone();
                        }
                    }
                    LetzterStatikTreffer = false;
                    // Cloned because Hintergrund returns the cached array itself; drawing into it
                    // directly would alter the cache.
                    byte[] bild = (byte[])Hintergrund(grund, stempel, w, h).Clone();
                    foreach (SzeneEbene e in ebenen)
                    {
                        string s; SzeneBildQuelle q = Quelle(e.Asset, out s, out fehler);
                        if (q == null) return null;
                        // Layers with Netz go to SzeneNetz; the others are flat quads posed by
                        // SzeneZeit.Bei, with mouse times parallax as horizontal offset.
                        if (e.Netz != null) SzeneNetz.Zeichnen(bild, w, h, q, e, t, sx, sy, e.Spiegeln, d.ZielBreite, maus, e.Parallax);
                        else Flaeche(bild, w, h, q, SzeneZeit.Bei(e, t), maus * e.Parallax, e.Spiegeln, d.ZielBreite, sx, sy);
                    }
                    // Partikel fallen mit Tempo Pixel je Sekunde, gleich verteilt über die Breite, Start in acht Reihen versetzt.
                    foreach (SzenePartikel p in partikel)
                    {
                        string s; SzeneBildQuelle q = Quelle(p.Asset, out s, out fehler);
                        if (q == null) return null;
                        // Each particle travels a loop of ZielHoehe plus image height, so it
                        // enters fully above the top edge and leaves fully below.
                        int bahn = d.ZielHoehe + q.H;
                        for (int i = 0; i < p.Anzahl; i++)
                        {
                            // Columns sit at the centres of Anzahl equal slices, e.g. width 800
                            // and four particles give x = 100, 300, 500, 700.
                            int px = d.ZielBreite * (2 * i + 1) / (2 * p.Anzahl);
                            // The start phase is bahn*k/8 with k = (5i+3) mod 8, giving 3, 0, 5, 2
                            // for i = 0..3. Example: ZielHoehe 600, image height 40, bahn 640, i =
                            // 0, Tempo 40, t = 1000 gives (240 + 40) mod 640 - 40 = 240.
                            int py = (int)((bahn * (long)((i * 5 + 3) % 8) / 8 + (long)p.Tempo * t / 1000) % bahn) - q.H;
                            Flaeche(bild, w, h, q, new SzeneZeit.Pose { X = px, Y = py, Skala = 1, Deckkraft = 1 }, 0, false, d.ZielBreite, sx, sy);
                        }
                    }
                    // schluessel is only set for still scenes, so animated frames are never
                    // stored.
                    if (schluessel != null)
                    {
                        // The frame cache is emptied wholesale instead of evicting a single entry.
                        if (statik.Count >= 8) statik.Clear();
                        statik[schluessel] = (byte[])bild.Clone();
                    }
                    fehler = null;
                    return bild;
                }
                finally { LetzteDauerMs = uhr.ElapsedMilliseconds; }
            }
        }

        /// <summary>
        /// Lowercase hex SHA-256 of 64 characters; null input gives null.
        /// </summary>
        public static string Sha(byte[] daten)
        {
            if (daten == null) return null;
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(daten)).Replace("-", "").ToLowerInvariant();
        }

        public static int Zaehlen(byte[] rgb, byte r, byte g, byte b)
        {
            int n = 0;
            // Counts pixels that exactly match the RGB triple, stepping by three; a trailing
            // incomplete pixel is ignored and null counts as zero.
            if (rgb != null) for (int i = 0; i + 2 < rgb.Length; i += 3) if (rgb[i] == r && rgb[i + 1] == g && rgb[i + 2] == b) n++;
            return n;
        }

        // Entpackt ein Szenenbild mit den eigenen Dekodern; der Stempel hält Name, Länge und Schreibzeit.
        static SzeneBildQuelle Quelle(string name, out string stempel, out string fehler)
        {
            stempel = null; fehler = null;
            FileInfo info = new FileInfo(Path.Combine(SzeneSpeicher.Ordner, name));
            // A missing file yields null, with the name in fehler and stempel left null.
            if (!info.Exists) { fehler = "Asset fehlt: " + name; return null; }
            // The stamp is name:length:UTC write ticks; it keys quellen and, through the callers,
            // the other two caches.
            stempel = name + ":" + info.Length + ":" + info.LastWriteTimeUtc.Ticks;
            SzeneBildQuelle q;
            if (quellen.TryGetValue(stempel, out q)) return q;
            byte[] daten = File.ReadAllBytes(info.FullName);
            int bw, bh; byte[] px;
            // Data starting with the JPEG start marker FF D8 goes to the JPEG decoder; everything
            // else is tried as PNG.
            if (daten.Length > 1 && daten[0] == 0xFF && daten[1] == 0xD8) px = SzeneJpeg.Rgba(daten, out bw, out bh, out fehler);
            else px = SzenePng.Lesen(daten, out bw, out bh, out fehler);
            // The decoder's message gets the asset name as prefix; a null result without a message
            // gets a generic one.
            if (px == null) { fehler = name + ": " + (fehler ?? "Bild nicht lesbar"); return null; }
            q = new SzeneBildQuelle { W = bw, H = bh, Px = px };
            quellen[stempel] = q;
            return q;
        }

        // Hintergrund auf die Ausgabe gezogen, jede Zelle nimmt das Quellpixel unter ihrer Mitte.
        static byte[] Hintergrund(SzeneBildQuelle q, string stempel, int w, int h)
        {
            string schluessel = stempel + "|" + w + "x" + h;
            byte[] bild;
            // The hit flag is set here so Rgb's callers can tell whether the scaling was reused.
            LetzterHintergrundTreffer = gruende.TryGetValue(schluessel, out bild);
            if (LetzterHintergrundTreffer) return bild;
            bild = new byte[w * h * 3];
            for (int y = 0; y < h; y++)
            {
                // Source row under the centre of output row y, clamped to the last row; e.g.
                // source height 8 and output height 600 map y = 0 to row 0 and y = 599 to row 7.
                int qy = Math.Min(q.H - 1, (int)((y + 0.5) * q.H / h));
                for (int x = 0; x < w; x++)
                {
                    int qi = (qy * q.W + Math.Min(q.W - 1, (int)((x + 0.5) * q.W / w))) * 4, i = (y * w + x) * 3;
                    // Background alpha is dropped, so the frame starts fully opaque.
                    bild[i] = q.Px[qi]; bild[i + 1] = q.Px[qi + 1]; bild[i + 2] = q.Px[qi + 2];
                }
            }
            if (gruende.Count >= 4) gruende.Clear();
            gruende[schluessel] = bild;
            return bild;
        }

        // Ebene ohne Netz: Skala, dann Drehung um den Ursprung; der gedrehte Kasten beginnt wieder
        // an der Pose (Viertel exakt: 90 ist (h-1-y,x), 270 ist (y,w-1-x)). Spiegel wie im Netz:
        // x = ZielBreite - (PoseX + Maus*Parallaxe + LokalX). Alpha wie SzeneNetz.Regel.
        static void Flaeche(byte[] ziel, int bw, int bh, SzeneBildQuelle q, SzeneZeit.Pose p, double versatz, bool spiegeln, int komposition, double sx, double sy)
        {
            // Opacity becomes 0..255 with halves rounded up, e.g. 0.5 gives 128; fully transparent
            // poses draw nothing.
            int dk = (int)Math.Round(p.Deckkraft * 255.0, MidpointRounding.AwayFromZero);
            if (dk <= 0) return;
            if (dk > 255) dk = 255;
            double rad = p.Drehung * Math.PI / 180.0, c = Math.Cos(rad), s = Math.Sin(rad);
            double qw = q.W * p.Skala, qh = q.H * p.Skala;
            // Corners of the scaled image rotated about its origin; their extent is the
            // axis-aligned box the rotated image occupies.
            double[] ex = { 0, qw * c, -qh * s, qw * c - qh * s }, ey = { 0, qw * s, qh * c, qw * s + qh * c };
            double minX = ex.Min(), minY = ey.Min(), breite = ex.Max() - minX, hoehe = ey.Max() - minY;
            double ox = p.X + versatz, oy = p.Y;
            // minX and minY later shift the box so its top-left lies at the pose; when mirrored,
            // the box is reflected across the composition width.
            double x0 = spiegeln ? komposition - ox - breite : ox;
            // Output pixel range covering the box, widened by floor and ceiling and clipped to the
            // output.
            int ax = Math.Max(0, (int)Math.Floor(x0 * sx)), bx = Math.Min(bw - 1, (int)Math.Ceiling((x0 + breite) * sx));
            int ay = Math.Max(0, (int)Math.Floor(oy * sy)), by = Math.Min(bh - 1, (int)Math.Ceiling((oy + hoehe) * sy));
            for (int y = ay; y <= by; y++)
            {
                // Each output pixel centre is mapped back to composition coordinates and then into
                // box-local coordinates.
                double ly = (y + 0.5) / sy - oy + minY;
                for (int x = ax; x <= bx; x++)
                {
                    double kx = (x + 0.5) / sx;
                    double lx = (spiegeln ? komposition - kx - ox : kx - ox) + minX;
                    // Inverse rotation and scaling give the source texel; samples outside the
                    // image are skipped, leaving the box corners untouched.
                    double u = (lx * c + ly * s) / p.Skala, v = (ly * c - lx * s) / p.Skala;
                    if (u < 0 || v < 0 || u >= q.W || v >= q.H) continue;
                    int qi = ((int)v * q.W + (int)u) * 4, zi = (y * bw + x) * 3;
                    // Texel alpha times opacity: full alpha copies, zero skips, anything between
                    // blends in integers, e.g. a = 128 with source 255 over 0 gives 128.
                    int a = q.Px[qi + 3] * dk / 255;
                    if (a >= 255) { ziel[zi] = q.Px[qi]; ziel[zi + 1] = q.Px[qi + 1]; ziel[zi + 2] = q.Px[qi + 2]; continue; }
                    if (a <= 0) continue;
                    ziel[zi] = (byte)((q.Px[qi] * a + ziel[zi] * (255 - a)) / 255);
                    ziel[zi + 1] = (byte)((q.Px[qi + 1] * a + ziel[zi + 1] * (255 - a)) / 255);
                    ziel[zi + 2] = (byte)((q.Px[qi + 2] * a + ziel[zi + 2] * (255 - a)) / 255);
                }
            }
        }
    }
}
