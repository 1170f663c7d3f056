/*
 * Runs one scripted end-to-end check of local video playback in the current process and returns an
 * exit code. Vorbereiten validates the inputs and writes a settings state with the source at index
 * 0 and the fixture at index 1. It stores the resolved paths, sizes and expected fixture
 * dimensions in static fields for Spielen. Spielen then starts playback and steps through phases:
 * user and app pause reasons, a change deadline held while paused, and one jump to the fixture
 * after the app rule is removed. It writes a snapshot at each phase and ends with a clean stop.
 * The watcher thread is started only on Windows, and Runde's finally block always tears it down.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace DalveVik.Skins
{
    // Ein Testlauf in einem Prozess. Die Wanduhr laeuft ueber den
    // eigenen Waechter-Thread.
    public static class VideoWacheLauf
    {
        /// <summary>
        /// Set by Spielen once it has stopped the preview itself, so the finally block in Runde
        /// does not stop the roles a second time.
        /// </summary>
        static bool anGestoppt;
        static string Quelle;
        static string Fix;
        static long QuelleBytes;
        static long FixBytes;
        static int SollB;
        static int SollH;

        // 0 Erfolg, 2 Vorbedingung, 3 ungueltige Eingabe, 4 Einrichtung gescheitert, 10 Nachweis gescheitert.
        public static int Runde(string datei, string sha, string fixture, string fixtureSha,
            string fixtureBreite, string fixtureHoehe, string politik)
        {
            bool laeuft = false;
            anGestoppt = false;
            try
            {
                int vor = Vorbereiten(datei, sha, fixture, fixtureSha, fixtureBreite, fixtureHoehe,
                    politik);
                if (vor != 0) return vor;
                if (!VideoDesktopHost.IstWindows)
                {
                    Log.Schreiben("VIDEO host art=kein-windows gestartet=nein wanduhr=nein");
                    return 0;
                }
                // Set only after preparation has succeeded, so a failed preparation or a
                // non-Windows host leaves nothing to tear down.
                laeuft = true;
                VideoWaechter.Start();
                return Spielen();
            }
            finally
            {
                if (laeuft)
                {
                    try { VideoWaechter.Stop(); } catch { }
                    // Errors during teardown are swallowed so that they cannot replace the exit
                    // code already being returned.
                    if (!anGestoppt)
                    {
                        try { VideoLauf.LokalStoppen("vorschau"); } catch { }
                        try { VideoLauf.LokalStoppen("desktop"); } catch { }
                    }
                }
            }
        }

        static int Vorbereiten(string datei, string sha, string fixture, string fixtureSha,
            string breite, string hoehe, string politik)
        {
            int fb, fh;
            // Both fixture dimensions must parse and be positive; otherwise the run ends with code
            // 3 before any settings are touched.
            if (!int.TryParse(breite, out fb) || !int.TryParse(hoehe, out fh) || fb <= 0 || fh <= 0)
            { Log.Schreiben("STOP fixture-groesse fehlt"); return 3; }

            string quelle, fxPfad, q2, fx2;
            long qb, fb2;
            // The optional display policy is saved before the files are resolved, so it is kept
            // even if a later check stops the run.
            if (!string.IsNullOrEmpty(politik))
            {
                VideoEinstellungen einstellungen = VideoBetrieb.Laden();
                einstellungen.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(einstellungen);
                Log.Schreiben("VIDEO politik session=" + einstellungen.DisplayAusPolitik +
                    " produkt-default=pause override=ausdruecklich datei=testordner powerEreignis=nicht-erfunden");
            }
            // Waehlen returns null on success and a reason string on failure. Only "datei-fehlt"
            // counts as a missing precondition (2); every other reason counts as invalid input
            // (3).
            string grund = VideoLokalWahl.Waehlen(datei, sha, out quelle, out q2, out qb);
            if (grund != null) { Log.Schreiben("STOP quelle " + grund); return grund == "datei-fehlt" ? 2 : 3; }
            grund = VideoLokalWahl.Waehlen(fixture, fixtureSha, out fxPfad, out fx2, out fb2);
            if (grund != null) { Log.Schreiben("STOP fixture " + grund); return grund == "datei-fehlt" ? 2 : 3; }
            // The source and fixture must be different files. The comparison ignores case, so
            // paths that differ only in letter case are rejected.
            if (string.Equals(quelle, fxPfad, StringComparison.OrdinalIgnoreCase))
            {
                Log.Schreiben("STOP fixture ist dieselbe Datei");
                return 3;
            }

            Quelle = quelle;
            Fix = fxPfad;
            QuelleBytes = qb;
            FixBytes = fb2;
            SollB = fb;
            SollH = fh;

            // The library is rebuilt from empty with the source first and the fixture second,
            // which is why later checks expect index 0 before the jump and 1 after it. Zeroed
            // intervals and deadlines make sure that no change is pending before Spielen arms one.
            VideoEinstellungen vor = VideoBetrieb.Laden();
            vor.AutoPlay = false;
            vor.PlaylistRolle = "vorschau";
            vor.Lokal.Clear();
            if (VideoLokalBibliothek.Merken(vor, quelle) == null ||
                VideoLokalBibliothek.Merken(vor, fxPfad) == null)
            {
                return 4;
            }
            vor.LokalIndex = 0;
            vor.IntervallSekunden = 0;
            vor.IntervallMinuten = 0;
            vor.LokalWechselTicks = 0;
            vor.NaechsterWechselTicks = 0;
            VideoBetrieb.Speichern(vor);

            Bild("01-liste", "spiel=nein");
            Log.Schreiben("PHASE tore quelle=" + qb + " fixture=" + fb2 +
                " waechterMs=2000 katalog=nein simulation=nein");
            return 0;
        }

        static int Spielen()
        {
            // A non-null result from LokalWaehlen is treated as failure. The host counts as
            // started in either the normal or the software mode.
            if (VideoLauf.LokalWaehlen(Quelle) != null) return 2;
            VideoHostStand hoststand = VideoLauf.LokalStart(false);
            if (hoststand != VideoHostStand.Gestartet &&
                hoststand != VideoHostStand.GestartetSoftware) return 10;

            double anfang, jetzt;
            // The position must grow by at least 0.3 seconds within 2.5 seconds, which shows that
            // playback is actually running.
            if (!Fortschritt("anfang", 0.3, 2500, out anfang, out jetzt)) return 10;
            if (!Warte(() => VideoWaechter.MonitorStops == 0 && VideoDesktopHost.RolleLebt("vorschau") &&
                VideoDesktopHost.LetzteEpoche > 0, 4500))
            {
                Log.Schreiben("PHASE monitor stops=" + VideoWaechter.MonitorStops);
                return 10;
            }
            if (VideoWaechter.MonitorStops != 0) return 10;
            // This epoch is captured once. Later phases require it to be unchanged, meaning the
            // same host instance survived every pause.
            int epoche = VideoDesktopHost.LetzteEpoche;
            // The source entry must record 3840 by 2160 in the saved library before the run
            // continues.
            if (!Warte(() => Breite(Quelle) == 3840 && Hoehe(Quelle) == 2160, 4000)) return 10;

            bool gestellt = false;
            // The 10-second interval is set inside MitDatei together with index 0. The local and
            // catalog deadlines must then be equal and still lie in the future, and that value
            // becomes frist for the later checks.
            VideoBetrieb.MitDatei(x => { x.LokalIndex = 0; gestellt = VideoBetrieb.IntervallWaehlen(x, 10, DateTime.Now); });
            if (!gestellt) return 4;
            VideoEinstellungen m1 = VideoBetrieb.Laden();
            if (m1.LokalWechselTicks != m1.NaechsterWechselTicks || m1.LokalWechselTicks <= DateTime.Now.Ticks)
                return 10;
            long frist = m1.LokalWechselTicks;

            Bild("02-armiert", "epoche=" + epoche);
            // Der Nutzergrund kommt zuerst, der App-Grund folgt.
            VideoLauf.NutzerPause(true);
            // Nativ succeeds only if the engine itself reports paused within the same epoch.
            if (!Nativ("pause-nutzer", epoche)) return 10;
            string name = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
            // The rule names this process, so the watcher's next ticks add the App pause reason
            // without touching other programs.
            VideoBetrieb.MitDatei(x => x.Regeln.Add(new AppRegel { Prozess = name, Aktion = "pause" }));
            Log.Schreiben("PHASE regel prozess=" + name + " aktion=pause scope=eigener-prozess " +
                "fremde=unberuehrt");
            // Six seconds covers several 2000 ms watcher ticks. Both reasons must be present with
            // no host restart and no monitor stop.
            if (!Warte(() => Hat("App") && Hat("Nutzer") && VideoDesktopHost.LetzteEpoche == epoche &&
                VideoWaechter.MonitorStops == 0, 6000))
            {
                Log.Schreiben("PHASE gruende " + Text() + " epoche=" + VideoDesktopHost.LetzteEpoche +
                    " stops=" + VideoWaechter.MonitorStops);
                return 10;
            }
            if (!Nativ("zwei-gruende", epoche)) return 10;
            Bild("03-zwei-gruende", "epoche=" + epoche);

            VideoLauf.NutzerPause(false);
            Thread.Sleep(500);
            // After the user pause is released, only the App reason may remain, and the engine
            // must still be paused in the same epoch.
            if (Hat("Nutzer") || !Hat("App") || VideoDesktopHost.LetzteEpoche != epoche) return 10;
            if (!Nativ("app-bleibt", epoche)) return 10;
            VideoEinstellungen restLokal = VideoBetrieb.Laden();
            // The pause must not have moved the deadline or the index.
            if (restLokal.LokalWechselTicks != frist || restLokal.NaechsterWechselTicks != frist || restLokal.LokalIndex != 0) return 10;
            Bild("04-app-bleibt", "epoche=" + epoche);

            // Waits until frist has passed while the App pause is still active. The checks that
            // follow prove that the due change was held back instead of being executed.
            if (!Warte(() => DateTime.Now.Ticks >= frist &&
                VideoDesktopHost.LetzteEpoche == epoche && VideoDesktopHost.RolleLebt("vorschau"), 12000))
            {
                Log.Schreiben("PHASE faellig epoche=" + VideoDesktopHost.LetzteEpoche +
                    " lebt=" + (VideoDesktopHost.RolleLebt("vorschau") ? "ja" : "nein"));
                return 10;
            }
            VideoEinstellungen vorFremd = VideoBetrieb.Laden();
            if (vorFremd.LokalIndex != 0 || vorFremd.LokalWechselTicks != frist ||
                vorFremd.NaechsterWechselTicks != frist) { return 10; }
            if (!Nativ("faellig-gehalten", epoche)) return 10;
            Bild("05-faellig-gehalten", "epoche=" + epoche);

            // Removes only this process's pause rules, matched by process stem and a trimmed
            // action, so the App reason goes away on a later tick.
            VideoBetrieb.MitDatei(x => x.Regeln.RemoveAll(r => r != null &&
                string.Equals(VideoBetrieb.Stamm(r.Prozess), name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((r.Aktion ?? "").Trim(), "pause", StringComparison.OrdinalIgnoreCase)));
            // The jump is confirmed when index 1 is stored with a fresh deadline that again
            // matches the catalog deadline.
            if (!Warte(() => { var v = VideoBetrieb.Laden();
                    return v.LokalIndex == 1 && v.LokalWechselTicks == v.NaechsterWechselTicks && v.LokalWechselTicks != frist; }, 8000))
            {
                Log.Schreiben("PHASE sprung index=" + VideoBetrieb.Laden().LokalIndex +
                    " lokal=" + VideoBetrieb.Laden().LokalWechselTicks +
                    " katalog=" + VideoBetrieb.Laden().NaechsterWechselTicks);
                return 10;
            }
            VideoEinstellungen nachSprung = VideoBetrieb.Laden();
            double restM = new DateTime(nachSprung.LokalWechselTicks).Subtract(DateTime.Now).TotalSeconds;
            double restK = new DateTime(nachSprung.NaechsterWechselTicks).Subtract(DateTime.Now).TotalSeconds;
            // With the 10-second interval, a deadline read shortly after the jump leaves about 9
            // to 10 seconds, which is inside the accepted band of 4 to 12. The local and catalog
            // remainders may differ by at most one second.
            if (restM < 4.0 || restM > 12.0 || Math.Abs(restM - restK) > 1.0) return 10;
            // Die neue Frist liegt innerhalb des eingestellten Intervalls; danach
            // muss die Wiedergabeposition wieder fortschreiten.
            if (!Fortschritt("zurueck", 0.3, 2500, out anfang, out jetzt)) return 10;
            // The fixture entry must carry the dimensions that were passed into Runde.
            if (!Warte(() => Breite(Fix) == SollB && Hoehe(Fix) == SollH, 4000)) return 10;
            Bild("06-ein-sprung", "epoche=" + VideoDesktopHost.LetzteEpoche);

            // Nach dem letzten Nachweis gleich sauber schliessen.
            VideoWaechter.Stop();
            VideoLauf.LokalStoppen("vorschau");
            // From here on, Runde's finally block no longer stops the roles.
            anGestoppt = true;

            // Beide Dateien muessen noch ihre urspruengliche Groesse haben.
            string l1, l2, l3, l4;
            long n1, n2;
            // The byte counts resolved now are compared with those stored by Vorbereiten.
            if (VideoLokalWahl.Waehlen(Quelle, null, out l1, out l3, out n1) != null || n1 != QuelleBytes)
                return 10;
            if (VideoLokalWahl.Waehlen(Fix, null, out l2, out l4, out n2) != null || n2 != FixBytes)
                return 10;

            bool nochDa = VideoDesktopHost.RolleLebt("desktop") || VideoDesktopHost.RolleLebt("vorschau");
            Log.Schreiben("PHASE ende stops=" + VideoWaechter.MonitorStops +
                " join=" + VideoDesktopHost.LetzteFreigabe + " zurueck=" + (VideoDesktopHost.LetzterJoinZurueck ? "ja" : "nein") +
                " unvollstaendig=" + VideoDesktopHost.JoinUnvollstaendig +
                " desktopLebt=" + (VideoDesktopHost.RolleLebt("desktop") ? "ja" : "nein") +
                " sicht=nicht-abgenommen mehrereIntervalle=nicht-geprueft");
            // A pass also requires a complete join whose last release was the thread ending, and
            // no role still alive.
            if (VideoWaechter.MonitorStops != 0 || VideoDesktopHost.JoinUnvollstaendig != 0 ||
                VideoDesktopHost.LetzteFreigabe != "thread-ende" || nochDa)
            {
                return 10;
            }
            VideoEinstellungen s = VideoBetrieb.Laden();
            // The library must still hold exactly the two entries, with both deadlines equal.
            if (s.Lokal.Count != 2 || s.LokalWechselTicks != s.NaechsterWechselTicks) return 10;
            Bild("07-ende", "join=" + VideoDesktopHost.LetzteFreigabe);
            return 0;
        }

        // Eine Pruefung entsteht nur unter dem schon bestaetigten Spielzustand
        // derselben Epoche. Die native Funktion beweist den engine-eigenen
        // aktiven Pausenzustand.
        static bool Nativ(string phase, int epoche)
        {
            // A check is only valid inside the epoch already confirmed, with the preview role
            // alive. Otherwise it fails without querying the engine.
            if (VideoDesktopHost.LetzteEpoche != epoche ||
                !VideoDesktopHost.RolleLebt("vorschau")) return false;
            // If the host does not answer within 1200 ms, the phase fails and the current epoch is
            // logged.
            if (!VideoDesktopHost.StandHolen("vorschau", 1200))
            {
                Log.Schreiben("PHASE " + phase + " stand=keine-antwort epoche=" +
                    VideoDesktopHost.LetzteEpoche);
                return false;
            }
            bool pausiert = VideoDesktopHost.PausiertEngine;
            Log.Schreiben("PHASE " + phase + " epoche=" + epoche +
                " position=" + VideoDesktopHost.Position + " pausiert=" + (pausiert ? "ja" : "nein") +
                " " + Text() + " quelle=GetCurrentTime");
            // The epoch is checked again so that a restart during the query cannot pass as a
            // pause.
            return pausiert && VideoDesktopHost.LetzteEpoche == epoche;
        }

        static void Bild(string name, string extra)
        {
            string ordner = Path.Combine(Pfade.TestWurzel, "belege");
            Directory.CreateDirectory(ordner);
            string datei = Path.Combine(ordner, name + ".json");
            // Overwrites any earlier copy with the same phase name, then appends one summary line
            // per call to phasen.txt.
            File.Copy(VideoBetrieb.Datei, datei, true);
            VideoEinstellungen s = VideoBetrieb.Laden();
            // A missing deadline (zero or less) is shown as a remaining time of -1.
            double rest = s.LokalWechselTicks <= 0 ? -1 :
                new DateTime(s.LokalWechselTicks).Subtract(DateTime.Now).TotalSeconds;
            string t = "zeit=" + DateTime.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture) +
                " phase=" + name + " index=" + s.LokalIndex + " intervallSek=" + VideoBetrieb.EffektiveSekunden(s) +
                " lokalTicks=" + s.LokalWechselTicks + " katalogTicks=" + s.NaechsterWechselTicks +
                " restSek=" + rest.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) +
                " eintraege=" + s.Lokal.Count + " " + extra;
            File.AppendAllText(Path.Combine(ordner, "phasen.txt"), t + Environment.NewLine);
            Log.Schreiben("SNAPSHOT " + t + " datei=" + datei + " prozess=derselbe neustart=nein");
        }

        /// <summary>
        /// Polls the condition every 200 ms until the time limit. It then makes one final check,
        /// unless the overall run budget is already used up.
        /// </summary>
        static bool Warte(Func<bool> da, int ms)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) return false;
                if (da()) return true;
                Thread.Sleep(200);
            }
            return !ZuLang() && da();
        }
        /// <summary>
        /// The budget is measured from the process start time, not from the current phase, so it
        /// caps the whole run.
        /// </summary>
        static bool ZuLang()
        {
            var p = System.Diagnostics.Process.GetCurrentProcess();
            return (DateTime.Now - p.StartTime).TotalMilliseconds > FensterSitzung.AufsichtMs;
        }
        static int Breite(string pfad) { var e = Ein(pfad); return e == null ? 0 : e.Breite; }
        static int Hoehe(string pfad) { var e = Ein(pfad); return e == null ? 0 : e.Hoehe; }
        /// <summary>
        /// Looks the path up without regard to case in the freshly loaded library. Width and height
        /// are 0 when there is no entry.
        /// </summary>
        static LokalEintrag Ein(string pfad)
        {
            return VideoBetrieb.Laden().Lokal.FirstOrDefault(
                x => x != null && string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase));
        }
        static bool Hat(string name)
        {
            // Reason names must match exactly, including case.
            return VideoLauf.Gruende().Any(x => string.Equals(x, name, StringComparison.Ordinal));
        }
        static string Text() { return VideoSeiteText.Gruende(VideoLauf.Gruende()); }
        /// <summary>
        /// Example: a first reading of 12.0 passes once a later reading reaches 12.3. If the first
        /// reading does not parse it counts as -1, so any later non-negative position passes.
        /// </summary>
        static bool Fortschritt(string phase, double mindest, int ms, out double erste, out double letzte)
        {
            erste = Zahl(VideoDesktopHost.Position);
            letzte = erste;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            int probe = 0;
            while (watch.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) break;
                Thread.Sleep(250);
                probe++;
                letzte = Zahl(VideoDesktopHost.Position);
                Log.Schreiben("PHASE " + phase + " probe=" + probe + " position=" + VideoDesktopHost.Position +
                    " pausiert=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein") +
                    " wandMs=" + watch.ElapsedMilliseconds);
                if (letzte >= erste + mindest && letzte >= 0) return true;
            }
            return letzte >= erste + mindest && letzte >= 0;
        }
        static double Zahl(string text)
        {
            double x;
            // Positions are parsed with the invariant culture, and text that cannot be parsed
            // becomes -1.
            return double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out x) ? x : -1;
        }
    }
}
