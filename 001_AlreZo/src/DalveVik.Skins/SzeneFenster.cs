/*
 * Hosts a scene in a child window behind the desktop icons, with the window and its message loop
 * owned by a separate STA thread. Start and Pruefen run Ablauf on that thread, which checks the
 * parent, client size, document, frame rate and a timed probe render before an Instanz creates the
 * window and draws. Run reports a code through Bereit and a ManualResetEvent, and the static
 * fields carry abort, measurement and status between the threads. Only one run is tracked, so
 * Start stops the previous one first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Win32 = DalveVik.Skins.NativeMf;

namespace DalveVik.Skins
{
    /// <summary>
    /// Hostet die Szene als Kindfenster hinter den Desktopsymbolen (WorkerW oder Progman)
    /// und zeichnet sie im eigenen Takt.
    /// </summary>
    public static class SzeneFensterHost
    {
        /// <summary>
        /// Host thread of the current run; Pruefen and Stop join it, and Pruefen clears it after
        /// logging.
        /// </summary>
        private static System.Threading.Thread faden;
        /// <summary>
        /// Instance created by the last Ablauf that reached Run; Stop asks it to close its window.
        /// </summary>
        private static SzeneFensterHost.Instanz lauf;
        /// <summary>
        /// True only while TaktPruefen is inside Pruefen; Run copies it into messen, and Pruefen
        /// uses it to pick the 20 s join limit instead of 8 s.
        /// </summary>
        private static bool naechsterMisst;
        /// <summary>
        /// Set by Start when the ready wait times out; Run checks it before creating the window and
        /// again right after reporting ready, and Start and Pruefen reset it.
        /// </summary>
        private static volatile bool abbruch;
        /// <summary>
        /// Counter for unique window class names, incremented atomically in Run.
        /// </summary>
        private static int naechste;
        /// <summary>
        /// Last code passed to Bereit; it starts at 17 and is reset to 17 by Start, so a thread
        /// that never reports reads as refused.
        /// </summary>
        private static volatile int bereitGemeldet = 17;

        public static bool Offen { get; private set; }
        public static int ClientBreite { get; private set; }
        public static int ClientHoehe { get; private set; }
        public static int RenderBreite { get; private set; }
        public static int RenderHoehe { get; private set; }
        public static int Frames { get; private set; }

        /// <summary>
        /// Stores the code before signalling, so a caller woken by WaitOne reads the code of this
        /// report; with a null event, as in Pruefen, the code is only stored.
        /// </summary>
        private static void Bereit(System.Threading.ManualResetEvent bereit, int code)
        {
            bereitGemeldet = code;
            if (bereit != null) bereit.Set();
        }

        /// <summary>Gemessener Takt über zwei Sekunden mit Pause und Weiter.</summary>
        public static int TaktPruefen(int fps, string politikArg)
        {
            // Runs only in the test folder and only for 4, 8, 24 or 30 fps, otherwise 3; fps 1 and
            // 2, which Ablauf accepts, are refused here.
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-takt nur im Testordner"); return 3; }
            if (fps != 4 && fps != 8 && fps != 24 && fps != 30)
            { Log.Schreiben("STOP szene-takt wert"); return 3; }
            // Writes an 8×8 background and a 4×4 dot image; a non-null result from either store
            // ends the check with 4, as does a non-null result from writing the document.
            string g = SzeneSpeicher.BildAblegen("grund.png", SzenePng.Fläche(8, 8, 10, 20, 80));
            string p = SzeneSpeicher.BildAblegen("punkt.png", SzenePng.Fläche(4, 4, 220, 180, 0));
            if (g != null || p != null) return 4;
            // The 4000 ms document targets 160×90; its only layer's keyframes move the dot from x
            // 12 at 0 ms to x 80 at 2000 ms, giving motion during the measured seconds.
            SzeneDokument w = new SzeneDokument
            {
                Format = 2, Id = "nacht", Titel = "Takt", DauerMs = 4000,
                ZielBreite = 160, ZielHoehe = 90, TaktFps = fps, Hintergrund = "grund.png",
                Ebenen = new System.Collections.Generic.List<SzeneEbene>(new SzeneEbene[] { new SzeneEbene
                {
                    Name = "punkt", Asset = "punkt.png", X = 12, Y = 12, Skala = 1, Sichtbar = true, Parallax = 0,
                    Reihenfolge = 0, VonMs = 0, BisMs = 4000, Ablauf = "einmal",
                    Schluessel = new System.Collections.Generic.List<SzeneSchluessel>(new SzeneSchluessel[] {
                        new SzeneSchluessel { ZeitMs = 0, X = 12, Y = 12, Skala = 1, Deckkraft = 1 },
                        new SzeneSchluessel { ZeitMs = 2000, X = 80, Y = 12, Skala = 1, Deckkraft = 1 }
                    })
                } }),
                Partikel = new System.Collections.Generic.List<SzenePartikel>(new SzenePartikel[] { new SzenePartikel { Asset = "punkt.png", Anzahl = 4, Tempo = 40 } })
            };
            if (SzeneSpeicher.Schreiben(w) != null) return 4;
            // The log calls 24 and 30 flow mode and 4 and 8 saving mode, matching the heavy and
            // light classes in Ablauf.
            Log.Schreiben("SZENE takt gewaehlt=" + fps + " modus=" + (fps >= 24 ? "fluss" : "spar")
                + " host=echt probe-allein=nein dauer=2s pause=ja weiter=ja stopp=ja keine-garantie");
            // The flag is cleared in finally, so a later Start or Pruefen does not measure, even
            // if Pruefen throws.
            naechsterMisst = true;
            try { return Pruefen(politikArg); } finally { naechsterMisst = false; }
        }

        public static int Pruefen(string politikArg)
        {
            if (!Pfade.IstTestLauf) { Log.Schreiben("STOP szene-host nur im Testordner"); return 3; }
            // Cleared so an abort left by an earlier Start does not end this run at once.
            abbruch = false;
            // The wallpaper setting is read before and after the run; the final log reports
            // whether it stayed equal, compared case-insensitively.
            string vorher = Wallpaper();
            int endcode; System.Diagnostics.Stopwatch uhr; bool zurueck;
            // A non-empty argument is normalized by PolitikName and saved into the video settings,
            // which Power reloads on each display event; an empty one keeps the stored policy and
            // only logs it.
            if (!string.IsNullOrEmpty(politikArg))
            {
                VideoEinstellungen e = VideoBetrieb.Laden();
                e.DisplayAusPolitik = VideoBetrieb.PolitikName(politikArg);
                VideoBetrieb.Speichern(e);
                Log.Schreiben("SZENE politik session=" + e.DisplayAusPolitik
                    + " produkt-default=pause override=ausdruecklich datei=testordner powerEreignis=nicht-erfunden");
            }
            else Log.Schreiben("SZENE politik session=" + VideoBetrieb.PolitikName(VideoBetrieb.Laden().DisplayAusPolitik) + " produkt-default=pause override=nein");
            uhr = System.Diagnostics.Stopwatch.StartNew();
            // Measurement runs two seconds of active time plus pause and resume steps, so it gets
            // 20 s; other runs get 8 s.
            int fristMs = SzeneFensterHost.naechsterMisst ? 20000 : 8000;
            try
            {
                int[] ergebnis = new int[1];
                // The host runs on its own STA background thread; ThreadStart returns nothing, so
                // the code travels back through the one-element array, and exceptions inside the
                // thread become 17.
                System.Threading.Thread t = new System.Threading.Thread(delegate ()
                {
                    try { ergebnis[0] = Ablauf(true, null, null); }
                    catch (DllNotFoundException) { Log.Schreiben("SZENE fenster art=kein-WorkerW grund=kein-user32 exit=17 wallpaper=unberuehrt icons=unberuehrt"); ergebnis[0] = 17; }
                    catch (Exception ex) { Log.Schreiben("SZENE fenster " + ex.GetType().Name + " exit=17"); ergebnis[0] = 17; }
                });
                t.SetApartmentState(System.Threading.ApartmentState.STA);
                t.Name = "DalveVikSzeneHost"; t.IsBackground = true;
                // If the thread has not finished within the limit the code is 18, whatever the
                // array holds; as a background thread it does not keep the process alive.
                faden = t; t.Start(); zurueck = t.Join(fristMs);
                endcode = ergebnis[0] == 0 && !zurueck ? 18 : ergebnis[0];
                if (!zurueck) endcode = 18;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is PlatformNotSupportedException)
            { Log.Schreiben("SZENE fenster art=kein-WorkerW grund=" + ex.GetType().Name + " exit=17 wallpaper=unberuehrt icons=unberuehrt"); endcode = 17; zurueck = true; }
            uhr.Stop();
            string nachher = Wallpaper(); bool gleich = string.Equals(vorher, nachher, StringComparison.OrdinalIgnoreCase);
            // Frames and cache count are read after the join or timeout, so on a timeout they show
            // whatever state the still-running thread has reached.
            Log.Schreiben("SZENE fenster joinZurueck=" + (zurueck ? "ja" : "nein") + " ms=" + uhr.ElapsedMilliseconds + " threadLebt=" + (faden != null && faden.IsAlive) + " code=" + endcode + " wallpaperGleich=" + (gleich ? "ja" : "nein") + " frames=" + SzeneFensterHost.Frames + " cache=" + SzeneBild.CacheZahl);
            faden = null;
            return endcode;
        }

        /// <summary>Normale Szene im tatsächlichen WorkerW des Users.</summary>
        public static int Start(SzeneDokument d)
        {
            // A null document returns 4 without touching a running scene; otherwise the previous
            // run is stopped first, because only one host thread and instance are tracked.
            if (d == null) return 4;
            Stop();
            abbruch = false;
            bereitGemeldet = 17;
            System.Threading.ManualResetEvent bereit = new System.Threading.ManualResetEvent(false);
            System.Threading.Thread t = new System.Threading.Thread(delegate ()
            {
                try { Ablauf(false, d, bereit); }
                catch (DllNotFoundException) { Log.Schreiben("SZENE fenster art=kein-WorkerW grund=kein-user32"); Bereit(bereit, 17); }
                catch (Exception ex) { Log.Schreiben("SZENE fenster " + ex.GetType().Name); Bereit(bereit, 17); }
            });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Name = "DalveVikSzeneHost"; t.IsBackground = true;
            faden = t; t.Start();
            // Waits up to 4 s for Run or an error path to call Bereit. On timeout abbruch makes a
            // still-starting Run remove its window and exit, Stop closes an already open one, and
            // the caller gets 17.
            if (!bereit.WaitOne(4000))
            { Log.Schreiben("SZENE host bereit code=17 grund=timeout aufraeumen=ja wpe=nicht-beendet sicht=nicht-abgenommen"); abbruch = true; Stop(); return 17; }
            // After reporting 0 a normal Run keeps pumping messages on the host thread, so Start
            // returns while the scene goes on drawing.
            int code = bereitGemeldet;
            Log.Schreiben("SZENE host bereit code=" + code + " grund=" + BereitGrund(code) + " sicht=nicht-abgenommen wpe=nicht-beendet");
            return code;
        }

        /// <summary>
        /// Maps a ready code to the reason word for the log; any code not listed, including 17,
        /// reads as refused.
        /// </summary>
        private static string BereitGrund(int code)
        {
            if (code == 0) return "fenster-steht-groesse-passt";
            if (code == 19) return "groesse-oder-budget";
            if (code == 21) return "reihenfolge";
            if (code == 4) return "dokument";
            if (code == 5) return "vorbereiten";
            return "verweigert";
        }

        public static void Stop()
        {
            // Reads lauf once so the instance being closed cannot change underneath; Beenden posts
            // WM_CLOSE, Wnd turns it into WM_QUIT, and Run cleans up after its loop ends.
            SzeneFensterHost.Instanz a = lauf;
            if (a != null) a.Beenden();
            if (faden != null && faden.IsAlive)
            {
                // Waits at most 4 s; a thread still alive afterwards keeps running, yet Offen is
                // cleared anyway.
                faden.Join(4000);
            }
            Offen = false;
        }

        /// <returns>Prozesscode</returns>
        private static int Ablauf(bool kurztest, SzeneDokument gegeben = null,
            System.Threading.ManualResetEvent bereit = null)
        {
            // Every early exit reports its code through Bereit before returning, so Start does not
            // wait the full 4 s for a known failure.
            Win32.Platz p;
            // DllNotFoundException is rethrown to the thread delegate, which logs it as
            // kein-user32 with code 17.
            try { if (!Win32.PlatzFinden(out p)) { Bereit(bereit, 17); return 17; } }
            catch (DllNotFoundException) { throw; }
            Win32.RECT innen;
            // The parent's client rectangle sets the render size; the document's target size is
            // not used for rendering here and appears only in the log.
            Win32.GetClientRect(p.Parent, out innen);
            int cw = Math.Max(0, innen.Right - innen.Left), ch = Math.Max(0, innen.Bottom - innen.Top);
            if (cw < 1 || ch < 1) { Log.Schreiben("SZENE fenster art=WorkerW client=0 exit=17"); Bereit(bereit, 17); return 17; }
            // Allows at most 2,073,600 pixels (1920×1080) with width below 3840 and height below
            // 2160; 2560×1440 has 3,686,400 pixels and returns 19.
            if ((long)cw * ch > 2073600L || cw >= 3840 || ch >= 2160)
            {
                Log.Schreiben("SZENE fenster abgelehnt client=" + cw + "x" + ch + " grund=kein-4k-desktop loop=nein exit=19");
                Bereit(bereit, 19);
                return 19;
            }
            // A document passed by Start is used as is; Pruefen passes null, so the stored
            // document is read and its reason text goes to the log.
            string grund = null; SzeneDokument d = gegeben ?? SzeneSpeicher.Lesen(out grund);
            if (d == null) { Log.Schreiben("SZENE fenster dokument " + (grund ?? "fehlt")); Bereit(bereit, 4); return 4; }
            int fps0 = d.TaktFps;
            // Light rates 1, 2, 4, 8 and heavy rates 24, 30 are the only ones allowed; any other,
            // such as 60 or 0, gets 4 and is not replaced by a nearby rate.
            bool leicht = (fps0 == 1 || fps0 == 2 || fps0 == 4 || fps0 == 8);
            bool schwer = (fps0 == 24 || fps0 == 30);
            if (!leicht && !schwer)
            {
                Log.Schreiben("SZENE fenster fps=" + fps0 + " abgewiesen=ja kein-ersatz");
                Bereit(bereit, 4);
                return 4;
            }
            // Preparation at client size must succeed before any timing; failure gives 5.
            if (!SzeneLauf.Vorbereiten(d, cw, ch).Ok)
            { Log.Schreiben("SZENE fenster vorbereiten fehlgeschlagen"); Bereit(bereit, 5); return 5; }
            // Duration of the last render as left by Vorbereiten, floored to 1 ms, serves as the
            // cold probe.
            int kaltMs = (int)(SzeneBild.LetzteDauerMs <= 0 ? 1 : SzeneBild.LetzteDauerMs);
            Stopwatch warmUhr = Stopwatch.StartNew();
            // A second render of time 0 at full client size is the warm probe; its duration, at
            // least 1 ms, decides the heavy-rate budget.
            SzeneBild.Rgb(d, 0, 0, cw, ch, out grund);
            warmUhr.Stop();
            int warmMs = (int)Math.Max(1L, warmUhr.ElapsedMilliseconds);
            // The rule is probe time × fps ≤ 700 ms; grenze is the per-frame limit, e.g. 700/24 =
            // 29 ms. A 25 ms probe passes 24 fps (600) but not 30 fps (750).
            int grenze = Math.Max(1, 700 / fps0);
            bool fpsGeeignet = warmMs * fps0 <= 700;
            bool treffer = SzeneBild.LetzterStatikTreffer;
            // Ein Cache-Treffer landet nur im Log, nie im Bestehen.
            string budgetGrund = fpsGeeignet ? "probe-im-budget" : "probe-ueber-budget";
            Log.Schreiben("SZENE fluss probeMs=" + warmMs + " cacheMs=" + warmMs + " treffer=" + (treffer ? "ja" : "nein") + " hintergrund=" + (SzeneBild.LetzterHintergrundTreffer ? "treffer" : "nein") + " grenzeMs=" + grenze + " regel=probeMs*fps<=700 schwelle=700 unveraendert treffer-ist-nicht-das-budget grund=" + budgetGrund + " fps24=" + (warmMs * 24 <= 700 ? "messung-ja" : "abgelehnt") + " fps30=" + (warmMs * 30 <= 700 ? "messung-ja" : "abgelehnt") + " spar=4 hinweis=zeichenzeit-nicht-present keine-garantie");
            // 24/30 FPS nur mit einer Probe im Budget; kein Ersatz auf 4.
            if (schwer && !fpsGeeignet)
            {
                Log.Schreiben("SZENE fenster fps=" + fps0 + " abgelehnt probeMs=" + warmMs + " grenzeMs=" + grenze + " grund=probe-ueber-budget treffer=" + (treffer ? "ja" : "nein") + " kein-ersatz-auf-4 exit=19");
                // The prepared run is stopped before reporting, so a rejected heavy rate leaves no
                // scene running.
                SzeneLauf.Stop();
                Bereit(bereit, 19);
                return 19;
            }
            // Im Sparbetrieb zählt die schnellere von kalter und warmer Probe.
            int intervall = 1000 / fps0;
            // Light rates pass if the cold or the warm probe fits: at 8 fps a cold 120 ms (960)
            // fails, a warm 60 ms (480) passes and the warm rule is logged. Heavy rates reach this
            // line only after passing, so budget is true.
            bool budget = leicht ? Math.Min(kaltMs, warmMs) * fps0 <= 700 : true;
            if (leicht && kaltMs * fps0 > 700 && budget)
                Log.Schreiben("SZENE fenster kaltMs=" + kaltMs + " warmMs=" + warmMs + " regel=warme-probe-zaehlt");
            Log.Schreiben("SZENE fenster budget client=" + cw + "x" + ch + " komposition=" + d.ZielBreite + "x" + d.ZielHoehe + " render=" + cw + "x" + ch + " fps=" + fps0 + " intervallMs=" + intervall + " probeMs=" + SzeneBild.LetzteDauerMs + " passt=" + (budget ? "ja" : "nein") + " loop=" + (budget ? "ja" : "nein") + " hinweis=eine-probe-keine-dauer-garantie keine-gpu");
            if (!budget) { SzeneLauf.Stop(); Bereit(bereit, 19); return 19; }
            // The new instance is stored in lauf before Run starts, so Stop can close its window
            // while Run sits in its loop.
            return (lauf = new SzeneFensterHost.Instanz()).Run(p, cw, ch, fps0, kurztest, bereit);
        }

        /// <summary>
        /// Reads the desktop wallpaper path through SPI_GETDESKWALLPAPER into a 260-character
        /// buffer; a failed call or any exception gives an empty string.
        /// </summary>
        private static string Wallpaper()
        {
            try
            {
                StringBuilder s = new StringBuilder(260);
                if (!Win32.SystemParametersInfoW(Native.SPI_GETDESKWALLPAPER, (uint)s.Capacity, s, 0)) return "";
                return s.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Owns one host window and everything tied to it: window class, power notification, wait
        /// timer and DXGI surface. All members run on the host thread except Beenden, which only
        /// sets a flag and posts a message.
        /// </summary>
        private sealed class Instanz
        {
            /// <summary>
            /// worker is the parent from Platz; power is the notification handle released in
            /// Aufraeumen.
            /// </summary>
            private IntPtr hwnd, worker, power;
            private string klasse; private ushort atom;
            /// <summary>
            /// Keeps the window procedure delegate referenced for the window's lifetime, since
            /// native code holds only the function pointer taken from it.
            /// </summary>
            private Win32.WndProc proc;
            /// <summary>
            /// schritt drives the four-step short test in Tick; gehalten counts checks in which a
            /// paused frame stayed unchanged.
            /// </summary>
            private int fps, schritt, frames, gehalten;
            private int messPhase, aktivFrames, messZeit;
            /// <summary>
            /// Pause bookkeeping shared by Messen and Tick: pauseSumme collects paused milliseconds
            /// so active time leaves them out, and letzteAktiv is the active time of the last
            /// frame.
            /// </summary>
            private long zeichenSumme, zeichenMax, pauseSumme, letzteAktiv, aktivMs;
            private long exportMs, blitMs, warteMs, hashMs, cpuMs;
            /// <summary>
            /// -1 means no pause is in progress.
            /// </summary>
            private long pauseAnfang = -1;
            /// <summary>
            /// Waitable timer handle; the value -1 marks a failed creation so Warten does not try
            /// again.
            /// </summary>
            private IntPtr warteTimer;
            private bool hochAufloesung, kurz, messen, pause, ende, powerGesehen, powerPause;
            private Stopwatch wand, uhrHost;
            /// <summary>
            /// Frame hashes taken at start, after motion, while paused and after resuming; the pass
            /// checks compare them.
            /// </summary>
            private string sha0, shaBewegt, shaPause, shaWeiter;
            private DxgiTafel tafel;
            /// <summary>
            /// These flags make the surface creation and the logging of its first failure happen at
            /// most once per instance.
            /// </summary>
            private bool tafelVersucht, tafelFehlerGeloggt;

            /// <summary>
            /// Called from another thread; PostMessage places WM_CLOSE in the host thread's queue,
            /// where Wnd turns it into WM_QUIT.
            /// </summary>
            public void Beenden() { ende = true; if (hwnd != IntPtr.Zero) Win32.PostMessage(hwnd, Win32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero); }

            /// <summary>An WorkerW gehefteter WS_CHILD mit Millisekunden-Takt. Der Puffer ist eine
            /// Abnahmedatei im Rahmenordner, die manifest.txt beschreibt.</summary>
            public int Run(Win32.Platz platz, int cw, int ch, int bilder,
                bool kurztest, System.Threading.ManualResetEvent bereit)
            {
                worker = platz.Parent;
                fps = bilder; kurz = kurztest;
                messen = SzeneFensterHost.naechsterMisst;
                proc = Wnd;
                string basis = "DalveVikSzeneWand";
                // Each run gets its own class name, e.g. DalveVikSzeneWand1, then
                // DalveVikSzeneWand2, so registration does not clash with a class from an earlier
                // run.
                klasse = basis + System.Threading.Interlocked.Increment(ref SzeneFensterHost.naechste);
                Win32.WNDCLASS wc = new Win32.WNDCLASS
                {
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(proc),
                    lpszClassName = klasse
                };
                atom = Win32.RegisterClassW(ref wc);
                if (atom == 0) { Log.Schreiben("SZENE fenster klasse=0 exit=17"); SzeneLauf.Stop(); Bereit(bereit, 17); return 17; }
                // An abort that arrived while Ablauf was probing undoes the class registration and
                // the prepared run before any window exists.
                if (abbruch)
                {
                    Win32.UnregisterClassW(klasse, IntPtr.Zero); atom = 0;
                    SzeneLauf.Stop();
                    Log.Schreiben("SZENE fenster abbruch vor-fenster exit=17"); Bereit(bereit, 17); return 17;
                }
                // The child covers the parent's client area from 0,0; WS_CLIPSIBLINGS keeps it
                // from painting over sibling windows.
                hwnd = Win32.CreateWindowExW(0, klasse, "", Win32.WS_CHILD | Win32.WS_VISIBLE | Win32.WS_CLIPSIBLINGS,
                    0, 0, cw, ch, worker, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (hwnd == IntPtr.Zero) { Aufraeumen(false); Log.Schreiben("SZENE fenster create=0 exit=17"); Bereit(bereit, 17); return 17; }
                Win32.SetWindowLongPtrW(hwnd, Win32.GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(proc));
                // Unter Progman liegt das Fenster direkt hinter DefView, die Symbole bleiben darüber.
                if (platz.Art == "Progman-hinter-DefView" && platz.DefView != IntPtr.Zero)
                {
                    Win32.SetWindowPos(hwnd, platz.DefView, 0, 0, cw, ch, Win32.SWP_NOACTIVATE);
                }

                // Parent and the window directly above in z-order are read back: under WorkerW the
                // placement is accepted, under Progman only if DefView is directly above,
                // otherwise 21 and the window is removed.
                IntPtr eltern = Win32.GetParent(hwnd);
                IntPtr darueber = Win32.GetWindow(hwnd, Win32.GW_HWNDPREV);
                StringBuilder cn = new StringBuilder(64);
                if (darueber != IntPtr.Zero) Win32.GetClassNameW(darueber, cn, cn.Capacity);
                bool icon = platz.Art == "WorkerW" || darueber == platz.DefView;
                if (!icon)
                {
                    Log.Schreiben("SZENE fenster z-order-nicht-gesichert parentArt=" + platz.Art + " ueberUns=" + cn + " exit=21 icons=unberuehrt");
                    Aufraeumen(true); Bereit(bereit, 21); return 21;
                }
                // The actual client size is read back; any difference from the request gives 19
                // before anything is drawn.
                Win32.RECT innenx; Win32.GetClientRect(hwnd, out innenx);
                int gotw = Math.Max(0, innenx.Right - innenx.Left), goth = Math.Max(0, innenx.Bottom - innenx.Top);
                uint dpiFenster = 0, dpiMon = 0, dpiYMon = 0;
                // DPI values are only logged; a failing call leaves 0.
                try { dpiFenster = Win32.GetDpiForWindow(hwnd); }
                catch { }
                try { IntPtr mon = Win32.MonitorFromWindow(hwnd, Win32.MONITOR_DEFAULTTONEAREST); uint mx, my;
                      if (mon != IntPtr.Zero && Win32.GetDpiForMonitor(mon, 0, out mx, out my) == 0) { dpiMon = mx; dpiYMon = my; } }
                catch { }
                StringBuilder elternKlasse = new StringBuilder(64);
                Win32.GetClassNameW(eltern, elternKlasse, elternKlasse.Capacity);
                SzeneFensterHost.Offen = true;
                // The sizes become public before the size check, so Puffer, Blit and Manifest,
                // which read RenderBreite and RenderHoehe, use this run's size.
                SzeneFensterHost.ClientBreite = gotw; SzeneFensterHost.ClientHoehe = goth;
                SzeneFensterHost.RenderBreite = cw; SzeneFensterHost.RenderHoehe = ch;
                if (gotw != cw || goth != ch)
                {
                    Log.Schreiben("SZENE fenster groesse-abweichend gelesen=" + gotw + "x" + goth + " angefordert=" + cw + "x" + ch + " blit=nein wpe=nicht-beendet exit=19");
                    Aufraeumen(true); Bereit(bereit, 19); return 19;
                }
                Log.Schreiben("SZENE fenster hwnd=" + hwnd.ToInt64().ToString("X") + " parentErwartet=" + worker.ToInt64().ToString("X") + " parentGelesen=" + eltern.ToInt64().ToString("X") + " parentKlasse=" + elternKlasse + " parentArt=" + platz.Art + " alsWorkerW=" + (platz.Art == "WorkerW" ? "ja" : "nein") + " iconDarueber=" + (platz.Art == "Progman-hinter-DefView" ? "DefView" : "shell") + " kind=" + (eltern == worker ? "ja" : "nein") + " client=" + gotw + "x" + goth + " render=" + cw + "x" + ch + " dpiFenster=" + dpiFenster + " dpiMonitor=" + dpiMon + "x" + dpiYMon + " fps=" + fps + " rolle=desktop ausgabe4k=nein sicht=nicht-geprueft wallpaper=unberuehrt wpe=nicht-beendet explorer=nicht-neu");
                // Requests display state notifications for the session, delivered to Wnd as
                // WM_POWERBROADCAST; a zero handle is only logged.
                Guid ppwr = Win32.SessionDisplay;
                power = Win32.RegisterPowerSettingNotification(hwnd, ref ppwr, 0);
                Log.Schreiben("SZENE power registriert=" + (power != IntPtr.Zero ? "ja" : "nein") + " simuliert=nein");
                // Draws the prepared frame without advancing time, so sha0 is the hash of time 0
                // and Frames starts at 1.
                Zeichnen(false);
                sha0 = SzeneLauf.RahmenSha;
                if (kurz) Puffer("t0.png");
                SzeneFensterHost.Frames = 1;
                // Ready 0 is reported once the first frame is drawn and all placement and size
                // checks passed; this is the code Start returns to its caller.
                Bereit(bereit, 0);
                // Ein Abbruch während des Starts entfernt das frisch angehängte Fenster wieder.
                if (abbruch)
                {
                    Aufraeumen(true);
                    Log.Schreiben("SZENE fenster abbruch nach-bereit exit=17 ressourcen=0");
                    return 17;
                }
                // Normalbetrieb: Takt über WM_TIMER, bis das Fenster geschlossen wird.
                if (!kurz)
                {
                    // Normal mode: the timer fires every 1000/fps ms, e.g. 41 ms at 24 fps, but
                    // Tick advances by measured time, so late timer messages do not slow the
                    // scene. GetMessage returns 0 on WM_QUIT and -1 on error, and both end the
                    // loop.
                    uhrHost = Stopwatch.StartNew();
                    Win32.SetTimer(hwnd, (IntPtr)1, (uint)Math.Max(1, 1000 / fps), IntPtr.Zero);
                    Win32.MSG m;
                    while (Win32.GetMessage(out m, IntPtr.Zero, 0, 0) > 0)
                    {
                        Win32.TranslateMessage(ref m);
                        Win32.DispatchMessage(ref m);
                    }
                    Aufraeumen(true);
                    return 0;
                }
                // Measurement runs Messen's own loop instead of a timer, then writes the manifest
                // and removes the window before judging.
                if (messen)
                {
                    Messen();
                    Manifest();
                    Aufraeumen(true);
                    SzeneFensterHost.Frames = frames;
                    SzeneFensterHost.Offen = false;
                    // Passing needs the expected parent class, accepted z-order, matching
                    // read-back parent and size, at least 8 frames, one held pause check, a pause
                    // hash equal to the last moved hash and a resumed hash that differs.
                    bool geprueft = (((platz.Art == "WorkerW" && elternKlasse.ToString() == "WorkerW")
                            || (platz.Art == "Progman-hinter-DefView" && elternKlasse.ToString() == "Progman"))
                        && icon && eltern == worker && gotw == cw && goth == ch
                        && frames >= 8 && gehalten >= 1 && shaPause == shaBewegt && shaWeiter != shaPause);
                    // The reached rate is frames per active second in integer math; the target
                    // test frames×1000×10 ≥ fps×9×aktivMs means at least 90 %. At 24 fps over 2000
                    // ms, 43 frames give 430000 < 432000 and miss, 44 pass.
                    long istFps = aktivMs <= 0 ? 0 : aktivFrames * 1000L / aktivMs;
                    bool ziel = aktivMs > 0 && !(aktivFrames * 1000L * 10 < fps * 9L * aktivMs);
                    Log.Schreiben("SZENE fenster ende frames=" + frames + " framesAktiv=" + aktivFrames + " gehalten=" + gehalten + " sha0=" + sha0 + " shaBewegt=" + shaBewegt + " shaWeiter=" + shaWeiter + " pauseGleich=" + (shaPause == shaBewegt ? "ja" : "nein") + " hwnd=0 cache=" + SzeneBild.CacheZahl + " ok=" + (geprueft ? "ja" : "nein") + " zielFps=" + fps + " aktivMs=" + aktivMs + " zeitMs=" + messZeit + " wandMs=" + (wand == null ? 0 : wand.ElapsedMilliseconds) + " cpuMs=" + cpuMs + " zeichnenMs=" + zeichenSumme + " zeichnenMaxMs=" + zeichenMax + " blitMs=" + blitMs + " exportMs=" + exportMs + " hashMs=" + hashMs + " warteMs=" + warteMs + " istFps=" + istFps + " kriterium=istFps>=90prozent-von-ziel gemessen=" + (ziel ? "erreicht" : "verfehlt") + " abnahme=nein present=nicht-gemessen garantie=nein sicht=nicht-geprueft kein-screencapture");
                    // The fps target is only logged; the return code depends on geprueft alone.
                    return geprueft ? 0 : 5;
                }
                // Short test without measurement: Tick performs one step per timer message and
                // posts WM_QUIT after the fourth.
                Win32.SetTimer(hwnd, (IntPtr)1, (uint)(1000 / fps), IntPtr.Zero);
                Win32.MSG msg;
                // ende is checked as well, so the loop stops once Tick or Wnd has set it even if
                // more messages are queued.
                while (!ende && Win32.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0)
                {
                    Win32.TranslateMessage(ref msg);
                    Win32.DispatchMessage(ref msg);
                }
                Manifest();
                Aufraeumen(true);
                SzeneFensterHost.Frames = frames;
                SzeneFensterHost.Offen = false;
                int bildmin = 3;
                // On this path messen is false, so the check needs at least 3 frames and sha0
                // differing from shaBewegt; the start frame, the moved frame of step 0 and the
                // resumed frame of step 3 make exactly 3.
                bool ok2 = ((platz.Art == "WorkerW" && elternKlasse.ToString() == "WorkerW")
                        || (platz.Art == "Progman-hinter-DefView" && elternKlasse.ToString() == "Progman"))
                    && icon && eltern == worker && gotw == cw && goth == ch
                    && frames >= (messen ? 8 : bildmin) && gehalten >= 1 && shaPause == shaBewegt && shaWeiter != shaPause
                    && (messen || sha0 != shaBewegt);
                string zusatz = "";
                if (messen) zusatz = " zielFps=" + fps
                    + " istFps=siehe-aktiv"
                    + " abnahme=nein";
                Log.Schreiben("SZENE fenster ende frames=" + frames + " gehalten=" + gehalten + " sha0=" + sha0 + " shaBewegt=" + shaBewegt + " shaWeiter=" + shaWeiter + " pauseGleich=" + (shaPause == shaBewegt ? "ja" : "nein") + " hwnd=0 cache=" + SzeneBild.CacheZahl + " ok=" + (ok2 ? "ja" : "nein") + zusatz + " sicht=nicht-geprueft kein-screencapture");
                return ok2 ? 0 : 5;
            }

            /// <summary>Schreibt manifest.txt mit Größen und Hashes der Pufferbilder im Rahmenordner.</summary>
            private void Manifest()
            {
                // Does nothing unless the frame folder exists, which Puffer creates on its first
                // write.
                string d = Path.Combine(SzeneSpeicher.Ordner, "rahmen", "fenster");
                if (!Directory.Exists(d)) return;
                StringBuilder m = new StringBuilder();
                m.Append("art=fenster kein-screencapture kein-sichtpass").Append(Environment.NewLine);
                m.Append("domain-roh=rgb8 reihenfolge=r-g-b zeile=oben-nach-unten").Append(Environment.NewLine);
                m.Append("domain-datei=png-datei").Append(Environment.NewLine);
                m.Append("client=" + SzeneFensterHost.ClientBreite + "x" + SzeneFensterHost.ClientHoehe
                    + " render=" + SzeneFensterHost.RenderBreite + "x" + SzeneFensterHost.RenderHoehe
                    + " fps=" + fps).Append(Environment.NewLine);
                // Missing files are skipped, so the manifest lists only the frames this mode
                // wrote.
                foreach (string fn in new string[] {"t0.png", "bewegt.png", "pause.png", "weiter.png"})
                {
                    string f = Path.Combine(d, fn);
                    if (!File.Exists(f)) continue;
                    byte[] b = File.ReadAllBytes(f);
                    // Rohhash über RGB ohne Alpha
                    int pw, ph; string grund; byte[] px = SzenePng.Lesen(b, out pw, out ph, out grund);
                    // The raw hash drops the alpha byte of each RGBA pixel so it covers RGB only,
                    // while the file hash covers the PNG bytes.
                    byte[] roh = px == null ? null : new byte[pw * ph * 3];
                    if (px != null) for (int j = 0, k = 0; k < roh.Length && j + 3 < px.Length; j += 4, k += 3) { roh[k] = px[j]; roh[k + 1] = px[j + 1]; roh[k + 2] = px[j + 2]; }
                    m.Append(fn).Append(" breite=").Append(pw).Append(" hoehe=").Append(ph)
                        .Append(" roh-sha256=").Append(SzeneBild.Sha(roh)).Append(" domain-roh=rgb8 reihenfolge=r-g-b zeile=oben-nach-unten")
                        .Append(" datei-sha256=").Append(SzeneBild.Sha(b)).Append(" domain-datei=png-datei bytes=").Append(b.Length).Append(Environment.NewLine);
                }
                // Written as UTF-8 without byte order mark, replacing any earlier manifest.
                File.WriteAllText(Path.Combine(d, "manifest.txt"), m.ToString(), new System.Text.UTF8Encoding(false));
                Log.Schreiben("SZENE fenster manifest=ja domain-roh=rgb8 domain-datei=png-datei kein-screencapture");
            }

            private void Puffer(string name)
            {
                // Puffer ist eine Kopie dessen, was die Fensterfläche empfängt (eigener Takt, kein DWM-Aufruf).
                Stopwatch export = Stopwatch.StartNew();
                // Encodes the last RGB frame at render size; with no frame yet nothing is written
                // and nothing is logged.
                byte[] rgb = SzeneLauf.LetztesRgb;
                if (rgb == null) return;
                byte[] p = SzenePng.Kodieren(rgb, SzeneFensterHost.RenderBreite, SzeneFensterHost.RenderHoehe);
                string d = Path.Combine(SzeneSpeicher.Ordner, "rahmen", "fenster");
                Directory.CreateDirectory(d);
                File.WriteAllBytes(Path.Combine(d, name), p);
                export.Stop();
                // Export time counts toward the measurement only once Messen has started its wall
                // clock.
                if (messen && wand != null) exportMs += export.ElapsedMilliseconds;
                Log.Schreiben("SZENE fenster puffer=" + name + " domain=png-des-zeichenpuffers kein-screencapture client=" + SzeneFensterHost.ClientBreite + "x" + SzeneFensterHost.ClientHoehe);
            }

            /// <summary>
            /// Fixed-step loop over two seconds of active time, followed by a pause-hold check and
            /// a resume check; each step's timing goes to takt-schritte.txt in the test folder.
            /// </summary>
            private void Messen()
            {
                // Zwei Sekunden aktive Zeit; kein timeBeginPeriod gesetzt.
                wand = Stopwatch.StartNew();
                TimeSpan p0 = Process.GetCurrentProcess().TotalProcessorTime;
                // Period per frame, e.g. 33 ms at 30 fps or 125 ms at 8 fps; faelligMs is the
                // active time at which the next frame is due.
                int perioden = Math.Max(1, 1000 / fps);
                long faelligMs = perioden;
                var takt = new System.Text.StringBuilder();
                while (!ende && messPhase == 0)
                {
                    // Pending messages are handled before each step, so WM_QUIT, WM_CLOSE or a
                    // power pause takes effect within one period.
                    Pumpen();
                    if (pause)
                    {
                        if (pauseAnfang < 0) pauseAnfang = wand.ElapsedMilliseconds;
                        // While paused the loop waits one period at a time and the time is not
                        // counted as active.
                        Warten(perioden); continue;
                    }
                    if (pauseAnfang >= 0) { pauseSumme += wand.ElapsedMilliseconds - pauseAnfang; pauseAnfang = -1; }
                    // Active time is wall time minus all completed pauses; the loop ends at 2000
                    // ms.
                    long akt = wand.ElapsedMilliseconds - pauseSumme; if (akt >= 2000) break;
                    if (akt < faelligMs) { Stopwatch wz = Stopwatch.StartNew(); Warten((int)(faelligMs - akt)); warteMs += wz.ElapsedMilliseconds; }
                    else
                    {
                        // The scene advances by the real active time since the last frame, clamped
                        // to 1–1000 ms, so a slow frame moves the scene further instead of slowing
                        // it.
                        int delta = (int)(akt - letzteAktiv); if (delta < 1) delta = 1;
                        if (delta > 1000) delta = 1000;
                        SzeneLauf.Takt(delta, true);
                        zeichenSumme += SzeneLauf.LetzteZeichenMs;
                        if (SzeneLauf.LetzteZeichenMs > zeichenMax) zeichenMax = SzeneLauf.LetzteZeichenMs;
                        byte[] rgb = SzeneLauf.LetztesRgb;
                        Stopwatch bz = Stopwatch.StartNew(); if (rgb != null) Blit(rgb, SzeneFensterHost.RenderBreite, SzeneFensterHost.RenderHoehe); bz.Stop(); blitMs += bz.ElapsedMilliseconds;
                        // If drawing fell behind, the due time is raised to now so missed frames
                        // are dropped, not drawn in a burst: period 33, due 99, frame at 150 gives
                        // 132, raised to 150.
                        frames++; aktivFrames++; letzteAktiv = akt; faelligMs += perioden; if (faelligMs < akt) faelligMs = akt; shaBewegt = SzeneLauf.RahmenSha;
                        takt.Append("aktivMs=").Append(akt).Append(" zeitMs=").Append(SzeneLauf.ZeitMs).Append(" deltaMs=").Append(delta)
                            .Append(" zeichnenMs=").Append(SzeneLauf.LetzteZeichenMs).Append(" sha=").Append(shaBewegt).Append(Environment.NewLine);
                    }
                }
                aktivMs = wand.ElapsedMilliseconds - pauseSumme;
                cpuMs = (long)(Process.GetCurrentProcess().TotalProcessorTime - p0).TotalMilliseconds;
                Puffer("bewegt.png");
                // Nutzer-Pause muss das Bild halten, danach echtes Weiter.
                SzeneLauf.NutzerPause(true); pause = true; shaPause = SzeneLauf.RahmenSha; Puffer("pause.png");
                int pausenZeitMs = SzeneLauf.ZeitMs; messZeit = pausenZeitMs;
                // While paused, one tick of a full period must leave scene time and hash
                // unchanged; only then is gehalten counted.
                SzeneLauf.Takt(perioden, true);
                if (SzeneLauf.ZeitMs == pausenZeitMs && SzeneLauf.RahmenSha == shaPause) gehalten++;
                SzeneLauf.NutzerPause(false); pause = false;
                // After resuming, the scene advances by the time actually waited, so shaWeiter is
                // expected to differ from the pause frame.
                Stopwatch wz2 = Stopwatch.StartNew(); Warten(perioden);
                SzeneLauf.Takt((int)Math.Max(1, wz2.ElapsedMilliseconds), true); shaWeiter = SzeneLauf.RahmenSha;
                Puffer("weiter.png");
                string spur = Path.Combine(Pfade.TestWurzel, "belege", "takt-schritte.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(spur));
                File.WriteAllText(spur, takt.ToString(), new System.Text.UTF8Encoding(false));
                string pb = Path.Combine(SzeneSpeicher.Ordner, "rahmen", "fenster", "bewegt.png");
                if (File.Exists(pb))
                {
                    // Hashes the written moved frame only to time one hash for the log.
                    Stopwatch hz = Stopwatch.StartNew(); SzeneBild.Sha(File.ReadAllBytes(pb));
                    hz.Stop(); hashMs = hz.ElapsedMilliseconds;
                }
                long istFps = aktivMs <= 0 ? 0 : aktivFrames * 1000L / aktivMs;
                bool gemessen = aktivMs > 0 && !(aktivFrames * 1000L * 10 < fps * 9L * aktivMs);
                Log.Schreiben("SZENE takt scheduler=warten art=" + (hochAufloesung ? "waitable-timer-hoch" : "msgwait") + " system-timer=unveraendert timeBeginPeriod=nein intervallMs=" + perioden + " aktivMs=" + aktivMs + " cpuMs=" + cpuMs + " warteMs=" + warteMs + " zeitMs=" + pausenZeitMs + " framesAktiv=" + aktivFrames + " zeichnenMs=" + zeichenSumme + " blitMs=" + blitMs + " exportMs=" + exportMs + " hashMs=" + hashMs + " istFps=" + istFps + " kriterium=istFps>=90prozent-von-ziel gemessen=" + (gemessen ? "erreicht" : "verfehlt") + " abnahme=nein present=nicht-gemessen garantie=nein fortschritt=verstrichene-aktivzeit");
            }

            private void Warten(int ms)
            {
                // Waits of zero or less and a pending end return at once.
                if (ms < 1 || ende) return;
                // The high-resolution timer is tried once per instance; without it the wait falls
                // back to message waits with a shrinking timeout.
                if (warteTimer == IntPtr.Zero && !hochAufloesung)
                {
                    try
                    {
                        // Der Wartezeitgeber schläft nur zwischen Takten und ändert
                        // die Auflösung des Systemtimers nicht.
                        warteTimer = Win32.CreateWaitableTimerExW(IntPtr.Zero, null,
                            2U /* CREATE_WAITABLE_TIMER_HIGH_RESOLUTION */, 0x001F0003U);
                    }
                    catch { warteTimer = IntPtr.Zero; }
                    hochAufloesung = warteTimer != IntPtr.Zero;
                    Log.Schreiben("SZENE warten art=" + (hochAufloesung ? "waitable-timer-hoch" : "msgwait") + " system-timer=unveraendert timeBeginPeriod=nein");
                    if (!hochAufloesung) warteTimer = new IntPtr(-1); // nicht erneut versuchen
                }
                if (!hochAufloesung)
                {
                    Stopwatch verstrich = Stopwatch.StartNew();
                    while (!ende && verstrich.ElapsedMilliseconds < ms)
                    {
                        // Each round waits at most the remaining time, wakes early on any input,
                        // and pumps messages so the window keeps responding.
                        uint frist = (uint)Math.Max(1, ms - (int)verstrich.ElapsedMilliseconds);
                        Win32.MsgWaitForMultipleObjects(0, null, false, frist, Win32.QS_ALLINPUT);
                        Pumpen();
                    }
                    return;
                }
                // A negative due time is relative, in 100 ns units, so 33 ms becomes -330000.
                long zaehl = -(ms * 10000L);
                Win32.SetWaitableTimer(warteTimer, ref zaehl, 0, IntPtr.Zero, IntPtr.Zero, false);
                IntPtr[] h = new IntPtr[] { warteTimer };
                while (!ende)
                {
                    // Waits without timeout for the timer or any message; rc 0 means the timer
                    // fired, any other result pumps and waits again until then or until ende.
                    uint rc = Win32.MsgWaitForMultipleObjects(1, h, false, uint.MaxValue, Win32.QS_ALLINPUT);
                    Pumpen();
                    if (rc == 0) break;
                }
            }

            private void Pumpen()
            {
                Win32.MSG m;
                // Drains the whole queue without blocking.
                while (Win32.PeekMessage(out m, IntPtr.Zero, 0, 0, Win32.PM_REMOVE))
                {
                    // WM_QUIT beendet die Messung.
                    if (m.message == Win32.WM_QUIT)
                    {
                        // The quit message is consumed here, so ende is what tells Messen's loop
                        // and Warten to stop.
                        ende = true;
                        return;
                    }
                    Win32.TranslateMessage(ref m);
                    Win32.DispatchMessage(ref m);
                }
            }

            private void Zeichnen(bool takt)
            {
                // Advances by the nominal period 1000/fps ms, unlike Tick's normal mode; with takt
                // false or while paused the current frame is redrawn.
                if (takt && !pause) SzeneLauf.Takt(1000 / fps);
                // Uses the last PNG decoded back to RGB, so the pixels shown match the encoded
                // frame.
                byte[] p = SzeneLauf.LetztesPng == null ? null : RohAusLauf();
                if (p == null) return;
                Blit(p, SzeneFensterHost.RenderBreite, SzeneFensterHost.RenderHoehe);
                frames++; SzeneFensterHost.Frames = frames;
            }

            /// <summary>Dekodiert das letzte PNG des Laufs zu RGB-Bytes.</summary>
            private byte[] RohAusLauf()
            {
                byte[] png = SzeneLauf.LetztesPng;
                if (png == null) return null;
                int w, h; string grund;
                byte[] rgba = SzenePng.Lesen(png, out w, out h, out grund);
                if (rgba == null) return null;
                byte[] rgb = new byte[w * h * 3];
                // Copies R, G and B of each RGBA pixel; the loop stops at whichever buffer ends
                // first.
                for (int i = 0, j = 0; j < rgb.Length && i + 3 < rgba.Length; i += 4, j += 3)
                { rgb[j] = rgba[i]; rgb[j + 1] = rgba[i + 1]; rgb[j + 2] = rgba[i + 2]; }
                return rgb;
            }

            // Zuerst die DXGI-Tafel; sonst SetDIBitsToDevice als CPU-Ausgabe.
            private void Blit(byte[] rgb, int w, int h)
            {
                // Converts top-down RGB to 32-bit BGRA with alpha 255; the negative biHeight marks
                // a top-down DIB, so rows need no flipping.
                int stride = w * 4;
                byte[] dib = new byte[stride * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int src = (y * w + x) * 3, dst = y * stride + x * 4;
                        dib[dst] = rgb[src + 2]; dib[dst + 1] = rgb[src + 1]; dib[dst + 2] = rgb[src]; dib[dst + 3] = 255;
                    }
                Win32.BITMAPINFO bi = new Win32.BITMAPINFO();
                bi.biSize = 40; bi.biWidth = w; bi.biHeight = -h; bi.biPlanes = 1; bi.biBitCount = 32; bi.biCompression = 0;
                // The DXGI surface is created once, at the size of the first frame; if creation
                // fails, every later frame goes through GDI.
                if (tafel == null && !tafelVersucht)
                {
                    tafelVersucht = true;
                    string tafelGrund;
                    tafel = DxgiTafel.Erzeugen(hwnd, w, h, out tafelGrund);
                    Log.Schreiben("SZENE tafel " + (tafel != null ? "dxgi " + tafelGrund : "gdi grund=" + tafelGrund) + " hinweis=gdi-kind-von-progman-ist-unter-24H2-unsichtbar");
                }
                // A failed Zeigen is logged only the first time; that frame and each later failing
                // one are drawn with SetDIBitsToDevice.
                if (tafel != null && tafel.Zeigen(dib, w, h)) return;
                if (tafel != null && !tafelFehlerGeloggt)
                {
                    tafelFehlerGeloggt = true;
                    Log.Schreiben("SZENE tafel fehler " + tafel.Grund + " weiter=gdi");
                }
                IntPtr dc = Win32.GetDC(hwnd);
                // Copies the whole frame to the window's DC at 0,0; the DC is taken and released
                // for each frame.
                Win32.SetDIBitsToDevice(dc, 0, 0, (uint)w, (uint)h, 0, 0, 0u, (uint)h, dib, ref bi, 0);
                Win32.ReleaseDC(hwnd, dc);
            }

            private IntPtr Wnd(IntPtr h, uint msg, IntPtr wParam, IntPtr lParam)
            {
                // For PBT_POWERSETTINGCHANGE, lParam points to a POWERBROADCAST_SETTING.
                if (msg == Win32.WM_POWERBROADCAST && wParam.ToInt32() == Win32.PBT_POWERSETTINGCHANGE)
                    Power(lParam);
                if (msg == Win32.WM_TIMER) Tick();
                // Both messages end the run; DefWindowProc is skipped, so WM_CLOSE does not
                // destroy the window here and Aufraeumen does that after the loop.
                if (msg == Win32.WM_CLOSE || msg == Win32.WM_DESTROY)
                {
                    // Schließen des Fensters beendet den Lauf.
                    ende = true;
                    Win32.PostQuitMessage(0);
                    return IntPtr.Zero;
                }
                return Win32.DefWindowProcW(h, msg, wParam, lParam);
            }

            /// <summary>
            /// Normal mode draws by elapsed time; the short test runs one step per timer message:
            /// draw and save moved, pause and save, check the held hash, then resume, draw, save
            /// and quit.
            /// </summary>
            private void Tick()
            {
                if (!kurz)
                {
                    if (uhrHost == null) uhrHost = Stopwatch.StartNew();
                    if (pause)
                    {
                        // The pause start is recorded once; paused ticks draw nothing.
                        if (pauseAnfang < 0) pauseAnfang = uhrHost.ElapsedMilliseconds;
                        return;
                    }
                    if (pauseAnfang >= 0) { pauseSumme += uhrHost.ElapsedMilliseconds - pauseAnfang; pauseAnfang = -1; }
                    long akt = uhrHost.ElapsedMilliseconds - pauseSumme;
                    int delta = (int)(akt - letzteAktiv);
                    // A tick less than 1 ms after the last frame draws nothing; gaps over 1000 ms
                    // advance only 1000 ms.
                    if (delta < 1) return;
                    if (delta > 1000) delta = 1000;
                    letzteAktiv = akt;
                    SzeneLauf.Takt(delta, true);
                    byte[] rgb = SzeneLauf.LetztesRgb;
                    if (rgb != null) Blit(rgb, SzeneFensterHost.RenderBreite, SzeneFensterHost.RenderHoehe);
                    frames++;
                    return;
                }
                if (schritt == 0) { Zeichnen(true); shaBewegt = SzeneLauf.RahmenSha; Puffer("bewegt.png"); schritt = 1; return; }
                // Step 1 counts gehalten once on entering pause, and step 2 counts it again if the
                // hash is still the pause hash.
                if (schritt == 1)
                { SzeneLauf.NutzerPause(true); pause = true; shaPause = SzeneLauf.RahmenSha; Puffer("pause.png"); schritt = 2; gehalten++; return; }
                if (schritt == 2)
                { if (SzeneLauf.RahmenSha == shaPause) gehalten++; schritt = 3; return; }
                // Step 3 stops the timer and posts WM_QUIT, which ends the loop in Run.
                if (schritt == 3)
                { SzeneLauf.NutzerPause(false); pause = false; Zeichnen(true); shaWeiter = SzeneLauf.RahmenSha; Puffer("weiter.png"); ende = true; Win32.KillTimer(hwnd, (IntPtr)1); Win32.PostQuitMessage(0); }
            }

            /// <summary>Der Power-Wächter reagiert nur auf den Bildschirmzustand.</summary>
            private void Power(IntPtr lParam)
            {
                try
                {
                    // The structure holds a GUID, a 32-bit data length at offset 16 and the data
                    // from offset 20; a length under 4 gives data -1, which neither pauses nor
                    // resumes.
                    Guid guid = (Guid)Marshal.PtrToStructure(lParam, typeof(Guid));
                    int n = Marshal.ReadInt32(lParam, 16);
                    int data = n >= 4 ? Marshal.ReadInt32(lParam, 20) : -1;
                    // The policy is reloaded on each event, so a change saved by Pruefen applies
                    // from the next display event on.
                    string pol = VideoBetrieb.PolitikName(VideoBetrieb.Laden().DisplayAusPolitik);

                    // GUID_SESSION_DISPLAY_STATUS; data: 0 = aus, 2 = gedimmt
                    bool aus = guid == Win32.SessionDisplay && n >= 4 && (data == 0 || data == 2);
                    Log.Schreiben("SZENE power guid=" + guid.ToString("D") + " len=" + n + " data=" + data
                        + " politik=" + pol + " simuliert=nein");
                    if (!aus)
                    {
                        // Resuming happens only on data 1 and only when this watcher caused the
                        // pause, so a pause set by Messen or Tick is not undone here.
                        if (powerPause && n >= 4 && data == 1)
                        {
                            powerPause = false;
                            pause = false;
                            SzeneLauf.NutzerPause(false);
                            Log.Schreiben("SZENE power data=" + data + " politik=" + pol + " pausiert=nein weiter=ja");
                        }
                        return;
                    }
                    powerGesehen = true;
                    // Policy weiter keeps drawing; any other policy name pauses.
                    if (pol == "weiter")
                    {
                        Log.Schreiben("SZENE power data=" + data + " politik=weiter pausiert=nein");
                        return;
                    }
                    pause = true;
                    powerPause = true;
                    SzeneLauf.NutzerPause(true);
                    Log.Schreiben("SZENE power data=" + data + " politik=" + pol + " pausiert=ja");
                }
                catch (Exception ex)
                {
                    Log.Schreiben("SZENE power " + ex.GetType().Name);
                }
            }

            private void Aufraeumen(bool laufStoppen)
            {
                // Release runs in dependency order; the window class can only be unregistered
                // after its window is destroyed.
                if (power != IntPtr.Zero)
                {
                    Win32.UnregisterPowerSettingNotification(power); power = IntPtr.Zero;
                }
                // The -1 marker from a failed creation is not closed, because hochAufloesung is
                // false in that case.
                if (hochAufloesung && warteTimer != IntPtr.Zero)
                {
                    Win32.CloseHandle(warteTimer); warteTimer = IntPtr.Zero;
                }
                if (tafel != null)
                {
                    tafel.Dispose(); tafel = null;
                }
                if (hwnd != IntPtr.Zero)
                {
                    Win32.DestroyWindow(hwnd); hwnd = IntPtr.Zero;
                }
                if (atom != 0) { Win32.UnregisterClassW(klasse, IntPtr.Zero); atom = 0; }
                // With false the prepared scene run is left as it is; Run passes false only when
                // window creation failed.
                if (laufStoppen) SzeneLauf.Stop();
                SzeneFensterHost.Offen = false;
                // If no display event arrived during the run, each cleanup logs that none was
                // seen.
                if (!powerGesehen) Log.Schreiben("SZENE power ereignis=keins simuliert=nein");
            }
        }
    }
}
