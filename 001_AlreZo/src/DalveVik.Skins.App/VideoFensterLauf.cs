/*
 * Runs one playback check inside a real window and turns its outcome into an exit code. Runde
 * accepts only the "lang-640" cell and sets pilot flags. It can persist a display policy, resolves
 * the source and fixture files, and saves settings with a two-entry local list and a 10-second
 * interval. It then blocks in Application.Run on a VideoFensterForm. The form starts local
 * playback of the fixture when it is shown, checks FensterSitzung.Grund every 200 ms, and closes
 * on any result other than "weiter". On close it runs VideoDesktopHost's final step, and Runde
 * writes the resulting code to belege/abschluss.txt under the test root.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    /// <summary>Hülle eines EINZELNEN Lebens. Die Form ist Windows'
    /// eigene Nachrichtenpumpe; der Code kommt nach dem Verlassen dieser Pumpe.</summary>
    internal static class VideoFensterLauf
    {
        /// <summary>
        /// Return codes: 3 for a wrong cell or a selection failure other than a missing file, 2 for
        /// "datei-fehlt", 4 when the library or the interval step fails, and otherwise the form's
        /// EndeCode.
        /// </summary>
        public static int Runde(string zelle, string quelle, string sha, string fixture, string fixtureSha, string politik)
        {
            if (zelle != "lang-640") { Log.Schreiben("STOP video-fenster zelle nur lang-640"); return 3; }
            VideoPilot.StapelAn = false; VideoPilot.JitterMs = -1;
            Log.Schreiben("FENSTER vertrag zelle=" + zelle + " rolle=vorschau intervallSek=10 stapel=aus anhalten=nein grenzeMs=4000 aufsichtMs=" + FensterSitzung.AufsichtMs + " huelleMs=60000");
            if (!string.IsNullOrEmpty(politik))
            {
                // The policy is saved before any file is checked, so it stays persisted even if a
                // later step stops the run.
                VideoEinstellungen politikE = VideoBetrieb.Laden(); politikE.DisplayAusPolitik = VideoBetrieb.PolitikName(politik); VideoBetrieb.Speichern(politikE);
                Log.Schreiben("VIDEO politik session=" + politikE.DisplayAusPolitik + " produkt-default=pause override=ausdruecklich datei=testordner");
            }
            // Waehlen returns null on success and fills the path, hash and size. Otherwise it
            // returns a reason string, which picks the exit code.
            string quellePfad, sha2, fixturePfad, shaFix; long gr, gr2; string grund = VideoLokalWahl.Waehlen(quelle, sha, out quellePfad, out sha2, out gr);
            if (grund != null) { Log.Schreiben("STOP quelle " + grund); return grund == "datei-fehlt" ? 2 : 3; }
            grund = VideoLokalWahl.Waehlen(fixture, fixtureSha, out fixturePfad, out shaFix, out gr2);
            if (grund != null) { Log.Schreiben("STOP fixture " + grund); return grund == "datei-fehlt" ? 2 : 3; }
            VideoEinstellungen e = VideoBetrieb.Laden(); e.AutoPlay = false; e.PlaylistRolle = "vorschau"; e.Lokal.Clear();
            // The fixture is added first so that index 0 points at it. Because of the
            // short-circuit, a failed fixture means the source is never added.
            if (VideoLokalBibliothek.Merken(e, fixturePfad) == null || VideoLokalBibliothek.Merken(e, quellePfad) == null) return 4;
            // The settings are saved only after both entries and the interval have succeeded.
            e.LokalIndex = 0; if (!VideoBetrieb.IntervallWaehlen(e, 10, DateTime.Now)) return 4; VideoBetrieb.Speichern(e);
            Log.Schreiben("FENSTER liste=2 index=0 intervallSek=10 erste=fixture zweite=wasserfall");
            using (VideoFensterForm form = new VideoFensterForm(fixturePfad))
            {
                Application.Run(form);
                // EndeCode is set in the FormClosed handler, which runs before Application.Run
                // returns, so it holds the final code here.
                Schreiben(form.EndeCode); return form.EndeCode;
            }
        }
        private static void Schreiben(int code)
        {
            // A failure to write the code file is only logged and does not change the returned
            // code.
            try { string b = Path.Combine(Pfade.TestWurzel, "belege"); Directory.CreateDirectory(b); ExitDatei.Schreiben(Path.Combine(b, "abschluss.txt"), code); }
            catch (Exception ex) { Log.Schreiben("FENSTER abschluss " + ex.GetType().Name); }
            Log.Schreiben("FENSTER ende code=" + code + " sicht=nein klick=nein hardware=nein");
        }
    }

    internal sealed class VideoFensterForm : Form
    {
        private readonly string fixture; private readonly int startEpoche; private Timer takt; private bool abbruch;
        public int EndeCode { get; private set; }
        public VideoFensterForm(string fixture)
        {
            // The epoch at construction is the baseline that each timer check compares the current
            // epoch against.
            this.fixture = fixture; startEpoche = VideoDesktopHost.LetzteEpoche;
            Text = "DalveVik Skins Fensterprüfung"; StartPosition = FormStartPosition.Manual; Location = new Point(40, 40);
            ClientSize = new Size(640, 360); Shown += Gestartet; FormClosed += Geschlossen;
        }
        private void Gestartet(object sender, EventArgs e)
        {
            Log.Schreiben("FENSTER application-run=ja epocheVor=" + startEpoche);
            // A non-null result means the fixture could not be chosen. The window closes as an
            // abort, which forces code 10.
            if (VideoLauf.LokalWaehlen(fixture) != null) { abbruch = true; Log.Schreiben("FENSTER start=datei"); Close(); return; }
            VideoHostStand stand = VideoLauf.LokalStart(false); Log.Schreiben("FENSTER start stand=" + stand);
            // Only Bereit and GestartetSoftware let the run continue; any other state aborts.
            if (stand != VideoHostStand.Bereit && stand != VideoHostStand.GestartetSoftware) { abbruch = true; Close(); return; }
            VideoWaechter.Start(); takt = new Timer { Interval = 200 }; takt.Tick += Pruefen; takt.Start();
        }
        private void Pruefen(object sender, EventArgs e)
        {
            // This is the age of the whole process, not of the window.
            int alterMs = (int)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
            bool unvollstaendig = VideoDesktopHost.LetzterJoinZurueck && VideoDesktopHost.LetzteFreigabe == "thread-ende";
            string grund = FensterSitzung.Grund(alterMs, VideoDesktopHost.JoinVersuche, VideoDesktopHost.JoinUnvollstaendig, unvollstaendig, VideoDesktopHost.LetzteEpoche, startEpoche);
            if (grund == "weiter") return;
            Log.Schreiben("FENSTER schritt=" + grund + " alterMs=" + alterMs + " epoche=" + VideoDesktopHost.LetzteEpoche + " joins=" + VideoDesktopHost.JoinVersuche + " unvollstaendig=" + VideoDesktopHost.JoinUnvollstaendig + " freigabe=" + VideoDesktopHost.LetzteFreigabe);
            // "wechsel" ends the run normally. Any other reason marks an abort, which turns the
            // exit code into 10.
            if (grund != "wechsel") abbruch = true;
            // The timer is stopped before closing so no further tick runs during shutdown.
            if (takt != null) takt.Stop(); Close();
        }
        private void Geschlossen(object sender, FormClosedEventArgs e)
        {
            if (takt != null) takt.Stop();
            // The host's final step runs on every close, including aborts, and its code is then
            // replaced by 10 if the run was aborted.
            int code = VideoDesktopHost.SchlussAusfuehren(); if (abbruch) code = 10;
            EndeCode = code; Log.Schreiben("FENSTER schluss code=" + code + " abbruch=" + (abbruch ? "ja" : "nein"));
        }
    }
}
