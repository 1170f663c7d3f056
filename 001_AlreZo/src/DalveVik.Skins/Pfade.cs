/*
 * Resolves every file and folder location, either under per-user system folders or under the test
 * root that Isolieren sets. Isolieren checks the requested folder against the allowed roots,
 * blocks production folders, creates the folder and stores it. From then on, T redirects every
 * path property, and IstTestLauf, Diagnose and Marke.LaufMutex change. Isolieren must run before
 * any path is read if a test run is wanted. The containment checks work on normalized strings,
 * ignore case and never touch the file system.
 */
using System;
using System.IO;

namespace DalveVik.Skins
{
    // Im Testlauf liegen EXE, Ledger, Daten, Startmenue und Desktop-Link unter der Testwurzel.
    public static class Pfade
    {
        /// <summary>
        /// null means production mode; only Isolieren sets it, and nothing resets it.
        /// </summary>
        static string testWurzel;
        public static bool IstTestLauf { get { return testWurzel != null; } }
        public static bool DiagnoseFuerPruefprogramm;
        public static bool Diagnose { get { return IstTestLauf && DiagnoseFuerPruefprogramm; } }
        public static string TestWurzel { get { return testWurzel; } }

        public const string TestOrdnerD = @"D:\Projekte\AlreZo_Test";

