/*
 * Connects the community client with the desktop UI. It builds one cached client whose protect and
 * unprotect hooks use Windows DPAPI for the current user. It prepares images for upload as
 * size-limited PNG or JPEG copies in a temp work folder, and makes small JPEG previews. Temp files
 * created here go into Arbeitsordner, and Aufraeumen deletes only files inside it. The dialogs
 * share NtDialog's painted frame: ArbeitDialog runs a work function once shown and then swaps its
 * controls for a result view, and FrageDialog asks a two-button question.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using DalveVik.Skins;

namespace DalveVik.Skins.App {
    // Brücke zwischen Community-Kern und Oberfläche
    internal static class CommunityApp {
        /// <summary>
        /// Passed as extra entropy to every Protect and Unprotect call, so protected bytes can only
        /// be unprotected with these same bytes and by the same Windows user.
        /// </summary>
        private static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("DalveVik.Skins.Community.v1");

        /// <summary>
        /// Null until Klient is first read; after that every read returns this same object, so
        /// Ordner and Basis are fixed from then on.
        /// </summary>
        private static CommunityKlient klient;
        public static CommunityKlient Klient {
            get {
                if (klient != null)
                    return klient;
                // In a test run the client works under the test root's community folder, otherwise
                // in the regular skins data folder. Both hooks use the CurrentUser scope, so
                // another account cannot unprotect the data.
                CommunityKlient k = new CommunityKlient {
                    Ordner = Pfade.IstTestLauf
                        ? Path.Combine(Pfade.TestWurzel, "community")
                        : Pfade.SkinsDaten,
                    Schuetzen = delegate(byte[] b) {
                        return ProtectedData.Protect(b, Zusatz, DataProtectionScope.CurrentUser);
                    },
                    Entschuetzen = delegate(byte[] b) {
                        return ProtectedData.Unprotect(b, Zusatz, DataProtectionScope.CurrentUser);
                    }
                };
                // Nur für den isolierten Testlauf: ein lokaler Prüfserver.
                string prueflokal = Environment.GetEnvironmentVariable("DALVEVIK_COMMUNITY_TEST");
                // The local test server is used only when the test-run flag is set and the
                // environment variable is non-empty. In a normal run the variable is ignored, and
                // Basis and LokalErlaubt are not touched here.
                if (Pfade.IstTestLauf && !string.IsNullOrEmpty(prueflokal)) {
                    k.Basis = prueflokal.Trim();
                    k.LokalErlaubt = true;
                }
                klient = k;
                return k;
            }
        }

        public static string Arbeitsordner {
            get {
                // Each read creates the folder if needed (CreateDirectory does nothing when it
                // exists), so callers can write into the returned path right away.
                string o = Path.Combine(Path.GetTempPath(), "DalveVik_Community");
                Directory.CreateDirectory(o);
                return o;
            }
        }

        // Löscht nur Dateien aus dem Arbeitsordner.
        public static void Aufraeumen(string datei) {
            try {
                // The case-insensitive prefix check limits deletion to the work folder. Null,
                // outside paths and missing files are skipped, and any delete error is swallowed
                // so cleanup never throws.
                if (datei != null && datei.StartsWith(Arbeitsordner, StringComparison.OrdinalIgnoreCase)
                                  && File.Exists(datei))
                    File.Delete(datei);
            } catch { }
        }

        // Wenn die Vorprüfung ein PNG verlangt, wird das Bild im Arbeitsordner
        // umgewandelt. Fehler: null und der Grund.
        public static string Vorbereiten(string pfad, CommunityRegeln.Vorpruefung v, out string fehler) {
            fehler = null;
            // Without the PNG requirement the original path comes back unchanged and no file is
            // created.
            if (!v.AlsPng)
                return pfad;
            string grund;
            // On success the returned path is a new file in the work folder that the caller owns
            // and should remove with Aufraeumen. On a read failure fehler holds the reader's
            // reason or a generic text.
            using (Bitmap b = EigeneMedienApp.Lesen(pfad, out grund)) {
                if (b == null) {
                    fehler = grund ?? "Das Bild ließ sich nicht lesen.";
                    return null;
                }
                string ziel = Path.Combine(Arbeitsordner, Guid.NewGuid().ToString("N") + ".png");
                b.Save(ziel, ImageFormat.Png);
                // The first try is lossless PNG. If the file is within BildMaxBytes it is
                // returned; otherwise it is deleted and a JPEG at quality 92 is tried, and if that
                // is too large as well it is deleted and null is returned with a reason.
                if (new FileInfo(ziel).Length <= CommunityRegeln.BildMaxBytes)
                    return ziel;
                Aufraeumen(ziel);
                // PNG ist verlustfrei und kann größer sein als das Original; dann als JPG.
                string alt = Path.Combine(Arbeitsordner, Guid.NewGuid().ToString("N") + ".jpg");
                JpegSpeichern(b, alt, 92L);
                if (new FileInfo(alt).Length <= CommunityRegeln.BildMaxBytes)
                    return alt;
                Aufraeumen(alt);
                fehler = "Das Bild ist auch umgewandelt größer als 15 MB.";
                return null;
            }
        }

        // Vorschau: kein Original, sondern ein kleineres JPG bis 1 MB.
        public static string Vorschau(Image quelle) {
            if (quelle == null)
                return null;
            try {
                // The factor never enlarges, because it is capped at 1. For example, a 4000 x 2000
                // image with a VorschauMaxSeite of 800 gives f = 0.2 and an 800 x 400 copy. Each
                // side is at least 80 pixels, so very thin images are widened to 80.
                double f = Math.Min(1.0, (double)CommunityRegeln.VorschauMaxSeite / Math.Max(quelle.Width, quelle.Height));
                using (Bitmap klein = new Bitmap(quelle,
                          Math.Max(80, (int)(quelle.Width * f)), Math.Max(80, (int)(quelle.Height * f)))) {
                    // Qualities are tried from best to worst. The first file within
                    // VorschauMaxBytes is returned, and each file that is too large is deleted
                    // before the next try. If even quality 45 is too large, the result is null.
                    foreach (long q in new[] { 88L, 75L, 60L, 45L }) {
                        string ziel = Path.Combine(Arbeitsordner, Guid.NewGuid().ToString("N") + "-vorschau.jpg");
                        JpegSpeichern(klein, ziel, q);
                        if (new FileInfo(ziel).Length <= CommunityRegeln.VorschauMaxBytes)
                            return ziel;
                        Aufraeumen(ziel);
                    }
                }
            } catch (Exception e) {
                // Only the exception type name is logged, then null is returned just as when no
                // quality fits.
                Log.Schreiben("COMMUNITY vorschau " + e.GetType().Name);
            }
            return null;
        }

        private static void JpegSpeichern(Image b, string ziel, long qualitaet) {
            // Looks up the installed JPEG encoder on every call; First throws if none is
            // registered.
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders()
                .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            using (EncoderParameters ep = new EncoderParameters(1))
            {
                // Quality is passed as a long on the usual 0 to 100 scale, for example 92 for
                // uploads and 88 down to 45 for previews.
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualitaet);
                b.Save(ziel, jpeg, ep);
            }
        }
    }

    // Gemeinsamer Rahmen für die kleinen Dialogfenster.
    internal class NtDialog : NtFenster {
        /// <summary>
        /// A dialog centered on its parent and hidden from the taskbar; TitelHoehe matches the
        /// 44-unit title band painted in OnPaintBackground.
        /// </summary>
        public NtDialog(string titel, int w, int h) : base(w, h, false) {
            Text = titel;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            TitelHoehe = 44;
        }

        /// <summary>
        /// Paints the whole frame itself: a vertical gradient from Farben.Karte to Farben.Nacht, a
        /// translucent accent band over the title area, the title text, and a one-pixel border
        /// drawn one pixel in so the right and bottom edges stay visible.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (LinearGradientBrush fond = new LinearGradientBrush(ClientRectangle,
                       Farben.Karte, Farben.Nacht, 90f))
                g.FillRectangle(fond, ClientRectangle);
            using (SolidBrush s = new SolidBrush(Color.FromArgb(40, Farben.Akzent)))
                g.FillRectangle(s, 0, 0, ClientSize.Width, P(44));
            TextRenderer.DrawText(g, Text, Draw.Schrift(10f, true), new Point(P(20), P(13)), Farben.Text);
            using (Pen rand = new Pen(Farben.Rand, 1f))
                g.DrawRectangle(rand, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }
    }

    // Zeigt den Fortschritt einer Hintergrundarbeit, erlaubt den Abbruch
    // und danach das Ergebnis.
    internal sealed class ArbeitDialog : NtDialog {
        /// <summary>
        /// Stays null until Fertig runs, so code reading it after the dialog closes has to handle
        /// null.
        /// </summary>
        public Ergebnis Ergebnis;
        /// <summary>
        /// True only if the work succeeded, a continue text was given and the user pressed that
        /// button.
        /// </summary>
        public bool Weiter;

        private readonly NtProgress bar;
        private readonly Label status;
        private readonly string weiterText;

        /// <summary>
        /// work gets a callback that sets the bar value and the status text. The work starts only
        /// once the dialog is shown, and its result goes to Fertig. The close button stays hidden
        /// meanwhile, so Abbrechen is the only control while the work runs.
        /// </summary>
        public ArbeitDialog(string titel, Func<Action<int, string>, Ergebnis> work, string weiterText = null)
                : base(titel, 520, 260) {
            this.weiterText = weiterText;
            status = Lbl("Einen Moment bitte", 28, 72, 460, 24, 10.5f, false, Farben.Akzent2);
            bar = Add(new NtProgress { Bounds = R(28, 110, 464, 10) });
            // Cancelling only asks VideoAbbruch for a stop and updates the text; the dialog stays
            // until the work delivers its result.
            Btn("Abbrechen", 28, 150, 150, false, delegate {
                VideoAbbruch.Bitten();
                status.Text = "Abbruch, die unfertige Datei wird verworfen";
            }, 40);
            BtnClose.Visible = false;
            Shown += delegate {
                Hintergrundarbeit(work,
                    delegate(int v, string t) { bar.Value = v; status.Text = t; },
                    Fertig);
            };
        }

        /// <summary>
        /// Clears all controls and builds the result view. The headline depends on Ok, then on
        /// Abgebrochen. Below it come the done lines plus any hints, and the log file path only for
        /// a failure that was not a cancel.
        /// </summary>
        private void Fertig(Ergebnis r) {
            Ergebnis = r;
            Clear();
            BtnClose.Visible = true;
            Lbl(r.Ok ? "Erledigt" : (r.Abgebrochen ? "Abgebrochen" : "Das hat leider nicht geklappt"),
                28, 62, 460, 30, 14f, true, r.Ok || r.Abgebrochen ? Farben.Text : Farben.AkzentHell);
            List<string> text = new List<string>(r.Erledigt);
            if (r.Hinweise.Count > 0) text.Add((r.Ok ? "Hinweise: " : "") + string.Join(" ", r.Hinweise.ToArray()));
            if (!r.Ok && !r.Abgebrochen) text.Add("Protokoll: " + Log.Datei);
            Lbl(string.Join("\n", text.ToArray()), 28, 100, 464, 92, 9.5f, false, null);
            // On success with a continue text, two buttons are offered and the first gets focus;
            // otherwise there is a single close button.
            if (r.Ok && weiterText != null) {
                Btn(weiterText, 28, 200, 190, true, delegate { Weiter = true; Close(); }, 40).Focus();
                Btn("Später", 232, 200, 120, false, delegate { Close(); }, 40);
            } else {
                Btn("Schließen", 28, 200, 150, true, delegate { Close(); }, 40).Focus();
            }
        }
    }

    // Einfache Frage mit zwei Knöpfen
    internal sealed class FrageDialog : NtDialog {
        /// <summary>
        /// Set only by the first button; closing the dialog any other way leaves it false.
        /// </summary>
        public bool Ja;
        public FrageDialog(string titel, string text, string ja, string nein = "Abbrechen") : base(titel, 520, 250) {
            Lbl(text, 28, 64, 464, 110, 10f, false, null);
            Btn(ja, 28, 190, 210, true, delegate { Ja = true; Close(); }, 40).Focus();
            Btn(nein, 252, 190, 130, false, delegate { Close(); }, 40);
        }
    }
}
