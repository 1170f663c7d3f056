/*
 * Entry point of the setup program, together with the installer steps it drives for both
 * installing and removing. Main first handles helper calls. For an uninstall started from inside
 * the program folder, it relaunches a temporary copy of itself so the folder can be removed.
 * Otherwise it takes a named mutex so that only one setup runs at a time. It then either runs
 * ProgrammInstaller directly, writing progress to the log (quiet mode), or shows the setup window.
 * ProgrammInstaller copies embedded files, creates shortcuts and writes the per-user uninstall
 * entry, or removes all of this after the skins have been taken back. Quiet runs return 0 on
 * success, 2 when cancelled and 1 on failure; 3 means another setup holds the mutex.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DalveVik.Skins;

namespace DalveVik.Skins.Setup
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Log.Quelle = "setup";
            // Trimmed copies are used only for flag matching; the raw args are what a relaunched
            // copy receives.
            var flags = args.Select(x => x.Trim()).ToList();
            try
            {
                // Hilfsaufrufe enden hier, bevor eine Oberfläche entsteht.
                int? hilfe = IconSkin.HilfsAufruf(args);
                if (hilfe != null) return hilfe.Value;

                // A flag must match a whole argument, ignoring case, so /Quiet counts but /quiet=1
                // does not.
                bool uninstall = flags.Contains("/uninstall", StringComparer.OrdinalIgnoreCase);
                bool quiet = flags.Contains("/quiet", StringComparer.OrdinalIgnoreCase);
                bool temp = flags.Contains("/temp", StringComparer.OrdinalIgnoreCase);
                string me = Assembly.GetEntryAssembly().Location;

                // Wer im Programmordner deinstalliert, löscht sich sonst unter den eigenen Füßen weg.
                if (uninstall && !temp && Path.GetFullPath(me).StartsWith(Path.GetFullPath(Pfade.ProgrammOrdner), StringComparison.OrdinalIgnoreCase))
                {
                    // A random suffix of eight hex digits keeps the names of concurrent copies
                    // apart.
                    string ziel = Path.Combine(Path.GetTempPath(), "DalveVik_Skins_entfernen_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                    File.Copy(me, ziel, true);
                    // The copy gets the original arguments plus /temp, which stops it from
                    // relaunching again and makes it delete itself at the end.
                    var copy = Process.Start(new ProcessStartInfo(ziel, string.Join(" ", args.Select(Quote)) + " /temp") { UseShellExecute = false });
                    // Run interactively, the original exits at once and no longer holds its own
                    // file. A quiet caller instead waits and gets the copy's exit code.
                    if (!quiet) return 0;
                    copy.WaitForExit();
                    return copy.ExitCode;
                }

                // The mutex is created already owned. A second setup in the same session finds it
                // existing and returns 3.
                using (var mutex = new Mutex(true, @"Local\DalveVik.Skins.Setup", out bool neu))
                {
                    if (!neu)
                    {
                        if (!quiet)
                            MessageBox.Show("Ein anderes DalveVik Setup läuft gerade. Bitte warte, bis es fertig ist.",
                                "DalveVik Skins", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return 3;
                    }

                    int exit;
                    if (quiet)
                    {
                        // In quiet mode, progress goes only to the log.
                        Action<int, string> p = (v, s) => Log.Schreiben($"Fortschritt {v} {s}");
                        var r = uninstall
                            ? ProgrammInstaller.Entfernen(p)
                            : ProgrammInstaller.Installieren(Arg(flags, "desktop", "0") == "1", p);
                        foreach (var s in r.Erledigt) Log.Schreiben("Erledigt: " + s);
                        foreach (var s in r.Hinweise) Log.Schreiben("Hinweis: " + s);
                        // Ok takes precedence over Abgebrochen; any other unsuccessful result
                        // gives 1.
                        exit = r.Ok ? 0 : (r.Abgebrochen ? 2 : 1);
                    }
                    else
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        Fenstermass.Anpassen(760, 480);
                        var dlg = new SetupForm(uninstall, Arg(flags, "seite", null), Arg(flags, "bild", null));
                        dlg.StartPosition = FormStartPosition.Manual;
                        // The /oben-links flag places the window at the top left corner instead of
                        // centring it on the work area.
                        dlg.Location = flags.Contains("/oben-links", StringComparer.OrdinalIgnoreCase)
                            ? new System.Drawing.Point(0, 0)
                            : Fenstermass.Mitte(dlg.Size, Fenstermass.Arbeitsflaeche());
                        Application.Run(dlg);
                        exit = dlg.ExitCode;
                    }

                    // Only a relaunched temporary copy removes itself, and only after the quiet
                    // run or the window has finished.
                    if (temp) SelfDelete(me);
                    return exit;
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the message box shows only its
                // message.
                Log.Schreiben("Fehler: " + ex);
                if (!flags.Contains("/quiet", StringComparer.OrdinalIgnoreCase))
                    MessageBox.Show("Leider ist ein Fehler aufgetreten:\n" + ex.Message +
                        "\n\nProtokoll: " + Log.Datei + "\nHilfe: support@dalvevik.example",
                        "DalveVik Skins", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        internal static string Arg(List<string> a, string name, string def)
        {
            // Example: for name desktop and the argument /desktop="1", the prefix /desktop= is 9
            // characters (name.Length + 2), leaving "1" once the quotes are trimmed. The first
            // match wins, and def is returned when nothing matches.
            string v = a.FirstOrDefault(x => x.StartsWith("/" + name + "=", StringComparison.OrdinalIgnoreCase));
            return v != null ? v.Substring(name.Length + 2).Trim('"') : def;
        }

        /// <summary>
        /// Arguments containing spaces are wrapped in quotes, so the new command line splits them
        /// the same way again.
        /// </summary>
        static string Quote(string s) { return s.Contains(" ") ? "\"" + s + "\"" : s; }

        static void SelfDelete(string me)
        {
            try
            {
                // Pinging the local address three times gives a pause of about two seconds, so
                // this process has ended and released its file before del runs. A failure to start
                // cmd is ignored.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + me + "\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }
        }
    }

    static class ProgrammInstaller
    {
        const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// The app counts as running when its named mutex exists. Any failure to open the mutex,
        /// not only its absence, counts as not running.
        /// </summary>
        public static bool AppLaeuft()
        {
            try { using (Mutex.OpenExisting(@"Local\DalveVik.Skins.App")) return true; }
            catch { return false; }
        }

        public static string InstallierteVersion()
        {
            // Returns null when the key or the value is missing.
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallRoot + "DalveVik.Skins"))
                return k?.GetValue("DisplayVersion")?.ToString();
        }

        // Schreibt nur, wenn sich der Inhalt geändert hat.
        static void Schreiben(string ziel, byte[] daten)
        {
            // Creating the target folder first lets a first install write into a folder that does
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(ziel));
            if (File.Exists(ziel))
            {
                var vorhanden = File.ReadAllBytes(ziel);
                // A file with identical content is left untouched, so no write is attempted on it.
                if (vorhanden.Length == daten.Length && vorhanden.SequenceEqual(daten))
                    return;
                try
                {
                    // Clears attributes such as read-only that would block the overwrite.
                    File.SetAttributes(ziel, FileAttributes.Normal);
                    File.WriteAllBytes(ziel, daten);
                    return;
                }
                catch (IOException)
                {
                    // Eine gesperrte Datei wird beiseitegelegt; Installieren räumt
                    // solche Reste beim nächsten Mal weg.
                    File.Move(ziel, ziel + ".alt" + DateTime.Now.Ticks.ToString());
                }
            }
            // Reached for a new file or after a locked one was renamed aside. Exceptions other
            // than IOException propagate to the caller.
            File.WriteAllBytes(ziel, daten);
        }

        public static Ergebnis Installieren(bool desktopLink, Action<int, string> p)
        {
            var r = new Ergebnis();
            // Installing is refused while the app is running.
            if (AppLaeuft())
                return Ergebnis.Fehler("Bitte schließe zuerst DalveVik Skins und starte das Setup dann noch einmal.");

            p(10, "Vorbereiten");
            string dir = Pfade.ProgrammOrdner;
            Directory.CreateDirectory(dir);
            // Leftovers renamed aside by Schreiben in earlier runs are deleted now. Any that are
            // still locked stay for the next install.
            foreach (string f in Directory.GetFiles(dir, "*.alt*")) { try { File.Delete(f); } catch { } }

            p(30, "Programm kopieren");
            Schreiben(Pfade.AppPfad, Res.Bytes("app.exe"));
            Schreiben(Pfade.AppPfad + ".config", Res.Bytes("app.exe.config"));
            Schreiben(Path.Combine(dir, "LIZENZ.txt"), Res.Bytes("LIZENZ.txt"));
            Schreiben(Path.Combine(dir, "Anleitung.txt"), Res.Bytes("Anleitung.txt"));

            p(55, "Entfernen vorbereiten");
            string me = Assembly.GetEntryAssembly().Location;
            // The setup copies itself as the uninstaller, unless it is already running from that
            // path.
            if (!string.Equals(Path.GetFullPath(me), Path.GetFullPath(Pfade.UninstallerPfad), StringComparison.OrdinalIgnoreCase))
                Schreiben(Pfade.UninstallerPfad, File.ReadAllBytes(me));

            p(70, "Verknüpfungen");
            try
            {
                Directory.CreateDirectory(Pfade.Startmenue);
                Shortcut.Create(Pfade.StartmenueLink, Pfade.AppPfad, null, Pfade.AppPfad, "DalveVik Skins");
                // Without the desktop option, a desktop link left by an earlier install is
                // removed.
                if (desktopLink)
                    Shortcut.Create(Pfade.DesktopLink, Pfade.AppPfad, null, Pfade.AppPfad, "DalveVik Skins");
                else if (File.Exists(Pfade.DesktopLink))
                    File.Delete(Pfade.DesktopLink);
            }
            catch (Exception e)
            {
                Log.Schreiben("Verknüpfungen: " + e.Message);
                // A shortcut failure only adds a hint; the install still counts as successful.
                r.Hinweise.Add("Die Verknüpfung im Startmenü konnte nicht angelegt werden.");
            }

            p(85, "In Installierte Apps eintragen");
            // Registration runs after all files are written, so the size sum includes them.
            Registrieren();
            r.Erledigt.Add("DalveVik Skins " + Marke.Version + " installiert");
            p(100, "Fertig");
            return r;
        }

        static void Registrieren()
        {
            long groesse = 0;
            // Sums the size in bytes of every file below the program folder, including the
            // uninstaller copy.
            foreach (string f in Directory.GetFiles(Pfade.ProgrammOrdner, "*", SearchOption.AllDirectories))
                groesse += new FileInfo(f).Length;

            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallRoot + "DalveVik.Skins"))
            {
                k.SetValue("DisplayName", "DalveVik Skins");
                k.SetValue("DisplayVersion", Marke.Version);
                k.SetValue("Publisher", "DalveVik Studio");
                k.SetValue("DisplayIcon", Pfade.AppPfad + ",0");
                k.SetValue("UninstallString", "\"" + Pfade.UninstallerPfad + "\" /uninstall");
                k.SetValue("QuietUninstallString", "\"" + Pfade.UninstallerPfad + "\" /uninstall /quiet");
                k.SetValue("InstallLocation", Pfade.ProgrammOrdner);
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                k.SetValue("URLInfoAbout", "https://dalvevik.example/");
                k.SetValue("HelpLink", "https://dalvevik.example/windows/hilfe/");
                k.SetValue("Contact", "support@dalvevik.example");
                k.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // EstimatedSize is given in kilobytes: 5,242,880 bytes become 5120.
                k.SetValue("EstimatedSize", (int)(groesse / 1024), Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        public static Ergebnis Entfernen(Action<int, string> p)
        {
            if (AppLaeuft())
                return Ergebnis.Fehler("Bitte schließe zuerst DalveVik Skins und versuche es dann noch einmal.");

            p(10, "Skins zurücknehmen");
            // Progress from the skin removal is mapped into the range 10 to 60 by integer
            // division: v = 50 becomes 35, and v = 100 becomes 60.
            var r = SkinManager.AllesEntfernen((v, s) => p(10 + v / 2, s));
            // If the skin removal fails, the method stops here, before any entry or file is
            // touched.
            if (!r.Ok) return r;

            p(65, "Einträge entfernen");
            // With false, a key that is already gone raises no error.
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + "DalveVik.Skins", false);
            foreach (string f in new[] { Pfade.StartmenueLink, Pfade.DesktopLink })
            {
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            }
            // The start menu folder is removed only when nothing else is left in it.
            try { if (Directory.Exists(Pfade.Startmenue) && !Directory.EnumerateFileSystemEntries(Pfade.Startmenue).Any()) Directory.Delete(Pfade.Startmenue); } catch { }

            p(85, "Programm löschen");
            if (!Ordner.Loeschen(Pfade.ProgrammOrdner))
            {
                // Was sich jetzt nicht löschen lässt, wird nach einer kurzen Pause gelöscht
                // und sonst beim nächsten Anmelden.
                const string eintrag = "DalveVikSkinsAufraeumen";
                // The same command is used by the RunOnce entry and by the delayed background
                // attempt.
                string zeile = "rmdir /s /q \"" + Pfade.ProgrammOrdner + "\"";
                // RunOnce runs the command once, at the next sign-in.
                using (var runOnce = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
                    runOnce.SetValue(eintrag, "cmd.exe /c " + zeile);
                try
                {
                    // Pinging six times gives a pause of about five seconds before rmdir runs. If
                    // the folder is then gone, the RunOnce entry is deleted so it does not run
                    // again at the next sign-in.
                    string cmd = "/c ping -n 6 127.0.0.1 >nul & " + zeile +
                        " & if not exist \"" + Pfade.ProgrammOrdner + "\" reg delete HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\RunOnce /v " + eintrag + " /f";
                    Process.Start(new ProcessStartInfo("cmd.exe", cmd)
                        { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
                }
                catch (Exception e) { Log.Schreiben("verzögertes Aufräumen: " + e.Message); }
            }

            // Replaces whatever the skin removal listed with one closing sentence.
            r.Erledigt.Clear();
            r.Erledigt.Add("DalveVik Skins und alle Skins wurden entfernt. Windows sieht wieder aus wie vor DalveVik.");
            p(100, "Fertig");
            return r;
        }
    }
}
