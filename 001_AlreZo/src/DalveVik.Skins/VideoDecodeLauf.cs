/*
 * Runs the hidden video-decode maintenance pass and returns an exit code: 0 when it finishes, when
 * it is not on Windows or when the player did not start, 2 when the file is missing or the local
 * choice fails, 3 outside the test folder or on another source error, and 10 when the player
 * thread's join was not confirmed. The order is fixed: optional session policy, file and hash
 * check, reader probe and class, player start, wait for movement, then stopping the "vorschau"
 * slot. Memory lines before, during and after the stop bracket the run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;

namespace DalveVik.Skins
{
    /// <summary>
    /// Hidden Test-/Maintenance-Lauf `video-decode`. Testordner only. Normal startet nichts.
    /// Fragt Leser, Transform und Qualität vor dem Bild. Seine Herkunft bleibt natürlich beim Leser.
    /// Kein Katalog, keine Live-Regel, keine Simulation.
    /// </summary>
    public static class VideoDecodeLauf
    {
        public static int Runde(string datei, string sha, string politik)
        {
            // The check comes before any state is written, so a run outside the test folder
            // changes nothing.
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP video-decode nur im Testordner"); return 3; }
            if (!string.IsNullOrEmpty(politik)) // explicit session proof only
            {
                // Load, change and save, so only the display policy of the stored settings is
                // replaced, with the value PolitikName returns.
                var s = VideoBetrieb.Laden();
                s.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(s);
                Log.Schreiben("VIDEO politik session=" + s.DisplayAusPolitik + " produkt-default=pause override=ausdruecklich datei=testordner");
            }
            string shaGelesen, voll;
            var fehler = VideoLokalWahl.Waehlen(datei, sha, out voll, out shaGelesen, out long bytes);
            // Only "datei-fehlt" maps to 2; every other source error returns 3.
            if (fehler != null) { Log.Schreiben("STOP quelle " + fehler); return fehler == "datei-fehlt" ? 2 : 3; }

            Log.Schreiben("PHASE tore quelle=" + bytes + " frage=leser-transform-und-prozessspeicher katalog=nein simulation=nein");
            // Off Windows the run ends with 0 before any reader probe or player start.
            if (!VideoDesktopHost.IstWindows)
            {
                Log.Schreiben("DECODE klasse=unbekannt fakt=nicht-gelesen engineDecoder=nicht-gelesen pipeline=kein-windows");
                return 0;
            }
            Log.Schreiben(VideoSpeicher.Zeile("vorher", VideoSpeicher.Lesen()));
            var p = VideoLeserProbe.Lesen(voll);
            var klasse = VideoDecodePfad.Klasse(p.Fakt);
            // The class is stored on the host before the player starts.
            VideoDesktopHost.DecodeKlasseName = klasse;
            Log.Schreiben("DECODE klasse=" + klasse + " fakt=" + p.Fakt + " clsid=" + p.Clsid
                + " dxgiManager=" + (p.Manager ? "ja" : "nein") + " hardwareRegistriert=" + p.HardwareAnzahl
                + " engineDecoder=nicht-gelesen pipeline=source-reader umrechnung=nein");
            Log.Schreiben("DECODE fassung " + VideoDecodePfad.FehlendeFassung(p.Breite, p.Hoehe, false, p.Groesse) + " quelle=GetNativeMediaType");

            // The file is chosen a second time for the player; any error string returns 2.
            if (VideoLauf.LokalWaehlen(voll) != null) return 2;
            var wie = VideoLauf.LokalStart(false);
            // Only these three start states count as a started player.
            if (wie != VideoHostStand.GestartetHardware && wie != VideoHostStand.GestartetSoftware
                && wie != VideoHostStand.PausiertVorBild)
            {
                Log.Schreiben("DECODE ergebnis=klasse-geschrieben player=nein stand=" + wie
                    + " engineDecoder=" + VideoDesktopHost.EngineDecoder + " sicht=nein fps=nein vramDecoder=nein");
                return 0; // not started is not a product failure
            }
            // Waits up to 3000 ms for the position to move forward by 0.15.
            Bewegt(0.15, 3000);
            Log.Schreiben(VideoSpeicher.Zeile("waehrend", VideoSpeicher.Lesen()));
            // The join counter is read before the stop, so a join counts only if the counter rose,
            // the last join returned and the release reason is "thread-ende".
            int v0 = VideoDesktopHost.JoinVersuche;
            VideoDesktopHost.StoppenSlot("vorschau");
            bool join = VideoDesktopHost.JoinVersuche > v0 && VideoDesktopHost.LetzterJoinZurueck
                && VideoDesktopHost.LetzteFreigabe == "thread-ende";
            Log.Schreiben(VideoSpeicher.Zeile("nach-stopp", VideoSpeicher.Lesen()));
            Log.Schreiben("DECODE ergebnis=klasse-geschrieben playerJoin=" + (join ? "signal" : "offen")
                + " engineDecoder=" + VideoDesktopHost.EngineDecoder + " sicht=nein fps=nein vramDecoder=nein");
            return join ? 0 : 10;
        }

        /// <summary>
        /// Polls every 200 ms and stops early once the process has run longer than AufsichtMs. If
        /// the start position is "1.0", the loop ends once it reads 1.15 or more. An unreadable
        /// start gives -1, so any readable position of 0 or more ends it.
        /// </summary>
        private static void Bewegt(double mindest, int ms)
        {
            double anfang = Zahl(VideoDesktopHost.Position);
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) break;
                Thread.Sleep(200);
                if (Zahl(VideoDesktopHost.Position) >= anfang + mindest
                    && Zahl(VideoDesktopHost.Position) >= 0) break;
            }
        }
        /// <summary>
        /// Measures the age of the whole process, not of this wait.
        /// </summary>
        private static bool ZuLang() { using (var p = Process.GetCurrentProcess()) return (DateTime.Now - p.StartTime).TotalMilliseconds > FensterSitzung.AufsichtMs; }
        /// <summary>
        /// Parses with the invariant culture and returns -1 for text that is not a number.
        /// </summary>
        private static double Zahl(string t) { double v; return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : -1; }
    }
}
