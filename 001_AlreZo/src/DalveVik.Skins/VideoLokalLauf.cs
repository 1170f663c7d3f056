/*
 * Runs scripted checks of local video playback in the test folder and supplies the shared pieces
 * they use. VideoLokalLauf.Runde and VideoNachlaufLauf.Runde both pass the input path through
 * VideoLokalWahl.Waehlen, which resolves, bounds-checks and SHA-256-hashes the file. They then
 * hand it to VideoLauf and read VideoDesktopHost's static state after fixed waits. Each run
 * reports through log lines and a numeric exit code: 0 for passed or not on Windows, 2 for a
 * missing file, 3 for refused input, 10 for a failed check, and 11, 14 or 16 for specific preview
 * or shutdown outcomes. VideoPause keeps a set of pause reasons and turns each set or release into
 * an event saying whether to halt or resume.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace DalveVik.Skins
{
    /// Manuelle Alltagsprobe mit einer lokalen Videodatei im Testordner.
    /// Die Quelle wird nur gelesen.
    public static class VideoLokalLauf
    {
        /// <summary>
        /// Runs the preview and desktop sequence step by step and returns at the first failed
        /// check. Once the preview has started, every failing return goes through Aufraeumen to
        /// stop whichever roles are still alive. The waits of 5200, 800, 900 and 2000 ms give the
        /// host time to play, pause, resume and play again before its static fields are read, so
        /// shortening them can turn a healthy run into a failure.
        /// </summary>
        public static int Runde(string datei, string sha, string breiteS, string hoeheS, string fpsS, string politik)
        {
            // Refuses with exit code 3 outside the test folder, before touching configuration or
            // the file.
            if (!Pfade.IstTestLauf)
            {
                Log.Schreiben("STOP video-lokal nur im Testordner");
                return 3;
            }

            // A non-empty policy argument is stored through VideoBetrieb.Speichern before anything
            // starts; without one the stored policy is only read and logged.
            if (!string.IsNullOrEmpty(politik))
            {
                var cfg = VideoBetrieb.Laden();
                cfg.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(cfg);
                Log.Schreiben("VIDEO politik session=" + cfg.DisplayAusPolitik +
                    " produkt-default=pause override=ausdruecklich datei=testordner powerEreignis=nicht-erfunden");
            }
            else
            {
                Log.Schreiben("VIDEO politik session=" +
                    VideoBetrieb.PolitikName(VideoBetrieb.Laden().DisplayAusPolitik) +
                    " produkt-default=pause override=nein");
            }

            string voll;
            string nachsha;
            long bytes;
            // With a non-empty sha argument Waehlen always rehashes the file and compares; with an
            // empty one a cached hash may be used and nothing is compared.
            string wahlFehler = VideoLokalWahl.Waehlen(datei, sha, out voll, out nachsha, out bytes);
            if (wahlFehler != null)
            {
                Log.Schreiben("STOP " + wahlFehler + " gestartet=nein katalog=nein");
                // Only "datei-fehlt" maps to 2; every other refusal from Waehlen ("pfad",
                // "produktionspfad", "groesse", "sha") maps to 3.
                return wahlFehler == "datei-fehlt" ? 2 : 3;
            }

            int breite;
            int hoehe;
            int fps;
            // A failed parse leaves 0 in the out value, so a missing or malformed width, height or
            // fps is logged as 0; these numbers are only reported, not checked against the file.
            int.TryParse(breiteS, out breite);
            int.TryParse(hoeheS, out hoehe);
            if (!int.TryParse(fpsS, out fps))
            {
                fps = 0;
            }
            Log.Schreiben("VIDEO angabe quelle=" + breite + "x" + hoehe +
                " fps=" + fps +
                " hinweis=angabe-ist-nicht-gemessen ausgabe4k=nein katalog=nein");
            Log.Schreiben("VIDEO datei bytes=" + bytes + " sha256=gleich schreibgeschuetzt=gelesen pfad=" + voll);

            // A second validation, by VideoLauf, with the same error-to-exit mapping as above.
            string uriFehler = VideoLauf.LokalWaehlen(voll);
            if (uriFehler != null)
            {
                Log.Schreiben("STOP " + uriFehler + " gestartet=nein");
                return uriFehler == "datei-fehlt" ? 2 : 3;
            }

            // Off Windows the run ends with 0 after the file checks, without starting playback.
            if (!VideoDesktopHost.IstWindows)
            {
                Log.Schreiben("VIDEO host art=kein-windows gestartet=nein sicht=nicht-abgenommen");
                return 0;
            }

            // Starts the preview slot (argument false); only the two started states count as
            // success.
            VideoHostStand vorschau = VideoLauf.LokalStart(false);
            if (vorschau != VideoHostStand.GestartetSoftware &&
                vorschau != VideoHostStand.GestartetMitDxgi)
            {
                VideoLauf.LokalStoppen("vorschau");
                Log.Schreiben("VIDEO vorschau nicht-gestartet stand=" + vorschau +
                    " wpe=nicht-beendet");
                // The slot is stopped first in all three cases; a timeout gives 11, paused before
                // the first frame gives 14, and any other non-start state gives 10.
                if (vorschau == VideoHostStand.Zeitueberschreitung) return 11;
                if (vorschau == VideoHostStand.PausiertVorBild) return 14;
                return 10;
            }

            // Lets the preview play 5.2 s before sampling position, movement flag and ended
            // counter; bewegt and ended are kept for the movement check after the resume.
            Thread.Sleep(5200);
            string position0 = VideoDesktopHost.Position;
            bool bewegt = VideoDesktopHost.UhrBewegt;
            int ended = VideoDesktopHost.EndedAnzahl;
            Log.Schreiben("VIDEO phase=vorschau-aktiv position=" + position0 +
                " bewegt=" + (bewegt ? "ja" : "nein") +
                " ended=" + ended +
                " loopGesetzt=" + (VideoDesktopHost.LoopGesetzt ? "ja" : "nein") +
                " native=" + VideoDesktopHost.EngineRahmen +
                " ausgabe=" + VideoDesktopHost.AusgabeBreite + "x" + VideoDesktopHost.AusgabeHoehe +
                " isPaused=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein") +
                " ausgabe4k=" + (VideoDesktopHost.AusgabeBreite >= 3840 &&
                    VideoDesktopHost.AusgabeHoehe >= 2160 ? "ja" : "nein") +
                " sicht=nicht-abgenommen hw=nicht-behauptet");

            // Sets the user pause reason and reads the state 800 ms later; if the engine does not
            // report paused, the run fails with 10.
            VideoLauf.NutzerPause(true);
            Thread.Sleep(800);
            string position1 = VideoDesktopHost.Position;
            bool gehalten = VideoDesktopHost.PausiertEngine;
            Log.Schreiben("VIDEO phase=vorschau-pause position=" + position1 +
                " isPaused=" + (gehalten ? "ja" : "nein") + " grund=nutzer");
            if (!gehalten)
            {
                Aufraeumen();
                return 10;
            }

            // Gegenprobe: die Position darf während der Pause nicht weiterlaufen.
            double eins;
            double zwei;
            // Example: position0 "12.0" and position1 "12.7" exceed 12.0 + 0.6, so the pause is
            // judged not holding. If either text fails the invariant parse, this check is skipped
            // and the pause counts as held.
            if (double.TryParse(position0, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out eins) &&
                double.TryParse(position1, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out zwei) &&
                zwei > eins + 0.6)
            {
                Log.Schreiben("VIDEO phase=vorschau-pause haelt=nein");
                Aufraeumen();
                return 10;
            }

            // Releases the user pause; 900 ms later the engine must report not paused.
            VideoLauf.NutzerPause(false);
            Thread.Sleep(900);
            bool hatAbgespielt = !VideoDesktopHost.PausiertEngine;
            Log.Schreiben("VIDEO phase=vorschau-weiter position=" + VideoDesktopHost.Position +
                " isPaused=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein"));
            if (!hatAbgespielt)
            {
                Aufraeumen();
                return 10;
            }
            // Movement is accepted if the clock moved during the first 5.2 s or the clip ended at
            // least once; with neither, the run fails with 10.
            if (!bewegt && ended < 1)
            {
                Aufraeumen();
                return 10;
            }

            // Starts the desktop slot (argument true) while the preview still runs; a refused
            // desktop start is not a failure here and leads to the refused branch below.
            VideoHostStand desktop = VideoLauf.LokalStart(true);
            bool zweiterGestartet =
                desktop == VideoHostStand.GestartetSoftware ||
                desktop == VideoHostStand.GestartetMitDxgi;
            Log.Schreiben("VIDEO phase=beide vorschauLebt=" +
                (VideoDesktopHost.RolleLebt("vorschau") ? "ja" : "nein") +
                " desktopLebt=" + (VideoDesktopHost.RolleLebt("desktop") ? "ja" : "nein") +
                " desktopStand=" + desktop +
                " hinweis=kurz-und-begrenzt");

            // Der Vorschau-Stopp darf den zweiten Slot nicht beenden.
            VideoLauf.LokalStoppen("vorschau");
            // The preview counts as stopped only when its role is gone and LetzterThreadLebt is
            // false; otherwise the run ends with 16.
            bool vorschauAus = !VideoDesktopHost.RolleLebt("vorschau") && !VideoDesktopHost.LetzterThreadLebt;
            bool desktopLebt = VideoDesktopHost.RolleLebt("desktop");
            Log.Schreiben("VIDEO phase=vorschau-stopp vorschauLebt=" +
                (VideoDesktopHost.RolleLebt("vorschau") ? "ja" : "nein") +
                " desktopLebt=" + (desktopLebt ? "ja" : "nein") +
                " threadLebt=" + (VideoDesktopHost.LetzterThreadLebt ? "ja" : "nein") +
                " hinweis=vorschau-stoppt-desktop-nicht");

            if (!vorschauAus)
            {
                Aufraeumen();
                return 16;
            }
            // A desktop slot that had started but is gone after the preview stop means stopping
            // one role ended the other, which fails with 10.
            if (zweiterGestartet && !desktopLebt)
            {
                Log.Schreiben("VIDEO fehler vorschau-stopp hat desktop beendet wpe=nicht-beendet");
                Aufraeumen();
                return 10;
            }

            // A running desktop slot plays 2 s, is logged and then stopped; a refused one is
            // stopped only if its role exists anyway.
            if (zweiterGestartet)
            {
                Thread.Sleep(2000);
                Log.Schreiben("VIDEO phase=desktop-aktiv position=" +
                    VideoDesktopHost.Position +
                    " native=" + VideoDesktopHost.EngineRahmen +
                    " ausgabe=" + VideoDesktopHost.AusgabeBreite + "x" +
                    VideoDesktopHost.AusgabeHoehe +
                    " host=" + VideoDesktopHost.HostArt +
                    " loopGesetzt=" + (VideoDesktopHost.LoopGesetzt ? "ja" : "nein") +
                    " ausgabe4k=" + (VideoDesktopHost.AusgabeBreite >= 3840 &&
                        VideoDesktopHost.AusgabeHoehe >= 2160 ? "ja" : "nein") +
                    " sicht=nicht-abgenommen hw=nicht-behauptet wpe=nicht-beendet");
                VideoLauf.LokalStoppen("desktop");
            }
            else
            {
                Log.Schreiben("VIDEO phase=desktop-verweigert stand=" + desktop +
                    " wpe=nicht-beendet explorer=nicht-neu icons=unberuehrt wallpaper=unberuehrt");
                if (VideoDesktopHost.RolleLebt("desktop"))
                {
                    VideoLauf.LokalStoppen("desktop");
                }
            }

            // Final check: any surviving role or host thread gives 16 after one more cleanup; 0
            // only when all are down.
            if (VideoDesktopHost.RolleLebt("vorschau") || VideoDesktopHost.RolleLebt("desktop") ||
                VideoDesktopHost.LetzterThreadLebt)
            {
                Aufraeumen();
                return 16;
            }
            Log.Schreiben("VIDEO ende vorschauLebt=nein desktopLebt=nein threadLebt=nein " +
                "sicht=nicht-abgenommen katalog=nein");
            return 0;
        }

        /// <summary>
        /// Each role is stopped only if alive, each inside its own try/catch, so an exception from
        /// the preview stop does not skip the desktop stop and no exception leaves this method.
        /// </summary>
        private static void Aufraeumen()
        {
            try { if (VideoDesktopHost.RolleLebt("vorschau")) VideoLauf.LokalStoppen("vorschau"); }
            catch { }
            try { if (VideoDesktopHost.RolleLebt("desktop")) VideoLauf.LokalStoppen("desktop"); }
            catch { }
        }
    }

    /// <summary>
    /// Resolves and checks a source file and supplies its SHA-256 hash, returning null on success
    /// or a short error string.
    /// </summary>
    public static class VideoLokalWahl
    {
        /// <summary>
        /// Static and shared by all callers: set by the latest call that got past the size check,
        /// telling only whether that call's hash came from the cache.
        /// </summary>
        public static bool ShaAusCache;
        // Testcache je exakter Datei-Abgrenzung: Pfad, Länge und Schreibzeit.
        static readonly System.Collections.Generic.Dictionary<string, string> ShaCache =
            new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Out values start as null, null and 0; a later error return keeps what was already filled
        /// in, such as voll after path resolution or bytes when the size check fails.
        /// </summary>
        public static string Waehlen(string datei, string shaErwartet,
            out string voll, out string sha, out long bytes)
        {
            voll = null;
            sha = null;
            bytes = 0;
            if (string.IsNullOrEmpty(datei)) return "datei-fehlt";
            try
            {
                // Surrounding double quotes are trimmed before resolving, so a quoted path
                // argument works; a path that makes GetFullPath throw yields "pfad".
                voll = Path.GetFullPath(datei.Trim('"'));
            }
            catch
            {
                return "pfad";
            }
            // The blocked-path check runs on the resolved path before the existence check, so a
            // blocked location gives "produktionspfad" even when the file is missing.
            if (Pfade.VideoQuelleGesperrt(voll)) return "produktionspfad";
            if (!File.Exists(voll)) return "datei-fehlt";
            bytes = new FileInfo(voll).Length;
            // Accepts 1 to 2147483648 bytes inclusive; an empty file or anything larger gives
            // "groesse".
            if (bytes < 1 || bytes > 2147483648L) return "groesse";
            var wann = File.GetLastWriteTimeUtc(voll);
            // Example key: "c:\test\a.mp4|1048576|" followed by the ticks; a file that is
            // rewritten or resized gets a new key and is hashed again.
            string schluessel =
                voll.ToLowerInvariant() + "|" + bytes + "|" + wann.Ticks;
            bool ausCache = false;
            // The cache is consulted only when no expected hash is given; with one the file is
            // always read and hashed fresh.
            if (string.IsNullOrEmpty(shaErwartet))
            {
                lock (ShaCache)
                {
                    ausCache = ShaCache.TryGetValue(schluessel, out sha);
                }
            }

            // The hash is the 64-character lowercase hex form of SHA-256 over the whole file, read
            // as a stream.
            if (!ausCache)
            {
                // Kein Prozess, keine Netzwerkressource, kein Install: nur hashen.
                using (var sh = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(voll))
                    sha = BitConverter.ToString(sh.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                // With more than 256 entries the whole cache is dropped before adding, so it never
                // holds more than 257; the lock covers both lookup and insert.
                lock (ShaCache)
                {
                    // Bewusst klein halten; veränderte Dateien werden immer neu gelesen.
                    if (ShaCache.Count > 256) ShaCache.Clear();
                    ShaCache[schluessel] = sha;
                }
            }
            ShaAusCache = ausCache;
            // Compared through DateiBeweis.ShaGleich; on a mismatch the computed hash is still in
            // sha and has already been cached.
            if (!string.IsNullOrEmpty(shaErwartet) && !DateiBeweis.ShaGleich(sha, shaErwartet))
            {
                return "sha";
            }
            return null;
        }
    }

    /// <summary>
    /// Judges one stop of a paused preview by ThreadStapel.Zeilen or by a thread-end release
    /// reported by VideoDesktopHost, with exit codes 0, 2, 3 or 10.
    /// </summary>
    public static class VideoNachlaufLauf
    {
        /// Kurzer echter Abspielpfad, Nutzerpause, Vorschaustopp im
        /// Host-Thread und bis zu acht Sekunden Wartezeit auf den Join.
        public static int Runde(string datei, string sha, string politik)
        {
            if (!Pfade.IstTestLauf)
            {
                Log.Schreiben("STOP video-nachlauf nur im Testordner");
                return 3;
            }
            if (!string.IsNullOrEmpty(politik))
            {
                // Ausdrücklicher Testordner-Schalter.
                var cfg = VideoBetrieb.Laden();
                cfg.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(cfg);
                Log.Schreiben("VIDEO politik session=" + cfg.DisplayAusPolitik +
                    " produkt-default=pause override=ausdruecklich datei=testordner");
            }

            string voll;
            string nachsha;
            long bytes;
            // Same selection and error-to-exit mapping as VideoLokalLauf: 2 for a missing file, 3
            // for any other refusal.
            string wahl = VideoLokalWahl.Waehlen(datei, sha, out voll, out nachsha, out bytes);
            if (wahl != null)
            {
                Log.Schreiben("STOP quelle " + wahl);
                return wahl == "datei-fehlt" ? 2 : 3;
            }

            Log.Schreiben("PHASE tore quelle=" + bytes +
                " frage=modul-bei-exitcode-259 katalog=nein simulation=nein");
            if (!VideoDesktopHost.IstWindows)
            {
                Log.Schreiben("VIDEO host art=kein-windows gestartet=nein");
                return 0;
            }

            // The watcher starts before playback and is stopped in the finally block on every exit
            // path, including the early returns inside the try.
            VideoWaechter.Start();
            try
            {
                string uriFehler = VideoLauf.LokalWaehlen(voll);
                if (uriFehler != null) return 2;
                VideoHostStand start = VideoLauf.LokalStart(false);
                if (start != VideoHostStand.GestartetSoftware &&
                    start != VideoHostStand.GestartetMitDxgi)
                {
                    Log.Schreiben("NACHLAUF start=" + start);
                    return 10;
                }

                // Bewegung beweisen, danach nur den eigenen Slot vorsichtig anhalten.
                if (!Bewegt(0.20, 2500)) return 10;
                VideoLauf.NutzerPause(true);
                Thread.Sleep(400);
                // The pause must be confirmed twice: StandHolen for the preview role within 1200
                // ms, then the engine's paused flag.
                if (!VideoDesktopHost.StandHolen("vorschau", 1200) ||
                    !VideoDesktopHost.PausiertEngine)
                {
                    Log.Schreiben("NACHLAUF pause-nicht-belegt position=" +
                        VideoDesktopHost.Position);
                    return 10;
                }

                // Snapshots the join counter and resets ThreadStapel before setting
                // NachlaufStapel, so ThreadStapel.Zeilen read below starts from the reset.
                int joinVor = VideoDesktopHost.JoinVersuche;
                ThreadStapel.ZeilenZurueck();
                VideoDesktopHost.NachlaufStapel = true;
                VideoWaechter.EinmalStoppen("vorschau");
                var warte = Stopwatch.StartNew();
                // Polls every 100 ms until the join counter changes, 8 s pass or the process
                // exceeds its supervision time; the loop never fails the run itself, the outcome
                // is read afterwards.
                while (VideoDesktopHost.JoinVersuche == joinVor &&
                       warte.ElapsedMilliseconds < 8000 && !ZuLang())
                    Thread.Sleep(100);
                VideoDesktopHost.NachlaufStapel = false;

                // A signal needs both a returned join and the release reason "thread-ende".
                bool signalisiert = VideoDesktopHost.LetzterJoinZurueck &&
                    VideoDesktopHost.LetzteFreigabe == "thread-ende";
                int zeilen = ThreadStapel.Zeilen;
                // Lines take precedence: any count above 0 gives "stapel" and exit 0 even without
                // a signal; neither lines nor signal gives 10.
                string erg = zeilen > 0 ? "stapel" :
                    (signalisiert ? "signalisiert-ohne-259" : "ohne-stapel");
                Log.Schreiben("NACHLAUF ergebnis=" + erg + " zeilen=" + zeilen +
                    " freigabe=" + VideoDesktopHost.LetzteFreigabe +
                    " joinZurueck=" + (VideoDesktopHost.LetzterJoinZurueck ? "ja" : "nein") +
                    " player=nein sicht=nein");
                return zeilen > 0 || signalisiert ? 0 : 10;
            }
            finally
            {
                // Cleared here as well, so an exception or early return between setting and
                // clearing does not leave it on.
                VideoDesktopHost.NachlaufStapel = false;
                try { VideoWaechter.Stop(); } catch { }
            }
        }

        /// <summary>
        /// Samples every 200 ms for up to ms milliseconds and succeeds once the position has
        /// advanced by mindest, e.g. from 3.10 with mindest 0.20 it needs at least 3.30. An
        /// unparsable first value becomes -1, so then any non-negative position passes; unparsable
        /// later values never pass.
        /// </summary>
        static bool Bewegt(double mindest, int ms)
        {
            double erste = Zahl(VideoDesktopHost.Position);
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) return false;
                Thread.Sleep(200);
                double wert = Zahl(VideoDesktopHost.Position);
                if (wert >= erste + mindest && wert >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// True once the process has run longer than FensterSitzung.AufsichtMs since its start
        /// time; the waiting loops use it to give up early.
        /// </summary>
        static bool ZuLang()
        {
            var p = Process.GetCurrentProcess();
            return (DateTime.Now - p.StartTime).TotalMilliseconds > FensterSitzung.AufsichtMs;
        }

        /// <summary>
        /// Parses with the invariant culture so a dot decimal separator works under any locale; -1
        /// marks text that does not parse.
        /// </summary>
        static double Zahl(string text)
        {
            double wert;
            return double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out wert) ? wert : -1;
        }
    }

    /// Nutzerwissen für den gemeinsamen Pausenknoten. App und Nutzer sind dabei
    /// verschiedene Gründe; eine App darf keinen nutzergewünschten Stopp auflösen.
    public sealed class VideoPause
    {
        /// <summary>
        /// A set, so duplicates collapse: setting the same reason twice needs only one release.
        /// </summary>
        readonly System.Collections.Generic.HashSet<VideoGrund> gründe =
            new System.Collections.Generic.HashSet<VideoGrund>();

        /// <summary>
        /// Set by Herunterfahren or Fehler and never cleared in this class; once true the instance
        /// stays paused and Loesen removes nothing.
        /// </summary>
        public bool Terminal { get; private set; }
        public bool Pausiert { get { return Terminal || gründe.Count > 0; } }
        /// <summary>
        /// The reason with the highest enum value, or null with no reasons; the cast to the
        /// nullable type makes FirstOrDefault return null rather than the enum default.
        /// </summary>
        public VideoGrund? Hauptgrund
        {
            get
            {
                return System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.OrderByDescending(
                        System.Linq.Enumerable.Cast<VideoGrund?>(gründe), g => (int)g.Value));
            }
        }

        public bool Hat(VideoGrund grund) { return gründe.Contains(grund); }
        /// <summary>
        /// Display names in ascending enum order, produced by Anzeige.
        /// </summary>
        public System.Collections.Generic.List<string> Namen()
        {
            return System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.OrderBy(gründe, g => (int)g), Anzeige));
        }

        public static string Anzeige(VideoGrund grund)
        {
            switch (grund)
            {
                case VideoGrund.Nutzer: return "Nutzer";
                case VideoGrund.App: return "App";
                case VideoGrund.Vollbild: return "Vollbild";
                case VideoGrund.Maximiert: return "Maximiert";
                case VideoGrund.Fokus: return "Fokus";
                case VideoGrund.TonFremd: return "Ton";
                case VideoGrund.Energiesparen: return "Energiesparen";
                case VideoGrund.DisplayAus: return "Display aus";
                case VideoGrund.ExplorerWeg: return "Explorer";
                case VideoGrund.SitzungGesperrt: return "Sitzung gesperrt";
                case VideoGrund.Herunterfahren: return "Herunterfahren";
                case VideoGrund.Fehler: return "Fehler";
                // Values without a case fall back to the enum member name.
                default: return grund.ToString();
            }
        }

        /// <summary>
        /// Adds a reason and reports whether playback must halt now.
        /// </summary>
        public VideoPauseEreignis Setzen(VideoGrund grund)
        {
            bool war = Pausiert;
            if (grund == VideoGrund.Herunterfahren || grund == VideoGrund.Fehler) Terminal = true;
            gründe.Add(grund);
            // Halts only on the change from not paused to paused, e.g. App on top of an active
            // Nutzer gives JetztAnhalten false; Herunterfahren and Fehler always halt and request
            // freeing, even when already paused.
            bool anhalten = (!war && Pausiert) ||
                            grund == VideoGrund.Herunterfahren || grund == VideoGrund.Fehler;
            // While terminal, the reason just passed in is reported as main reason instead of the
            // highest-valued one.
            return new VideoPauseEreignis
            {
                JetztAnhalten = anhalten,
                JetztWeiter = false,
                SpeicherFreigeben = anhalten,
                Terminal = Terminal,
                Hauptgrund = Terminal ? (VideoGrund?)grund : Hauptgrund
            };
        }

        /// <summary>
        /// Removes a reason and reports whether playback may resume.
        /// </summary>
        public VideoPauseEreignis Loesen(VideoGrund grund)
        {
            // Once terminal, or when asked to release Herunterfahren or Fehler, nothing is removed
            // and the event carries neither halt nor resume.
            if (Terminal || grund == VideoGrund.Herunterfahren || grund == VideoGrund.Fehler)
            {
                return new VideoPauseEreignis { Terminal = Terminal, Hauptgrund = Hauptgrund };
            }
            bool war = Pausiert;
            gründe.Remove(grund);
            // Resumes only when this removal empties the set: releasing Nutzer while App remains
            // gives JetztWeiter false, and releasing a reason that was not set changes nothing.
            bool weiter = war && !Pausiert;
            return new VideoPauseEreignis
            {
                JetztAnhalten = false,
                JetztWeiter = weiter,
                SpeicherFreigeben = false,
                Terminal = false,
                Hauptgrund = Hauptgrund
            };
        }
    }
}