        public static string Lokal
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        public static string Normal(string pfad)
        {
            if (string.IsNullOrWhiteSpace(pfad)) return "";
            // Example: ' "C:/a//b/" ' becomes C:\a\b. Surrounding whitespace and quotes go,
            // slashes turn into backslashes, and doubled separators collapse.
            string p = pfad.Trim().Trim('"').Replace('/', '\\');
            while (p.IndexOf(@"\\", StringComparison.Ordinal) >= 0) p = p.Replace(@"\\", @"\");
            // Trailing separators are cut so C:\x\ and C:\x compare equal.
            return p.TrimEnd('\\');
        }

        public static bool LaufwerkD(string pfad)
        {
            string n = Normal(pfad);
            return n.StartsWith(@"D:\", StringComparison.OrdinalIgnoreCase)
                || string.Equals(n, "D:", StringComparison.OrdinalIgnoreCase);
        }

        // Quellvideo niemals aus dem Installationsordner.
        public static bool VideoQuelleGesperrt(string voll)
        {
            // Empty input counts as blocked, and the match is a case-insensitive substring
            // anywhere in the path.
            return string.IsNullOrEmpty(voll)
                || voll.IndexOf(@"\Programs\DalveVik Skins", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool LiegtDarunter(string full, string basis)
        {
            full = Normal(full); basis = Normal(basis);
            if (full.Length == 0 || basis.Length == 0) return false;
            if (string.Equals(full, basis, StringComparison.OrdinalIgnoreCase)) return true;
            // Appending the separator keeps C:\ab from counting as being under C:\a.
            return full.StartsWith(basis + @"\", StringComparison.OrdinalIgnoreCase);
        }

        public static bool PfadErlaubt(string full, string lokalAppData, string desktopDir, string userProfile)
        {
            // On drive D only strict subfolders of TestOrdnerD pass, not the folder itself. On
            // other drives, one of three user-folder roots must contain the path.
            if (LaufwerkD(full))
                return LiegtDarunter(full, TestOrdnerD)
                    && !string.Equals(Normal(full), Normal(TestOrdnerD), StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(lokalAppData) && LiegtDarunter(full, Path.Combine(lokalAppData, "DalveVik-Test")))
                return true;
            if (!string.IsNullOrEmpty(desktopDir) && LiegtDarunter(full, Path.Combine(desktopDir, "Projekte")))
                return true;
            if (!string.IsNullOrEmpty(userProfile) && LiegtDarunter(full, Path.Combine(userProfile, "OneDrive", "Desktop", "Projekte")))
                return true;
            return false;
        }

        public static bool Isolieren(string ordner, out string fehler)
        {
            fehler = null;
            if (string.IsNullOrWhiteSpace(ordner)) { fehler = "Testordner fehlt."; return false; }
            string full;
            // GetFullPath resolves relative input against the current directory, so the same text
            // can point to different folders.
            try { full = Path.GetFullPath(ordner.Trim().Trim('"')); }
            catch { fehler = "Testordner ungültig."; return false; }
            // This gives a specific message for other D: folders. PfadErlaubt below still applies
            // its own stricter D: rule, which also refuses TestOrdnerD itself.
            if (LaufwerkD(full) && !LiegtDarunter(full, TestOrdnerD))
            { fehler = @"Auf Laufwerk D ist nur D:\Projekte\AlreZo_Test erlaubt."; return false; }
            // Desktop-Test-Ordner sind erlaubt.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string profil = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!PfadErlaubt(full, Lokal, desktop, profil))
            { fehler = @"Testordner liegt nicht unter D:\Projekte\AlreZo_Test, nicht im Desktop-Projektordner und nicht unter LocalAppData\DalveVik-Test."; return false; }
            string prod = Path.Combine(Lokal, "Programs", "DalveVik Skins");
            string daten = Path.Combine(Lokal, "DalveVik");
            // Even inside an allowed root, the production program and data folders are refused.
            if (LiegtDarunter(full, prod) || LiegtDarunter(full, daten))
            { fehler = "Produktionsordner sind gesperrt."; return false; }
            try { Directory.CreateDirectory(full); }
            catch (Exception ex) { fehler = ex.Message; return false; }
            // Set only after the folder exists, so every earlier return leaves the process in
            // production mode.
            testWurzel = full;
            return true;
        }

        static string T(string name, string produktion)
        {
            // Test mode yields root\name; otherwise the production path passed in.
            return testWurzel != null ? Path.Combine(testWurzel, name) : produktion;
        }

        public static string ProgrammOrdner { get { return T("programm", Path.Combine(Lokal, "Programs", "DalveVik Skins")); } }
        public static string AppPfad { get { return Path.Combine(ProgrammOrdner, Marke.AppExe); } }
        public static string UninstallerPfad { get { return Path.Combine(ProgrammOrdner, Marke.Uninstaller); } }
        public static string Designs { get { return T("designs", Path.Combine(Lokal, "DalveVik", "Designs")); } }
        public static string Ledger { get { return Path.Combine(Designs, "original.json"); } }
        public static string Sicherung { get { return Path.Combine(Designs, "sicherung"); } }
        public static string SkinsDaten { get { return T("daten", Path.Combine(Lokal, "DalveVik", "Skins")); } }
        public static string Zustand { get { return Path.Combine(SkinsDaten, "zustand.json"); } }
        public static string KatalogCache { get { return Path.Combine(SkinsDaten, "katalog"); } }
        public static string VideoMarker { get { return Path.Combine(SkinsDaten, "video_marker.json"); } }
        public static string JournalAnlaufDatei { get { return Path.Combine(SkinsDaten, "journal_anlauf.json"); } }
        public static string Zwischen { get { return Path.Combine(SkinsDaten, "laden"); } }
        public static string Startmenue
        {
            get
            {
                // In a test run this and DesktopLink resolve to placeholder names inside the root,
                // so shortcut paths stay under it.
                return T("kein-startmenue", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DalveVik"));
            }
        }
        public static string StartmenueLink { get { return Path.Combine(Startmenue, Marke.Programm + ".lnk"); } }
        public static string DesktopLink
        {
            get
            {
                return testWurzel != null
                    ? Path.Combine(testWurzel, "kein-desktop.lnk")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Marke.Programm + ".lnk");
            }
        }

        public static string MaschineDesigns
        {
            get
            {
                return T("nicht-maschine", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "DalveVik", "Designs"));
            }
        }
        public static string MaschineLedger
        {
            get
            {
                // Same redirection as T, but with a file below the "nicht-maschine" folder.
                return testWurzel != null
                    ? Path.Combine(testWurzel, "nicht-maschine", "laufwerke_original.json")
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DalveVik", "Designs", "laufwerke_original.json");
            }
        }

        // Filter auf den Hintergrundpfad: nur der DalveVik-Ordner zaehlt.
        public static bool IstDalveVik(string v)
        {
            return GehoertZu(v, "");
        }

        // Ordner unter Pfade.Designs (und, für die Laufwerkssymbole, unter Pfade.MaschineDesigns)
        public static string Kennzeichen { get { return Designs + Path.DirectorySeparatorChar; } }
        public static bool GehoertZu(string v, string skinId)
        {
            // This is a substring test, not a prefix test. An empty skinId matches anything below
            // Designs or MaschineDesigns. "abc" requires a "\Designs\abc\" segment, and a null v
            // is false.
            string rest = skinId.Length > 0 ? skinId + Path.DirectorySeparatorChar : "";
            return v != null && (v.IndexOf(Kennzeichen + rest, StringComparison.OrdinalIgnoreCase) >= 0
                || v.IndexOf(MaschineDesigns + Path.DirectorySeparatorChar + rest, StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
