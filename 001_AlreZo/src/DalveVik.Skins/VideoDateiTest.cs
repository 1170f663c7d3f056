/*
 * Runs isolated video-playback test modes. Each mode returns an integer exit code and writes
 * tagged lines through Log.Schreiben. Lauf and Desktop check a local file and describe it as a
 * VideoFassungKatalog. They ask VideoKompat for a decode mode and start playback through
 * VideoLauf.DiagnoseStart. With VideoWaechter running, they log one tick per second, then stop the
 * host and fold the host counters into a final code through LaufAusgang and VideoRahmen. Laufzeit
 * and Leben also launch a renamed copy of the running executable as a helper process while
 * ticking. Lauf, Desktop, Laufzeit, Monitore and Leben refuse to run unless Pfade.IstTestLauf is
 * true. The static Ablauf text is set from outside and is read only by Desktop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace DalveVik.Skins
{
    /// <summary>
    /// The class keeps no per-call state; Ablauf and the never-signalled wait handle Nie are its
    /// only static fields.
    /// </summary>
    public static class VideoDateiTest
    {
        /// <summary>
        /// Step schedule for Desktop in the form name@second, separated by commas. Null or empty
        /// means no steps are run.
        /// </summary>
        public static string Ablauf;

        /// <summary>
        /// Exit codes: 3 when the run is not isolated, the path is invalid or locked, or the file
        /// is over 2 GiB. 2 when the argument or the file is missing. 0 when the mode blocks
        /// decoding. Otherwise the value left by the LaufAusgang and VideoRahmen chain, which
        /// starts from 14 (paused before the first frame), 11 (timeout), 10 (other failed start) or
        /// 0/14 after measuring.
        /// </summary>
        public static int Lauf(string datei, string id, string breiteS, string hoeheS, string level,
            string profil, string codec, string pix, string fpsS, string sekS)
        {
            // eigener Mini-Lauf: nur im isolierten Testordner
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP nicht isoliert"); return 3; }
            if (string.IsNullOrEmpty(datei)) { Log.Schreiben("STOP Datei fehlt"); return 2; }
            string voll;
            // Trim removes quote characters left around a path argument. GetFullPath throws on a
            // malformed path, which is reported as 3.
            try { voll = Path.GetFullPath(datei.Trim('\"')); }
            catch { Log.Schreiben("STOP Pfad"); return 3; }
            if (Pfade.VideoQuelleGesperrt(voll))
            { Log.Schreiben("STOP Produktions- oder D-Pfad"); return 3; }    // fertige Dateien unangetastet
            if (!File.Exists(voll)) { Log.Schreiben("STOP Datei fehlt " + voll); return 2; }
            var fi = new FileInfo(voll);
            // 2147483648 bytes is 2^31, so a file of exactly 2 GiB passes and one byte more stops
            // with 3.
            if (fi.Length > 2147483648L) { Log.Schreiben("STOP über 2 GiB"); return 3; }

            // A failed parse leaves width and height at 0 with no default, so "abc" is logged and
            // assessed as 0.
            int breite; int.TryParse(breiteS, out breite);
            int hoehe; int.TryParse(hoeheS, out hoehe);
            // The defaults apply only when parsing fails. An explicit "0" fps parses and stays 0.
            int fps; if (!int.TryParse(fpsS, out fps)) fps = 24;
            int sek; if (!int.TryParse(sekS, out sek)) sek = 8;
            // Clamps the measuring window to 1..20 seconds: "45" becomes 20, "0" or "-3" becomes
            // 1, and "abc" first defaults to 8.
            sek = Math.Max(1, Math.Min(20, sek));

            // The description feeds only VideoKompat.Bewerten and ModusText. Null codec, profile
            // and pixel format fall back to h264, high and yuv420p; a null level becomes an empty
            // string, and a null or empty id becomes "datei".
            var f = new VideoFassungKatalog
            {
                Id = string.IsNullOrEmpty(id) ? "datei" : id,
                Url = "lokal.mp4",
                Bytes = fi.Length,
                Sha256 = Sha(voll),
                Breite = breite, Hoehe = hoehe,
                Codec = codec ?? "h264", Profil = profil ?? "high",
                Level = level ?? "", Fps = fps, PixFmt = pix ?? "yuv420p",
            };
            Log.Schreiben("QUELLE art=diagnose keinKatalog");
            Log.Schreiben("DATEI bytes=" + fi.Length + " pfad=" + voll);
            // 104857600 bytes is 100 MiB. Larger files are only noted; the run continues.
            if (fi.Length > 104857600L) Log.Schreiben("HINWEIS über 100 MiB, Lauf geht weiter");
            Log.Schreiben("QUELLE angabe=" + breite + "x" + hoehe + " level=" + f.Level +
                          " anzeigeGetrennt=ja fenster=640x360 desktop=nein");

            // The chosen mode decides whether a decoder starts at all. It also decides the second
            // DiagnoseStart argument, which is false only for SoftwareKlein.
            var modus = VideoKompat.Modus(VideoKompat.Bewerten(f), VideoDesktopHost.Nachweis(), false);
            Log.Schreiben("DECODE modus=" + modus + " " + VideoKompat.ModusText(modus, f));
            Log.Schreiben("RAM prozessBytes=" +
                           Process.GetCurrentProcess().WorkingSet64 +
                           " vramNvidia=nicht-verwendet droppedFrames=nicht-vorhanden");
            // These modes return 0 directly, so no exit file is written, Stoppen is not called and
            // the evaluation chain is skipped.
            if (modus == VideoModus.Poster || modus == VideoModus.Ablehnen)
            {
                Log.Schreiben("FALLBACK kein Decoderstart und kein Hintergrund");
                Log.Schreiben("SHUTDOWN");
                return 0;
            }

            // Working set and CPU time are captured before the start, so the RENDER line reports
            // CPU spent from here on and SHUTDOWN shows memory before and after.
            long ramVor = Process.GetCurrentProcess().WorkingSet64;
            var cpuVor = Process.GetCurrentProcess().TotalProcessorTime;
            Log.Schreiben("START pid=" + Process.GetCurrentProcess().Id +
                          " sekunden=" + sek + " desktop=nein");
            // The third argument is false here, matching desktop=nein. Desktop passes true for the
            // WorkerW host.
            var stand = VideoLauf.DiagnoseStart(voll, modus != VideoModus.SoftwareKlein, false);
            Log.Schreiben("START stand=" + stand);
            Log.Schreiben("BERICHT " + VideoDesktopHost.Bericht);
            int code;
            // Paused before the first frame gives 14 without any ticks. Any state other than the
            // two started states counts as a failed start.
            if (stand == VideoHostStand.PausiertVorBild)
            {
                code = 14;
            }
            else if (stand != VideoHostStand.GestartetMitDxgi && stand != VideoHostStand.GestartetSoftware)
            {
                code = stand == VideoHostStand.Zeitueberschreitung ? 11 : 10;
            }
            else
            {
                // The previous playlist flag is saved and restored in the finally block. A failure
                // inside the tick loop still stops the watcher and puts the flag back.
                bool playlistAn = VideoWaechter.PlaylistAn;
                VideoWaechter.PlaylistAn = false;       // isoliert: keine Profile/Regeln/keine Inhaltswechsel
                VideoWaechter.Start();
                Log.Schreiben("WÄCHTER selbeProzess pid=" + Process.GetCurrentProcess().Id + " playlist=aus");
                try
                {
                    // One tick per second for sek seconds. With sek=8 this takes roughly 8 s plus
                    // logging time.
                    for (int s = 1; s <= sek; s++)
                    {
                        Thread.Sleep(1000);
                        Log.Schreiben("TAKT s=" + s + " " + VideoDesktopHost.TelemetrieZeile());
                    }
                }
                finally
                {
                    VideoWaechter.Stop();
                    VideoWaechter.PlaylistAn = playlistAn;
                }
                var p = Process.GetCurrentProcess();
                Log.Schreiben("MESSFENSTER sekunden=" + sek +
                  " tickOk=" + VideoDesktopHost.TickOk +
                  " ptsEinzig=" + VideoDesktopHost.PtsEinzig + " ptsWiederholt=" + VideoDesktopHost.PtsWiederholt +
                  " transferOk=" + VideoDesktopHost.TransferOk +
                  " presentS0=" + VideoDesktopHost.PresentOk +
                  " presentVerdeckt=" + VideoDesktopHost.PresentVerdeckt + " presentBeschaeftigt=" + VideoDesktopHost.PresentBeschaeftigt +
                  " position=" + VideoDesktopHost.Position +
                  " hinweis=vor-gpu-zaehler tickOk-ist-kein-eindeutiges-bild");
                // cpuMs is the CPU time spent since cpuVor, formatted without decimals, so 1234.6
                // ms prints as 1235.
                Log.Schreiben("RENDER ram=" + p.WorkingSet64 +
                          " cpuMs=" + (p.TotalProcessorTime - cpuVor).TotalMilliseconds.ToString("0") +
                          " fenster=640x360 quelleAngabe=" + breite + "x" + hoehe +
                          " hinweis=keinSichtnachweis ausgabe4k=nein");
                Log.Schreiben(GpuZaehler.Messen(p.Id));
                // The host's DisplayAus flag, seen after measuring, turns a clean run into 14.
                code = VideoDesktopHost.DisplayAus ? 14 : 0;
            }
            // Reached by every path that called DiagnoseStart, including failed starts, before the
            // 3-second wind-down.
            VideoDesktopHost.Stoppen();
            // Only a DXGI start counts as frames having arrived; a software start does not.
            bool rahmenKamAn = stand == VideoHostStand.GestartetMitDxgi;
            // Waits 3 s after stopping so the NACHLAUF line shows the working set once the host
            // has had time to wind down.
            Thread.Sleep(3000);
            Log.Schreiben("NACHLAUF sekunden=3 ramProzess=" + Process.GetCurrentProcess().WorkingSet64 +
                          " vram=nicht-gemessen prozess-lebt=ja");
            // The code so far is replaced by LaufAusgang.Code from three flags: thread still
            // alive, a pause seen (code 14 or DisplayAus), and a successful start.
            // VideoRahmen.Laufbeleg then receives that result, so the order of the two calls
            // matters.
            code = LaufAusgang.Code(VideoDesktopHost.LetzterThreadLebt, code == 14 || VideoDesktopHost.DisplayAus,
                                    stand == VideoHostStand.GestartetMitDxgi || stand == VideoHostStand.GestartetSoftware);
            code = VideoRahmen.Laufbeleg(code, VideoDesktopHost.UhrBewegt,
                                         rahmenKamAn, VideoDesktopHost.TransferOk, VideoDesktopHost.PresentOk);
            Log.Schreiben(LaufbelegZeile());
            Log.Schreiben("STOP vertrag=join-ist-keine-freigabe");
            Log.Schreiben("SHUTDOWN ramVorher=" + ramVor + " ramNachher=" +
                          Process.GetCurrentProcess().WorkingSet64 +
                          " ram=WorkingSetProzess decoderBytes=nicht-gemessen");
            // Only codes 16, 14 and 0 have their own evaluation text; every other code falls
            // through to the generic line.
            Log.Schreiben(code == 16 ? "AUSWERTUNG Lifecycle threadLebt=true Stopp-nicht-bedient"
                : code == 14 ? "AUSWERTUNG Pausebranch keinDauerplay physischerMonitor=unbekannt speicherfrei=nein"
                : code == 0 ? "AUSWERTUNG nativeZeitBewegt rahmenUegeben sichtbarkeit=nicht-geprueft ausgabe4k=nein"
                : "AUSWERTUNG code=" + code + " uhrOderRahmen=offen keinLaufbeleg");
            // The exit code is also written to exit-datei-exe.txt in the log folder before
            // returning.
            ExitSchreiben("exit-datei-exe.txt", code);
            return code;
        }

        // A@2,B@5 -> {2:"a",5:"b"}
        private static Dictionary<int, string> AblaufLesen(string text)
        {
            var r = new Dictionary<int, string>();
            // Null or empty text yields an empty map, so Desktop runs no extra steps.
            if (string.IsNullOrEmpty(text)) return r;
            foreach (string t in text.Split(','))
            {
                var tl = t.Split('@');
                int s;
                // Entries without exactly one '@', with an unparsable second or with a second of 0
                // or less are dropped. For "x@0,foo,weiter@5,pause@5" only {5:"pause"} remains,
                // because a later duplicate overwrites an earlier one through the indexer.
                if (tl.Length == 2 && int.TryParse(tl[1], out s) && s > 0)
                    r[s] = tl[0].Trim().ToLowerInvariant();
            }
            return r;
        }

        // genau ein Ablaufschritt: weiter bis zum ersten neuen Present-Frame,
        // pause bis der Present-Zaehler 300 ms stillsteht
        private static void AblaufSchritt(int s, string schritt)
        {
            // The present counter is snapshotted before toggling pause, so any later increase is
            // attributed to this step.
            long vor = VideoDesktopHost.PresentOk;
            var uhr = Stopwatch.StartNew();
            // Steps arrive lowercased from AblaufLesen, so "Pause@3" also matches. Any other name
            // is logged without toggling or measuring.
            if (schritt == "pause") VideoLauf.NutzerPause(true);
            else if (schritt == "weiter") VideoLauf.NutzerPause(false);
            else { Log.Schreiben("ABLAUF s=" + s + " unbekannt=" + schritt); return; }
            // Each step waits at most 3000 ms. reaktion stays -1 when nothing qualifying happens
            // in that budget.
            const long BUDGET = 3000;
            long reaktion = -1;
            // For resume, the reaction is the elapsed time at which PresentOk first exceeds the
            // snapshot, polled every 10 ms, so the resolution is about 10 ms.
            if (schritt == "weiter")
            {
                while (uhr.ElapsedMilliseconds < BUDGET)
                {
                    if (VideoDesktopHost.PresentOk > vor) { reaktion = uhr.ElapsedMilliseconds; break; }
                    Thread.Sleep(10);
                }
            }
            else
            {
                // For pause, the reaction is the time of the last counter change once the counter
                // has stood still for 300 ms. With changes at 40 and 80 ms, the loop breaks near
                // 380 ms with reaktion=80. With no change at all, it breaks after 300 ms with
                // reaktion=0. A counter still moving at 3000 ms leaves -1.
                long letzt = VideoDesktopHost.PresentOk;
                long seitWechsel = 0;
                while (uhr.ElapsedMilliseconds < BUDGET)
                {
                    Thread.Sleep(10);
                    long z = VideoDesktopHost.PresentOk;
                    if (z != letzt) { letzt = z; seitWechsel = uhr.ElapsedMilliseconds; continue; }
                    if (uhr.ElapsedMilliseconds - seitWechsel >= 300) { reaktion = seitWechsel; break; }
                }
            }
            Log.Schreiben("ABLAUF s=" + s + " schritt=" + schritt + " reaktionMs=" + reaktion +
                          " presentVor=" + vor + " presentNach=" + VideoDesktopHost.PresentOk +
                          " gruende=" + string.Join(",", VideoLauf.Gruende()) +
                          " ziel=unter-1000ms");
        }

        // Desktop-/Hintergrund-Test: spielt die Datei im WorkerW-Host, schreibt den Hintergrund nie
        // und vergleicht ihn vorher und nachher. Erwartet Pfad und SHA-256.
        public static int Desktop(string datei, string shaErwartet, string id, string breiteS, string hoeheS,
            string level, string profil, string codec, string pix, string fpsS, string sekS, string politik = null)
        {
            // Stops with 3 before touching any setting when the run is not isolated.
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP desktop nur im Testordner"); return 3; }
            // politik: nur ausdruecklich als Testoption (weglassen = Produktdefault bleibt unveraendert)
            if (!string.IsNullOrEmpty(politik))
            {
                // An explicit policy is saved through VideoBetrieb before the file checks, so it
                // persists even when the run then stops with 2 or 3.
                var pe = VideoBetrieb.Laden();
                pe.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
                VideoBetrieb.Speichern(pe);
                Log.Schreiben("VIDEO politik session=" + pe.DisplayAusPolitik +
                              " produkt-default=pause override=ausdruecklich datei=testordner");
            }
            string voll;
            // Failures from Oeffnen return without EndeDesktop, so no exit-desktop file is written
            // for them. The hash mismatch below does write one.
            int ck = Oeffnen(datei, out voll);
            if (ck != 0) return ck;
            string sha = Sha(voll);
            if (!DateiBeweis.ShaGleich(sha, shaErwartet))
            { Log.Schreiben("STOP sha256 fehlt oder stimmt nicht. Nichts gestartet, Hintergrund nicht geschrieben."); return EndeDesktop(3); }
            var fi = new FileInfo(voll);
            int breite; int.TryParse(breiteS, out breite);
            int hoehe; int.TryParse(hoeheS, out hoehe);
            int fps; if (!int.TryParse(fpsS, out fps)) fps = 24;
            int sek; if (!int.TryParse(sekS, out sek)) sek = 8;
            // The desktop window may last up to 3600 seconds, unlike the 20-second cap in Lauf.
            sek = Math.Max(1, Math.Min(3600, sek));
            // A null id becomes "desktop" here. An empty id reaches Fassung and becomes "datei".
            var f = Fassung(id ?? "desktop", fi.Length, sha, breite, hoehe, level, profil, codec, pix, fps);

            // The wallpaper is read before anything starts. A null result means unreadable, which
            // later forces code 15 even if playback went well.
            var vor = Wand();
            bool vorLesbar = vor != null;
            Log.Schreiben("WAND vor=" + (vorLesbar ? vor : "nicht-gelesen") + " geschrieben=nein");
            // The marker records HintergrundVeraendert=false before playback. The finally block
            // deletes it only when the wallpaper compares equal afterwards.
            Marker(false);
            Log.Schreiben("QUELLE art=diagnose keinKatalog");
            Log.Schreiben("VERTRAG befehl=desktop-datei sha256=erforderlich sekunden=" + sek +
                          " wallpaperSchreiben=nein workerWFallback=nein explorer=unberuehrt icons=unberuehrt");
            Log.Schreiben("DATEI bytes=" + fi.Length + " pfad=" + voll + " desktop=WorkerW popup=nein");

            var modus = VideoKompat.Modus(VideoKompat.Bewerten(f), VideoDesktopHost.Nachweis(), false);
            Log.Schreiben("DECODE modus=" + modus + " " + VideoKompat.ModusText(modus, f));

            // These live outside the try so that the finally block and the final evaluation see
            // them. standText stays "keins" when no start happened.
            int code = 0;
            string standText = "keins";
            bool wandNachher = false;
            try
            {
                if (modus == VideoModus.Poster || modus == VideoModus.Ablehnen)
                {
                    Log.Schreiben("FALLBACK kein Decoderstart und kein Hintergrund");
                    code = 0;    // kontrolliert: bewusst blockiert
                }
                else
                {
                    long ramVor = Process.GetCurrentProcess().WorkingSet64;
                    Log.Schreiben("START pid=" + Process.GetCurrentProcess().Id +
                                  " sekunden=" + sek + " desktop=ja");
                    var stand = VideoLauf.DiagnoseStart(voll, modus != VideoModus.SoftwareKlein, true);
                    standText = stand.ToString();
                    Log.Schreiben("START stand=" + stand + " host=" + VideoDesktopHost.HostArt);
                    Log.Schreiben("BERICHT " + VideoDesktopHost.Bericht);
                    if (stand == VideoHostStand.PausiertVorBild)
                    {
                        code = 14;
                        Log.Schreiben("TAKT entfaellt grund=startpause keine-erfundenen-events");
                    }
                    else if (stand != VideoHostStand.GestartetMitDxgi && stand != VideoHostStand.GestartetSoftware)
                    {
                        // 11 for a timeout, 12 when no WorkerW host was found, 10 for any other
                        // failed start.
                        code = stand == VideoHostStand.Zeitueberschreitung ? 11 : stand == VideoHostStand.KeinWorkerW ? 12 : 10;
                        if (stand == VideoHostStand.KeinWorkerW) Log.Schreiben("HOST kein-WorkerW keinExplorerKill keineIcons");
                    }
                    else
                    {
                        bool playlistAn = VideoWaechter.PlaylistAn;
                        VideoWaechter.PlaylistAn = false;   // isoliert: kein Inhaltswechsel im Messfenster
                        VideoWaechter.Start();
                        try
                        {
                            // The schedule is parsed once per run from the static Ablauf text.
                            var ablauf = AblaufLesen(Ablauf);
                            for (int s = 1; s <= sek; s++)
                            {
                                Thread.Sleep(1000);
                                Log.Schreiben("TAKT s=" + s + " " + VideoDesktopHost.TelemetrieZeile());
                                string schritt;
                                // A step runs right after tick s and can block up to about 3 s, so
                                // scheduled steps stretch the measuring window beyond sek seconds.
                                if (ablauf.TryGetValue(s, out schritt)) AblaufSchritt(s, schritt);
                            }
                        }
                        finally { VideoWaechter.Stop(); VideoWaechter.PlaylistAn = playlistAn; }
                        Log.Schreiben("MESSFENSTER sekunden=" + sek +
                          " tickOk=" + VideoDesktopHost.TickOk +
                          " ptsEinzig=" + VideoDesktopHost.PtsEinzig + " ptsWiederholt=" + VideoDesktopHost.PtsWiederholt +
                          " transferOk=" + VideoDesktopHost.TransferOk +
                          " presentS0=" + VideoDesktopHost.PresentOk +
                          " presentVerdeckt=" + VideoDesktopHost.PresentVerdeckt + " presentBeschaeftigt=" + VideoDesktopHost.PresentBeschaeftigt +
                          " position=" + VideoDesktopHost.Position +
                          " hinweis=vor-gpu-zaehler tickOk-ist-kein-eindeutiges-bild");
                        Log.Schreiben("RENDER ram=" + Process.GetCurrentProcess().WorkingSet64 +
                                      " fenster=WorkerW quelleAngabe=" + breite + "x" + hoehe +
                                      " hinweis=keinSichtnachweis ausgabe4k=nein");
                        Log.Schreiben(GpuZaehler.Messen(Process.GetCurrentProcess().Id));
                        code = VideoDesktopHost.DisplayAus ? 14 : 0;
                    }
                    // Logged only when a start was attempted, because ramVor exists only in this
                    // branch.
                    Log.Schreiben("SHUTDOWN ramVorher=" + ramVor + " ramNachher=" +
                                  Process.GetCurrentProcess().WorkingSet64 +
                                  " ram=WorkingSetProzess decoderBytes=nicht-gemessen");
                }
            }
            catch (Exception e) { Log.Schreiben("STOP Ausnahme " + e.GetType().Name); code = 4; }
            finally
            {
                // Runs on every path, including the blocked mode and exceptions, so the watcher
                // and host are always asked to stop before the wallpaper is compared.
                VideoWaechter.Stop();
                VideoDesktopHost.Stoppen();
                Log.Schreiben("STOP vertrag=join-ist-keine-freigabe ram=WorkingSetProzess");
                var nach = Wand();
                bool nachLesbar = nach != null;
                // Equal only when both reads succeeded and the strings match ignoring case. Two
                // failed reads do not count as equal.
                wandNachher = vorLesbar && nachLesbar && string.Equals(vor, nach, StringComparison.OrdinalIgnoreCase);
                Log.Schreiben("WAND nach=" + (nachLesbar ? nach : "nicht-gelesen") +
                              " gleich=" + wandNachher + " geschrieben=nein");
                // 15 replaces any earlier code, including 4 from an exception and 14 from a pause.
                // Code 4 therefore survives only when the wallpaper compares equal.
                if (!wandNachher)
                {
                    code = 15;   // unlesbar oder geändert: nicht zurückschreiben
                    Log.Schreiben("WAND ABWEICHUNG oder ungelesen. Kein Zurückschreiben, damit der Test " +
                                  "den Hintergrund nicht selbst setzt.");
                }
                else
                {
                    // Deletion errors are swallowed. When the wallpaper differs or was unreadable,
                    // the marker file is left in place.
                    try { if (File.Exists(Pfade.VideoMarker)) File.Delete(Pfade.VideoMarker); }
                    catch { }
                }
            }
            // Code 4 bypasses both evaluation calls. DesktopCode receives the state as text, and
            // its pause flag is also true when the start paused before the first frame.
            if (code != 4) code = LaufAusgang.DesktopCode(VideoDesktopHost.LetzterThreadLebt, standText,
                                                          wandNachher, VideoDesktopHost.DisplayAus || standText == "PausiertVorBild");
            // Compares against the enum name produced by stand.ToString(), so only a DXGI start
            // counts as frames having arrived.
            bool rahmenKamAn = standText == "GestartetMitDxgi";
            if (code != 4) code = VideoRahmen.Laufbeleg(code, VideoDesktopHost.UhrBewegt, rahmenKamAn,
                                                        VideoDesktopHost.TransferOk, VideoDesktopHost.PresentOk);
            // Unlike Lauf, the run-proof line is logged before the 3-second wind-down rather than
            // after it.
            Log.Schreiben(LaufbelegZeile());
            Thread.Sleep(3000);
            Log.Schreiben("NACHLAUF sekunden=3 ramProzess=" + Process.GetCurrentProcess().WorkingSet64 +
                          " vram=nicht-gemessen prozess-lebt=ja");
            Log.Schreiben(code == 16 ? "AUSWERTUNG Lifecycle threadLebt=true Stopp-nicht-bedient"
                : code == 14 ? "AUSWERTUNG Pausebranch keinDauerplay physischerMonitor=unbekannt speicherfrei=nein"
                : code == 0 ? "AUSWERTUNG nativeZeitBewegt rahmenUegeben hintergrundUnveraendertGelesen=ja sichtbarkeit=nicht-geprueft ausgabe4k=nein"
                : "AUSWERTUNG code=" + code + " hintergrundGeschrieben=nein");
            // Every path that passed Oeffnen ends through EndeDesktop, so the exit-desktop file
            // reflects the final code.
            return EndeDesktop(code);
        }

        // Laufbeleg-Zeile: Uhr, Zaehler und Rahmen des Hosts
        private static string LaufbelegZeile()
        {
            // Built only from host properties. Lauf and Desktop log it once, after their final
            // code is settled.
            return "LAUFBELEG uhrBewegt=" + (VideoDesktopHost.UhrBewegt ? "ja" : "nein") +
                " positionErste=" + VideoDesktopHost.UhrErste + " positionLetzte=" + VideoDesktopHost.UhrLetzte +
                " quelle=" + VideoDesktopHost.UhrQuelle +
                " com=" + VideoDesktopHost.PositionCom +
                " tickOk=" + VideoDesktopHost.TickOk +
                " ptsEinzig=" + VideoDesktopHost.PtsEinzig + " ptsWiederholt=" + VideoDesktopHost.PtsWiederholt +
                " transferOk=" + VideoDesktopHost.TransferOk +
                " presentOk=" + VideoDesktopHost.PresentOk +
                " rahmenPts100ns=" + VideoDesktopHost.RahmenPts100ns +
                " dauer=" + VideoDesktopHost.DauerText +
                " hinweis=ptsEinzig-sind-verschiedene-stempel tickOk-nicht GetCurrentTime-keine-uptime";
        }

        /// <summary>
        /// Repeats the path checks from Lauf: 0 on success, 2 when missing, 3 for a bad, locked or
        /// oversized path. voll stays null only when the argument is empty or GetFullPath throws.
        /// </summary>
        private static int Oeffnen(string datei, out string voll)
        {
            voll = null;
            if (string.IsNullOrEmpty(datei)) { Log.Schreiben("STOP Datei fehlt"); return 2; }
            try { voll = Path.GetFullPath(datei.Trim('\"')); }
            catch { Log.Schreiben("STOP Pfad"); return 3; }
            if (Pfade.VideoQuelleGesperrt(voll))
            { Log.Schreiben("STOP Produktions- oder D-Pfad"); return 3; }
            if (!File.Exists(voll)) { Log.Schreiben("STOP Datei fehlt " + voll); return 2; }
            if (new FileInfo(voll).Length > 2147483648L) { Log.Schreiben("STOP über 2 GiB"); return 3; }
            return 0;
        }
        /// <summary>
        /// Applies the same defaults as the inline objects in Lauf and Laufzeit: an empty id gives
        /// "datei", null codec, profile and pixel format give h264, high and yuv420p, and a null
        /// level gives "".
        /// </summary>
        private static VideoFassungKatalog Fassung(string id, long bytes, string sha,
            int breite, int hoehe, string level, string profil, string codec, string pix, int fps)
        {
            return new VideoFassungKatalog
            {
                Id = string.IsNullOrEmpty(id) ? "datei" : id, Url = "lokal.mp4",
                Bytes = bytes, Sha256 = sha, Breite = breite, Hoehe = hoehe,
                Codec = codec ?? "h264", Profil = profil ?? "high",
                Level = level ?? "", Fps = fps, PixFmt = pix ?? "yuv420p",
            };
        }
        private static void Marker(bool hintergrund)
        {
            // Writes a VideoMarker with the fixed SkinId desktop-test. In this class it is only
            // ever called with false.
            Json.Schreiben(Pfade.VideoMarker, new VideoMarker
            { SkinId = "desktop-test", HintergrundVeraendert = hintergrund });
            Log.Schreiben("MARKER HintergrundVeraendert=" + (hintergrund ? "ja" : "nein"));
        }
        private static string Wand()
        {
            // Any exception becomes null, which Desktop treats as an unreadable wallpaper.
            try { return Native.HintergrundLesen(); }
            catch { return null; }
        }
        private static void ExitSchreiben(string name, int code)
        {
            try
            {
                // The exit file goes next to the log file. When Log.Datei has no directory part,
                // nothing is written.
                string logOrdner = Path.GetDirectoryName(Log.Datei);
                if (!string.IsNullOrEmpty(logOrdner)) ExitDatei.Schreiben(Path.Combine(logOrdner, name), code);
            }
            catch (Exception e) { Log.Schreiben("EXITDATEI " + e.GetType().Name); }
        }
        private static int EndeDesktop(int code)
        {
            ExitSchreiben("exit-desktop-exe.txt", code);
            return code;
        }

        // Laufzeittest: echter Helfer-Prozess waehrend der Wiedergabe, Takte am Hauptfaden
        public static int Laufzeit(string datei, string id, string breiteS, string hoeheS, string level,
            string profil, string codec, string pix, string fpsS, string art, int vor, int helferSek, int nach,
            string shaErwartet)
        {
            // Laufzeit checks only that the file exists and its hash matches before starting; it
            // returns 0 without an exit file when the mode blocks decoding.
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP nicht isoliert"); return 3; }
            if (string.IsNullOrEmpty(datei)) { Log.Schreiben("STOP Datei fehlt"); return 2; }
            // Anything other than "stop", including null, is treated as "pause".
            art = art == "stop" ? "stop" : "pause";
            // Clamps the phases: vor to 1..15 and helper and after-phase to 3..20 seconds, so
            // helferSek=1 becomes 3 and nach=30 becomes 20.
            vor = Math.Max(1, Math.Min(15, vor));
            helferSek = Math.Max(3, Math.Min(20, helferSek));
            nach = Math.Max(3, Math.Min(20, nach));
            string voll;
            try { voll = Path.GetFullPath(datei.Trim('\"')); }
            catch { Log.Schreiben("STOP Pfad"); return 3; }
            if (!File.Exists(voll)) { Log.Schreiben("STOP Datei fehlt"); return 2; }
            string sha = Sha(voll);
            if (!DateiBeweis.ShaGleich(sha, shaErwartet)) { Log.Schreiben("STOP sha256 fehlt oder stimmt nicht. Nichts gestartet."); return 3; }
            int breite; int.TryParse(breiteS, out breite);
            int hoehe; int.TryParse(hoeheS, out hoehe);
            int fps; if (!int.TryParse(fpsS, out fps)) fps = 24;
            var fi = new FileInfo(voll);
            var f = new VideoFassungKatalog { Id = string.IsNullOrEmpty(id) ? "datei" : id, Url = "lokal.mp4",
                Bytes = fi.Length, Sha256 = sha, Breite = breite, Hoehe = hoehe,
                Codec = codec ?? "h264", Profil = profil ?? "high", Level = level ?? "", Fps = fps, PixFmt = pix ?? "yuv420p" };
            Log.Schreiben("QUELLE art=diagnose keinKatalog laufzeit=" + art);
            Log.Schreiben("VERTRAG katalog=nein helfer=DalveVik_PauseHelfer.exe simulation=nein fremdprozess=unberuehrt");
            var modus = VideoKompat.Modus(VideoKompat.Bewerten(f), VideoDesktopHost.Nachweis(), false);
            // Blocked modes return 0 without starting, stopping or writing an exit file.
            if (modus == VideoModus.Poster || modus == VideoModus.Ablehnen) { Log.Schreiben("FALLBACK kein Decoderstart"); return 0; }
            var stand = VideoLauf.DiagnoseStart(voll, modus != VideoModus.SoftwareKlein, false);
            Log.Schreiben("START stand=" + stand + " laufzeit=" + art);
            // A pause before the first frame stops the host and returns 14 without ticks.
            if (stand == VideoHostStand.PausiertVorBild)
            {
                Log.Schreiben("TAKT entfaellt grund=startpause fenster-im-produkt-bleibt-offen");
                VideoDesktopHost.Stoppen();
                return 14;
            }
            if (stand != VideoHostStand.GestartetMitDxgi && stand != VideoHostStand.GestartetSoftware)
                return stand == VideoHostStand.Zeitueberschreitung ? 11 : 10;
            bool playlistAn = VideoWaechter.PlaylistAn;
            VideoWaechter.PlaylistAn = false;
            VideoWaechter.Start();
            try
            {
                // Timeline with vor=5, helferSek=10, nach=5: 5 ticks, then the helper starts and
                // lives about 10 s, then 15 more ticks. The ticks therefore cover the helper's
                // lifetime plus 5 s after it exits.
                Takte(vor, "vor-helfer");
                HelferStarten(helferSek);
                Log.Schreiben("HELFER erwartung art=" + art + " name=DalveVik_PauseHelfer erkannt-durch-waechter=echt");
                Takte(helferSek + nach, "mit-und-nach-helfer");
            }
            finally { VideoWaechter.Stop(); VideoWaechter.PlaylistAn = playlistAn; VideoDesktopHost.Stoppen(); }
            Thread.Sleep(3000);
            Log.Schreiben("NACHLAUF sekunden=3 ramProzess=" + Process.GetCurrentProcess().WorkingSet64 +
                          " vram=nicht-gemessen prozess-lebt=ja");
            // Only the thread-alive flag decides the result here, 16 or 0, without the LaufAusgang
            // and VideoRahmen chain.
            int code = VideoDesktopHost.LetzterThreadLebt ? 16 : 0;
            Log.Schreiben(code == 16 ? "AUSWERTUNG Lifecycle threadLebt=true" : "AUSWERTUNG laufzeit ende sichtbarkeit=nicht-geprueft ausgabe4k=nein");
            ExitSchreiben("exit-laufzeit-exe.txt", code);
            return code;
        }
        // Ein Takt je Sekunde am aufrufenden Faden
        private static void Takte(int n, string phase)
        {
            // The apartment state is read once. HauptSta.SchlafPumpt decides which wait is used,
            // and that choice is logged before the ticks start.
            bool sta = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
            Log.Schreiben("TAKT schlaf=" + (HauptSta.SchlafPumpt(sta) ? "WaitOne" : "Sleep") +
                          " apartment=" + Thread.CurrentThread.GetApartmentState());
            for (int s = 1; s <= n; s++)
            {
                // WaitOne pumpt auf dem STA die Nachrichten; sonst Sleep
                if (HauptSta.SchlafPumpt(sta)) Nie.WaitOne(1000);
                else Thread.Sleep(1000);
                Log.Schreiben("TAKT phase=" + phase + " s=" + s + " " + VideoDesktopHost.TelemetrieZeile());
            }
        }

        // Monitor-Messung: echte Bildschirme zaehlen, speichern und zuruecklesen
        public static int Monitore()
        {
            // Counts the real screens, lets VideoBetrieb record them in the loaded settings and
            // saves them. It then reloads from disk so the saved count is a readback, not the
            // in-memory list. After the isolation check it always returns 0.
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP nicht isoliert"); return 3; }
            var liste = VideoDesktopHost.VideoBildschirme.Echt();
            var vorher = VideoBetrieb.Laden();
            string zeile = VideoBetrieb.MonitorMelden(vorher, liste);
            VideoBetrieb.Speichern(vorher);
            int gespeichert = VideoBetrieb.Laden().Monitore.Count;
            int unab = VideoMonitor.Unabhaengig(liste);
            Log.Schreiben("MONITORE roh=" + liste.Count + " unabhaengig=" + unab +
                          " gespeichert=" + gespeichert + " festplatte=ja " + zeile);
            // Fewer than two independent monitors is logged as a fail; otherwise only the
            // connection state is logged and the pass is left unmeasured.
            Log.Schreiben(unab < 2
                ? "ABHAENGIGKEIT unabhaengig=" + unab + " roh=" + liste.Count + " pass=nein grund=klon-oder-ein-bildschirm"
                : "MONITORE verbunden=" + (VideoMonitor.Verbunden(liste) ? "ja" : "nein") +
                  " pass=nicht-gemessen frames-je-monitor-fehlen");
            return 0;
        }

        /// <summary>
        /// Checks profile persistence and playlist logic first, then plays the file with the
        /// playlist active while a helper process runs. Returns: 2 or 3 for file problems, 4 when
        /// the saved summary lacks an expected token or the playlist tick reports a change, 14 or
        /// 10 for a failed start, 5 when the watcher never reported profile Kern, else 16 or 0.
        /// </summary>
        public static int Leben(string datei, string shaErwartet, int vor, int helferSek, int nach,
            string politik, string breiteS, string hoeheS, string codec, string profil, string level,
            string fpsS, string pix)
        {
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP nicht isoliert"); return 3; }
            if (string.IsNullOrEmpty(datei)) { Log.Schreiben("STOP Datei fehlt"); return 2; }
            vor = Math.Max(1, Math.Min(15, vor));
            helferSek = Math.Max(3, Math.Min(20, helferSek));
            nach = Math.Max(3, Math.Min(20, nach));
            string voll;
            try { voll = Path.GetFullPath(datei.Trim('\"')); }
            catch { Log.Schreiben("STOP Pfad"); return 3; }
            if (!File.Exists(voll)) { Log.Schreiben("STOP Datei fehlt"); return 2; }
            string sha = Sha(voll);
            if (!DateiBeweis.ShaGleich(sha, shaErwartet)) { Log.Schreiben("STOP sha256 fehlt oder stimmt nicht. Nichts gestartet."); return 3; }
            var fi = new FileInfo(voll);

            // --- Profilweg: Display-Politik aus einem echten Profil + Festplattenvertrag ---
            var einst = new VideoEinstellungen();
            // The profile Kern is saved unmuted at volume 25. It has two playlist entries, the
            // second naming skin "fehlt", a zero interval, the chosen display policy, and a rule
            // that maps the helper exe to profile:Kern.
            einst.Stumm = false; einst.Lautstaerke = 25;
            einst.Liste.Add(new PlaylistEintrag { SkinId = "lokal", FassungId = "datei" });
            einst.Liste.Add(new PlaylistEintrag { SkinId = "fehlt", FassungId = "nein" });
            einst.IntervallMinuten = 0;
            einst.DisplayAusPolitik = VideoBetrieb.PolitikName(politik);
            einst.Regeln.Add(new AppRegel { Prozess = "DalveVik_PauseHelfer.exe", Aktion = "profil:Kern" });
            VideoBetrieb.ProfilSpeichern(einst, "Kern");
            // Hauptwert danach bewusst abweichend: Profilspeichern darf ihn nicht ueberschreiben
            einst.Stumm = true; einst.Lautstaerke = 0;
            // After saving the profile, the main values are changed to muted and 0. The disk
            // summary must then show both main and profile values, proving the profile kept its
            // own 25. liste=2 counts the "fehlt" entry as well.
            string ges = VideoBetrieb.Festplatte(einst);
            string erwartetePolitik = VideoBetrieb.PolitikName(politik);
            if (!ges.Contains("hauptStumm=ja") || !ges.Contains("hauptLaut=0") ||
                !ges.Contains("profilStumm=nein") || !ges.Contains("profilLaut=25") ||
                !ges.Contains("liste=2") || !ges.Contains("regel=ja") ||
                !ges.Contains("displayPolitik=" + erwartetePolitik)) return 4;

            // Wechselvertrag am echten Produktwert
            var pruef = VideoBetrieb.Tick(VideoBetrieb.Laden(), DateTime.Now, false,
                                          (id, fassung) => false);   // unbekanntes Ziel -> kein Wechsel
            // Tick runs on the reloaded settings with a resolver that answers false for every id,
            // so the expected result is no switch. Any switch returns 4.
            Log.Schreiben("PLAYLIST produkt " + pruef.Hinweis + " wechsel=" + (pruef.Wechsel ? "ja" : "nein") +
                          " download=nein katalog=nein");
            if (pruef.Wechsel) return 4;

            // --- lokale Quelle, kein Katalog ---
            var skin = new KatalogSkin { Id = "lokal", Typ = "video", Version = "1", Titel = "Lokal" };
            int breite; int.TryParse(breiteS, out breite);
            int hoehe; int.TryParse(hoeheS, out hoehe);
            int fps; if (!int.TryParse(fpsS, out fps)) fps = 24;
            // Width and height fall back to 3840x2160 only when they are unparsed or not positive.
            // Unlike the other modes, an empty level becomes "5.1" and an empty pixel format
            // becomes yuv420p.
            if (breite <= 0) breite = 3840;
            if (hoehe <= 0) hoehe = 2160;
            Log.Schreiben("DISPLAY politik=" + einst.DisplayAusPolitik + (string.IsNullOrEmpty(politik) ? " standard=pause" : " ausdruecklich=ja") + " powerEreignis=nicht-erfunden");

            var f = new VideoFassungKatalog { Id = "datei", Url = "lokal.mp4", Bytes = fi.Length, Sha256 = sha,
                Breite = breite, Hoehe = hoehe,
                Codec = codec ?? "h264", Profil = profil ?? "high",
                Level = string.IsNullOrEmpty(level) ? "5.1" : level, Fps = fps,
                PixFmt = string.IsNullOrEmpty(pix) ? "yuv420p" : pix };
            // lokaler Pfad fuer die Diagnose
            VideoCache.LokalSchreiben(null, skin, f, voll, null);
            // Registers skin "lokal" version 1 under Designs/lokal/1 with version "datei",
            // matching the first playlist entry of the saved profile.
            var z = SkinZustand.Laden();
            z.Installiert.Add(new InstSkin { Id = "lokal", Typ = "video", Version = "1", Titel = "Lokal",
                Ordner = Path.Combine(Pfade.Designs, "lokal", "1"), FassungId = "datei" });
            z.Speichern();
            Log.Schreiben("QUELLE art=lokal katalog=nein sha=gleich festplatte=ja");

            // Always requests the hardware path, without consulting VideoKompat.
            var stand = VideoLauf.DiagnoseStart(voll, true, false);
            Log.Schreiben("START stand=" + stand + " katalog=nein");
            // A timeout maps to 10 here, not 11 as in Lauf and Laufzeit.
            if (stand != VideoHostStand.GestartetMitDxgi && stand != VideoHostStand.GestartetSoftware)
                return stand == VideoHostStand.PausiertVorBild ? 14 : 10;

            bool playlistAn = VideoWaechter.PlaylistAn;
            // Unlike the other modes the playlist stays on, so the watcher can apply the profile
            // rule when the helper appears.
            VideoWaechter.PlaylistAn = true;   // produktnaher Weg: der Waechter kennt Profil+Regel
            VideoWaechter.Start();
            bool profilGesehen;
            try
            {
                Takte(vor, "vor-helfer");
                HelferStarten(helferSek);
                Log.Schreiben("HELFER erwartung art=profil name=DalveVik_PauseHelfer erkannt-durch-waechter=echt");
                Takte(helferSek + nach, "mit-und-nach-helfer");
            }
            finally { VideoWaechter.Stop(); VideoWaechter.PlaylistAn = playlistAn; VideoDesktopHost.Stoppen(); }

            // Readback der Haupt-Datei nach dem Profillauf
            var nach2 = VideoBetrieb.Laden();
            // Reads the main settings back from disk after the run to log what the profile run
            // left in them.
            Log.Schreiben("READBACK nach-profil hauptStumm=" + (nach2.Stumm ? "ja" : "nein") +
                          " hauptLaut=" + nach2.Lautstaerke + " displayPolitik=" + VideoBetrieb.PolitikName(nach2.DisplayAusPolitik) +
                          " hinweis=profil-schreibt-haupt-datei display-override-getrennt systemLautstaerke=unveraendert");
            // Only an exact match with "Kern" counts as the profile having been seen.
            profilGesehen = VideoWaechter.ProfilGesehen == "Kern";
            Log.Schreiben(profilGesehen ? "PROFIL live gesehen name=Kern festplatte=ja"
                                        : "PROFIL live nicht-gesehen");
            var mons = VideoDesktopHost.VideoBildschirme.Echt();
            Log.Schreiben("MONITORE echt=" + mons.Count + (mons.Count < 2 ? " pass=nein grund=ein-bildschirm-oder-unbekannt" : " pass=nicht-gemessen"));
            // The profile check comes first, so 5 wins over a still-alive thread.
            if (!profilGesehen) return 5;
            return VideoDesktopHost.LetzterThreadLebt ? 16 : 0;
        }
        // Helfer-Prozess: wartet die Sekunden ab, meldet sich im Log und beendet sich selbst
        public static int HelferWarten(int sek)
        {
            // Runs inside the helper process: it waits sek seconds, records its end and always
            // returns 0.
            Log.Schreiben("HELFER selbst pid=" + Process.GetCurrentProcess().Id +
                          " sekunden=" + sek + " name=" + Process.GetCurrentProcess().ProcessName);
            Thread.Sleep(sek * 1000);
            // Ende-Zeile direkt ins Log, mit wenigen Wiederholungen bei Dateikollision
            string zeile = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [app] HELFER ende selbst pid=" +
                           Process.GetCurrentProcess().Id;
            bool geschrieben = false;
            // Up to 25 append attempts with 40 ms between failures, about one second in total,
            // writing the line straight into Log.Datei.
            for (int v = 0; v < 25 && !geschrieben; v++)
            {
                try
                {
                    File.AppendAllText(Log.Datei, zeile + Environment.NewLine, Encoding.UTF8);
                    geschrieben = true;
                }
                catch { System.Threading.Thread.Sleep(40); }
            }
            try
            {
                string logOrdner = Path.GetDirectoryName(Log.Datei);
                // exit-helfer.txt always receives 0, and any error writing it is ignored.
                if (!string.IsNullOrEmpty(logOrdner)) ExitDatei.Schreiben(Path.Combine(logOrdner, "exit-helfer.txt"), 0);
            }
            catch { }
            // Falls back to Log.Schreiben only when all 25 direct appends failed.
            if (!geschrieben) Log.Schreiben("HELFER ende log-kollision pid=" + Process.GetCurrentProcess().Id);
            return 0;
        }
        // wird nie gesetzt; dient nur dem pumpenden Warten auf dem STA
        private static readonly ManualResetEvent Nie = new ManualResetEvent(false);
        // Helferprozess starten: Kopie des eigenen Exe-Wegs unter dem erwarteten Namen
        public static void HelferStarten(int sek)
        {
            string aktuell;
            // Reading MainModule can throw. In that case the helper is not started and only the
            // exception type is logged.
            try { aktuell = Process.GetCurrentProcess().MainModule.FileName; }
            catch (Exception e) { Log.Schreiben("HELFER kopie " + e.GetType().Name); return; }
            string ziel = Path.Combine(Pfade.TestWurzel, "DalveVik_PauseHelfer.exe");
            // The running executable is copied over any earlier copy unless it already runs from
            // that path. The case-insensitive full-path compare avoids copying a file onto itself.
            if (!string.Equals(Path.GetFullPath(aktuell), Path.GetFullPath(ziel), StringComparison.OrdinalIgnoreCase))
                File.Copy(aktuell, ziel, true);
            // The copy is started with the test folder and the wait seconds as arguments. Its
            // process name comes from the copied file name.
            var start = new ProcessStartInfo(ziel, "/quiet /testordner=\"" + Pfade.TestWurzel +
                                                    "\" /helfer=" + sek) { UseShellExecute = false };
            var p = Process.Start(start);
            // Process.Start may return null, which is logged as pid 0.
            Log.Schreiben("HELFER gestartet pid=" + (p == null ? 0 : p.Id) +
                          " name=DalveVik_PauseHelfer.exe beendet-sich-selbst=ja");
        }
        private static string Sha(string pfad)
        {
            // Returns the SHA-256 as 64 lowercase hex characters without dashes. A file that
            // cannot be opened throws to the caller.
            using (var h = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(pfad))
                return BitConverter.ToString(h.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
    }
}
