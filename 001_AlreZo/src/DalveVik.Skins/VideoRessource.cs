/*
 * Runs one test-only measurement round for a local video. It records the display-off policy, picks
 * and verifies the file, measures four timed phases (idle, active, paused, after stop) and writes
 * them to a report in the test folder. Each phase goes through Messen, which wraps a sleep of
 * ProzessFenster.SollMs between ProzessFenster.Beginn and Ende and compares the VideoDesktopHost
 * counters with the values taken before. It returns 3 for a refusal, 2 for a missing file, 16 if a
 * role is still alive after the second stop, and 0 otherwise.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace DalveVik.Skins
{
    public static class VideoRessource
    {
        public static readonly string[] Phasen = ProzessFenster.Phasen;

        /// <summary>Messrunde für Fenster, CPU, RAM und Start/Stopp. GPU und Bild bleiben offen, bis eine Sicht feststeht.</summary>
        public static int Runde(string datei, string sha, string politik)
        {
            // Outside a test run nothing is changed or started, and 3 is returned.
            if (!Pfade.IstTestLauf)
            {
                Log.Schreiben("STOP video-ressource nur im Testordner");
                return 3;
            }
            // A given policy is written to the saved settings before anything starts, so it stays
            // in place after this round. Without one, the current setting is only logged.
            if (!string.IsNullOrEmpty(politik))
            {
                VideoEinstellungen jetzt = VideoBetrieb.Laden();
                jetzt.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(jetzt);
                Log.Schreiben("VIDEO politik session=" + jetzt.DisplayAusPolitik + " produkt-default=pause override=ausdruecklich datei=testordner powerEreignis=nicht-erfunden");
            }
            else
                Log.Schreiben("VIDEO politik session=" + VideoBetrieb.PolitikName(VideoBetrieb.Laden().DisplayAusPolitik) + " produkt-default=pause override=nein");
            string pfad; string nachgewiesenSha; long bytes;
            // The file is chosen and its hash checked first. A missing file returns 2 and any
            // other reason returns 3, with no player started.
            string grund = VideoLokalWahl.Waehlen(datei, sha, out pfad, out nachgewiesenSha, out bytes);
            if (grund != null)
            {
                Log.Schreiben("STOP " + grund + " gestartet=nein katalog=nein");
                return grund == "datei-fehlt" ? 2 : 3;
            }
            // VideoLauf checks the chosen path a second time, with the same mapping of missing
            // file to 2 and everything else to 3.
            string fehler = VideoLauf.LokalWaehlen(pfad);
            if (fehler != null)
            {
                Log.Schreiben("STOP " + fehler + " gestartet=nein");
                return fehler == "datei-fehlt" ? 2 : 3;
            }
            Log.Schreiben("VIDEO datei bytes=" + bytes + " sha256=gleich schreibgeschuetzt=gelesen katalog=nein decoder=unbekannt pfad=" + pfad);
            Log.Schreiben("MESSUNG plan fenster=4 sollMs=" + ProzessFenster.SollMs + " phasen=leerlauf,aktiv,pause,nach-stopp prozess=lebt einheit=prozessCpuMs/wandMs einKern=1 ram=WorkingSet+PrivateBytes vram=nein fps=nein gewinnziel=keins");
            StringBuilder zusammen = new StringBuilder();
            zusammen.AppendLine("einheit=prozessCpuMs/wandMs einKern=1 ram=bytes vram=nein fps=nein decoder=unbekannt sollMs=" + ProzessFenster.SollMs);
            // The idle phase is measured before any start and serves as the baseline for the later
            // phases.
            zusammen.AppendLine(Messen("leerlauf", false, 0, 0));
            VideoHostStand start = VideoHostStand.KeinWindows;
            bool gespielt = false;
            if (!VideoDesktopHost.IstWindows)
                Log.Schreiben("VIDEO host art=kein-windows gestartet=nein decoder=unbekannt");
            else
            {
                // A start that throws is recorded as EngineFehler, so the round continues and
                // still measures and stops.
                try { start = VideoLauf.LokalStart(false); }
                catch (Exception e) { Log.Schreiben("VIDEO start " + e.GetType().Name + " gestartet=nein"); start = VideoHostStand.EngineFehler; }
                // Only the two started states count as playing. Every other stand leaves gespielt
                // false, and the user pause is skipped.
                gespielt = start == VideoHostStand.GestartetMitDxgi || start == VideoHostStand.GestartetSoftware;
                Log.Schreiben("VIDEO start stand=" + start + " gespielt=" + (gespielt ? "ja" : "nein") + " rolle=vorschau decoder=unbekannt dxgi=kein-hardwarebeleg");
            }
            // The counters are sampled before the active phase, so Messen can report how many
            // presents and distinct timestamps fell within it.
            int p0 = VideoDesktopHost.PresentOk, t0 = VideoDesktopHost.PtsEinzig;
            zusammen.AppendLine(Messen("aktiv", gespielt, p0, t0));
            if (gespielt)
            {
                VideoLauf.NutzerPause(true);
            }
            else
                Log.Schreiben("PAUSE entfaellt grund=kein-player");
            // The pause phase is measured even without playback, so the report always holds four
            // phase lines.
            zusammen.AppendLine(Messen("pause", gespielt, VideoDesktopHost.PresentOk, VideoDesktopHost.PtsEinzig));
            // The first stop targets only the preview. A desktop role left running shows up as
            // lebt=ja here.
            VideoLauf.LokalStoppen("vorschau");
            bool nochda = VideoDesktopHost.RolleLebt("vorschau") || VideoDesktopHost.RolleLebt("desktop");
            Log.Schreiben("STOPP erster lebt=" + (nochda ? "ja" : "nein") + " app=bleibt");
            zusammen.AppendLine(Messen("nach-stopp", false, VideoDesktopHost.PresentOk, VideoDesktopHost.PtsEinzig));
            // The second stop covers both roles, and its result alone decides the return value.
            VideoLauf.LokalStoppen("vorschau");
            VideoLauf.LokalStoppen("desktop");
            bool nochda2 = VideoDesktopHost.RolleLebt("vorschau") || VideoDesktopHost.RolleLebt("desktop");
            Log.Schreiben("STOPP zweiter lebt=" + (nochda2 ? "ja" : "nein") + " app=bleibt");
            // A failure to write the report is logged but does not change the result code.
            try
            {
                string dir = Path.Combine(Pfade.TestWurzel, "belege");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "ressource.txt"), zusammen.ToString(), Encoding.UTF8);
                Log.Schreiben("MESSUNG datei=belege/ressource.txt prozess=lebt");
            }
            catch (Exception e) { Log.Schreiben("MESSUNG datei " + e.GetType().Name); }
            Log.Schreiben("VIDEO ende sicht=nicht-abgenommen decoder=unbekannt vram=nein fps=nein katalog=nein");
            return nochda2 ? 16 : 0;
        }

        /// <summary>
        /// Blocks the calling thread for SollMs, then joins the process window line with present
        /// and timestamp deltas. For example, present0 120 and 150 at the end give presentDelta=30.
        /// The line is logged and also returned for the report.
        /// </summary>
        private static string Messen(string phase, bool gespielt, int present0, int pts0)
        {
            ProzessFenster.Beginn(phase);
            Thread.Sleep(ProzessFenster.SollMs);
            ProzessProbe ende = ProzessFenster.Ende();
            int p1 = VideoDesktopHost.PresentOk, t1 = VideoDesktopHost.PtsEinzig;
            string zeile = ProzessFenster.Zeile(ende) + " gespielt=" + (gespielt ? "ja" : "nein") + " presentAnfang=" + present0 + " presentEnde=" + p1 + " presentDelta=" + (p1 - present0) + " ptsAnfang=" + pts0 + " ptsEnde=" + t1 + " ptsDelta=" + (t1 - pts0) + " presentBedeutung=S_OK-zaehler keine-sicht keine-fps quelle=" + VideoDesktopHost.EngineRahmen + " ausgabe=" + VideoDesktopHost.AusgabeBreite + "x" + VideoDesktopHost.AusgabeHoehe + " decoder=unbekannt";
            Log.Schreiben(zeile);
            return zeile;
        }
    }
}
