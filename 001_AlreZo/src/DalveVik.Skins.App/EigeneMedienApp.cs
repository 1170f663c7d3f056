/*
 * Turns a user's own picture into a desktop scene. The file is decoded through WPF into a GDI+
 * bitmap and checked against size limits, then rendered with the chosen display settings onto the
 * virtual screen area, encoded as JPEG and stored as the scene background. Zeigen drives that
 * path, stops any running desktop video, starts the scene host and records the image as active in
 * the media list. Laeuft and Stoppen read and clear the same state together with the scene runner.
 * Errors come back as text, and null means success.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace DalveVik.Skins.App
{
    // Ein eigenes Bild als Desktophintergrund: mit der eigenen Darstellung
    // (Anpassung, Ausrichtung, Zoom, Position, Spiegeln, Tonwerte) auf die
    // Monitorflaeche gerechnet, als JPEG abgelegt und als Szene gezeigt.
    internal static class EigeneMedienApp
    {
        /// <summary>
        /// Scene id that Zeigen, Laeuft and Stoppen use to recognise this scene in the runner.
        /// </summary>
        public const string SzeneId = "eigenes-bild";

        // Bild lesen: hoechstens 16384 Pixel an der laengsten Kante und
        // 120 Mio Pixel insgesamt, Ergebnis als 32bpp ARGB.
        public static Bitmap Lesen(string pfad, out string fehler)
        {
            // Error codes are short tokens: "kein-codec" or an exception type name from here, and
            // "leer" or "zu-gross WxH" from Dekodieren.
            fehler = null;
            try
            {
                return Dekodieren(pfad, out fehler);
            }
            catch (NotSupportedException) { fehler = "kein-codec"; return null; }
            catch (Exception e) { fehler = e.GetType().Name; return null; }
        }

        // Eigene Methode wie Kopf: fehlt WPF (PresentationCore), greift der catch in Lesen.
        private static Bitmap Dekodieren(string pfad, out string fehler)
        {
            fehler = null;
            using (FileStream s = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // OnLoad reads all pixels at once, so the frame stays usable after the stream
                // closes. Only the first frame is used.
                BitmapDecoder dekoder = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                BitmapFrame bild = dekoder.Frames[0];
                if (bild.PixelWidth <= 0 || bild.PixelHeight <= 0) { fehler = "leer"; return null; }
                // The pixel count is multiplied as long, so two large sides cannot overflow int
                // before the limit check.
                if ((long)bild.PixelWidth * bild.PixelHeight > EigeneMedien.BildMaxPixel || Math.Max(bild.PixelWidth, bild.PixelHeight) > EigeneMedien.BildMaxSeite)
                {
                    fehler = "zu-gross " + bild.PixelWidth + "x" + bild.PixelHeight; return null;
                }
                // Bgra32 has the same byte order in memory as GDI+ 32bpp ARGB, so rows copy across
                // without reordering channels.
                FormatConvertedBitmap quelle = new FormatConvertedBitmap(bild, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                int b = quelle.PixelWidth, h = quelle.PixelHeight;
                Bitmap kopie = new Bitmap(b, h, PixelFormat.Format32bppArgb);
                BitmapData daten = kopie.LockBits(new Rectangle(0, 0, b, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // An empty rect copies the whole image. The buffer length is the locked target's
                // stride times its height.
                try { quelle.CopyPixels(System.Windows.Int32Rect.Empty, daten.Scan0, daten.Stride * h, daten.Stride); }
                finally { kopie.UnlockBits(daten); }
                return kopie;
            }
        }

        // Nur die Kopfdaten lesen, ohne Pixel in den Speicher zu holen.
        public static bool Groesse(string pfad, out int w, out int h, out string fehler)
        {
            w = h = 0; fehler = null;
            try
            {
                return Kopf(pfad, out w, out h);
            }
            catch (NotSupportedException) { fehler = "Windows kann dieses Bild nicht lesen (fehlender Codec)."; return false; }
            catch (Exception) { fehler = "Das Bild ist beschädigt oder unvollständig."; return false; }
        }

        // Eigene Methode: fehlt WPF (PresentationCore), scheitert erst ihr Aufruf, und der catch in Groesse greift.
        private static bool Kopf(string pfad, out int w, out int h)
        {
            using (FileStream s = new FileStream(pfad, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // DelayCreation without caching lets the decoder report width and height from the
                // header.
                BitmapDecoder d = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                w = d.Frames[0].PixelWidth; h = d.Frames[0].PixelHeight;
                return w > 0 && h > 0;
            }
        }

        // Zielflaeche schwarz fuellen, Bild spiegeln und den berechneten
        // Ausschnitt mit den Tonwerten hineinzeichnen.
        public static Bitmap Rendern(Bitmap quelle, Darstellung d, int cb, int ch)
        {
            d = (d ?? Darstellung.Standard()).Kopie().Normal();
            // Flips are applied to a new bitmap built from quelle, so the caller's bitmap keeps
            // its orientation.
            using (var a = new Bitmap(quelle))
            {
                // Both flips together equal a 180 degree rotation. Rotating 180 and then flipping
                // X equals a vertical flip alone.
                if (d.SpiegelH && d.SpiegelV) a.RotateFlip(RotateFlipType.Rotate180FlipNone);
                else if (d.SpiegelH) a.RotateFlip(RotateFlipType.RotateNoneFlipX);
                else if (d.SpiegelV) a.RotateFlip(RotateFlipType.Rotate180FlipX);
                int bw = a.Width, bh = a.Height;
                // Computed after flipping, so cropping and placement use the flipped image's size.
                var k = BildAnpassung.Rechnen(d.Anpassung, d.AusrichtungH, d.AusrichtungV, bw, bh, cb, ch, d.Zoom, d.PosX, d.PosY);
                Bitmap ziel = new Bitmap(cb, ch, PixelFormat.Format24bppRgb);
                using (Graphics g = Graphics.FromImage(ziel))
                using (ImageAttributes attr = new ImageAttributes())
                {
                    // Black shows wherever the fitted image leaves the target uncovered.
                    g.Clear(Color.Black);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    // Tile-flip wrapping makes bicubic sampling at the crop edges reuse mirrored
                    // pixels instead of blending in a transparent border.
                    attr.SetWrapMode(WrapMode.TileFlipXY);
                    // The color matrix is attached only when a tone value is nonzero; otherwise
                    // pixels are drawn unchanged.
                    if (d.Helligkeit != 0 || d.Kontrast != 0 || d.Saettigung != 0 || d.Farbton != 0)
                    {
                        attr.SetColorMatrix(Matrix(BildFarbe.Matrix(d.Helligkeit, d.Kontrast, d.Saettigung, d.Farbton)));
                    }
                    // Beim Strecken das ganze Bild auf die ganze Flaeche, sonst der berechnete Ausschnitt.
                    Rectangle z; RectangleF s;
                    if (d.Anpassung == "strecken") { z = new Rectangle(0, 0, cb, ch); s = new RectangleF(0, 0, bw, bh); }
                    else { z = new Rectangle(k.X, k.Y, k.W, k.H); s = new RectangleF(k.L * bw, k.T * bh, (k.R - k.L) * bw, (k.B - k.T) * bh); }
                    g.DrawImage(a, z, s.X, s.Y, s.Width, s.Height, GraphicsUnit.Pixel, attr);
                }
                return ziel;
            }
        }

        /// <summary>
        /// Expands a three-row matrix of four values per row into the 5x5 GDI+ form. GDI+
        /// multiplies a row vector by the matrix, so each input row becomes a column: m[r*4+c] goes
        /// to mx[c][r], and each row's fourth value, its offset, goes into row 4. Alpha passes
        /// through via mx[3][3]. For example, m[3], the red row's offset, lands in mx[4][0].
        /// </summary>
        public static ColorMatrix Matrix(float[] m)
        {
            var mx = new float[5][];
            for (int i = 0; i < 5; i++) mx[i] = new float[5];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) mx[c][r] = m[r * 4 + c];
                mx[4][r] = m[r * 4 + 3];
            }
            mx[3][3] = 1;
            mx[4][4] = 1;
            return new ColorMatrix(mx);
        }

        // Gesamtflaeche aller Monitore, verkleinert auf hoechstens 3840x2160.
        public static Size Flaeche()
        {
            Rectangle r = SystemInformation.VirtualScreen;
            // Sets a lower bound of 320x180 before scaling.
            int w = Math.Max(320, r.Width), h = Math.Max(180, r.Height);
            // Only scales down: 7680x2160 gives factor 0.5 and 3840x1080, while 1920x1080 keeps
            // factor 1.
            double faktor = Math.Min(1.0, Math.Min(3840.0 / w, 2160.0 / h));
            return new Size(Math.Max(16, (int)Math.Round(w * faktor)), Math.Max(16, (int)Math.Round(h * faktor)));
        }

        public static byte[] Jpeg(Bitmap b, long qualitaet)
        {
            // Looks up the JPEG encoder by format GUID, so the quality can be passed as an encoder
            // parameter.
            ImageCodecInfo j = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
            using (EncoderParameters p = new EncoderParameters(1))
            using (MemoryStream ms = new MemoryStream())
            {
                p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualitaet);
                b.Save(ms, j, p);
                return ms.ToArray();
            }
        }

        public static string Zeigen(EigenesBild bild, Darstellung d)
        {
            if (bild == null || !File.Exists(bild.Pfad)) return "Die Bilddatei fehlt.";
            string fehler;
            using (Bitmap zwischen = Lesen(bild.Pfad, out fehler))
            {
                if (zwischen == null) return "Das Bild ließ sich nicht lesen (" + fehler + ").";
                Size ziel = Flaeche();
                byte[] jpg;
                using (Bitmap x = Rendern(zwischen, d, ziel.Width, ziel.Height))
                {
                    // Quality drops from 92 to 80 and then to 65 while the result exceeds the
                    // asset limit. If even 65 is too large, Zeigen fails.
                    jpg = Jpeg(x, 92);
                    if (jpg.Length > SzeneDokument.MaxAssetBytes) jpg = Jpeg(x, 80);
                    if (jpg.Length > SzeneDokument.MaxAssetBytes) jpg = Jpeg(x, 65);
                }
                if (jpg.Length > SzeneDokument.MaxAssetBytes) return "Das Bild ist nach dem Umrechnen zu groß.";
                string name = EigeneMedien.AnzeigeName(bild.Id, d);
                try
                {
                    // Deletes earlier own-image files whose names do not end with the new name.
                    // Errors here are ignored, so the new image is still stored.
                    foreach (string f in Directory.GetFiles(SzeneSpeicher.Ordner, "eigen-*.jpg"))
                        if (!f.EndsWith(name, StringComparison.OrdinalIgnoreCase)) File.Delete(f);
                }
                catch { }
                string ablageFehler = SzeneSpeicher.BildAblegen(name, jpg);
                if (ablageFehler != null) return ablageFehler;
                var doc = new SzeneDokument
                {
                    Format = 2, Id = SzeneId, Titel = "Eigenes Bild",
                    DauerMs = 8000, ZielBreite = 1920, ZielHoehe = 1080, TaktFps = 1, Hintergrund = name, Zeitlauf = "loop"
                };
                // The document is validated before anything running is stopped, so an invalid
                // document leaves the current desktop as it is.
                string pruefFehler = SzeneDokument.Pruefen(doc);
                if (pruefFehler != null) return pruefFehler;
                // A running desktop video role is stopped locally, and an active video skin is
                // stopped and cleared from the saved state, before the scene starts.
                if (VideoDesktopHost.RolleLebt("desktop")) VideoLauf.LokalStoppen("desktop");
                SkinZustand z = SkinZustand.Laden();
                if (!string.IsNullOrEmpty(z.AktivVideo))
                {
                    VideoLauf.Stoppen(z.AktivVideo);
                    z.AktivVideo = null; z.VideoFassungId = null; z.Speichern();
                }
                int rueck = SzeneFensterHost.Start(doc);
                Log.Schreiben("EIGENES-BILD an id=" + bild.Id + " art=" + bild.Art + " quelle=" + bild.Breite + "x" + bild.Hoehe +
                    " flaeche=" + ziel.Width + "x" + ziel.Height + " jpgBytes=" + jpg.Length + " " + (d ?? Darstellung.Standard()).Text() + " host=" + rueck + " wallpaper=unberuehrt");
                // Host result 0 is success and 17 has its own message. For any other code the
                // image is not marked active.
                if (rueck == 17) return "Der Desktop-Host ist gerade nicht verfügbar.";
                if (rueck != 0) return "Desktop-Host meldet " + rueck + ".";
                var liste = EigeneMedien.Laden();
                liste.Aktiv = bild.Id;
                EigeneMedien.Speichern(liste);
                MainForm.EinzelMerken("bild");
                return null;
            }
        }

        public static bool Laeuft(string id)
        {
            // True only when the scene window is open, the runner shows this scene and the saved
            // active id matches.
            return SzeneFensterHost.Offen && SzeneLauf.Id == SzeneId && EigeneMedien.Laden().Aktiv == id;
        }

        public static void Stoppen(string warum)
        {
            // Returns early when the scene is not running and no image is marked active, so
            // repeated calls write no log line.
            if (SzeneLauf.Id != SzeneId && EigeneMedien.Laden().Aktiv == null) return;
            // Host and runner are stopped only when this scene is running; the active mark is
            // cleared in either case.
            if (SzeneLauf.Id == SzeneId)
            {
                SzeneFensterHost.Stop();
                SzeneLauf.Stop();
            }
            var liste = EigeneMedien.Laden();
            if (liste.Aktiv != null) { liste.Aktiv = null; EigeneMedien.Speichern(liste); }
            Log.Schreiben("EIGENES-BILD aus grund=" + warum);
        }
    }
}
