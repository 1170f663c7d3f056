/*
 * Keeps the desktop icon list (the SysListView32 under SHELLDLL_DefView) partly transparent or
 * hidden, following a wish stored as JSON, and puts the list back to its earlier state. Each
 * public change runs under a named cross-process mutex and reloads the stored state. It saves the
 * wish together with what it changes (window handle, old extended style, owner pid and start
 * ticks) before it touches the window, so a later run or a watcher can undo the change. Wache
 * waits for an owning process to end and resets on its behalf, and StartAufraeumen resets
 * leftovers from an earlier run that is no longer alive. Transparency and hiding use separate
 * flags and are undone independently.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DalveVik.Skins
{
    /// <summary>
    /// DESKTOP-SYMBOLE TRANSPARENT - ueber layered-Attribute der Desktop-Liste.
    /// </summary>
    public static class DesktopSymbole
    {
        /// <summary>
        /// Upper limit for transparency in percent; because Begrenzen clamps to 0..80, Alpha never
        /// goes below 51.
        /// </summary>
        public const int Hoechstens = 80;
        /// <summary>
        /// Invoked before each window change so a caller can start a watcher; WacheMelden swallows
        /// its exceptions so the change still goes ahead.
        /// </summary>
        public static Action WacheNoetig;

        static void WacheMelden()
        {
            try { WacheNoetig?.Invoke(); } catch { }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowW(string cls, string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowExW(IntPtr parent, IntPtr after, string cls, string name);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int GetWindowLong(IntPtr h, int i);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int SetWindowLong(IntPtr h, int i, int v);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetLayeredWindowAttributes(IntPtr h, uint key, byte alpha, uint flags);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetLayeredWindowAttributes(IntPtr h, out uint key, out byte alpha, out uint flags);
        [DllImport("user32.dll")]
        private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr h, int cmd);
        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr h, IntPtr r, IntPtr rgn, uint flags);

        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int LWA_ALPHA = 0x2;
        private const int LWA_COLORKEY = 0x1;
        private const uint Schluessel = 0;

        public static string Datei => Path.Combine(Pfade.SkinsDaten, "symbole.json");
        /// <summary>
        /// Transparency actually in effect; it is 0 after a reset or when
        /// SetLayeredWindowAttributes failed.
        /// </summary>
        public static int Aktuell { get; private set; } = 0;
        public static string LetzterText { get; private set; } = "";

        /// <summary>
        /// Pid plus start ticks identify this run; the pair is stored so that a reused pid can be
        /// told apart from this process.
        /// </summary>
        private static readonly int EigenePid = Process.GetCurrentProcess().Id;
        public static readonly long EigenerStart = StartTicks(Process.GetCurrentProcess());

        public static int Begrenzen(int prozent)
        {
            // Clamps to 0..Hoechstens, e.g. 120 becomes 80 and -5 becomes 0.
            return Math.Max(0, Math.Min(Hoechstens, prozent));
        }

        /// <summary>Sichtbarkeit in Prozent zu LWA-Alpha (0..255, oberhalb Hoechstwert nie unsichtbar).</summary>
        public static byte Alpha(int transparenz)
        {
            // Example: 30 gives sicht 70 and 255*70/100 = 178.5, which Math.Round rounds to even,
            // giving 178; 80 or more gives 20 and 51; 0 gives 255.
            int sicht = 100 - Begrenzen(transparenz);
            return (byte)Math.Round(255.0 * sicht / 100.0);
        }

        /// <summary>
        /// Gespeicherten Wunsch laden; fehlt die Datei oder ist sie unlesbar, ein leerer Stand.
        /// </summary>
        public static SymbolStand Laden()
        {
            SymbolStand s = File.Exists(Datei) ? Json.Lesen<SymbolStand>(Datei) : null;
            return s ?? new SymbolStand();
        }

        static void Speichern(SymbolStand s)
        {
            // Save failures are only logged, so the window change still happens even when the
            // record was not written.
            try { Json.Schreiben(Datei, s); }
            catch (Exception ex) { Log.Schreiben("SYMBOLE speichern " + ex.GetType().Name); }
        }

        public static string Setzen(int prozent) => Gesperrt(() =>
        {
            // Stores the clamped wish, then Anwenden applies both wishes; Anwenden takes the same
            // named mutex again, which the owning thread can acquire recursively.
            SymbolStand s = Laden();
            s.Transparenz = Begrenzen(prozent);
            Speichern(s);
            return Anwenden();
        });

        // ----- Sichtbarkeit (VERBERGEN) -------------------------------------
        //
        // Nur Show/Hide der Desktop-Liste - nie Registry, kein Explorer-Neustart.

        public static string VerbergenSetzen(bool an) => Gesperrt(() =>
        {
            SymbolStand s = Laden();
            s.Verbergen = an;
            Speichern(s);
            return SichtAnwenden();
        });

        /// <summary>
        /// Reads the file on each access; nothing is cached.
        /// </summary>
        public static bool Verborgen => Laden().Verbergen;

        static string SichtAnwenden()
        {
            SymbolStand s = Laden();
            IntPtr h = Liste();
            // A visible wish undoes earlier hiding instead of doing nothing.
            if (!s.Verbergen) return SichtZurueck("wunsch-sichtbar");
            if (h == IntPtr.Zero) return Text("SYMBOLE verbergen liste=nicht-gefunden geaendert=nein");
            // The record is made only when we have not hidden the list yet, or when Explorer's
            // list now has a new handle; a repeated call keeps the existing record.
            if (!s.VerstecktAngewendet || s.VerstecktHwnd != h.ToInt64())
            {
                // If the list is already invisible through Windows, nothing is recorded, so
                // SichtZurueck will not show it later.
                if (!IsWindowVisible(h))
                    return Text("SYMBOLE verbergen schon-unsichtbar (Windows-Einstellung) geaendert=nein");
                s.VerstecktAngewendet = true;      // alten Zustand erinnern
                s.VerstecktHwnd = h.ToInt64();
            }
            // Owner, record and watcher notification all happen before ShowWindow, so a crash
            // right after hiding still leaves enough to restore.
            s.Pid = EigenePid;
            s.PidStart = EigenerStart;
            Speichern(s);
            WacheMelden();
            ShowWindow(h, 0);                      // 0=ausblenden - sonst nichts am Fenster
            return Text("SYMBOLE verborgen hwnd=" + h.ToString("X")
                + " sichtbar=" + (IsWindowVisible(h) ? "ja" : "nein")
                + " registry=unberuehrt explorer=nicht-neu");
        }

        static string SichtZurueck(string grund)
        {
            SymbolStand s = Laden();
            // We hid nothing, so nothing is shown.
            if (!s.VerstecktAngewendet) return "SYMBOLE einblenden grund=" + grund + " noetig=nein";
            IntPtr h = new IntPtr(s.VerstecktHwnd);
            string t;
            // The stored handle is shown again only if it is still the current desktop list with
            // the expected class; a handle from an earlier Explorer instance may now belong to
            // another window.
            if (h == Liste() && IsWindow(h) && KlasseIst(h, "SysListView32"))
            {
                ShowWindow(h, 5);                  // 5=anzeigen
                t = "SYMBOLE eingeblendet grund=" + grund + " hwnd=" + h.ToString("X")
                    + " sichtbar=" + (IsWindowVisible(h) ? "ja" : "nein");
            }
            else t = "SYMBOLE eingeblendet grund=" + grund + " fenster=weg (Explorer neu, nichts zu tun)";
            // The record is cleared in both branches so the restore is not repeated.
            s.VerstecktAngewendet = false;
            s.VerstecktHwnd = 0;
            Speichern(s);
            return Text(t);
        }

        // ----- Sichtbarkeit in Prozent --------------------------------------

        public static string Anwenden() => Gesperrt(AnwendenInnen);

        static string AnwendenInnen()
        {
            // Hiding is applied first, and its result is appended to every return below.
            string sicht = SichtAnwenden();         // Verbergen ist ein eigener Wunsch
            SymbolStand s = Laden();
            int t = Begrenzen(s.Transparenz);
            // A wish of 0 means reset; the stored wish itself is not cleared here.
            if (t == 0) return TransparenzZurueck("wunsch-0", false) + " | " + sicht;
            IntPtr h = Liste();
            if (h == IntPtr.Zero)
                return Text("SYMBOLE nicht-gefunden transparenz=" + t + " geaendert=nein");
            int ex = GetWindowLong(h, GWL_EXSTYLE);
            // The old style is captured only once per handle; otherwise a second call would store
            // the already layered style as old, and the reset would keep LAYERED.
            if (!s.Angewendet || s.Hwnd != h.ToInt64())
            {
                s.Angewendet = true;                // alten Stil erinnern - fremde Bits bleiben
                s.Hwnd = h.ToInt64();
                s.ExAlt = ex;
            }
            // Saved before the style change, for the same crash reason as in SichtAnwenden.
            s.Pid = EigenePid;
            s.PidStart = EigenerStart;
            Speichern(s);
            WacheMelden();
            // Only the LAYERED bit is added; all other bits stay as they are.
            if ((ex & WS_EX_LAYERED) == 0) SetWindowLong(h, GWL_EXSTYLE, ex | WS_EX_LAYERED);
            bool ok = SetLayeredWindowAttributes(h, Schluessel, Alpha(t), LWA_COLORKEY | LWA_ALPHA);
            // The error code is read straight after the call, before later API calls can overwrite
            // it.
            int code = ok ? 0 : Marshal.GetLastWin32Error();
            RedrawWindow(h, IntPtr.Zero, IntPtr.Zero, 0x185);
            Aktuell = ok ? t : 0;
            return Text("SYMBOLE gesetzt transparenz=" + t + " alpha=" + Alpha(t)
                + " hwnd=" + h.ToString("X") + " exAlt=0x" + s.ExAlt.ToString("X")
                + " ok=" + (ok ? "ja" : "nein err=" + code) + " registry=unberuehrt explorer=nicht-neu");
        }

        /// <summary>
        /// Frueheren Stil wiederherstellen: LAYERED entfernen wenn der Nutzer es ohne uns
        /// hatte, andernfalls Alpha auf 255 zurueck. Fenster weg: nichts zu tun.
        /// </summary>
        public static string Zuruecksetzen(string grund, bool vergessen = false) => Gesperrt(() =>
        {
            // With vergessen, the hiding wish is cleared before SichtZurueck runs, and
            // TransparenzZurueck sets the transparency wish to 0; without it, the stored wishes
            // stay and the next Anwenden applies them again.
            if (vergessen)
            {
                SymbolStand altS = Laden();
                altS.Verbergen = false;          // vergessen: auch den Wunsch loeschen
                Speichern(altS);
            }
            string sicht = SichtZurueck(grund);   // Verbergen ist ein eigener Wunsch
            return TransparenzZurueck(grund, vergessen) + " | " + sicht;
        });

        /// <summary>
        /// Prozessuebergreifende Sperre: Transparenz und Verbergen veraendern dieselbe Liste
        /// - jede Aenderung wartet bis zu 3 Sekunden auf die andere.
        /// </summary>
        static T Gesperrt<T>(Func<T> f)
        {
            Mutex m = null;
            bool h = false;
            try
            {
                // Waits up to 3000 ms. On timeout h stays false and f still runs without the lock.
                // An abandoned mutex counts as acquired. Any other failure is logged and f runs
                // unlocked.
                try { m = new Mutex(false, "Local\\AlreZoSymbole"); h = m.WaitOne(3000); }
                catch (AbandonedMutexException) { h = true; }
                catch (Exception ex) { Log.Schreiben("SYMBOLE sperre " + ex.GetType().Name + " weiter=ohne"); }
                return f();
            }
            finally
            {
                // Released only if this call owns it, since ReleaseMutex on a mutex not owned
                // would throw.
                if (h) { try { m.ReleaseMutex(); } catch { } }
                m?.Dispose();
            }
        }

        static string TransparenzZurueck(string grund, bool vergessen)
        {
            SymbolStand s = Laden();
            if (vergessen) s.Transparenz = 0;
            // No change is recorded, so only Aktuell is cleared, and the forgotten wish is saved
            // when asked.
            if (!s.Angewendet)
            {
                Aktuell = 0;
                if (vergessen) Speichern(s);
                return Text("SYMBOLE zurueck grund=" + grund + " noetig=nein");
            }
            IntPtr h = new IntPtr(s.Hwnd);
            string t;
            if (IsWindow(h) && KlasseIst(h, "SysListView32"))
            {
                // If LAYERED was set before our change, the bit stays and alpha goes back to 255;
                // otherwise the bit is removed from the current style, keeping bits that others
                // changed since.
                if ((s.ExAlt & WS_EX_LAYERED) != 0)
                    SetLayeredWindowAttributes(h, Schluessel, 255, LWA_ALPHA);
                else
                    SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) & ~WS_EX_LAYERED);
                RedrawWindow(h, IntPtr.Zero, IntPtr.Zero, 0x185);
                t = "SYMBOLE zurueck grund=" + grund + " hwnd=" + h.ToString("X")
                    + " exJetzt=0x" + GetWindowLong(h, GWL_EXSTYLE).ToString("X")
                    + " exAlt=0x" + s.ExAlt.ToString("X");
            }
            else t = "SYMBOLE zurueck grund=" + grund + " fenster=weg (Explorer neu, nichts zu tun)";
            // The record is cleared even when the window is gone.
            s.Angewendet = false;
            s.Hwnd = 0;
            Aktuell = 0;
            Speichern(s);
            return Text(t);
        }

        public static string Lesen()
        {
            IntPtr h = Liste();
            if (h == IntPtr.Zero) return "liste=nicht-gefunden";
            int ex = GetWindowLong(h, GWL_EXSTYLE);
            // alpha starts at 255, so a list that is not layered or a failed query reports fully
            // opaque.
            uint key; byte alpha = 255; uint flags = 0;
            bool layered = (ex & WS_EX_LAYERED) != 0;
            if (layered && !GetLayeredWindowAttributes(h, out key, out alpha, out flags)) alpha = 255;
            return "liste=" + h.ToString("X")
                + " sichtbar=" + (IsWindowVisible(h) ? "ja" : "nein")
                + " schluessel=" + ((flags & LWA_COLORKEY) != 0 ? "schwarz" : "nein")
                + " layered=" + (layered ? "ja" : "nein") + " alpha=" + (layered ? alpha.ToString() : "255")
                + " ex=0x" + ex.ToString("X");
        }

        static long StartTicks(Process p)
        {
            // UTC ticks, so values from different processes compare regardless of local time; any
            // exception returns 0, which callers treat as an unknown start time.
            try { DateTime d = p.StartTime; d = d.ToUniversalTime(); return d.Ticks; }
            catch { return 0; }
        }

        /// <summary>
        /// Wache nach Absturz: wartet auf das Ende von pid und setzt Transparenz und Sichtbarkeit
        /// dann zurueck - der Wunsch (Datei) bleibt unberuehrt, beim naechsten Start wird
        /// wieder angewendet.
        /// </summary>
        public static int Wache(int pid, long start)
        {
            Process p = null;
            // When GetProcessById throws, p stays null, meaning the app is already gone.
            try { p = Process.GetProcessById(pid); } catch { p = null; }
            long jetzt = (p == null) ? 0 : StartTicks(p);
            // Die Windows-PID kann nach dem Tod der gewollten App einem ANDEREN Prozess
            // zugewiesen werden. Stimmt die Startzeit nicht, ist die gewollte App weg -
            // diesen fremden Prozess nicht beobachten.
            if (p != null && start != 0 && jetzt != 0 && jetzt != start)
            {
                Log.Schreiben("SYMBOLWACHE pid=" + pid + " anderer-prozess=ja");
                p = null;
            }
            Log.Schreiben("SYMBOLWACHE start pid=" + pid + " app=" + (p == null ? "schon-weg" : "laeuft") + " wache=" + EigenePid);
            // Blocks until the watched process ends.
            try { if (p != null) p.WaitForExit(); } catch { }
            // Stays -1 when no exit code can be read.
            int code = -1;
            try { if (p != null) code = p.ExitCode; } catch { }
            return Gesperrt(() =>
            {
                SymbolStand s = Laden();
                // Resets only if a change is still recorded and belongs to the watched pid; a
                // start tick of 0 on either side counts as a match. After a clean reset, or when
                // another run has taken over the record, nothing happens.
                bool eigen = (s.Angewendet || s.VerstecktAngewendet)
                    && s.Pid == pid && (start == 0 || s.PidStart == 0 || s.PidStart == start);
                if (!eigen)
                {
                    Log.Schreiben("SYMBOLWACHE ende pid=" + pid + " exit=" + code
                        + " noetig=nein (sauber zurueckgegeben oder andere Instanz)");
                    return 0;    // sauber zurueckgegeben oder von anderer Instanz
                }
                // Die innere Funktion holt sich unter derselben Sperre den aktuellen Stand -
                // so kann die Wache auf keinen veralteten Zustand zurueckschreiben.
                string rueck = Zuruecksetzen("wache-abbruch", false);
                Log.Schreiben("SYMBOLWACHE wiederhergestellt pid=" + pid + " exit=" + code + " " + rueck
                    + " wunsch=bleibt");
                return 0;
            });
        }

        /// <summary>
        /// Frueheren Stil wiederherstellen, falls von einem frueheren Lauf aktiv - der fruehere
        /// Lauf wird nach Pid und, wenn bekannt, Startzeit erkannt.
        /// </summary>
        public static string StartAufraeumen() => Gesperrt(() =>
        {
            SymbolStand s = Laden();
            if (!s.Angewendet && !s.VerstecktAngewendet) return "SYMBOLE start-pruefung noetig=nein";
            // The record comes from this process, so it is not stale.
            if (s.Pid == EigenePid && s.PidStart == EigenerStart)
                return "SYMBOLE start-pruefung noetig=nein (eigener-lauf)";
            bool lebt;
            try
            {
                using (Process alt = Process.GetProcessById(s.Pid))
                {
                    if (alt.HasExited) lebt = false;
                    else
                    {
                        long st = StartTicks(alt);
                        // A recorded start time that cannot be compared leaves the owner unknown;
                        // nothing is reset, so a live run's change is not undone.
                        if (st == 0 && s.PidStart != 0)
                            return Text("SYMBOLE start-pruefung eigentuemer=unbekannt pid=" + s.Pid
                                + " aktion=keine grund=startzeit-unlesbar");
                        // Without a recorded start time, any live process with that pid counts as
                        // the owner.
                        lebt = (s.PidStart == 0) || (st == s.PidStart);
                    }
                }
            }
            catch (ArgumentException) { lebt = false; }
            catch (InvalidOperationException) { lebt = false; }
            catch (Exception ex)
            {
                return Text("SYMBOLE start-pruefung eigentuemer=unbekannt pid=" + s.Pid
                    + " aktion=keine fehler=" + ex.GetType().Name);
            }
            if (lebt)
                return Text("SYMBOLE start-pruefung frueherer-lauf=lebt pid=" + s.Pid + " aktion=keine");
            // Both are restored while the stored wish stays; hiding is undone first.
            string rueck = SichtZurueck("start-nach-abbruch") + " | " + TransparenzZurueck("start-nach-abbruch", false);
            return Text("SYMBOLE start-pruefung frueherer-lauf=weg pid=" + s.Pid
                + " wiederhergestellt " + rueck + " wunsch=bleibt");
        });

        /// <summary>
        /// Each result passes through here, so LetzterText holds the latest one and each is logged.
        /// </summary>
        static string Text(string t) { LetzterText = t; Log.Schreiben(t); return t; }

        /// <summary>
        /// Looks under Progman first, then through each top-level WorkerW until one contains
        /// SHELLDLL_DefView; returns Zero if no view is found or the view has no SysListView32
        /// child.
        /// </summary>
        static IntPtr Liste()
        {
            IntPtr view = IntPtr.Zero;
            IntPtr progman = FindWindowW("Progman", null);
            if (progman != IntPtr.Zero)
                view = FindWindowExW(progman, IntPtr.Zero, "SHELLDLL_DefView", null);
            if (view == IntPtr.Zero)
            {
                IntPtr w = IntPtr.Zero;
                // Passing the previous w as the after window continues the enumeration from that
                // window.
                while ((w = FindWindowExW(IntPtr.Zero, w, "WorkerW", null)) != IntPtr.Zero)
                {
                    view = FindWindowExW(w, IntPtr.Zero, "SHELLDLL_DefView", null);
                    if (view != IntPtr.Zero) break;
                }
            }
            if (view == IntPtr.Zero) return IntPtr.Zero;
            return FindWindowExW(view, IntPtr.Zero, "SysListView32", null);
        }

        static bool KlasseIst(IntPtr h, string name)
        {
            // Class names longer than 63 characters are cut off and never match.
            StringBuilder sb = new StringBuilder(64);
            GetClassNameW(h, sb, sb.Capacity);
            return sb.ToString() == name;
        }
    }
}
