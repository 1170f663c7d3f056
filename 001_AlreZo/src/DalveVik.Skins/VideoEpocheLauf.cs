/*
 * Runs one end-to-end check inside a single process. The check prepares the settings file with a
 * source file and a separate fixture file, starts local preview playback, and walks through fixed
 * phases: arm a 10 s switch interval, add a user pause, add a pause rule on the current process,
 * let the deadline pass while the switch is held, then remove the rule and expect a switch to the
 * fixture under a new epoch. Each phase polls the shared state of VideoDesktopHost, VideoWaechter
 * and the loaded settings through Warte, then writes a snapshot with Bild. Vorbereiten must
 * succeed before Spielen, because the static fields it fills carry paths, byte counts and the
 * expected fixture size into Spielen.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace DalveVik.Skins
{
    // Ein Prozess: derselbe Slot, dieselbe Datei. Armiert, nativ pruefen,
    // Nutzerpause und Regel ueberlagern, faellig halten, Datei wechseln.
    public static class VideoEpocheLauf
    {
        /// <summary>
        /// True only once Spielen has stopped the preview itself. Runde resets it on every call and
        /// reads it in finally to skip a second local stop.
        /// </summary>
        static bool anGestoppt;
        // Ziel-Datei, Ziel-Groesse und die Fixture-Messung, jeweils mit Pfad und Bytes.
        // Fixture GLEICH Quelle ist verboten.
        static string Quelle, Fix;
        /// <summary>
        /// Byte counts taken at selection. At the end they are compared with a fresh read, so any
        /// change to either file fails the run.
        /// </summary>
        static long QuelleBytes, FixBytes;
        /// <summary>
        /// Fixture width and height from the caller. They are checked against the library entry
        /// only after the new epoch is running.
        /// </summary>
        static int SollB, SollH;

        /// <summary>
        /// Returns 0 on a pass or on a non-Windows host, 2 when a file is missing or cannot be
        /// selected, 3 for bad input or a fixture equal to the source, 4 when the library entry or
        /// interval cannot be set, and 10 when any playback phase fails.
        /// </summary>
        public static int Runde(string datei, string sha, string fixture, string fixtureSha,
                                string fixtureBreite, string fixtureHoehe, string politik)
        {
            bool gestartet = false;
            // Static state outlives the call, so a flag left over from an earlier run would
            // otherwise suppress cleanup.
            anGestoppt = false;
            try
            {
                int v = Vorbereiten(datei, sha, fixture, fixtureSha, fixtureBreite, fixtureHoehe, politik);
                if (v != 0) return v;
                if (!VideoDesktopHost.IstWindows)
                {
                    // Nicht gestartet ist kein Nachweis.
                    Log.Schreiben("VIDEO host art=kein-windows gestartet=nein wanduhr=nein");
                    // Exit code 0 here means nothing was played. Only the log line distinguishes
                    // it from a pass.
                    return 0;
                }
                // Set before VideoWaechter.Start, so an exception thrown from Start still triggers
                // the cleanup in finally.
                gestartet = true;
                VideoWaechter.Start();
                return Spielen();
            }
            finally
            {
                // Aufraeumen, nur was der Runner begonnen hat.
                if (gestartet)
                {
                    // Each cleanup call is wrapped on its own, so a throwing stop neither skips
                    // the next one nor replaces the result or exception from the try block.
                    try { VideoWaechter.Stop(); } catch { }
                    if (!anGestoppt)
                    {
                        try { VideoLauf.LokalStoppen("vorschau"); } catch { }
                        try { VideoLauf.LokalStoppen("desktop"); } catch { }
                    }
                }
            }
        }

        // Lokale Dateien: Quelldatei gegen Fixture-Datei. Beide kommen frisch aus der Auswahl.

        static int Vorbereiten(string datei, string sha, string fixture, string fixtureSha,
                               string breite, string hoehe, string politik)
        {
            // Die Fixture-Groesse ist Pflicht, sonst waere sie geraten.
            int fixB, fixH;
            // Both values must parse as positive integers. For example "0", "" or "abc" log the
            // stop and return 3 before any file is touched.
            if (!int.TryParse(breite, out fixB) || !int.TryParse(hoehe, out fixH) || fixB <= 0 || fixH <= 0)
            { Log.Schreiben("STOP fixture-groesse fehlt"); return 3; }
            string qPfad, fPfad, qSha, fSha;
            long qBytes, fBytes;
            // Politik aus dem Test, ausdruecklich gesetzt.
            if (!string.IsNullOrEmpty(politik))
            {
                // This policy write is a separate load and save, done before the file selection
                // and before the later settings rewrite loads the file again.
                VideoEinstellungen vp = VideoBetrieb.Laden();
                vp.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(vp);
                Log.Schreiben("VIDEO politik session=" + vp.DisplayAusPolitik
                    + " produkt-default=pause override=ausdruecklich datei=testordner powerEreignis=nicht-erfunden");
            }
            string fehlerQ = VideoLokalWahl.Waehlen(datei, sha, out qPfad, out qSha, out qBytes);
            // Only the error "datei-fehlt" maps to 2. Every other selection error maps to 3. The
            // fixture below uses the same mapping.
            if (fehlerQ != null) { Log.Schreiben("STOP quelle " + fehlerQ); return fehlerQ == "datei-fehlt" ? 2 : 3; }
            string fehlerF = VideoLokalWahl.Waehlen(fixture, fixtureSha, out fPfad, out fSha, out fBytes);
            if (fehlerF != null) { Log.Schreiben("STOP fixture " + fehlerF); return fehlerF == "datei-fehlt" ? 2 : 3; }
            // The comparison ignores case, so the same path written with different casing is still
            // rejected.
            if (string.Equals(qPfad, fPfad, StringComparison.OrdinalIgnoreCase))
            { Log.Schreiben("STOP fixture ist dieselbe Datei"); return 3; }
            // The static fields are filled only after every check has passed, so a failed
            // preparation leaves the values from the previous run in place.
            Quelle = qPfad; Fix = fPfad; QuelleBytes = qBytes; FixBytes = fBytes; SollB = fixB; SollH = fixH;
            VideoEinstellungen e = VideoBetrieb.Laden();
            e.AutoPlay = false;
            e.PlaylistRolle = "vorschau";
            // The list is cleared and then refilled in this order, so the source sits at index 0
            // and the fixture at index 1. The later jump to index 1 depends on that order.
            e.Lokal.Clear();
            // A null result from Merken means an entry could not be added, and the run returns 4
            // without saving.
            if (VideoLokalBibliothek.Merken(e, qPfad) == null || VideoLokalBibliothek.Merken(e, fPfad) == null)
                return 4;
            e.LokalIndex = 0;
            // Both interval parts are set to zero so that no switch is scheduled until Spielen
            // arms one explicitly.
            e.IntervallSekunden = 0;
            e.IntervallMinuten = 0;
            // Beide Fristen gezaehlt anhalten: zwischen Vorbereiten und dem Armieren vergehen Sekunden.
            e.LokalWechselTicks = 0;
            e.NaechsterWechselTicks = 0;
            VideoBetrieb.Speichern(e);
            // This snapshot records the stored state before anything plays.
            Bild("01-liste", "spiel=nein");
            Log.Schreiben("PHASE tore quelle=" + qBytes + " fixture=" + fBytes + " waechterMs=2000"
                + " katalog=nein simulation=nein");
            return 0;
        }

        /// <summary>
        /// Each phase either returns 10 at once or moves on. The captured epoch and deadline must
        /// stay unchanged through every pause phase.
        /// </summary>
        static int Spielen()
        {
            // A non-null result is an error text from the selection, and it maps to 2.
            if (VideoLauf.LokalWaehlen(Quelle) != null) return 2;
            VideoHostStand s = VideoLauf.LokalStart(false);
            // A hardware start and a software start both count as started.
            if (s != VideoHostStand.Gestartet && s != VideoHostStand.GestartetSoftware) return 10;
            // Fortschritt, ohne gezaehlte Sekunden.
            double p0, p1;
            // The position must advance by at least 0.3 s within 2.5 s, or the run fails before
            // any pause is tested.
            if (!Fortschritt("anfang", 0.3, 2500, out p0, out p1)) return 10;

            // Monitor ohne Stopps, Slot lebt, Epoche vergeben.
            if (!Warte(() => VideoWaechter.MonitorStops == 0 && VideoDesktopHost.RolleLebt("vorschau")
                              && VideoDesktopHost.LetzteEpoche > 0, 4500))
            { Log.Schreiben("PHASE monitor stops=" + VideoWaechter.MonitorStops); return 10; }
            // The stop count is read again after the wait, because it can rise between the last
            // poll and this line.
            if (VideoWaechter.MonitorStops != 0) return 10;
            // This is the epoch that every pause phase must keep. A new number before the rule is
            // removed fails the run.
            int epoche = VideoDesktopHost.LetzteEpoche;

            // Vor dem Armieren: die Quelle ist wirklich 3840x2160, bevor das Intervall auf 10 s steht.
            if (!Warte(() => Breite(Quelle) == 3840 && Hoehe(Quelle) == 2160, 4000)) return 10;
            bool gestellt = false;
            // The lambda runs inside MitDatei on the file's settings, and its result reaches this
            // method through the captured gestellt.
            VideoBetrieb.MitDatei(x => { x.LokalIndex = 0; gestellt = VideoBetrieb.IntervallWaehlen(x, 10, DateTime.Now); });
            if (!gestellt) return 4;
            VideoEinstellungen g = VideoBetrieb.Laden();
            // Arming must set both deadlines to the same tick value, and that value must lie in
            // the future.
            if (g.LokalWechselTicks != g.NaechsterWechselTicks || g.LokalWechselTicks <= DateTime.Now.Ticks)
                return 10;
            long frist = g.LokalWechselTicks;
            Bild("02-armiert", "epoche=" + epoche);

            // Nutzer. Frisches natives Lesen, gezaehlt nur als nutzer.
            VideoLauf.NutzerPause(true);
            // Nativ passes only if a fresh engine read reports paused under the same epoch.
            if (!Nativ("pause-nutzer", epoche)) return 10;

            // Regel ueber eine echte Prozess-Pruefung, auf den EIGENEN Prozess.
            string name = Process.GetCurrentProcess().ProcessName;
            // The rule names this very process, so the process check always finds a match and no
            // other process is involved.
            VideoBetrieb.MitDatei(x => x.Regeln.Add(new AppRegel { Prozess = name, Aktion = "pause" }));
            Log.Schreiben("PHASE regel prozess=" + name + " aktion=pause scope=eigener-prozess"
                + " fremde=unberuehrt");

            // Gruende getrennt, eine Seite.
            if (!Warte(() => Hat("App") && Hat("Nutzer") && VideoDesktopHost.LetzteEpoche == epoche
                              && VideoWaechter.MonitorStops == 0, 6000))
            { Log.Schreiben("PHASE gruende " + Text() + " epoche=" + VideoDesktopHost.LetzteEpoche
                + " stops=" + VideoWaechter.MonitorStops); return 10; }
            if (!Nativ("zwei-gruende", epoche)) return 10;
            Bild("03-zwei-gruende", "epoche=" + epoche);

            // Der Nutzer geht, die Regel bleibt, die Epoche lebt weiter.
            VideoLauf.NutzerPause(false);
            // Gives the reason list 500 ms to drop the user reason. The App reason and the epoch
            // must both survive.
            Thread.Sleep(500);
            if (Hat("Nutzer") || !Hat("App") || VideoDesktopHost.LetzteEpoche != epoche) return 10;
            if (!Nativ("app-bleibt", epoche)) return 10;
            // Die Fristen haben sich waehrend der Pausen nicht geaendert.
            VideoEinstellungen gl = VideoBetrieb.Laden();
            // Neither pause may move the deadlines or the index.
            if (gl.LokalWechselTicks != frist || gl.NaechsterWechselTicks != frist || gl.LokalIndex != 0) return 10;
            Bild("04-app-bleibt", "epoche=" + epoche);

            // Faellig gehalten: die Frist ist erreicht, die App-Pause haelt den Wechsel zurueck.
            if (!Warte(() => DateTime.Now.Ticks >= frist && VideoDesktopHost.LetzteEpoche == epoche
                             && VideoDesktopHost.RolleLebt("vorschau"), 12000))
            { Log.Schreiben("PHASE faellig epoche=" + VideoDesktopHost.LetzteEpoche
                + " lebt=" + (VideoDesktopHost.RolleLebt("vorschau") ? "ja" : "nein")); return 10; }
            VideoEinstellungen gt = VideoBetrieb.Laden();
            // The deadline is past but the index is still 0, which shows the App pause held back
            // the due switch.
            if (gt.LokalIndex != 0 || gt.LokalWechselTicks != frist || gt.NaechsterWechselTicks != frist)
                return 10;
            if (!Nativ("faellig-gehalten", epoche)) return 10;
            Bild("05-faellig-gehalten", "epoche=" + epoche);

            // Die Regel verschwindet, der Wechsel muss laufen.
            int joinsVor = VideoDesktopHost.JoinVersuche;
            // Removes only pause rules whose process stem matches this process name, ignoring case
            // and surrounding spaces in the action. Null entries are skipped.
            VideoBetrieb.MitDatei(x => x.Regeln.RemoveAll(
                r => r != null && string.Equals(VideoBetrieb.Stamm(r.Prozess), name, StringComparison.OrdinalIgnoreCase)
                     && string.Equals((r.Aktion ?? "").Trim(), "pause", StringComparison.OrdinalIgnoreCase)));
            // A switch counts only when the index is 1 and both deadlines are equal and differ
            // from the old deadline.
            if (!Warte(() =>
            {
                VideoEinstellungen q = VideoBetrieb.Laden();
                return q.LokalIndex == 1 && q.LokalWechselTicks == q.NaechsterWechselTicks
                       && q.LokalWechselTicks != frist;
            }, 8000))
            { Abbruch("sprung-ausbleibend"); return 10; }
            VideoEinstellungen h = VideoBetrieb.Laden();
            // With the 10 s interval re-armed at the switch, the remaining time must lie between 4
            // and 12 s, and the two deadlines may differ by at most 1 s. For example, 9.6 and 9.7
            // pass, while 3.5 fails.
            double neueRest = new DateTime(h.LokalWechselTicks).Subtract(DateTime.Now).TotalSeconds;
            double katRest = new DateTime(h.NaechsterWechselTicks).Subtract(DateTime.Now).TotalSeconds;
            if (neueRest < 4 || neueRest > 12 || Math.Abs(neueRest - katRest) > 1)
            { Abbruch("fristen-ungleich"); return 10; }
            Bild("06-datei", "alteEpoche=" + epoche + " spielendeEpoche=" + VideoDesktopHost.LetzteEpoche
                + " hinweis=datei-gewechselt-engine-kann-noch-die-alte-sein");

            // Ein neuer Join-Versuch muss da sein, und er muss bis zum Thread-Ende zurueckgekehrt sein.
            if (!Warte(() => VideoDesktopHost.JoinVersuche > joinsVor, 5000))
            { Abbruch("join-kein-ergebnis"); Log.Schreiben("EXIT code=10 grund=join-kein-ergebnis"); return 10; }
            // The new join must have returned, and its release reason must be "thread-ende". Any
            // other reason fails the run.
            if (!VideoDesktopHost.LetzterJoinZurueck || VideoDesktopHost.LetzteFreigabe != "thread-ende")
            { Abbruch("join-unvollstaendig"); Log.Schreiben("EXIT code=10 grund=join-unvollstaendig"); return 10; }
            // Dann zur neuen Epoche: Laufen, nicht Kleben.
            int neu; string grund;
            if (!NeueEpoche(epoche, out neu, out grund)) { Abbruch(grund); return 10; }
            // The new epoch must advance 0.3 s within 4 s while unpaused. This check tells running
            // playback apart from a stuck frame.
            if (!FortschrittEpoche(neu, 0.3, 4000)) { Abbruch("fortschritt-neue-epoche"); return 10; }
            // Am Fixture NACH dem Warten auf die neue Epoche: umgekehrt misst man die alte Datei.
            if (!Warte(() => Breite(Fix) == SollB && Hoehe(Fix) == SollH, 4000)) { Abbruch("fixture-groesse"); return 10; }
            Bild("07-neue-epoche", "epoche=" + neu);

            // Ein Abgang, kein Abschuss.
            VideoWaechter.Stop();
            VideoLauf.LokalStoppen("vorschau");
            anGestoppt = true;
            // Beide Dateien unveraendert: derselbe Pfad, dieselben Bytes.
            string qPfad2, fPfad2, nix, nix2; long qB2, fB2;
            // Selecting again without a hash only re-reads the path and size. Any byte difference
            // from preparation returns 10.
            if (VideoLokalWahl.Waehlen(Quelle, null, out qPfad2, out nix, out qB2) != null || qB2 != QuelleBytes)
                return 10;
            if (VideoLokalWahl.Waehlen(Fix, null, out fPfad2, out nix2, out fB2) != null || fB2 != FixBytes)
                return 10;
            bool lebt = VideoDesktopHost.RolleLebt("desktop") || VideoDesktopHost.RolleLebt("vorschau");
            // Grund statt Beifall: ein unvollstaendiger Join, ein Monitorstopp oder ein noch lebender Slot.
            string ende = VideoDesktopHost.JoinUnvollstaendig != 0 || VideoDesktopHost.LetzteFreigabe != "thread-ende"
                ? "join-unvollstaendig"
                : VideoWaechter.MonitorStops != 0 ? "monitor-stopp"
                : lebt ? "desktop-lebt" : null;
            Log.Schreiben("PHASE ende stops=" + VideoWaechter.MonitorStops
                + " join=" + VideoDesktopHost.LetzteFreigabe
                + " zurueck=" + (VideoDesktopHost.LetzterJoinZurueck ? "ja" : "nein")
                + " unvollstaendig=" + VideoDesktopHost.JoinUnvollstaendig
                + " desktopLebt=" + (VideoDesktopHost.RolleLebt("desktop") ? "ja" : "nein")
                + " grund=" + (ende ?? "kein")
                + " sicht=nicht-abgenommen mehrereIntervalle=nicht-geprueft");
            if (ende != null) { Abbruch(ende); Log.Schreiben("EXIT code=10 grund=" + ende); return 10; }
            VideoEinstellungen k = VideoBetrieb.Laden();
            // The end state must still hold exactly the two entries, with both deadlines equal.
            if (k.Lokal.Count != 2 || k.LokalWechselTicks != k.NaechsterWechselTicks) return 10;
            Bild("07-ende", "join=" + VideoDesktopHost.LetzteFreigabe);
            return 0;
        }

        // Neue Epoche, Laufen bewiesen: Slot lebt, eine andere Nummer, frischer Stand
        // mit derselben Nummer und nicht pausiert.
        static bool NeueEpoche(int alt, out int neu, out string grund)
        {
            neu = 0;
            grund = "neue-epoche-antwortet-nicht";
            int gesehen = 0;
            // Within each poll, the slot must be alive, the number must be new and non-zero, and a
            // fresh read must confirm the same number while unpaused. Otherwise the poll fails.
            bool ok = Warte(() =>
            {
                // Erst Slot, dann andere Nummer, dann der frische Stand.
                if (!VideoDesktopHost.RolleLebt("vorschau")) return false;
                int n = VideoDesktopHost.LetzteEpoche;
                if (n == alt || n == 0) return false;
                if (!VideoDesktopHost.StandHolen("vorschau", 800)) return false;
                if (VideoDesktopHost.LetzteEpoche != n || VideoDesktopHost.PausiertEngine) return false;
                gesehen = n;
                return true;
            }, 8000);
            // On a timeout, neu stays 0 and grund keeps its default text for the caller to log.
            neu = gesehen;
            if (!ok) return false;
            Log.Schreiben("PHASE neue-epoche alt=" + alt + " neu=" + neu + " position=" + VideoDesktopHost.Position
                + " pausiert=nein quelle=GetCurrentTime");
            return true;
        }

        /// <summary>
        /// Measures progress only from samples that belong to the given epoch. For example, a first
        /// matching position of 12.1 needs a later unpaused position of at least 12.4.
        /// </summary>
        static bool FortschrittEpoche(int epoche, double mindest, int ms)
        {
            double anfang = -1, jetzt = -1;
            Stopwatch sw = Stopwatch.StartNew();
            int nr = 0;
            // Gemessen wird nur, solange der Stand zur erwarteten Epoche gehoert.
            while (sw.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) break;
                // A failed read or a different epoch is logged and skipped. It neither sets the
                // starting point nor counts as a sample.
                if (!VideoDesktopHost.StandHolen("vorschau", 800) || VideoDesktopHost.LetzteEpoche != epoche)
                {
                    Log.Schreiben("PHASE zurueck probe ohne-neue-epoche gelesen="
                        + VideoDesktopHost.LetzteEpoche + " erwartet=" + epoche);
                    Thread.Sleep(100);
                    continue;
                }
                double now = Zahl(VideoDesktopHost.Position);
                if (anfang < 0) anfang = now;
                jetzt = now;
                nr++;
                Log.Schreiben("PHASE zurueck probe=" + nr + " epoche=" + epoche
                    + " position=" + VideoDesktopHost.Position + " pausiert="
                    + (VideoDesktopHost.PausiertEngine ? "ja" : "nein") + " wandMs=" + sw.ElapsedMilliseconds
                    + " quelle=GetCurrentTime");
                if (!VideoDesktopHost.PausiertEngine && jetzt >= anfang + mindest && jetzt >= 0)
                    return true;
                Thread.Sleep(200);
            }
            Log.Schreiben("PHASE zurueck ende epoche=" + epoche + " von="
                + anfang.ToString("0.000", CultureInfo.InvariantCulture) + " bis="
                + jetzt.ToString("0.000", CultureInfo.InvariantCulture) + " proben=" + nr);
            // The final state is checked once more after the time runs out. If no sample matched,
            // both values stay -1 and the check fails.
            return !VideoDesktopHost.PausiertEngine && jetzt >= anfang + mindest && jetzt >= 0;
        }

        static void Abbruch(string grund)
        {
            // The position here comes from the host's last cached value. No fresh read is made for
            // the abort snapshot.
            Bild("abbruch", "grund=" + grund + " epoche=" + VideoDesktopHost.LetzteEpoche
                + " position=" + VideoDesktopHost.Position + " positionQuelle=cache"
                + " pausiert=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein")
                + " slot=" + (VideoDesktopHost.RolleLebt("vorschau") ? "belegt" : "weg"));
            Log.Schreiben("ABBRUCH grund=" + grund);
        }

        // Das native Lesen. Antwortet der Host nicht, gibt es keinen erfundenen Wert.
        // epoche ist die bewiesene Nummer, nie die zurzeit gehaltene.
        static bool Nativ(string phase, int epoche)
        {
            // Fails without any native read when the epoch has already changed or the slot is
            // empty.
            if (VideoDesktopHost.LetzteEpoche != epoche || !VideoDesktopHost.RolleLebt("vorschau"))
                return false;
            if (!VideoDesktopHost.StandHolen("vorschau", 1200))
            {
                Log.Schreiben("PHASE " + phase + " stand=keine-antwort epoche="
                    + VideoDesktopHost.LetzteEpoche);
                return false;
            }
            bool pausiert = VideoDesktopHost.PausiertEngine;
            Log.Schreiben("PHASE " + phase + " epoche=" + epoche + " position="
                + VideoDesktopHost.Position + " pausiert=" + (pausiert ? "ja" : "nein")
                + " " + Text() + " quelle=GetCurrentTime");
            // Requires a paused engine and checks the epoch again, since the fresh read can
            // replace it.
            return pausiert && VideoDesktopHost.LetzteEpoche == epoche;
        }

        static void Bild(string name, string extra)
        {
            // Copies the whole settings file to belege/<name>.json, overwriting an earlier copy,
            // and appends one line per call to phasen.txt.
            string ordner = Path.Combine(Pfade.TestWurzel, "belege");
            Directory.CreateDirectory(ordner);
            string ziel = Path.Combine(ordner, name + ".json");
            File.Copy(VideoBetrieb.Datei, ziel, true);
            VideoEinstellungen e = VideoBetrieb.Laden();
            // A remaining time of -1 marks that no deadline is set. A negative value above -1 can
            // also mean the deadline is already past.
            double rest = e.LokalWechselTicks <= 0 ? -1 : new DateTime(e.LokalWechselTicks).Subtract(DateTime.Now).TotalSeconds;
            string z = "zeit=" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture)
                + " phase=" + name + " index=" + e.LokalIndex
                + " intervallSek=" + VideoBetrieb.EffektiveSekunden(e)
                + " lokalTicks=" + e.LokalWechselTicks
                + " katalogTicks=" + e.NaechsterWechselTicks
                + " restSek=" + rest.ToString("0.0", CultureInfo.InvariantCulture)
                + " eintraege=" + e.Lokal.Count + " " + extra;
            File.AppendAllText(Path.Combine(ordner, "phasen.txt"), z + Environment.NewLine);
            Log.Schreiben("SNAPSHOT " + z + " datei=" + ziel + " prozess=derselbe neustart=nein");
        }

        // Warten: erst pruefen, dann schlafen; an der Deadline wird noch einmal geprueft.
        static bool Warte(Func<bool> da, int ms)
        {
            // The condition is checked before each 200 ms sleep and once more at the deadline, so
            // a state reached during the last sleep still counts.
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) return false;
                if (da()) return true;
                Thread.Sleep(200);
            }
            return !ZuLang() && da();
        }

        static bool ZuLang()
        {
            // Measures the age of the whole process rather than of this wait. Once the process
            // exceeds AufsichtMs, every later wait fails at once.
            Process self = Process.GetCurrentProcess();
            return (DateTime.Now - self.StartTime).TotalMilliseconds > FensterSitzung.AufsichtMs;
        }

        /// <summary>
        /// Both size helpers return 0 when no entry with that path exists. The lookup ignores case,
        /// and each call loads the settings again.
        /// </summary>
        static int Breite(string pfad) { LokalEintrag e = Ein(pfad); return e == null ? 0 : e.Breite; }
        static int Hoehe(string pfad)  { LokalEintrag e = Ein(pfad); return e == null ? 0 : e.Hoehe; }
        static LokalEintrag Ein(string pfad)
        {
            return VideoBetrieb.Laden().Lokal.FirstOrDefault(
                x => x != null && string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase));
        }

        static bool Hat(string name)
        { return VideoLauf.Gruende().Any(x => string.Equals(x, name, StringComparison.Ordinal)); }
        /// <summary>
        /// Formats the current pause reasons for the log lines.
        /// </summary>
        static string Text() { return VideoSeiteText.Gruende(VideoLauf.Gruende()); }

        // Fortschritt ohne gezaehlte Sekunden: wirklich weitergekommen, oder gar nicht.
        static bool Fortschritt(string phase, double mindest, int ms, out double erste, out double letzte)
        {
            // The first position is read before any sleep. The end condition letzte >= 0 rejects
            // the -1 that Zahl returns for unreadable text. For example, a start of 1.00 needs
            // 1.30 or more.
            erste = Zahl(VideoDesktopHost.Position);
            letzte = erste;
            Stopwatch sw = Stopwatch.StartNew();
            int nr = 0;
            while (sw.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) break;
                Thread.Sleep(250);
                nr++;
                letzte = Zahl(VideoDesktopHost.Position);
                Log.Schreiben("PHASE " + phase + " probe=" + nr + " position=" + VideoDesktopHost.Position
                    + " pausiert=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein")
                    + " wandMs=" + sw.ElapsedMilliseconds);
                if (letzte >= erste + mindest && letzte >= 0)
                    return true;
            }
            return letzte >= erste + mindest && letzte >= 0;
        }

        static double Zahl(string text)
        {
            double v;
            // Parses with the invariant culture, so "12.5" reads as 12.5 on any system locale. On
            // failure it returns -1.
            if (double.TryParse(text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return -1;
        }
    }
}
