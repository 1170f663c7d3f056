/*
 * Main runs the process in one of several roles chosen by command-line switches: symbol watchdog,
 * helper call, quiet in-process command, pipe client to a running instance, or the single GUI main
 * instance guarded by a named mutex. The client path builds a pipe name from session and user SID.
 * It checks that the server shares this session and user before sending one UTF-8 request line,
 * then waits for one reply line under a per-command time limit. The main instance hands
 * SymbolWacheStarten to DesktopSymbole so a separate watchdog process can be launched that
 * outlives the app. The static flags set in Main are read later by the crash handler, the watchdog
 * launcher and StartNotiz.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AlreZo.Tests")]
namespace DalveVik.Skins.App
{
    internal static class Program
    {
        /// <summary>
        /// hauptInstanz becomes true only after this process created the run mutex; still is true
        /// in the watchdog role and turns StartNotiz into a no-op.
        /// </summary>
        static bool hauptInstanz, still;
        /// <summary>
        /// Switched from 0 to 1 with Interlocked so the watchdog is launched at most once per
        /// process, even if several threads ask.
        /// </summary>
        static int wacheGestartet;
        [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int pid);
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
        [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int n);
        /// <summary>
        /// These imports serve BefehlServerEcht, which identifies the process behind the pipe and
        /// compares its session and user with ours.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint zugriff, bool erben, uint pid);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr prozess, uint zugriff, out IntPtr token);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")] static extern bool ProcessIdToSessionId(uint pid, out uint sitzung);

        [STAThread]
        static int Main(string[] args)
        {
            Log.Quelle = "app";
            // Trimmed copies are used for switch matching, while the untouched args go to
            // IconSkin.HilfsAufruf and KatalogLader.Quelle.
            var raw = args.Select(x => x.Trim()).ToList();
            var wache = Arg(raw, "symbolwache", null);
            // still is set before anything else, so even the crash path writes no start.txt for a
            // watchdog process.
            if (wache != null) { still = true; Log.Quelle = "symbolwache"; }
            try
            {
                // Testlauf: eigene Wurzel fuer alles, was die App schreibt, dazu eigene Sperre und eigene Pipe.
                var testordner = Arg(raw, "testordner", null);
                // Isolation runs before the watchdog and pipe branches because BefehlPipe and
                // SymbolWacheStarten both read Pfade.TestWurzel; a failed isolation exits with 3.
                if (testordner != null && !Pfade.Isolieren(testordner, out string testFehler))
                { Log.Schreiben("STOP testordner " + testFehler); Console.WriteLine(testFehler); return 3; }
                if (wache != null)
                {
                    // The value has the form pid:von, e.g. 4242:17 gives pid 4242 and von 17; a
                    // missing or unparsable second part leaves von at 0, and an unparsable or
                    // non-positive pid returns 3 without watching.
                    var teile = wache.Split(':');
                    int pid; long von = 0;
                    if (teile.Length > 1) long.TryParse(teile[1], out von);
                    return int.TryParse(teile[0], out pid) && pid > 0
                        ? DesktopSymbole.Wache(pid, von) : 3;
                }
                // Hilfsaufrufe zuerst bedienen, sonst belegt jeder Hilfsprozess die Sperre der App.
                int? hilfe = IconSkin.HilfsAufruf(args);
                if (hilfe != null) return hilfe.Value;
                // Terminal: kein Fenster, Ausgabe geht an den Aufrufer, Code direkt zurück.
                if (raw.Contains("/quiet", StringComparer.OrdinalIgnoreCase)) return Befehle.Ausfuehren(raw);
                // Client mode never touches the mutex, so it can run while the main instance holds
                // it.
                if (Befehlszeile.Gewuenscht(raw)) return BefehlSenden(raw);
                // Nur eine Instanz: ein zweiter Start bittet die laufende, ihr Fenster zu zeigen.
                using (var einzeln = new System.Threading.Mutex(true, Marke.LaufMutex, out bool neu))
                {
                    if (!neu)
                    {
                        int kod = -1; string antwort = "";
                        // Die Instanz darf sich nach vorn holen.
                        try { AllowSetForegroundWindow(-1); } catch { }
                        // Any exception leaves kod at -1, which falls through to the already-open
                        // message and exit code 3.
                        try { BefehlUebertragen("zeigen", "", out kod, out antwort); } catch { kod = -1; }
                        if (kod == Befehlszeile.Ok) { StartNotiz(0, "vorgeholt", "Die laufende Instanz zeigt ihr Fenster."); return 0; }
                        StartNotiz(3, "schon-geoeffnet", "Eine andere Instanz hält die Sperre. Es wurde kein zweites Fenster geöffnet.");
                        MessageBox.Show("DalveVik Skins ist schon geöffnet.", "DalveVik Skins", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 3;
                    }
                    // Set only here, so the crash handler resets desktop symbols only in the
                    // process that owns the mutex.
                    hauptInstanz = true;
                    DesktopSymbole.WacheNoetig = SymbolWacheStarten;
                    // Reste eines früheren Laufs aufräumen.
                    try { DesktopSymbole.StartAufraeumen(); }
                    catch (Exception fehl) { Log.Schreiben("SYMBOLE start-pruefung fehler " + fehl.GetType().Name); }
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Fenstermass.Anpassen(1280, 720);
                    // Stored as a static before the form is constructed.
                    MainForm.StartVerborgen = raw.Contains("/hintergrund", StringComparer.OrdinalIgnoreCase);
                    var frm = new MainForm(KatalogLader.Quelle(args), Arg(raw, "seite", null), Arg(raw, "bild", null), Arg(raw, "dialog", null));
                    frm.StartPosition = FormStartPosition.Manual;
                    // Manual start position makes the form honour Location; /oben-links puts it at
                    // 0,0, otherwise it is centred in the work area.
                    frm.Location = raw.Contains("/oben-links", StringComparer.OrdinalIgnoreCase)
                        ? new Point(0, 0)
                        : Fenstermass.Mitte(frm.Size, Fenstermass.Arbeitsflaeche());
                    Log.Schreiben("Fenster " + frm.Width + "x" + frm.Height + " bei " + frm.Left + "," + frm.Top);
                    // Bilder aus der eigenen Zuordnung direkt laden.
                    BildFlaeche.Leser = pfad => EigeneMedienApp.Lesen(pfad, out string _);
                    Application.Run(frm);
                    // After Application.Run returns, the form's EndeCode becomes the process exit
                    // code.
                    return frm.EndeCode;
                }
            }
            catch (Exception ex)
            {
                Log.Schreiben("Fehler: " + ex);
                // Nach einem Absturz die Desktop-Symbole zurückstellen.
                if (hauptInstanz) try { DesktopSymbole.Zuruecksetzen("absturz", false); } catch { }
                StartNotiz(1, "fehler", ex.GetType().Name + ": " + ex.Message + " Protokoll: " + Log.Datei);
                if (!raw.Contains("/quiet", StringComparer.OrdinalIgnoreCase))
                    MessageBox.Show("Leider ist ein Fehler aufgetreten:\n" + ex.Message + "\n\nProtokoll: " + Log.Datei + "\nHilfe: support@hilfe.example",
                        "DalveVik Skins", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Runs the client side of a command and returns its code as exit code; stdout receives one
        /// line, either OK plus text or FEHLER plus code and text.
        /// </summary>
        static int BefehlSenden(List<string> a)
        {
            // Eine GUI-App hat beim Start keine Konsole. Die Konsole kommt nur dazu, wenn StdOut
            // auch wirklich fehlt, sonst wuerden die Handles umgelegt und die Ausgabe ginge nicht zurueck.
            var stdout = GetStdHandle(-11);
            // A zero or invalid (-1) stdout handle means no output target, so the process attaches
            // to its parent's console; otherwise existing redirection stays intact.
            if (stdout == IntPtr.Zero || stdout == new IntPtr(-1)) AttachConsole(-1);
            if (!Befehlszeile.Parsen(a, out string befehl, out string arg, out string fehler))
            {
                int kod2 = Befehlszeile.Ungueltig;
                // The help text is appended to parse errors except when the error is
                // Befehlszeile.NetzText.
                string text2 = fehler == Befehlszeile.NetzText ? fehler : fehler + "\r\n" + Befehlszeile.Hilfe;
                try { Log.Schreiben("BEFEHL client " + befehl + " code=" + kod2 + " text=" + text2.Replace("\r\n", " | ")); } catch { }
                try { Console.Out.WriteLine("FEHLER " + kod2 + " " + text2); Console.Out.Flush(); } catch { }
                return kod2;
            }
            // hilfe is answered locally and needs no running instance.
            if (befehl == "hilfe")
            {
                try { Log.Schreiben("BEFEHL client " + befehl + " code=0 text=" + Befehlszeile.Hilfe.Replace("\r\n", " | ")); } catch { }
                try { Console.Out.WriteLine("OK " + Befehlszeile.Hilfe); Console.Out.Flush(); } catch { }
                return 0;
            }
            if (befehl == "oeffnen")
            {
                // Relative Pfade gelten zum Arbeitsordner des Aufrufers, nicht der laufenden App.
                try { arg = Path.GetFullPath(arg); } catch { }
            }
            int kod;
            string text;
            // Netzpfade koennen lange laden. Die Pruefung laeuft deshalb mit Zeitlimit.
            string netzGrund = null;
            if (befehl == "oeffnen")
            {
                string pfad = arg; string erg = null;
                // The check runs on a background thread so a hanging network lookup cannot keep
                // the process alive; if it misses the 3000 ms Join or throws, netzGrund stays null
                // and the command is sent normally.
                var t = new Thread(() => { try { erg = Netzpfad.Grund(pfad); } catch { erg = null; } }) { IsBackground = true, Name = "DalveVikPfadClient" };
                t.Start();
                if (t.Join(3000)) netzGrund = erg;
            }
            // A non-null reason ends the command with Ungueltig before any pipe is opened.
            if (netzGrund != null) { kod = Befehlszeile.Ungueltig; text = Netzpfad.Text(netzGrund); }
            else BefehlUebertragen(befehl, arg, out kod, out text);
            try { Log.Schreiben("BEFEHL client " + befehl + " code=" + kod + " text=" + text.Replace("\r\n", " | ")); } catch { }
            try { Console.Out.WriteLine((kod == Befehlszeile.Ok ? "OK " : "FEHLER " + kod + " ") + text); Console.Out.Flush(); }
            catch { }
            return kod;
        }

        /// <summary>
        /// Prueft, ob der Pfad auf einem Netz- oder unbekannten Laufwerk liegt.
        /// </summary>
        internal static bool BefehlNetzLaufwerk(string voll)
        {
            // Forward slashes become backslashes and a \\?\ or \\.\ prefix is cut, e.g. //?/C:/x
            // becomes C:\x with root C:\ and DriveInfo("C:").
            var n = (voll ?? "").Replace('/', '\\');
            if (n.StartsWith(@"\\?\") || n.StartsWith(@"\\.\")) n = n.Substring(4);
            try
            {
                var wurzel = Path.GetPathRoot(n);
                // Roots without a drive letter, such as \\server\share, return false here; only
                // lettered drives are classified.
                if (string.IsNullOrEmpty(wurzel) || wurzel.Length < 2 || wurzel[1] != ':') return false;
                var s = new DriveInfo(wurzel.Substring(0, 2)).DriveType;
                return s == DriveType.Network || s == DriveType.NoRootDirectory || s == DriveType.Unknown;
            }
            catch { return true; }   // im Zweifel als Netzlaufwerk werten
        }

        /// <summary>
        /// Prueft nach dem Verbinden, ob am anderen Ende ein Prozess derselben Sitzung
        /// und desselben Nutzers antwortet.
        /// </summary>
        private static bool BefehlServerEcht(NamedPipeClientStream c, out string warum)
        {
            warum = null;
            // Checks run in order: server pid, same session as ours, process can be opened, token
            // can be read, same user SID; the first failure sets warum and returns false.
            if (!GetNamedPipeServerProcessId(c.SafePipeHandle, out uint pid)) { warum = "server-pid unbekannt"; return false; }
            if (!ProcessIdToSessionId(pid, out uint sitzung) || (int)sitzung != Process.GetCurrentProcess().SessionId)
            { warum = "andere sitzung"; return false; }
            IntPtr h = OpenProcess(0x1000, false, pid);
            if (h == IntPtr.Zero) { warum = "prozess nicht lesbar"; return false; }
            try
            {
                // The token handle is closed in the inner finally, the process handle in the outer
                // one, on every exit path.
                if (!OpenProcessToken(h, 0x8, out IntPtr token)) { warum = "token nicht lesbar"; return false; }
                try
                {
                    using (var fremd = new WindowsIdentity(token))
                    using (var eigen = WindowsIdentity.GetCurrent())
                    {
                        // A server identity without a user SID is rejected like a different user.
                        if (fremd.User == null || !fremd.User.Equals(eigen.User)) { warum = "anderer nutzer"; return false; }
                    }
                }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(h); }
            return true;
        }
        /// <summary>Liest bis zum Zeilenende.</summary>
        internal static string AntwortZeile(Stream s)
        {
            // Reads into a buffer of Befehlszeile.MaxZeile bytes until a newline, end of stream or
            // a full buffer.
            var puf = new byte[Befehlszeile.MaxZeile];
            int gesamt = 0;
            while (gesamt < puf.Length)
            {
                int n = s.Read(puf, gesamt, puf.Length - gesamt);
                if (n <= 0) break;
                // IndexOf with a start index returns a position in the whole buffer, so nl can be
                // used directly as the byte count of the line.
                int nl = Array.IndexOf(puf, (byte)'\n', gesamt, n);
                gesamt += n;
                // Bytes after the newline are dropped; e.g. OK 0\r\n yields OK 0.
                if (nl >= 0) return Encoding.UTF8.GetString(puf, 0, nl).TrimEnd('\r');
            }
            // Without a newline, partial data is returned only if the buffer is not full; empty
            // input or a full buffer with no newline gives null.
            return gesamt > 0 && gesamt < puf.Length ? Encoding.UTF8.GetString(puf, 0, gesamt) : null;
        }

        /// <summary>Der Pipename haengt an Sitzung und Nutzer; Klient und Server der App rechnen ihn gleich.</summary>
        internal static string BefehlPipe()
        {
            string mein = null;
            // If the identity cannot be read, mein stays null and is passed on as such.
            try { using (var w = WindowsIdentity.GetCurrent()) mein = w.User?.Value; } catch { }
            return Befehlszeile.PipeName(Process.GetCurrentProcess().SessionId, mein, Pfade.TestWurzel);
        }

        static void BefehlUebertragen(string befehl, string arg, out int code, out string text)
        {
            var pipe = BefehlPipe();
            bool verbunden = false;
            try
            {
                // Identification level lets the server learn who the client is but not act as the
                // client.
                using (var c = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.None,
                    TokenImpersonationLevel.Identification))
                {
                    // Connect throws TimeoutException when no server accepts within 2000 ms; that
                    // case is handled below.
                    c.Connect(2000);
                    // verbunden lets the IOException handler tell a failed connect from a broken
                    // connection.
                    verbunden = true;
                    // Vor dem Versenden pruefen, nicht nach der Antwort.
                    if (!BefehlServerEcht(c, out string warum))
                    { code = Befehlszeile.Abgelehnt; text = "Gegenstelle nicht vertrauenswürdig (" + warum + ")."; return; }
                    byte[] nutz = Encoding.UTF8.GetBytes(Befehlszeile.Anfrage(befehl, arg) + "\n");
                    c.Write(nutz, 0, nutz.Length);
                    c.Flush();
                    // Jeder Lesevorgang braucht ein Zeitlimit, sonst haengt der Aufruf.
                    var aufgabe = System.Threading.Tasks.Task.Run(() => AntwortZeile(c));
                    bool rechtzeitig;
                    // Limits are 600000 ms for oeffnen, 95000 ms for naechstes and 15000 ms for
                    // every other command.
                    try { rechtzeitig = aufgabe.Wait(befehl == "oeffnen" ? 600000 : befehl == "naechstes" ? 95000 : 15000); }
                    catch (AggregateException ae) { var ba = ae.GetBaseException(); code = Befehlszeile.Abgelehnt; text = "Verbindung abgebrochen: " + ba.Message; return; }
                    if (!rechtzeitig) { code = Befehlszeile.Zeitueberschreitung; text = "Keine Antwort von der App."; return; }
                    if (!Befehlszeile.AntwortLesen(aufgabe.Result, out code, out text)) { code = Befehlszeile.Abgelehnt; text = "Antwort unlesbar."; }
                }
            }
            catch (TimeoutException)
            {
                // Haelt jemand die Sperre, laeuft die App und ist nur beschaeftigt.
                bool laeuft = false;
                // If the run mutex exists, an instance is running but did not accept in time;
                // access denied on opening it also counts as running.
                try { if (Mutex.TryOpenExisting(Marke.LaufMutex, out var _m)) { laeuft = true; _m.Dispose(); } }
                catch (UnauthorizedAccessException) { laeuft = true; }
                catch { }
                code = laeuft ? Befehlszeile.Zeitueberschreitung : Befehlszeile.KeineInstanz;
                text = laeuft ? "Die App ist beschäftigt, bitte gleich nochmal." : "DalveVik Skins läuft nicht.";
            }
            catch (IOException e) { code = verbunden ? Befehlszeile.Abgelehnt : Befehlszeile.KeineInstanz; text = (verbunden ? "Verbindung abgebrochen: " : "Keine Verbindung zur App: ") + e.Message; }
            catch (UnauthorizedAccessException)
            {
                bool laeuft = false;
                try { if (Mutex.TryOpenExisting(Marke.LaufMutex, out var _m)) { laeuft = true; _m.Dispose(); } }
                catch (UnauthorizedAccessException) { laeuft = true; }
                catch { }
                // Access denied at connect is reported as Abgelehnt when the mutex shows a running
                // instance, otherwise as no instance.
                code = laeuft ? Befehlszeile.Abgelehnt : Befehlszeile.KeineInstanz;
                text = laeuft ? "Die laufende App ist für diesen Nutzer nicht erreichbar." : "DalveVik Skins läuft nicht.";
            }
        }

        /// <summary>Ordner der laufenden Exe.</summary>
        static string ExeOrdner()
        {
            string ziel = Assembly.GetExecutingAssembly().Location;
            // Falls back to the main module's file name when the assembly location is empty.
            if (string.IsNullOrEmpty(ziel)) ziel = Process.GetCurrentProcess().MainModule.FileName;
            return Path.GetDirectoryName(ziel);
        }

        /// <summary>
        /// Startet die Symbolwache als eigenen Prozess, moeglichst aus dem Job der App geloest,
        /// damit sie das Ende der App ueberlebt. Scheitert das Loesen, wird normal gestartet und
        /// das Aufraeumen beim naechsten Programmstart dient als Ersatz.
        /// </summary>
        internal static void SymbolWacheStarten()
        {
            // Only the main instance starts the watchdog, and only on the first call; the flag is
            // set before trying, so a failed start is not retried in this process.
            if (!hauptInstanz || Interlocked.Exchange(ref wacheGestartet, 1) != 0) return;
            try
            {
                string ziel = Application.ExecutablePath;
                // Der Testlauf braucht sein eigenes Wurzelverzeichnis, sonst beobachtet die Wache die produktiven Symbole.
                string argumente = "/symbolwache=" + Process.GetCurrentProcess().Id + ":" + DesktopSymbole.EigenerStart;
                if (Pfade.IstTestLauf) argumente += " \"/testordner=" + Pfade.TestWurzel + "\"";
                // First tries the detached start; a pid above 0 means success, otherwise a normal
                // Process.Start follows and the Win32 error is logged.
                int pid = WacheLoesgeloestStarten(ziel, argumente, ExeOrdner(), out int fehler);
                if (pid > 0) { Log.Schreiben("SYMBOLWACHE gestartet pid=" + pid + " job=geloest"); return; }
                var info = new ProcessStartInfo(ziel, argumente);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.WorkingDirectory = ExeOrdner();
                // Disposing the Process object only releases its handle; the child keeps running.
                using (var p = Process.Start(info))
                    Log.Schreiben("SYMBOLWACHE gestartet pid=" + (p == null ? 0 : p.Id)
                        + " job=wie-app (loesen nicht erlaubt fehler=" + fehler + ", Ersatz: Aufräumen beim nächsten Start)");
            }
            catch (Exception fehl)
            {
                Log.Schreiben("SYMBOLWACHE start fehler " + fehl.GetType().Name + ": " + fehl.Message + " folge=beim-naechsten-start");
            }
        }

        // Eigener Prozess-Start, damit CREATE_BREAKAWAY_FROM_JOB greifen kann.
        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            /// <summary>
            /// Sequential layout matches the Win32 PROCESS_INFORMATION that CreateProcessW fills.
            /// </summary>
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            /// <summary>
            /// cb must hold the struct size before the call, set in WacheLoesgeloestStarten.
            /// </summary>
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
            public int dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessW(string app, System.Text.StringBuilder cmd,
            IntPtr pa, IntPtr ta, bool erben, uint flags, IntPtr env, string dir,
            ref STARTUPINFO si, out PROCESS_INFORMATION pi);

        /// <summary>
        /// Returns the new pid or 0; fehler holds the Win32 error on a failed call, or -1 on a
        /// managed exception.
        /// </summary>
        static int WacheLoesgeloestStarten(string exe, string argumente, string ordner, out int fehler)
        {
            fehler = 0;
            try
            {
                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                PROCESS_INFORMATION pi;
                // flags = 0x01000000 (CREATE_BREAKAWAY_FROM_JOB) | 0x08000000 (CREATE_NO_WINDOW)
                var cmd = new System.Text.StringBuilder("\"" + exe + "\" " + argumente);
                if (!CreateProcessW(exe, cmd, IntPtr.Zero, IntPtr.Zero, false,
                        0x09000000u, IntPtr.Zero, ordner, ref si, out pi))
                { fehler = Marshal.GetLastWin32Error(); return 0; }
                // Both handles are closed at once; the watchdog is not waited on.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return pi.dwProcessId;
            }
            catch (Exception e) { fehler = -1; Log.Schreiben("SYMBOLWACHE loesen " + e.GetType().Name); return 0; }
        }

        /// <summary>start.txt schreiben.</summary>
        static void StartNotiz(int exit, string grund, string text)
        {
            // Overwrites start.txt next to the exe as UTF-8 without BOM; write errors are ignored.
            if (still) return;
            try
            {
                File.WriteAllText(Path.Combine(ExeOrdner(), "start.txt"),
                    "exit=" + exit + "\r\ngrund=" + grund + "\r\ntext=" + text + "\r\nexe=" + ExeOrdner() + "\r\n",
                    new UTF8Encoding(false));
            }
            catch { }
        }

        internal static string Arg(List<string> a, string name, string def)
        {
            // Matches /name= case-insensitively and takes the first hit; e.g. /seite="Start" gives
            // Substring(7) = "Start" with quotes trimmed, and no match returns def.
            var v = a.FirstOrDefault(x => x.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase));
            return v != null ? v.Substring(name.Length + 2).Trim('"') : def;
        }
    }
}
