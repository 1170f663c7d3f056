/*
 * Runs one pilot cell of the local video test in the test folder and returns its exit code. Runde
 * validates the cell name, jitter value and stapel switch, stores them in static fields and checks
 * both the source and a fixture file through VideoLokalWahl.Waehlen. It then runs either the
 * one-file sequence in Kurz or the two-file sequence in Lang. Both start the preview slot, require
 * the position to advance, and judge a stop by VideoDesktopHost's join counter, join result and
 * release reason "thread-ende". The result goes to the log and to belege/abschluss.txt under the
 * test root.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;

namespace DalveVik.Skins
{
    /// Testordner-Pilot: exakte Testquelle, Jitter 0/50/100 ms, natürlicher Client-Stopp.
    /// WPE läuft; das ist kein sichtbarer Erfolg.
    public static class VideoPilot
    {
        /// <summary>
        /// -1 until Runde stores the validated jitter before any playback; JitterVerbraucht is
        /// reset to false at the same moment.
        /// </summary>
        public static int JitterMs = -1;
        public static bool JitterVerbraucht;
        /// <summary>
        /// True by default; Runde sets it from the stapel argument, "an" giving true and "aus"
        /// false.
        /// </summary>
        public static bool StapelAn = true;

        public static bool ZelleBekannt(string name)
        {
            return Alltag.PilotZelle(name);
        }

        public static bool JitterBekannt(int ms)
        {
            return Alltag.PilotJitter(ms);
        }

        public static int Runde(string zelle, string jitterText,
            string quelle, string sha, string fixture, string fixtureSha, string politik,
            string stapel)
        {
            int ms;
            // Cell and jitter are validated before the test-folder guard and before anything is
            // written, so bad arguments return 3 with no state changed.
            if (!ZelleBekannt(zelle) || !int.TryParse(jitterText, out ms) || !JitterBekannt(ms))
            {
                Log.Schreiben("STOP pilot zelle-oder-jitter ungueltig");
                return 3;
            }
            if (stapel != "aus" && stapel != "an")
            {
                Log.Schreiben("STOP pilot stapel muss aus oder an sein");
                return 3;
            }
            if (!Pfade.IstTestLauf)
            {
                Log.Schreiben("STOP video-pilot nur im Testordner");
                return 3;
            }
            // The statics are set only after all three guards have passed.
            StapelAn = stapel == "an";
            JitterMs = ms;
            JitterVerbraucht = false;
            Log.Schreiben("PILOT vertrag zelle=" + zelle +
                " quelleUnterTest=" + (zelle.EndsWith("4k", StringComparison.Ordinal)
                    ? "wasserfall" : "fixture") +
                " quellgroesse=" + (zelle.EndsWith("4k", StringComparison.Ordinal)
                    ? "3840x2160" : "640x360") +
                " testausgabe=vorschau-client" +
                " bildschirm=nicht-geaendert ausgabe4k=nein jitterMs=" + ms +
                " jitterPlan=fest-0-50-100 kein-seed-parameter" +
                " grenzeMs=4000 stapel=" + stapel +
                " anhalten=" + (StapelAn ? "nur-bei-259" : "nein") +
                " adapter=unbekannt treiber=unbekannt stabile-rate=nein");

            // Politik vor dem Start setzen.
            if (!string.IsNullOrEmpty(politik))
            {
                var cfg = VideoBetrieb.Laden();
                cfg.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(cfg);
                Log.Schreiben("VIDEO politik session=" + cfg.DisplayAusPolitik +
                    " produkt-default=pause override=ausdruecklich datei=testordner");
            }

            string voll; string nachsha; long bytes; string fehler;
            // Both files are validated, each against its own expected hash, although Kurz plays
            // only one; a missing file gives 2, any other refusal 3.
            fehler = VideoLokalWahl.Waehlen(quelle, sha, out voll, out nachsha, out bytes);
            if (fehler != null)
            {
                Log.Schreiben("STOP quelle " + fehler);
                return fehler == "datei-fehlt" ? 2 : 3;
            }
            string fvoll; string fnachsha; long fbytes;
            fehler = VideoLokalWahl.Waehlen(fixture, fixtureSha, out fvoll, out fnachsha, out fbytes);
            if (fehler != null)
            {
                Log.Schreiben("STOP fixture " + fehler);
                return fehler == "datei-fehlt" ? 2 : 3;
            }

            // A cell name ending in "4k" (ordinal match) plays the source first and the fixture
            // second; any other cell reverses the order.
            bool unter = zelle.EndsWith("4k", StringComparison.Ordinal);
            string erste = unter ? voll : fvoll;
            string zweite = unter ? fvoll : voll;
            if (!VideoDesktopHost.IstWindows)
            {
                Log.Schreiben("PILOT ergebnis=kein-windows stabile-rate=nein");
                return 0;
            }
            // Cells starting with "lang" run Lang with both files; all others run Kurz with the
            // first file only.
            int exit = zelle.StartsWith("lang", StringComparison.Ordinal)
                ? Lang(erste, zweite, bytes, fbytes) : Kurz(erste);
            string grund = exit == 0 ? "signal" : "nicht-signal";
            // The output size is reported only if both dimensions are positive, otherwise as
            // "unbekannt".
            string groesse = VideoDesktopHost.AusgabeBreite > 0 && VideoDesktopHost.AusgabeHoehe > 0
                ? VideoDesktopHost.AusgabeBreite + "x" + VideoDesktopHost.AusgabeHoehe : "unbekannt";
            if (exit != 0)
            {
                Log.Schreiben("ABBRUCH grund=" + grund + " exit=10 verdeckt=nein");
            }
            Log.Schreiben("EXIT code=" + exit + " grund=" + grund +
                " ausgabeClient=" + groesse +
                " adapter=unbekannt treiber=unbekannt");
            // Writing the record is best-effort: any error is swallowed so it cannot change the
            // exit code.
            try
            {
                string beleg = Path.Combine(Pfade.TestWurzel, "belege");
                Directory.CreateDirectory(beleg);
                File.WriteAllText(Path.Combine(beleg, "abschluss.txt"),
                    "exit=" + exit + " grund=" + grund +
                    " ausgabeClient=" + groesse + " adapter=unbekannt treiber=unbekannt" +
                    " stapel=" + stapel + "\r\n");
            }
            catch { }
            Log.Schreiben("PILOT ergebnis=" + (exit == 0 ? "signal" : "offen") +
                " exit=" + exit + " stabile-rate=nein sicht=nein hardware=unbekannt");
            return exit;
        }

        /// <summary>
        /// Unlike Lang, a state paused before the first frame is accepted as started here; the
        /// position must then still advance by 0.15 within 3 s, else 10.
        /// </summary>
        static int Kurz(string datei)
        {
            string fehler = VideoLauf.LokalWaehlen(datei);
            if (fehler != null) return 2;
            VideoHostStand h = VideoLauf.LokalStart(false);
            if (h != VideoHostStand.GestartetSoftware &&
                h != VideoHostStand.GestartetMitDxgi &&
                h != VideoHostStand.PausiertVorBild)
            {
                Log.Schreiben("PILOT start=" + h);
                return 10;
            }
            if (!Bewegt(0.15, 3000))
            {
                if (ZuLang()) return 10;
                return 10;
            }
            VideoLauf.NutzerPause(true);
            Thread.Sleep(300);
            // Sets the user pause, allows 300 ms, then stops the slot and judges the stop.
            return StopUndLesen();
        }

        /// <summary>
        /// Builds a fresh two-entry library and starts its first entry. It then checks that an App
        /// rule keeps the epoch unchanged after the user reason is released, and waits for a new
        /// join once the rule is removed; returns 4 if a file cannot be added.
        /// </summary>
        static int Lang(string erste, string zweite, long quelleBytes, long fixtureBytes)
        {
            // Die Quellen kommen aus einer neuen Session-Bibliothek.
            var cfg = VideoBetrieb.Laden();
            cfg.AutoPlay = false; cfg.PlaylistRolle = "vorschau";
            // Clearing first leaves exactly erste and zweite in the list, in that order, with
            // index 0 on erste.
            cfg.Lokal.Clear();
            if (VideoLokalBibliothek.Merken(cfg, erste) == null ||
                VideoLokalBibliothek.Merken(cfg, zweite) == null) return 4;
            cfg.LokalIndex = 0;
            VideoBetrieb.Speichern(cfg);
            VideoBetrieb.MitDatei(x =>
            {
                x.LokalIndex = 0;
                VideoBetrieb.IntervallWaehlen(x, 10, DateTime.Now);
            });
            VideoWaechter.Start();
            try
            {
                var fehler = VideoLauf.LokalWaehlen(erste);
                if (fehler != null) return 2;
                var h = VideoLauf.LokalStart(false);
                if (h != VideoHostStand.GestartetSoftware &&
                    h != VideoHostStand.GestartetMitDxgi) return 10;
                if (!Bewegt(0.15, 3000)) return 10;
                // The epoch at start is kept so a change of epoch during the App-held pause can be
                // detected.
                int epoche = VideoDesktopHost.LetzteEpoche;

                // Nutzer-Grund und App-Grund gemeinsam setzen, dann nur den
                // Nutzer-Grund lösen: weiter angehalten.
                VideoLauf.NutzerPause(true);
                // The rule uses this process's own name with action "pause", so it matches the
                // running test process.
                string name = Process.GetCurrentProcess().ProcessName;
                VideoBetrieb.MitDatei(x =>
                    x.Regeln.Add(new AppRegel { Prozess = name, Aktion = "pause" }));
                // Both names must appear in VideoLauf.Gruende within 6 s.
                if (!Warten(() => Hat("App") && Hat("Nutzer"), 6000)) return 10;
                VideoLauf.NutzerPause(false);
                long frist = VideoBetrieb.Laden().LokalWechselTicks;
                // After the user reason is released, the stored switch time LokalWechselTicks must
                // pass with the epoch unchanged, within 14 s.
                if (!Warten(() => DateTime.Now.Ticks >= frist &&
                    VideoDesktopHost.LetzteEpoche == epoche, 14000)) return 10;

                int joinsVor = VideoDesktopHost.JoinVersuche;
                // Removes every rule whose process stem equals this process name, ignoring case;
                // null entries are skipped.
                VideoBetrieb.MitDatei(x => x.Regeln.RemoveAll(r =>
                    r != null && string.Equals(VideoBetrieb.Stamm(r.Prozess), name,
                    StringComparison.OrdinalIgnoreCase)));
                // joinWarte true logs the wait style; the join counter has 8 s to rise.
                if (!Warten(() => VideoDesktopHost.JoinVersuche > joinsVor, 8000, true))
                {
                    Log.Schreiben("PILOT join=kein-ergebnis");
                    return 10;
                }
                bool ok = VideoDesktopHost.LetzterJoinZurueck &&
                    VideoDesktopHost.LetzteFreigabe == "thread-ende";
                Log.Schreiben("PILOT erste-epoche signal=" + (ok ? "ja" : "nein") +
                    " freigabe=" + VideoDesktopHost.LetzteFreigabe);
                if (!ok) return 10;
                // On success the watcher is stopped before the preview slot; the finally block
                // calls Stop again and ignores any exception from it.
                VideoWaechter.Stop();
                VideoLauf.LokalStoppen("vorschau");
                Log.Schreiben("PILOT aufraeumen zweite-epoche=kein-zellenkriterium bytes=" +
                    quelleBytes + "/" + fixtureBytes);
                return 0;
            }
            finally { try { VideoWaechter.Stop(); } catch { } }
        }

        /// <summary>
        /// Stops the preview slot and judges at once: the join counter must have risen by the time
        /// StoppenSlot returns, the join must have returned and the release reason must be
        /// "thread-ende", else 10.
        /// </summary>
        static int StopUndLesen()
        {
            int vor = VideoDesktopHost.JoinVersuche;
            VideoDesktopHost.StoppenSlot("vorschau");
            bool ok = VideoDesktopHost.JoinVersuche > vor &&
                VideoDesktopHost.LetzterJoinZurueck &&
                VideoDesktopHost.LetzteFreigabe == "thread-ende";
            Log.Schreiben("PILOT stop signal=" + (ok ? "ja" : "nein") +
                " freigabe=" + VideoDesktopHost.LetzteFreigabe);
            return ok ? 0 : 10;
        }

        /// <summary>
        /// Exact, case-sensitive match against the names from VideoLauf.Gruende; a null list counts
        /// as absent.
        /// </summary>
        static bool Hat(string grund)
        {
            var g = VideoLauf.Gruende();
            if (g == null) return false;
            foreach (var n in g) if (n == grund) return true;
            return false;
        }

        /// <summary>
        /// Same sampling as VideoNachlaufLauf.Bewegt: 200 ms steps and -1 for unparsable text, so
        /// an unparsable start lets any non-negative position pass.
        /// </summary>
        static bool Bewegt(double mindest, int ms)
        {
            double erste = Zahl(VideoDesktopHost.Position);
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (ZuLang()) return false;
                Thread.Sleep(200);
                double aktuell = Zahl(VideoDesktopHost.Position);
                if (aktuell >= 0 && aktuell >= erste + mindest) return true;
            }
            return false;
        }

        /// <summary>
        /// Polls da every 150 ms until it holds, the budget ms runs out or the process exceeds its
        /// supervision time; after the budget one last check decides. Example: 6000 ms allows about
        /// 40 polls plus the final one.
        /// </summary>
        static bool Warten(Func<bool> da, int ms, bool joinWarte = false)
        {
            string art = PilotWarte.Art(joinWarte,
                Thread.CurrentThread.GetApartmentState() == ApartmentState.STA);
            if (joinWarte)
            {
                Log.Schreiben("PILOT join-warte art=" + art +
                    " apartment=" + Thread.CurrentThread.GetApartmentState() +
                    " budgetMs=" + ms +
                    " scheibeMs=150 grenzeMs=4000 unveraendert");
            }
            var sw = Stopwatch.StartNew();
            using (var weck = new ManualResetEvent(false))
            {
                while (sw.ElapsedMilliseconds < ms)
                {
                    if (ZuLang()) return false;
                    if (da()) return true;
                    // The event is never set, so WaitOne(150) always waits the full 150 ms just as
                    // Sleep does; PilotWarte.Art picks which of the two runs.
                    if (art == "WaitOne") weck.WaitOne(150);
                    else Thread.Sleep(150);
                }
            }
            return da();
        }

        /// <summary>
        /// Process age against FensterSitzung.AufsichtMs, as in VideoNachlaufLauf.
        /// </summary>
        static bool ZuLang()
        {
            var p = Process.GetCurrentProcess();
            return (DateTime.Now - p.StartTime).TotalMilliseconds > FensterSitzung.AufsichtMs;
        }

        /// <summary>
        /// Invariant parse as in VideoNachlaufLauf.Zahl, -1 on failure.
        /// </summary>
        static double Zahl(string text)
        {
            double wert;
            return double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out wert) ? wert : -1;
        }
    }
}
