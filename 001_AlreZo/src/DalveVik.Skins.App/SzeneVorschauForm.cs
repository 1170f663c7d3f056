/*
 * Shows a scene in a fixed 640×360 preview window driven by SzeneLauf. The constructor prepares
 * the run, repaints on each Geaendert event and advances scene time by 100 ms per timer tick;
 * closing the window unsubscribes and stops the run. Oeffnen stops the desktop host and any
 * preview held in Offen before showing a new one. Runde is a test round: it checks the header,
 * reads the saved scene and shows the window, then starts and stops the desktop window host and
 * reduces the host code to an exit code.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    // 640×360-Sichtfläche. Nicht der Desktop. Die PNG-Kopie wird erst nach
    // erfolgreichem Rohbild-Decode ersetzt. Fehler lässt die letzte Ansicht stehen.
    sealed class SzeneVorschauForm : Form
    {
        /// <summary>
        /// Set only by Oeffnen; the window created in Runde is not tracked here.
        /// </summary>
        public static SzeneVorschauForm Offen { get; private set; }
        private readonly PictureBox bild;
        private readonly Label stand;
        /// <summary>
        /// Stays null when preparation fails, so OnFormClosed checks it before stopping.
        /// </summary>
        private Timer uhr;

        public SzeneVorschauForm(SzeneDokument dok)
        {
            Text = "DalveVik Skins, Vorschau";
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Farben.Nacht; ForeColor = Farben.Text; ClientSize = new Size(640, 408);
            bild = new PictureBox { Bounds = new Rectangle(0, 0, 640, 360), SizeMode = PictureBoxSizeMode.Normal, BackColor = Farben.Nacht };
            stand = new Label { Bounds = new Rectangle(8, 364, 470, 36), ForeColor = Farben.Text2, BackColor = Farben.Nacht, Text = "Vorschau 640×360. Das ist nicht der Desktop." };
            NtButton pause = new NtButton { Text = "Pause", Bounds = new Rectangle(480, 368, 70, 28) };
            NtButton zu = new NtButton { Text = "Stopp", Bounds = new Rectangle(556, 368, 70, 28) };
            // The pause state lives in the click handler's closure; each click flips it, tells
            // SzeneLauf and swaps the button text.
            bool haelt = false;
            pause.Click += (s, e) => { haelt = !haelt; SzeneLauf.NutzerPause(haelt); pause.Text = haelt ? "Weiter" : "Pause"; Zeile(); };
            zu.Click += (s, e) => Close();
            Controls.Add(bild); Controls.Add(stand); Controls.Add(pause); Controls.Add(zu);
            // On failed preparation the constructor returns before subscribing to Geaendert or
            // starting the timer, so the window shows only the message.
            if (!SzeneLauf.Vorbereiten(dok, 640, 360).Ok)
            {
                stand.Text = "Vorschau nicht bereit.";
                return;
            }
            Malen();
            SzeneLauf.Geaendert += Malen;
            uhr = new Timer { Interval = 100 };
            // A Forms timer ticks on the UI thread, and each tick advances the scene by 100 ms.
            uhr.Tick += (s, e) => SzeneLauf.Takt(100);
            uhr.Start();
            Log.Schreiben("SZENE vorschau fenster rolle=vorschau bild=640x360 komposition=" + dok.ZielBreite + "x" + dok.ZielHoehe + " desktop=nein katalog=nein sicht=nicht-abgenommen");
        }

        private void Zeile()
        {
            stand.Text = "Vorschau 640×360, Zeit " + SzeneLauf.ZeitMs + " ms. Desktop nein.";
        }

        private void Malen()
        {
            // Geaendert can still fire after the window is gone, so a disposed form or picture box
            // is skipped.
            if (IsDisposed || bild.IsDisposed) return;
            byte[] png = SzeneLauf.LetztesPng;
            if (png == null) return;
            try
            {
                using (MemoryStream ms = new MemoryStream(png))
                using (Image roh = Image.FromStream(ms))
                {
                    // Image.FromStream needs its stream for the image's lifetime, so the frame is
                    // copied into its own Bitmap before the stream is disposed. The old image is
                    // disposed only after the new one is in place.
                    Bitmap k = new Bitmap(roh);
                    Image alt = bild.Image;
                    bild.Image = k;
                    if (alt != null)
                        alt.Dispose();
                }
            }
            catch { }
            // Malen also runs from the constructor before a handle exists; the status text then
            // keeps its initial wording.
            if (IsHandleCreated)
                Zeile();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (uhr != null)
                uhr.Stop();
            SzeneLauf.Geaendert -= Malen;
            // Closing stops the whole scene run, not only this view.
            SzeneLauf.Stop();
            Log.Schreiben("SZENE vorschau fenster zu rolle=vorschau desktop=unberuehrt");
            if (Offen == this) Offen = null;
            base.OnFormClosed(e);
        }

        public static void Schliessen()
        {
            if (Offen != null && !Offen.IsDisposed)
                Offen.Close();
        }

        public static void Oeffnen(Form besitzer, SzeneDokument dok)
        {
            // The desktop host and any earlier preview are stopped before the new window is
            // created.
            SzeneFensterHost.Stop();
            Schliessen();
            Offen = new SzeneVorschauForm(dok);
            Offen.Show(besitzer);
        }

        public static int Runde(bool bleiben)
        {
            // A nonzero header code ends the round before any window opens; an unreadable scene
            // returns 4.
            int kopf = SzeneVorschau.Kopf();
            if (kopf != 0)
                return kopf;
            string pfad;
            SzeneDokument dok = SzeneSpeicher.Lesen(out pfad);
            if (dok == null) return 4;
            SzeneVorschauForm fenster = new SzeneVorschauForm(dok);
            if (!bleiben)
            {
                // Without bleiben, a one-shot timer closes the window after 1.2 s, which ends
                // Application.Run.
                Timer zu = new Timer { Interval = 1200 };
                zu.Tick += (s, e) => { zu.Stop(); fenster.Close(); };
                zu.Start();
            }
            Application.Run(fenster);
            int wpe = 0;
            // The host starts only after the preview window has closed; an exception from Start
            // becomes code 17.
            try { wpe = SzeneFensterHost.Start(dok); }
            catch (Exception ex) { Log.Schreiben("SZENE host " + ex.GetType().Name + " wpe=nicht-beendet"); wpe = 17; }
            try { SzeneFensterHost.Stop(); } catch { }
            Log.Schreiben("SZENE host nach-stop code=" + wpe + " offen=" + (SzeneFensterHost.Offen ? "ja" : "nein") + " rolle=desktop sicht=nicht-abgenommen wpe=nicht-beendet");
            // Codes 0, 17, 19 and 21 all map to exit 0; any other host code, such as 5, is
            // returned unchanged.
            return (wpe == 0 || wpe == 17 || wpe == 19 || wpe == 21) ? 0 : wpe;
        }
    }
}
