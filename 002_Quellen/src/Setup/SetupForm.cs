/*
 * Runs the install or uninstall in one window: a start page with a button, a progress page during
 * background work, and a result page that sets the exit code. When shown, the window either stays
 * on the start page or starts the work at once, depending on the requested page. With an image
 * path, Foto captures the requested page once from the screen and then closes the window as soon
 * as no work is running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using DalveVik.Skins;

// Das Fenster des Setups: Start, Fortschritt, Ergebnis. /seite=fortschritt oder /seite=ergebnis
// beginnt die Arbeit sofort; /bild=<png> legt ein Bild dieser Seite ab und schließt das Fenster,
// sobald keine Arbeit mehr läuft.
namespace DalveVik.Skins.Setup
{
    internal sealed class SetupForm : NtFenster
    {
        // Ohne Arbeit geschlossen: abgebrochen, wie im stillen Lauf.
        public int ExitCode = 2;

        private readonly bool uninstall;
        private readonly string seite, bild;
        /// <summary>
        /// Ensures a single image even though Foto runs on every progress report.
        /// </summary>
        private bool fotoGemacht;

        public SetupForm(bool uninstall, string seite, string bild)
            : base(760, 480, false)
        {
            this.uninstall = uninstall;
            // Unknown page names fall back to start.
            this.seite = seite == "fortschritt" || seite == "ergebnis" ? seite : "start";
            this.bild = bild;
            Text = uninstall ? "DalveVik Skins entfernen" : "DalveVik Skins installieren";
            // A missing icon is ignored.
            try { Icon = Res.Icon("app.ico"); } catch { }
            Label titel = new Label { Text = Text, Bounds = R(32, 24, 600, 40), BackColor = Color.Transparent, ForeColor = Farben.Text, Font = Draw.Schrift(17, true) };
            titel.MouseDown += DragWindow;
            Controls.Add(titel);
            NtCheck desktop = null;
            if (uninstall)
                Lbl("Alle aktiven Skins werden zurückgenommen. Danach werden DalveVik Skins, deine geladenen Skins "
                    + "und die Einträge im Startmenü und unter Installierte Apps entfernt. Windows sieht dann wieder aus wie vor DalveVik.",
                    32, 88, 690, 120, 10.5f, false, Farben.Text2);
            else
            {
                string alt = ProgrammInstaller.InstallierteVersion();
                Lbl(Marke.Slogan + "\n\n" + (alt == null ? "" : "Installiert ist Version " + alt + ". ")
                    + "Version " + Marke.Version + " wird installiert in:\n" + Pfade.ProgrammOrdner, 32, 88, 690, 150, 10.5f, false, Farben.Text2);
                desktop = Add(new NtCheck { Text = "Verknüpfung auf dem Desktop", Bounds = R(32, 260, 400, 28) });
            }
            // For uninstall desktop stays null, so the work gets false.
            Btn(uninstall ? "Entfernen" : "Installieren", 32, 410, 180, true, delegate { Arbeiten(desktop != null && desktop.Checked); }, 40).Focus();
            Btn("Abbrechen", 228, 410, 140, false, delegate { Close(); }, 40);
            Shown += delegate
            {
                // The start page is captured right away; other pages start the work without a
                // desktop shortcut.
                if (this.seite == "start") Foto();
                else Arbeiten(false);
            };
        }

        private void Arbeiten(bool desktopLink)
        {
            // Clear replaces the start page, and the close button stays hidden while work runs.
            Clear();
            BtnClose.Visible = false;
            Label status = Lbl("Einen Moment bitte", 32, 150, 690, 24, 10.5f, false, Farben.Akzent2);
            NtProgress bar = Add(new NtProgress { Bounds = R(32, 190, 690, 10) });
            Hintergrundarbeit(
                p => uninstall ? ProgrammInstaller.Entfernen(p) : ProgrammInstaller.Installieren(desktopLink, p),
                delegate(int v, string t)
                {
                    bar.Value = v;
                    status.Text = t;
                    // On the progress page the first report takes the image; later reports only
                    // retry the close.
                    if (seite == "fortschritt") Foto();
                },
                Fertig);
        }

        private void Fertig(Ergebnis r)
        {
            // Result codes: 0 success, 2 cancelled, 1 failure.
            ExitCode = r.Ok ? 0 : (r.Abgebrochen ? 2 : 1);
            Clear();
            BtnClose.Visible = true;
            Lbl(r.Ok ? (uninstall ? "Entfernt" : "Installiert") : "Das hat leider nicht geklappt",
                32, 88, 690, 30, 14f, true, r.Ok ? Farben.Text : Farben.AkzentHell);
            List<string> text = new List<string>(r.Erledigt);
            // Notes get a heading only on success; failures also add the log file path.
            if (r.Hinweise.Count > 0) text.Add((r.Ok ? "Hinweise:\n" : "") + string.Join("\n", r.Hinweise.ToArray()));
            if (!r.Ok) text.Add("Protokoll: " + Log.Datei);
            Lbl(string.Join("\n\n", text.ToArray()), 32, 130, 690, 260, 10f, false, null);
            Btn("Schließen", 32, 410, 150, true, delegate { Close(); }, 40).Focus();
            // The result page is captured here; on the progress page the image already exists, so
            // the call only closes the window if busy is no longer set.
            if (seite != "start") Foto();
        }

        // Bild des Fensters nach /bild=; geschlossen wird, wenn keine Arbeit mehr läuft.
        private void Foto()
        {
            if (bild == null) return;
            if (!fotoGemacht)
            {
                fotoGemacht = true;
                // Erst alles malen, dann vom Bildschirm abgreifen.
                Invalidate(true);
                Update();
                foreach (Control c in Controls) c.Update();
                using (Bitmap b = new Bitmap(Width, Height))
                {
                    using (Graphics g = Graphics.FromImage(b))
                        g.CopyFromScreen(Location, Point.Empty, Size);
                    b.Save(bild, ImageFormat.Png);
                }
                Log.Schreiben("Bild " + bild);
            }
            // Close is queued so it runs after the current event handler returns.
            if (!busy) BeginInvoke((Action)Close);
        }
    }
}
