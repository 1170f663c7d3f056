/*
 * Runs the setup program as a separate Mono process whose HOME and TMPDIR point into an emptied
 * test folder. Installation, the Mono registry files and temporary copies therefore all land
 * there. One test installs, reinstalls and uninstalls, checking the files and the uninstall entry.
 * One renders the result page to a PNG. One loads the setup assembly by reflection and calls
 * ProgrammInstaller.Installieren while holding the app mutex.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace DalveVik.Skins.Tests
{
    // Das Setup (002_Quellen/Setup.csproj) als eigener Prozess mit HOME im Testordner: Programmordner,
    // Registry (unter Mono Dateien in ~/.mono) und Temp liegen dann alle dort.
    public class SetupTests
    {
        static readonly string Ausgabe = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The installer is the file named Marke.Uninstaller: the same program installs and, with
        /// /uninstall, removes.
        /// </summary>
        static readonly string SetupExe = Path.Combine(Ausgabe, Marke.Uninstaller);

        static string Heim(string name)
        {
            string heim = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalveVik-Test", name);
            if (Directory.Exists(heim)) Directory.Delete(heim, true);
            // The tmp subfolder is created up front because TMPDIR points at it for every run.
            Directory.CreateDirectory(Path.Combine(heim, "tmp"));
            return heim;
        }

        static int Setup(string heim, string exe, string args)
        {
            var si = new ProcessStartInfo("mono", "\"" + exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = heim };
            si.EnvironmentVariables["HOME"] = heim;
            si.EnvironmentVariables["TMPDIR"] = Path.Combine(heim, "tmp");
            // Without XDG_DATA_HOME, Mono places local application data under HOME/.local/share,
            // which the expected paths in these tests assume.
            si.EnvironmentVariables.Remove("XDG_DATA_HOME");
            // Die Ersatz-DLLs für Windows (stubs/win32) liegen hier, nicht neben der installierten Kopie.
            si.EnvironmentVariables["LD_LIBRARY_PATH"] = Ausgabe;
            using (var p = Process.Start(si))
            {
                // Each run gets two minutes at most, so a hanging setup fails the test instead of
                // blocking it.
                Assert.True(p.WaitForExit(120000));
                return p.ExitCode;
            }
        }

        [Fact]
        public void InstallierenUndEntfernen()
        {
            string heim = Heim("setup");
            string programm = Path.Combine(heim, ".local", "share", "Programs", "DalveVik Skins");
            string eintrag = Path.Combine(heim, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "dalvevik.skins", "values.xml");
            string skin = Path.Combine(heim, ".local", "share", "DalveVik", "Designs", "probe", "1", "a.ico");

            Assert.Equal(0, Setup(heim, SetupExe, "/quiet"));
            // Die App braucht ihre .config (dllmap auf den Windows-Ersatz) neben sich, sonst endet ihr Start.
            foreach (string f in new[] { Marke.AppExe, Marke.AppExe + ".config", "LIZENZ.txt", "Anleitung.txt", Marke.Uninstaller })
                Assert.True(File.Exists(Path.Combine(programm, f)), f);
            // values.xml escapes quotes as &quot;, so this is the end of the quoted uninstaller
            // path followed by its switches.
            Assert.Contains("entfernen.exe&quot; /uninstall /quiet", File.ReadAllText(eintrag));

            // Ein zweites Setup schreibt nur, was sich geändert hat.
            DateTime vorher = File.GetLastWriteTimeUtc(Path.Combine(programm, Marke.AppExe));
            // Waiting just over a second means a rewritten file would get a different write time
            // even where timestamps have one-second resolution.
            Thread.Sleep(1100);
            Assert.Equal(0, Setup(heim, SetupExe, "/quiet"));
            Assert.Equal(vorher, File.GetLastWriteTimeUtc(Path.Combine(programm, Marke.AppExe)));

            // Entfernen mit der installierten Kopie, wie Windows es aufruft (über die Kopie in Temp).
            Directory.CreateDirectory(Path.GetDirectoryName(skin));
            File.WriteAllText(skin, "x");
            Assert.Equal(0, Setup(heim, Path.Combine(programm, Marke.Uninstaller), "/uninstall /quiet"));
            Assert.False(Directory.Exists(programm));
            Assert.False(File.Exists(eintrag));
            // Uninstalling must also remove the skin data under Designs, not only the program
            // folder and registry entry.
            Assert.False(File.Exists(skin));
        }

        [Fact]
        public void FensterInstalliertUndZeigtDasErgebnis()
        {
            string heim = Heim("setup-fenster");
            string bild = Path.Combine(heim, "ergebnis.png");
            // /seite=ergebnis together with /bild saves the result page as an image, and the
            // installation still has to happen.
            Assert.Equal(0, Setup(heim, SetupExe, "/seite=ergebnis /bild=\"" + bild + "\""));
            Assert.True(File.Exists(bild));
            Assert.True(File.Exists(Path.Combine(heim, ".local", "share", "Programs", "DalveVik Skins", Marke.AppExe)));
        }

        [Fact]
        public void LaufendeAppVerhindertDasInstallieren()
        {
            Type installer = Assembly.LoadFrom(SetupExe).GetType("DalveVik.Skins.Setup.ProgrammInstaller", true);
            bool begonnen = false;
            Action<int, string> p = (v, s) => begonnen = true;
            using (new Mutex(true, Marke.AppMutex))
            {
                // Installieren is static and takes false and the progress callback. The result
                // type lives in the loaded assembly, so its Ok and Hinweise fields are read by
                // reflection.
                object r = installer.GetMethod("Installieren").Invoke(null, new object[] { false, p });
                Assert.False((bool)r.GetType().GetField("Ok").GetValue(r));
                Assert.Contains("Bitte schließe zuerst DalveVik Skins", string.Join(" ", (System.Collections.Generic.List<string>)r.GetType().GetField("Hinweise").GetValue(r)));
            }
            // The progress callback never ran, so the refusal came before any install step began.
            Assert.False(begonnen);
        }
    }
}
