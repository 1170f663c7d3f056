/*
 * Runs one scripted check of the local video playlist's interval timer and returns an exit code.
 * Runde calls Vorbereiten first, which validates two files and a fixture size, writes a fixed
 * two-entry settings state and fills the static fields; Spielen reads those fields, so it may only
 * run after Vorbereiten returned 0. Spielen then steps through start, a scheduled switch, user and
 * app pause, and resume. Waiting is done by polling: Warte and Fortschritt re-read settings and
 * host state until a condition holds or a deadline passes, and both give up once the process has
 * lived longer than FensterSitzung.AufsichtMs. Each milestone is recorded by Bild as a copy of the
 * settings file plus one line in phasen.txt.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace DalveVik.Skins
{
    public static class VideoUhrLauf
    {
        // exit 0 grün, 2 Datei fehlt, 3 Aufruf, 4 Schrift, 10 rot
        static string Quelle, Fix;
        static long QuelleBytes, FixBytes;
        static int SollB, SollH;

        /// <summary>
        /// Returns the first nonzero code from preparation, 0 on a non-Windows host, otherwise
        /// Spielen's result. The finally block stops the watcher and both roles only when gestartet
        /// is set, and each stop swallows its own exception so one failing stop does not skip the
        /// others.
        /// </summary>
        public static int Runde(string datei, string sha, string fixture, string fixtureSha,
            string fixtureBreite, string fixtureHoehe, string politik)
        {
            bool gestartet = false;
            try
            {
                int akt = Vorbereiten(datei, sha, fixture, fixtureSha, fixtureBreite, fixtureHoehe, politik);
                if (akt != 0) return akt;

                // Auf jedem anderen Betriebssystem ist es kein Fehler, NICHTS zu tun.
                if (!VideoDesktopHost.IstWindows)
                {
                    Log.Schreiben("VIDEO host art=kein-windows gestartet=nein wanduhr=nein");
                    return 0;
                }

                // Set before VideoWaechter.Start, so cleanup also runs if Start or Spielen throws.
                gestartet = true;
                VideoWaechter.Start();
                return Spielen();
            }
            finally
            {
                if (gestartet)
                {
                    try { VideoWaechter.Stop(); } catch { }
                    try { VideoLauf.LokalStoppen("vorschau"); } catch { }
                    try { VideoLauf.LokalStoppen("desktop"); } catch { }
                }
            }
        }

        // ---- Vorbereitung ----
        static int Vorbereiten(string datei, string sha, string fixture, string fixtureSha,
            string fixtureBreite, string fixtureHoehe, string politik)
        {
            // Width and height must both parse and be positive: "1920" and "1080" pass, while "0"
            // or "abc" gives 3 before any file or setting is touched.
            int b, h;
            if (!int.TryParse(fixtureBreite, out b)
                || !int.TryParse(fixtureHoehe, out h) || b <= 0 || h <= 0)
            {
                Log.Schreiben("STOP fixture-groesse fehlt");
                return 3;
            }
            // Die Politik ist ein AUSDRÜCKLICHER Nutzerakt: ohne Schlüssel bleibt die gemerkte.
            if (!string.IsNullOrEmpty(politik))
            {
                // The policy is saved in its own load-save cycle before the settings are loaded
                // again further down, so the later reload keeps it.
                VideoEinstellungen v = VideoBetrieb.Laden();
                v.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(v);
                Log.Schreiben("VIDEO politik session=" + v.DisplayAusPolitik
                    + " produkt-default=pause override=ausdruecklich datei=testordner"
                    + " powerEreignis=nicht-erfunden");
            }
            string akt, q, p1, f, p2;
            long n1, n2;
            // Waehlen returns null on success and otherwise a reason string; only "datei-fehlt"
            // maps to 2, any other reason to 3. The byte counts n1 and n2 are kept for the final
            // size comparison.
            akt = VideoLokalWahl.Waehlen(datei, sha, out q, out p1, out n1);
            if (akt != null) { Log.Schreiben("STOP quelle " + akt); return akt == "datei-fehlt" ? 2 : 3; }
            akt = VideoLokalWahl.Waehlen(fixture, fixtureSha, out f, out p2, out n2);
            if (akt != null) { Log.Schreiben("STOP fixture " + akt); return akt == "datei-fehlt" ? 2 : 3; }
            // Paths are compared case-insensitively, so two spellings of one path are rejected;
            // the switch check needs two distinct entries.
            if (string.Equals(q, f, StringComparison.OrdinalIgnoreCase))
            {
                Log.Schreiben("STOP fixture ist dieselbe Datei");
                return 3;
            }
            Quelle = q; Fix = f;
            QuelleBytes = n1; FixBytes = n2; SollB = b; SollH = h;
            // Builds a fixed start state: autoplay off, role "vorschau", exactly the two chosen
            // files, index 0, and all interval and due-time fields zeroed.
            VideoEinstellungen e = VideoBetrieb.Laden();
            e.AutoPlay = false;
            e.PlaylistRolle = "vorschau";
            e.Lokal.Clear();
            LokalEintrag l1 = VideoLokalBibliothek.Merken(e, Quelle);
            LokalEintrag l2 = VideoLokalBibliothek.Merken(e, Fix);
            // A null from Merken for either file gives 4 without saving.
            if (l1 == null || l2 == null) return 4;
            e.LokalIndex = 0;
            e.IntervallSekunden = 0; e.IntervallMinuten = 0;
            e.LokalWechselTicks = 0;
            VideoBetrieb.Speichern(e);
            // Checks the reloaded, persisted state rather than the object just saved, so a lost
            // field or a nonzero effective interval yields 4.
            VideoEinstellungen pr = VideoBetrieb.Laden();
            if (pr.Lokal.Count != 2 || pr.AutoPlay || pr.PlaylistRolle != "vorschau"
                || VideoBetrieb.EffektiveSekunden(pr) != 0)
                return 4;
            Bild("01-liste", "spiel=nein uhr=aus");
            Log.Schreiben("PHASE tore quelle=" + n1.ToString() + " fixture=" + n2.ToString()
                + " intervallSek=0 waechterMs=2000 katalog=nein simulation=nein");
            return 0;
        }

        // ---- der Ablauf ----
        static int Spielen()
        {
            // Any non-null result from LokalWaehlen counts as failure 2.
            if (VideoLauf.LokalWaehlen(Quelle) != null) return 2;
            // Only GestartetEngine and GestartetSoftware count as started; any other state is
            // logged and gives 10.
            VideoHostStand rueck = VideoLauf.LokalStart(false);
            if (rueck != VideoHostStand.GestartetEngine
                && rueck != VideoHostStand.GestartetSoftware)
            {
                Log.Schreiben("PHASE spiel stand=" + rueck + " gespielt=nein");
                return 10;
            }
            double e1, e2;
            // Playback must advance at least 0.3 position units within 2.5 s. The index must still
            // be 0 afterwards, proving nothing switched before the interval was set.
            if (!Fortschritt("anfang", 0.3, 2500, out e1, out e2)) return 10;
            if (VideoBetrieb.Laden().LokalIndex != 0)
            {
                Log.Schreiben("PHASE anfang index-frueh");
                return 10;
            }
            // 1. Die QUELLE steht NACHWEISLICH da, BEVOR der Uhrenweg berührt wird.
            if (!Warte(() => Breite(Quelle) == 3840 && Hoehe(Quelle) == 2160, 4000))
            {
                Log.Schreiben("PHASE bild-quelle json="
                    + Breite(Quelle) + "x" + Hoehe(Quelle));
                return 10;
            }
            // 2. Intervall auf 10 Sekunden stellen.
            bool gestellt = false;
            // The captured flag carries IntervallWaehlen's result out of the delegate, and false
            // ends with 4. The index is reset to 0 in the same change, so the countdown starts
            // from the source.
            VideoBetrieb.MitDatei(delegate(VideoEinstellungen x)
            {
                x.LokalIndex = 0;
                gestellt = VideoBetrieb.IntervallWaehlen(x, 10, DateTime.Now);
            });
            if (!gestellt) return 4;
            VideoEinstellungen arm = VideoBetrieb.Laden();
            // erst is the scheduled switch time in DateTime ticks; if it is not in the future,
            // about now plus 10 s, the arming is rejected with 10.
            long erst = arm.LokalWechselTicks;
            Bild("02-armiert", "position=" + VideoDesktopHost.Position);
            if (arm.LokalIndex != 0 || arm.Lokal.Count != 2
                || arm.IntervallSekunden != 10
                || erst <= DateTime.Now.Ticks)
                return 10;
            // 3. Der geplante Wechsel auf die Fixture.
            if (!Warte(delegate { return VideoBetrieb.Laden().LokalIndex == 1; }, 16000))
            {
                // Reached when index 1 did not appear within 16 s, which leaves about 6 s of
                // margin over the 10 s interval. The log shows whether the due time was never
                // moved.
                Log.Schreiben("PHASE wechsel index=" + VideoBetrieb.Laden().LokalIndex
                    + " frist-blieb=" + (VideoBetrieb.Laden().LokalWechselTicks == erst ? "ja" : "nein"));
                return 10;
            }
            if (!Fortschritt("fixture", 0.3, 2500, out e1, out e2)) return 10;
            if (!Warte(delegate { return Breite(Fix) == SollB && Hoehe(Fix) == SollH; }, 4000))
            {
                Log.Schreiben("PHASE bild-fixture json="
                    + Breite(Fix) + "x" + Hoehe(Fix));
                return 10;
            }
            // After the switch, the due time must have moved past erst, meaning a new period was
            // scheduled.
            VideoEinstellungen nach = VideoBetrieb.Laden();
            if (nach.LokalIndex != 1 || nach.LokalWechselTicks <= erst || nach.Lokal.Count != 2)
                return 10;
            Bild("03-wechsel", "position=" + VideoDesktopHost.Position
                + " rahmen=" + VideoDesktopHost.EngineRahmen);
            // gehalten is the next due time; the pause steps check that it stays exactly this
            // value.
            long gehalten = nach.LokalWechselTicks;
            // 4. Nutzerpause: der fällige Wechsel WARTET.
            VideoLauf.NutzerPause(true);
            // Gives the pause 400 ms to reach the engine before its state is read.
            Thread.Sleep(400);
            LiesPause();
            if (!VideoDesktopHost.PausiertEngine)
            {
                Log.Schreiben("PHASE pause engine=nein");
                return 10;
            }
            // 5. App-Regel für den eigenen Prozess: beide Gründe müssen erscheinen.
            string name = Process.GetCurrentProcess().ProcessName;
            // Only a rule for this process's own name is added, so just the app reason for this
            // process is raised.
            VideoBetrieb.MitDatei(delegate(VideoEinstellungen x)
            {
                x.Regeln.Add(new AppRegel { Prozess = name, Aktion = "pause" });
            });
            Log.Schreiben("PHASE regel prozess=" + name + " aktion=pause scope=eigener-prozess"
                + " fremde=unberuehrt");
            // Both reasons must be listed together within 6 s; Hat compares ordinally, so case
            // matters.
            if (!Warte(delegate { return Hat("App") && Hat("Nutzer"); }, 6000))
            {
                Log.Schreiben("PHASE gruende " + Text());
                return 10;
            }
            Bild("04-zwei-gruende", "position=" + VideoDesktopHost.Position);
            // 6. Nutzer lösen, App bleibt: der Wechsel bleibt aus.
            int bleibt = VideoBetrieb.Laden().LokalIndex;
            VideoLauf.NutzerPause(false);
            Thread.Sleep(700);
            LiesPause();
            if (!VideoDesktopHost.PausiertEngine || Hat("Nutzer") || !Hat("App")
                || VideoBetrieb.Laden().LokalIndex != bleibt)
            {
                Log.Schreiben("PHASE einer-bleibt pausiert="
                    + (VideoDesktopHost.PausiertEngine ? "ja" : "nein") + " " + Text());
                return 10;
            }
            Bild("05-app-bleibt", "position=" + VideoDesktopHost.Position);
            // 7. Die Frist läuft ab, der Wechsel bleibt gehalten.
            if (!Warte(delegate { return DateTime.Now.Ticks >= gehalten; }, 14000))
            {
                Log.Schreiben("PHASE faellig nicht-erreicht");
                return 10;
            }
            // Once the due time has passed, the index must still be 1 and the due ticks unchanged,
            // showing that the switch is held and not rescheduled.
            VideoEinstellungen vf = VideoBetrieb.Laden();
            if (vf.LokalIndex != 1 || vf.LokalWechselTicks != gehalten)
            {
                Log.Schreiben("PHASE faellig index=" + vf.LokalIndex
                    + " ticks=" + vf.LokalWechselTicks + " erwartet=" + gehalten);
                return 10;
            }
            Bild("06-faellig-gehalten", "position=" + VideoDesktopHost.Position);
            // Removes the rule by comparing VideoBetrieb.Stamm of each rule's process with the
            // name case-insensitively, and the trimmed action with "pause"; null rules and null
            // actions are tolerated.
            VideoBetrieb.MitDatei(delegate(VideoEinstellungen x)
            {
                x.Regeln.RemoveAll(delegate(AppRegel r)
                {
                    return r != null
                        && string.Equals(VideoBetrieb.Stamm(r.Prozess), name,
                            StringComparison.OrdinalIgnoreCase)
                        && string.Equals((r.Aktion ?? "").Trim(), "pause",
                            StringComparison.OrdinalIgnoreCase);
                });
            });
            // With the app reason gone, the held switch should fire once and take the index from 1
            // back to 0 within 8 s.
            if (!Warte(delegate { return VideoBetrieb.Laden().LokalIndex == 0; }, 8000))
            {
                Log.Schreiben("PHASE sprung index=" + VideoBetrieb.Laden().LokalIndex + " " + Text());
                return 10;
            }
            VideoEinstellungen sp = VideoBetrieb.Laden();
            // rest is the number of seconds to the next due time and must lie between 4 and 12. A
            // fresh 10 s period read shortly after the switch gives about 9 s; a value outside
            // that range means one interval was not rescheduled.
            double rest = new DateTime(sp.LokalWechselTicks).Subtract(DateTime.Now).TotalSeconds;
            if (sp.Lokal.Count != 2 || rest < 4.0 || rest > 12.0)
            {
                Log.Schreiben("PHASE sprung restSek=" + rest.ToString("0.0",
                    CultureInfo.InvariantCulture) + " eintraege=" + sp.Lokal.Count);
                return 10;
            }
            if (!Fortschritt("zurueck", 0.3, 2500, out e1, out e2)) return 10;
            Bild("07-ein-sprung", "position=" + VideoDesktopHost.Position
                + " rahmen=" + VideoDesktopHost.EngineRahmen);
            // 8. Dateien unverändert, Maße stimmen.
            string p1, p2, k1, k2;
            long n1, n2;
            // Both files are resolved again without a hash, and their byte counts are compared
            // with those from preparation, so a changed size gives 10.
            if (VideoLokalWahl.Waehlen(Quelle, null, out p1, out k1, out n1) != null
                || n1 != QuelleBytes) return 10;
            if (VideoLokalWahl.Waehlen(Fix, null, out p2, out k2, out n2) != null
                || n2 != FixBytes) return 10;
            VideoEinstellungen end = VideoBetrieb.Laden();
            LokalEintrag e3 = end.Lokal.FirstOrDefault(delegate(LokalEintrag x)
                { return string.Equals(x.Pfad, Quelle, StringComparison.OrdinalIgnoreCase); });
            LokalEintrag e4 = end.Lokal.FirstOrDefault(delegate(LokalEintrag x)
                { return string.Equals(x.Pfad, Fix, StringComparison.OrdinalIgnoreCase); });
            // The source entry must report 3840x2160 and the fixture entry the requested size; a
            // missing entry fails.
            bool masse = e3 != null && e3.Breite == 3840 && e3.Hoehe == 2160
                && e4 != null && e4.Breite == SollB && e4.Hoehe == SollH;
            bool desktop = VideoDesktopHost.RolleLebt("desktop");
            Bild("08-ende", "quelle=" + (e3 == null ? "0" : e3.Breite + "x" + e3.Hoehe)
                + " fixture=" + (e4 == null ? "0" : e4.Breite + "x" + e4.Hoehe));
            Log.Schreiben("PHASE ende eintraege=" + end.Lokal.Count + " desktopLebt="
                + (desktop ? "ja" : "nein") + " masse=" + (masse ? "ja" : "nein")
                + " sicht=nicht-abgenommen wanduhr=ja simulation=nein");
            // Success also requires that the desktop role is not alive, that exactly two entries
            // remain and that autoplay is still off.
            return masse && !desktop && end.Lokal.Count == 2 && !end.AutoPlay ? 0 : 10;
        }

        // ---- Hilfen ----
        static void Bild(string name, string extra)
        {
            // Creates the belege folder under Pfade.TestWurzel if needed, overwrites the JSON copy
            // named after the phase, and appends one line to phasen.txt.
            string ord = Path.Combine(Pfade.TestWurzel, "belege");
            Directory.CreateDirectory(ord);
            string kopie = Path.Combine(ord, name + ".json");
            File.Copy(VideoBetrieb.Datei, kopie, true);
            VideoEinstellungen v = VideoBetrieb.Laden();
            // rest is -1 when no due time is set (ticks 0 or less); otherwise it is the seconds
            // until the due time, negative once overdue.
            double rest = v.LokalWechselTicks <= 0 ? -1
                : new DateTime(v.LokalWechselTicks).Subtract(DateTime.Now).TotalSeconds;
            string zeile = "zeit=" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture)
                + " phase=" + name + " index=" + v.LokalIndex
                + " intervallSek=" + VideoBetrieb.EffektiveSekunden(v)
                + " faelligTicks=" + v.LokalWechselTicks
                + " restSek=" + rest.ToString("0.0", CultureInfo.InvariantCulture)
                + " eintraege=" + v.Lokal.Count + " autoplay=" + (v.AutoPlay ? "ja" : "nein")
                + " rolle=" + v.PlaylistRolle + " vollbild=" + (v.VollbildPause ? "an" : "aus")
                + " " + extra;
            File.AppendAllText(Path.Combine(ord, "phasen.txt"), zeile + Environment.NewLine);
            Log.Schreiben("SNAPSHOT " + zeile + " datei=" + kopie + " prozess=derselbe neustart=nein");
        }
        static bool Warte(Func<bool> da, int ms)
        {
            // Checks every 200 ms, and once more after the deadline, so a condition that turns
            // true at the very end still counts; with ms 0 it checks exactly once.
            Stopwatch uhr = Stopwatch.StartNew();
            while (uhr.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) return false;
                if (da()) return true;
                Thread.Sleep(200);
            }
            return !ZuLang() && da();
        }
        static bool ZuLang()
        {
            // Compares the age of the current process with FensterSitzung.AufsichtMs; once that is
            // exceeded, every wait fails at once.
            Process ich = Process.GetCurrentProcess();
            return (DateTime.Now - ich.StartTime).TotalMilliseconds > FensterSitzung.AufsichtMs;
        }
        static int Breite(string pfad)
        {
            // 0 stands for a missing entry, so a dimension wait keeps polling instead of failing.
            LokalEintrag e = Ein(pfad);
            return e == null ? 0 : e.Breite;
        }
        static int Hoehe(string pfad)
        {
            LokalEintrag e = Ein(pfad);
            return e == null ? 0 : e.Hoehe;
        }
        static LokalEintrag Ein(string pfad)
        {
            // Reloads the settings on every call, skips null entries, compares paths
            // case-insensitively and takes the first match.
            return VideoBetrieb.Laden().Lokal.FirstOrDefault(delegate(LokalEintrag x)
                { return x != null && string.Equals(x.Pfad, pfad, StringComparison.OrdinalIgnoreCase); });
        }
        static bool Hat(string name)
        {
            return VideoLauf.Gruende().Any(delegate(string x) { return string.Equals(x, name, StringComparison.Ordinal); });
        }
        static string Text() { return VideoSeiteText.Gruende(VideoLauf.Gruende()); }
        static void LiesPause()
        {
            Log.Schreiben("PHASE lage position=" + VideoDesktopHost.Position
                + " pausiert=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein") + " " + Text());
        }
        // Wartet, bis die Position um mindestens 'mindest' vorgerückt ist.
        static bool Fortschritt(string phase, double mindest, int ms, out double erste, out double letzte)
        {
            // A position that does not parse as an invariant-culture number becomes -1 through
            // Zahl.
            erste = Zahl(VideoDesktopHost.Position);
            letzte = erste;
            Stopwatch uhr = Stopwatch.StartNew();
            int probe = 0;
            while (uhr.ElapsedMilliseconds < ms)
            {
                // Uses break rather than return, so the final check still judges the last reading.
                if (ZuLang()) break;
                // Sleeps before the first sample, so the first comparison already spans 250 ms of
                // playback.
                Thread.Sleep(250);
                probe++;
                letzte = Zahl(VideoDesktopHost.Position);
                Log.Schreiben("PHASE " + phase + " probe=" + probe + " position=" + VideoDesktopHost.Position
                    + " pausiert=" + (VideoDesktopHost.PausiertEngine ? "ja" : "nein")
                    + " wandMs=" + uhr.ElapsedMilliseconds + " index=" + VideoBetrieb.Laden().LokalIndex);
                // letzte >= 0 rejects unparsable readings. Starting from 2.0 with mindest 0.3, a
                // reading of 2.4 passes and 2.2 does not.
                if (letzte >= erste + mindest && letzte >= 0) return true;
            }
            return letzte >= erste + mindest && letzte >= 0;
        }
        static double Zahl(string text)
        {
            double wert;
            // Any text that is not a number, including null, yields -1, which Fortschritt treats
            // as no progress.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out wert) ? wert : -1;
        }
    }
}
