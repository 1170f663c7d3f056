/*
 * Runs a self-check of the local video library that works only inside the test folder: it
 * optionally stores a display policy, picks a local source file, builds a two-entry preview list
 * whose second entry points to a deleted stub, and checks the stored list. On Windows it then
 * starts the preview, pauses it, asks for the next entry while paused and again after resuming,
 * stops playback and checks that neither role is still running. The return value is the result: 0
 * passes, 2 and 3 are setup stops, 4 is a list failure, and 10 and 14 are playback failures.
 */
using System.IO;
using System.Threading;
namespace DalveVik.Skins
{
    public static class VideoBibliothekLauf
    {
        public static int Runde(string datei, string sha, string politik)
        {
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP video-bibliothek nur im Testordner"); return 3; }
            if (!string.IsNullOrEmpty(politik))
            {
                VideoEinstellungen p = VideoBetrieb.Laden();
                p.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(p);
                Log.Schreiben("VIDEO politik session=" + p.DisplayAusPolitik + " produkt-default=pause override=ausdruecklich datei=testordner powerEreignis=nicht-erfunden");
            }
            string quelle, hash; long bytes;
            string fehler = VideoLokalWahl.Waehlen(datei, sha, out quelle, out hash, out bytes);
            // Only the error text "datei-fehlt" maps to 2. Every other selection error returns 3,
            // before any library settings are changed.
            if (fehler != null) { Log.Schreiben("STOP " + fehler + " gestartet=nein katalog=nein"); return fehler == "datei-fehlt" ? 2 : 3; }
            var e = VideoBetrieb.Laden();
            // Settings are reset to a non-repeating, non-automatic preview list with an empty
            // library, so the count check below can expect exactly two entries.
            e.AutoPlay = false; e.Wiederholen = false; e.PlaylistRolle = "vorschau"; e.IntervallMinuten = 0;
            e.Lokal.Clear(); e.LokalIndex = 0;
            var a = VideoLokalBibliothek.Merken(e, quelle);
            // A one-byte stub is created only so it can be recorded and then deleted. This leaves
            // the second entry as a reference to a missing file, which Lage must report as
            // "fehlt".
            string fehlt = Path.Combine(Pfade.TestWurzel, "fehlt-verweis.mp4");
            File.WriteAllBytes(fehlt, new byte[] { 1 });
            VideoLokalBibliothek.Merken(e, fehlt);
            File.Delete(fehlt);
            // Puts the index back on the first entry before saving, whatever the two Merken calls
            // left in it.
            e.LokalIndex = 0;
            VideoBetrieb.Speichern(e);
            var l = VideoBetrieb.Laden();
            bool liste = l.Lokal.Count == 2 && !l.AutoPlay && !l.Wiederholen && l.PlaylistRolle == "vorschau";
            // The source counts as untouched when it still exists with the byte length reported by
            // the selection.
            bool unveraendert = File.Exists(quelle) && new FileInfo(quelle).Length == bytes;
            bool stub = !File.Exists(fehlt);
            string lage2 = VideoLokalBibliothek.Lage(l.Lokal[1]);
            Log.Schreiben("LOKAL liste=" + l.Lokal.Count + " autoplay=nein wiederholen=aus rolle=vorschau lage2=" + lage2 + " quelle-unberuehrt=" + (unveraendert ? "ja" : "nein") + " stub-weg=" + (stub ? "ja" : "nein") + " katalog=nein");
            if (!liste || lage2 != "fehlt" || !unveraendert || !stub) return 4;
            // Off Windows the check ends after the list tests and returns 0.
            if (!VideoDesktopHost.IstWindows) { Log.Schreiben("VIDEO host art=kein-windows gestartet=nein decoder=unbekannt"); return 0; }
            if (VideoLauf.LokalWaehlen(a.Pfad) != null) return 2;
            VideoHostStand st = VideoLauf.LokalStart(false);
            bool gespielt = st == VideoHostStand.Gestartet || st == VideoHostStand.GestartetSoftware;
            Log.Schreiben("VIDEO start rolle=vorschau stand=" + st + " gespielt=" + (gespielt ? "ja" : "nein") + " desktop=nein decoder=unbekannt");
            // A start that did not reach playing is stopped. The paused-before-first-frame state
            // returns 14, and any other state returns 10.
            if (!gespielt) { VideoLauf.LokalStoppen("vorschau"); return st == VideoHostStand.PausiertVorBild ? 14 : 10; }
            // The waits give the host time to advance playback and to apply the pause before
            // position and engine state are read.
            Thread.Sleep(1500);
            string vor = VideoDesktopHost.Position;
            VideoLauf.NutzerPause(true);
            Thread.Sleep(700);
            bool pausiert = VideoDesktopHost.PausiertEngine;
            var schritt = VideoLokalBibliothek.Naechstes(VideoBetrieb.Laden(), true);
            var danach = VideoBetrieb.Laden();
            Log.Schreiben("LOKAL pause isPaused=" + (pausiert ? "ja" : "nein") + " position=" + vor + " nach=" + VideoDesktopHost.Position + " index=" + danach.LokalIndex + " hinweis=" + schritt.Hinweis);
            // Asking for the next entry while paused must leave the stored index on 0. Otherwise
            // both roles are stopped and 10 is returned.
            if (!pausiert || danach.LokalIndex != 0) { Aufraeumen(); return 10; }
            VideoLauf.NutzerPause(false);
            var spaeter = VideoLokalBibliothek.Naechstes(VideoBetrieb.Laden(), false);
            VideoBetrieb.Speichern(VideoBetrieb.Laden());
            bool desktopLebt = VideoDesktopHost.RolleLebt("desktop");
            bool unberuehrt = File.Exists(quelle) && new FileInfo(quelle).Length == bytes;
            Log.Schreiben("LOKAL naechstes lage=" + spaeter.Lage + " abspielen=" + (spaeter.Abspielen ? "ja" : "nein") + " desktopLebt=" + (desktopLebt ? "ja" : "nein") + " quelle-unberuehrt=" + (unberuehrt ? "ja" : "nein") + " " + spaeter.Hinweis);
            VideoLauf.LokalStoppen("vorschau");
            bool ende1 = !VideoDesktopHost.RolleLebt("vorschau");
            bool ende2 = !VideoDesktopHost.RolleLebt("desktop");
            var endeBetrieb = VideoBetrieb.Laden();
            Log.Schreiben("LOKAL ende liste=" + endeBetrieb.Lokal.Count + " vorschauLebt=" + (ende1 ? "nein" : "ja") + " desktopLebt=" + (ende2 ? "nein" : "ja") + " autoplay=nein sicht=nicht-abgenommen katalog=nein");
            // Passes only if both roles are gone, the step after resuming did not play and
            // reported the missing entry, the list still holds two entries, and the source is
            // unchanged.
            if (!ende1 || !ende2 || spaeter.Abspielen || spaeter.Lage != "fehlt" || endeBetrieb.Lokal.Count != 2 || !unberuehrt) return 10;
            return 0;
        }

        /// <summary>
        /// Stops both roles and swallows errors, so a failure on the preview does not skip stopping
        /// the desktop.
        /// </summary>
        private static void Aufraeumen()
        {
            try { VideoLauf.LokalStoppen("vorschau"); } catch { }
            try { VideoLauf.LokalStoppen("desktop"); } catch { }
        }
    }
}
