/*
 * Swaps the Windows icons for desktop items, chosen folders and drives by pointing registry values
 * and desktop.ini entries at an icon Dll. Before each first change, it records the prior state in
 * a ledger so the change can be undone. Every ledger entry lists the users (package ids) holding
 * it: Apply* add a user, and Restore* remove one. Restore* put back the original only while the
 * current value still belongs to that user, and entries left with no users go on to
 * DeleteCreatedKeys. Anwenden undoes earlier packages, then applies desktop and folder icons,
 * saving the ledger between steps. Drive icons live under HKLM and are set by an elevated second
 * run that has its own machine ledger.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace DalveVik.Skins
{
    /// <summary>
    /// Symbol-Skins: tauscht die Windows-Symbole für Desktop, Ordner und Laufwerke.
    /// Diese Klasse legt eine Dll ab, trägt Registrierungswerte ein und schreibt desktop.ini in
    /// gewählte Ordner. Jedes Original steht im Ledger und wird wieder zurückgenommen.
    /// </summary>
    public static class IconSkin
    {
        // Desktopsymbole: CLSID unter HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID
        const string ExplorerClsid = @"Software\Microsoft\Windows\CurrentVersion\Explorer\CLSID\";
        // Laufwerkssymbole: maschinenweit unter DriveIcons.
        const string DriveIcons = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\DriveIcons\";

        /// <summary>Pfad eines vorgeschlagenen Ordners über seine Known-Folder-Guid.</summary>
        public static string SuggestedPath(string[] s)
        {
            // s is a row of SuggestedFolders; column 2 holds the Known-Folder Guid without braces,
            // which the Guid constructor accepts.
            return Native.KnownFolder(new Guid(s[2]));
        }

        /// Registrierung. Die 32-Bit-Steuerung liest und schreibt im 64-Bit-Reich.
        internal static RegistryKey Base(string hive)
        {
            // On a 64-bit system the view is forced to Registry64, so a 32-bit process does not
            // land in the redirected 32-bit branch. Any hive name other than "HKLM" opens
            // HKEY_CURRENT_USER.
            return RegistryKey.OpenBaseKey(
                hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
        }

        /// <summary>Setzt einen Registrierungswert und legt zuerst die Vorkenntnis in den Ledger.</summary>
        internal static string ApplyReg(LedgerFile ledger, string user, string hive, string subKey,
            string valueName, string value)
        {
            // The key joins hive, subkey and value name, so each registry value gets exactly one
            // ledger entry, e.g. "reg:HKCU\Software\...\DefaultIcon|full". The empty value name
            // stands for the default value.
            string key = "reg:" + hive + "\\" + subKey + "|" + valueName;
            Original o = ledger.Find(key);
            using (RegistryKey root = Base(hive))
            {
                // The original is captured only on the first touch; later calls for the same key
                // just add the user, so the recorded prior state is never overwritten by our own
                // value.
                if (o == null)
                {
                    o = new Original { Key = key, Kind = "reg", Hive = hive, SubKey = subKey, ValueName = valueName };
                    // Vorkenntnis: welche Schlüsselteile es noch nicht gibt, die legen wir an und wieder weg.
                    string[] parts = subKey.Split('\\');
                    // Checks every prefix of the path: for "A\B\C" it tests "A", "A\B" and
                    // "A\B\C". Each missing one goes into CreatedKeys so DeleteCreatedKeys can
                    // remove it later.
                    for (int i = 1; i <= parts.Length; i++)
                    {
                        string p = string.Join("\\", parts.Take(i));
                        using (RegistryKey h = root.OpenSubKey(p))
                            if (h == null) o.CreatedKeys.Add(p);
                    }
                    using (RegistryKey h = root.OpenSubKey(subKey))
                    {
                        // DoNotExpandEnvironmentNames keeps %VARIABLES% as written, so the stored
                        // original can be written back unchanged.
                        object existing = h?.GetValue(valueName, null,
                            RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // A value that Pfade.IstDalveVik recognises is not taken as an original,
                        // so a leftover from an earlier run is never restored as the prior state.
                        // ValueExisted then stays false, and undoing deletes the value.
                        if (existing != null && !Pfade.IstDalveVik(existing.ToString()))
                        {
                            o.ValueExisted = true;
                            o.Value = existing.ToString();
                            o.ValueKind = h.GetValueKind(valueName).ToString();
                        }
                    }
                    ledger.Entries.Add(o);
                }
                // Users works as a reference list: several packages may hold one entry, and it is
                // released only when the last one is removed.
                if (!o.Users.Contains(user)) o.Users.Add(user);
                // CreateSubKey creates any missing part of the path. The value is always written
                // as ExpandString.
                using (RegistryKey h = root.CreateSubKey(subKey))
                    h.SetValue(valueName, value, RegistryValueKind.ExpandString);
            }
            Log.Schreiben($"gesetzt {key} = {value}");
            return key;
        }

        /// <summary>Nimmt einen Registrierungswert zurück – und nur, wenn er noch von uns ist.</summary>
        internal static void RestoreReg(LedgerFile ledger, Original o, string user, List<Original> finished)
        {
            using (RegistryKey root = Base(o.Hive))
            using (RegistryKey h = root.OpenSubKey(o.SubKey, true))
            {
                string cur = h?.GetValue(o.ValueName, null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames)?.ToString();
                // Only a value that still belongs to this user is put back or deleted. If
                // something else has changed it since, it is left alone and just logged.
                if (Pfade.GehoertZu(cur, user))
                {
                    if (o.ValueExisted)
                    {
                        // The stored kind is reused only if it parses to String or ExpandString.
                        // Anything else, such as "DWord" or an empty string, falls back to
                        // ExpandString, because the original is kept as text.
                        RegistryValueKind kind =
                            !Enum.TryParse(o.ValueKind, out RegistryValueKind k) ||
                            (k != RegistryValueKind.String && k != RegistryValueKind.ExpandString)
                            ? RegistryValueKind.ExpandString : k;
                        h.SetValue(o.ValueName, o.Value, kind);
                    }
                    else h.DeleteValue(o.ValueName, false);
                    Log.Schreiben($"zurueckgesetzt {o.Key}");
                }
                else Log.Schreiben($"nicht angefasst (inzwischen anders) {o.Key} = {cur}");
            }
            // The user is released even when the value was left untouched; the entry ends only
            // when no user remains.
            o.Users.Remove(user);
            if (o.Users.Count == 0) { ledger.Entries.Remove(o); finished.Add(o); }
        }

        /// <summary>Schlüssel, die wir selber angelegt haben, räumen wir leer wieder weg.</summary>
        internal static void DeleteCreatedKeys(IEnumerable<Original> finished)
        {
            // Keys are handled per hive, because each hive has its own root.
            foreach (IGrouping<string, Original> hiveGroup in
                finished.Where(o => o.Kind == "reg").GroupBy(o => o.Hive))
            {
                // Case-insensitive Distinct matches the registry's own key comparison. Sorting by
                // backslash count deletes children first: "A\B\C" (two) comes before "A\B" (one),
                // so the parent can be empty when its turn comes.
                List<string> keys = hiveGroup.SelectMany(o => o.CreatedKeys)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(k => k.Count(c => c == '\\')).ToList();
                using (RegistryKey root = Base(hiveGroup.Key))
                    foreach (string p in keys)
                        try
                        {
                            // Keys that are already gone, or that now hold subkeys or values of
                            // any owner, are skipped. Only keys that are empty at this moment are
                            // deleted.
                            using (RegistryKey h = root.OpenSubKey(p))
                                if (h == null || h.SubKeyCount > 0 || h.ValueCount > 0) continue;
                            root.DeleteSubKey(p, false);
                            Log.Schreiben($"leeren Schluessel entfernt {hiveGroup.Key}\\{p}");
                        }
                        catch (Exception e) { Log.Schreiben($"Schluessel bleibt {p}: {e.Message}"); }
            }
        }

        /// <summary>
        /// Ein Motiv auf einen Ordner legen: desktop.ini und das bisherige Symbol sichern, dann den
        /// Verweis auf die Dll schreiben.
        /// </summary>
        static string ApplyFolder(LedgerFile ledger, IconPaket ip, string folder, Motiv m, Ergebnis r)
        {
            // Normalises the path so the ledger key is the same for "C:\Daten\" and "C:\Daten".
            // After trimming, a drive root such as "C:\" becomes "C:", two characters long, and is
            // refused by the next check.
            folder = Path.GetFullPath(folder).TrimEnd('\\');
            if (folder.Length <= 3)
            {
                r.Hinweise.Add("Ganze Laufwerke werden über die Option Laufwerke geändert: " + folder);
                // null tells the caller that nothing was changed and no ledger entry exists for
                // this folder.
                return null;
            }
            // One entry per full folder path. A second package on the same folder only adds its id
            // to Users, so the backup taken for the first package stays in place.
            string key = "dir:" + folder;
            Original o = ledger.Find(key);
            if (o == null)
            {
                o = new Original { Key = key, Kind = "dir", Folder = folder };
                string ini = Path.Combine(folder, "desktop.ini");
                o.IniExisted = File.Exists(ini);
                if (o.IniExisted)
                {
                    Directory.CreateDirectory(Pfade.Sicherung);
                    // A random name keeps the backups of different folders from colliding. The
                    // attributes of desktop.ini are stored separately, and the copy is made Normal
                    // so it can later be read and deleted without trouble.
                    o.IniBackup = Path.Combine(Pfade.Sicherung, Guid.NewGuid().ToString("N") + ".ini");
                    File.Copy(ini, o.IniBackup, true);
                    o.IniAttributes = (int)File.GetAttributes(ini);
                    File.SetAttributes(o.IniBackup, FileAttributes.Normal);
                }
                // As with registry values, an icon that Pfade.IstDalveVik recognises does not
                // count as an original.
                if (Native.ReadFolderIcon(folder, out string icon, out int index) && !Pfade.IstDalveVik(icon))
                {
                    o.HadIcon = true;
                    o.IconFile = icon;
                    o.IconIndex = index;
                }
                // The folder's attributes are stored so RestoreFolder can later bring back its
                // ReadOnly and System bits.
                o.FolderAttributes = (int)File.GetAttributes(folder);
                ledger.Entries.Add(o);
            }
            if (!o.Users.Contains(ip.Id)) o.Users.Add(ip.Id);
            // A non-zero result from the native write is reported as a hint, but the ledger entry
            // and the user stay. The key is returned either way, so a later undo still finds the
            // folder.
            int err = Native.WriteFolderIcon(folder, ip.DllPfad, m.Index);
            if (err != 0)
            {
                r.Hinweise.Add("Ordner konnte nicht geändert werden: " + folder);
                Log.Schreiben($"Ordner Fehler 0x{err:X8} {folder}");
            }
            else Log.Schreiben($"Ordner gesetzt {folder} -> {m.Id}");
            Native.NotifyDir(folder);
            return key;
        }

        /// <summary>Nimmt einen Ordner wieder aus dem Skin – sauber, oder gar nicht.</summary>
        static void RestoreFolder(LedgerFile ledger, Original o, string user, List<Original> finished, Ergebnis r)
        {
            try
            {
                // A folder that no longer exists is skipped, but the user is still released below.
                if (Directory.Exists(o.Folder))
                {
                    Native.ReadFolderIcon(o.Folder, out string cur, out _);
                    // As with registry values, the folder is restored only while its current icon
                    // still belongs to this user.
                    if (Pfade.GehoertZu(cur, user))
                    {
                        string ini = Path.Combine(o.Folder, "desktop.ini");
                        // The restore tries three routes in turn: copy back the saved desktop.ini,
                        // otherwise rewrite the earlier icon, otherwise remove our icon keys.
                        if (o.IniExisted && o.IniBackup != null && File.Exists(o.IniBackup))
                        {
                            // The existing desktop.ini is usually Hidden and System, so it is set
                            // to Normal first for the copy to overwrite it.
                            if (File.Exists(ini)) File.SetAttributes(ini, FileAttributes.Normal);
                            File.Copy(o.IniBackup, ini, true);
                            // Stored attributes of 0 mean none were recorded. The file then gets
                            // System and Hidden, the usual flags for a desktop.ini.
                            File.SetAttributes(ini, o.IniAttributes != 0
                                ? (FileAttributes)o.IniAttributes
                                : FileAttributes.System | FileAttributes.Hidden);
                        }
                        else if (o.HadIcon)
                            // Keine Sicherung der desktop.ini: das frühere Symbol wieder eintragen.
                            Native.WriteFolderIcon(o.Folder, o.IconFile, o.IconIndex);
                        else
                        {
                            // Passing null as the value to WritePrivateProfileString deletes that
                            // key from the [.ShellClassInfo] section.
                            foreach (string k in new[] { "IconResource", "IconFile", "IconIndex" })
                                Native.WritePrivateProfileString(".ShellClassInfo", k, null, ini);
                            // The file is deleted only if it did not exist before and holds
                            // nothing but headers, comments or blank lines after the keys are
                            // removed.
                            if (!o.IniExisted && File.Exists(ini) && IniIsEmpty(ini))
                            {
                                File.SetAttributes(ini, FileAttributes.Normal);
                                File.Delete(ini);
                            }
                        }
                        // Schreibschutz- und System-Attribut des Ordners wie vorher.
                        FileAttributes cur2 = File.GetAttributes(o.Folder);
                        // Only the ReadOnly and System bits come from the saved state; every other
                        // bit stays as it is now. Example: now Directory|ReadOnly, saved
                        // Directory, so want is Directory and ReadOnly is cleared.
                        FileAttributes want =
                            (cur2 & ~(FileAttributes.ReadOnly | FileAttributes.System)) |
                            ((FileAttributes)o.FolderAttributes &
                             (FileAttributes.ReadOnly | FileAttributes.System));
                        if (want != cur2) File.SetAttributes(o.Folder, want);
                        Native.NotifyDir(o.Folder);
                        Log.Schreiben($"Ordner zurueckgesetzt {o.Folder}");
                    }
                    else Log.Schreiben($"Ordner nicht angefasst (inzwischen anders) {o.Folder}");
                }
            }
            catch (Exception e)
            {
                // Any failure is turned into a hint, so the remaining entries in the undo loop
                // still get processed.
                r.Hinweise.Add("Ordner konnte nicht zurückgesetzt werden: " + o.Folder);
                Log.Schreiben($"Ordner Rueckweg Fehler {o.Folder}: {e}");
            }
            // The user is released even after an error or a skipped folder. Once no user is left,
            // the backup file is deleted as well, and any error from that is ignored.
            o.Users.Remove(user);
            if (o.Users.Count == 0)
            {
                ledger.Entries.Remove(o);
                finished.Add(o);
                if (o.IniBackup != null)
                    try { File.Delete(o.IniBackup); } catch { }
            }
        }

        /// <summary>Nur noch Abschnittsköpfe, Kommentare oder Leerzeilen – dann ist die Datei leer.</summary>
        static bool IniIsEmpty(string ini)
        {
            // Returns true for a file with no lines at all, as well as for one that has only a
            // section header such as "[.ShellClassInfo]".
            foreach (string line in File.ReadAllLines(ini))
            {
                string t = line.Trim().TrimStart('\uFEFF');   // Windows schreibt eine BOM davor
                if (t.Length == 0 || t.StartsWith("[") || t.StartsWith(";")) continue;
                return false;
            }
            return true;
        }

        /// Die Desktopsymbole: CLSID, Wertname unter DefaultIcon, Motiv.
        public static readonly string[][] DesktopIcons = {
            new[] { "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "", "this_pc" },
            new[] { "{645FF040-5081-101B-9F08-00AA002F954E}", "", "recycle_bin_empty" },
            new[] { "{645FF040-5081-101B-9F08-00AA002F954E}", "empty", "recycle_bin_empty" },
            new[] { "{645FF040-5081-101B-9F08-00AA002F954E}", "full", "recycle_bin_full" },
            new[] { "{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}", "", "folder_network" },
            new[] { "{59031a47-3f72-44a7-89c5-5595fe6b30ee}", "", "folder_user" },
        };

        /// Vorschläge für die Ordnerauswahl: Kennung, Anzeigename, Known-Folder-Guid, Motiv.
        public static readonly string[][] SuggestedFolders = {
            new[] { "documents", "Dokumente", "FDD39AD0-238F-46AF-ADB4-6C85480369C7", "folder_documents" },
            new[] { "pictures", "Bilder", "33E28130-4E1E-4676-835A-98395C3BC3BB", "folder_pictures" },
            new[] { "music", "Musik", "4BD8D571-6D19-48D3-BE97-422220080E43", "folder_music" },
            new[] { "videos", "Videos", "18989B1D-99B5-455B-841C-AB7C74E4DDFC", "folder_videos" },
            new[] { "downloads", "Downloads", "374DE290-123F-4565-9164-39C4925E467B", "folder_downloads" },
            new[] { "desktop", "Desktop", "B4BFCC3A-DB2C-424C-B029-7FE99A87C641", "folder_desktop" },
        };

        /// <summary>Wendet die Auswahl an – Originale zuerst, jede Gabe für sich vor dem nächsten Schritt.</summary>
        public static Ergebnis Anwenden(IconPaket ip, IconOptionen opt, Action<int, string> progress)
        {
            // All changes go through the user ledger at Pfade.Ledger, which is saved after each
            // stage so the file on disk matches what has been changed so far.
            var r = new Ergebnis();
            LedgerFile ledger = LedgerFile.Load(Pfade.Ledger);
            // Erst alles zurücknehmen, was andere Pakete und dieses Paket bisher eingetragen haben.
            progress(10, "Vorbereiten");
            // The id list is copied first, because Zuruecknehmen removes entries while the loop
            // runs. Ids that fail Katalog.IdOk are skipped here and keep their entries.
            foreach (string u in ledger.Entries.SelectMany(e => e.Users).Distinct().ToList())
                if (u != ip.Id && Katalog.IdOk(u)) Zuruecknehmen(ledger, u, r);
            // The package's own earlier changes are also undone, so applying the same package
            // again starts from the originals.
            Zuruecknehmen(ledger, ip.Id, r);
            ledger.Save(Pfade.Ledger);

            if (opt.Desktop)
            {
                progress(35, "Desktopsymbole");
                // Each value is "DllPath,Index". For example, a Dll at X.dll whose this_pc motif
                // has index 3 gets "X.dll,3".
                foreach (string[] di in DesktopIcons)
                    ApplyReg(ledger, ip.Id, "HKCU",
                        ExplorerClsid + di[0] + "\\DefaultIcon", di[1],
                        ip.DllPfad + "," + ip.Stamm(di[2]).Index);
                ledger.Save(Pfade.Ledger);
                r.Erledigt.Add("Desktopsymbole: Dieser PC, Papierkorb, Netzwerk, Benutzerordner");
            }
            int n = 0;
            foreach (FolderChoice f in opt.Ordner)
            {
                // Folder progress runs from 50 towards 80. With three folders it reports 50, 60
                // and 70. Math.Max keeps the divisor at least 1.
                progress(50 + (30 * n++) / Math.Max(1, opt.Ordner.Count), "Ordner: " + Path.GetFileName(f.Path));
                // A missing folder is only reported as a hint, and the other folders still go
                // ahead.
                if (!Directory.Exists(f.Path)) { r.Hinweise.Add("Ordner nicht gefunden: " + f.Path); continue; }
                // Motif names can carry a "dalvevik_" prefix, which ip.Stamm does not expect, so
                // it is stripped first.
                try { ApplyFolder(ledger, ip, f.Path, ip.Stamm(f.Motif.Replace("dalvevik_", "")), r); }
                catch (Exception e) { r.Hinweise.Add("Ordner konnte nicht geändert werden: " + f.Path);
                    Log.Schreiben("Ordner Fehler " + e); }
                ledger.Save(Pfade.Ledger);
            }
            if (opt.Ordner.Count > 0)
                r.Erledigt.Add(opt.Ordner.Count == 1 ? "1 Ordner" : $"{opt.Ordner.Count} Ordner");
            progress(90, "Explorer auffrischen");
            ExplorerAuffrischen();
            return r;
        }

        /// Nimmt alles zurück, was für diesen Nutzer im Ledger steht.
        public static void Zuruecknehmen(LedgerFile ledger, string user, Ergebnis r)
        {
            var finished = new List<Original>();
            // ToList takes a snapshot, because RestoreReg and RestoreFolder remove finished
            // entries from ledger.Entries. Entries of any other kind are ignored.
            foreach (Original o in ledger.Entries.Where(e => e.Users.Contains(user)).ToList())
            {
                if (o.Kind == "reg") RestoreReg(ledger, o, user, finished);
                else if (o.Kind == "dir") RestoreFolder(ledger, o, user, finished, r);
            }
            // Empty keys are removed only after every value has been restored, so a key shared by
            // several entries is never deleted too early.
            DeleteCreatedKeys(finished);
        }

        public static void ExplorerAuffrischen()
        {
            // After the shell notification, ie4uinit with -show rebuilds the icon display. The
            // wait is capped at 10 seconds, and any failure is only logged.
            Native.NotifyAssoc();
            try
            {
                string ie4u = Path.Combine(Environment.SystemDirectory, "ie4uinit.exe");
                if (File.Exists(ie4u))
                    Process.Start(new ProcessStartInfo(ie4u, "-show")
                    { UseShellExecute = false, CreateNoWindow = true })?.WaitForExit(10000);
            }
            catch (Exception e) { Log.Schreiben("ie4uinit: " + e.Message); }
        }

        // ----------------------------------------------------------- Laufwerke (Admin)

        /// <summary>Zuordnung Laufwerksbuchstabe=Symbolindex, z. B. C=3,D=5, für den erhöhten Schritt.</summary>
        public static string DriveMap(IconPaket ip)
        {
            // The first letter of the system directory's root, e.g. "C" for C:\Windows\System32.
            // It picks the drive_c motif.
            string sysDrive = Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 1).ToUpperInvariant();
            var parts = new List<string>();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                string letter = di.Name.Substring(0, 1).ToUpperInvariant();
                string slot = null;
                // Drive types not listed here, such as RAM disks or unknown types, get no entry.
                // Example: system drive C fixed, E removable gives "C=<drive_c index>,E=<usb_drive
                // index>".
                switch (di.DriveType)
                {
                    case DriveType.Fixed: slot = letter == sysDrive ? "drive_c" : "drive"; break;
                    case DriveType.Removable: slot = "usb_drive"; break;
                    case DriveType.CDRom: slot = "dvd"; break;
                    case DriveType.Network: slot = "network_drive"; break;
                }
                if (slot != null) parts.Add(letter + "=" + ip.Stamm(slot).Index);
            }
            return string.Join(",", parts);
        }

        /// <summary>Startet die Steuerung erhöht für Laufwerkssymbole. 0 gut, -1 abgelehnt.</summary>
        public static int Erhoeht(string args)
        {
            // The program starts itself again with the verb "runas", which brings up the elevation
            // prompt, and waits for the child to finish. The child's exit code is returned.
            string exe = System.Reflection.Assembly.GetEntryAssembly().Location;
            try
            {
                Process p = Process.Start(new ProcessStartInfo(exe, args)
                { Verb = "runas", UseShellExecute = true });
                p.WaitForExit();
                Log.Schreiben("Adminschritt Ende " + p.ExitCode);
                return p.ExitCode;
            }
            catch (Win32Exception e)
            {
                // Error code 1223 is the declined prompt, as the log line says, and gives -1.
                // Every other start failure is re-thrown.
                if (e.NativeErrorCode != 1223) throw;
                Log.Schreiben("Adminabfrage abgelehnt");
                return -1;
            }
        }

        /// <summary>Wo der Arbeitsordner dieser Fassung liegt.</summary>
        public static string MaschinenOrdner(string id, string version)
        {
            return Path.Combine(Pfade.MaschineDesigns, id, version);
        }

        /// <summary>Von dieser Maschine ist etwas eingerichtet – auch für andere Windows-Anmeldungen.</summary>
        public static bool MaschineBenutzt()
        {
            // Either machine ledger entries or an existing design folder counts as use.
            return LedgerFile.Load(Pfade.MaschineLedger).Entries.Count > 0
                || Directory.Exists(Pfade.MaschineDesigns);
        }

        /// <summary>Erhöhter Weg: bisherige Laufwerkssymbole räumen, diese Fassung unter den allgemeinen Schlüssel.</summary>
        public static int ErhoehtSetzen(string id, string version, string dllQuelle, string map)
        {
            // The input is refused with 4 unless the id passes Katalog.IdOk and the source is an
            // existing .dll that Pfade.IstDalveVik recognises.
            if (!Katalog.IdOk(id) || !Pfade.IstDalveVik(dllQuelle)
                || !dllQuelle.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || !File.Exists(dllQuelle))
                return 4;
            LedgerFile ledger = LedgerFile.Load(Pfade.MaschineLedger);
            var finished = new List<Original>();
            // Here every user in the machine ledger is undone, with no Katalog.IdOk filter. That
            // leaves only the new version's drive icons.
            foreach (string u in ledger.Entries.SelectMany(e => e.Users).Distinct().ToList())
                foreach (Original o in ledger.Entries.Where(e => e.Users.Contains(u)).ToList())
                    RestoreReg(ledger, o, u, finished);
            DeleteCreatedKeys(finished);

            // The new version's folder is kept, and all other version folders are deleted before
            // the copy.
            AndereMaschinenOrdnerLoeschen(id, version);

            string ordner = MaschinenOrdner(id, version);
            Directory.CreateDirectory(ordner);
            // The registry values point at this copy in the machine folder, not at the source Dll.
            string kopie = Path.Combine(ordner, Path.GetFileName(dllQuelle));
            File.Copy(dllQuelle, kopie, true);
            // The map has the DriveMap form, e.g. "C=3,D=5". Parts that are not one letter, '='
            // and an integer, such as "CD=3" or "C=x", are skipped without a message. A lowercase
            // letter is upper-cased.
            foreach (string part in map.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = part.Split('=');
                if (kv.Length == 2 && kv[0].Length == 1 && char.IsLetter(kv[0][0]) && int.TryParse(kv[1], out int idx))
                    ApplyReg(ledger, id, "HKLM", DriveIcons + kv[0].ToUpperInvariant() + @"\DefaultIcon", "",
                        kopie + "," + idx);
            }
            // The machine ledger keeps the HKLM originals apart from the per-user ledger.
            ledger.Save(Pfade.MaschineLedger);
            Native.NotifyAssoc();
            return 0;
        }

        /// <summary>Erhöhter Weg: alle Laufwerkssymbole zurück, die abgelegten Dlls werden gelöscht.</summary>
        public static int ErhoehtEntfernen()
        {
            LedgerFile ledger = LedgerFile.Load(Pfade.MaschineLedger);
            var finished = new List<Original>();
            // As in ErhoehtSetzen, all users of the machine ledger are undone.
            foreach (string u in ledger.Entries.SelectMany(e => e.Users).Distinct().ToList())
                foreach (Original o in ledger.Entries.Where(e => e.Users.Contains(u)).ToList())
                    RestoreReg(ledger, o, u, finished);
            DeleteCreatedKeys(finished);
            ledger.Save(Pfade.MaschineLedger);
            Native.NotifyAssoc();

            // If the folder cannot be deleted completely, each remaining file is tried one by one.
            // A file that is still locked is queued with MoveFileEx and a null target, which
            // deletes it at the next restart.
            if (!Ordner.Loeschen(Pfade.MaschineDesigns))
                // Gesperrte Dateien werden beim nächsten Neustart gelöscht.
                foreach (string rest in Directory.GetFiles(Pfade.MaschineDesigns, "*", SearchOption.AllDirectories))
                    try { File.Delete(rest); }
                    catch { Native.MoveFileEx(rest, null, Native.MOVEFILE_DELAY_UNTIL_REBOOT); }
            Ordner.LeereEltern(Pfade.MaschineDesigns, 1);
            Ordner.LeereEltern(Pfade.MaschineLedger, 2);
            return 0;
        }

        /// <summary>Alle Versionsordner außer dem eigenen löschen.</summary>
        static void AndereMaschinenOrdnerLoeschen(string id, string version)
        {
            if (!Directory.Exists(Pfade.MaschineDesigns)) return;
            // The layout is MaschineDesigns\id\version. Only the exact pair of id and version is
            // kept, so other versions of the same id go too.
            foreach (string idDir in Directory.GetDirectories(Pfade.MaschineDesigns))
                foreach (string versionDir in Directory.GetDirectories(idDir))
                {
                    if (Path.GetFileName(idDir) == id && Path.GetFileName(versionDir) == version) continue;
                    Ordner.Loeschen(versionDir);
                }
        }

        /// <summary>Hilfsaufruf für den erhöhten Schritt; null, wenn die Argumente keiner sind.</summary>
        public static int? HilfsAufruf(string[] a)
        {
            // At least five arguments are needed for setting; anything after the fifth is ignored.
            // null means neither switch matched.
            if (a.Length >= 5 && a[0] == "--laufwerke-setzen")
                return ErhoehtSetzen(a[1], a[2], a[3], a[4]);
            if (a.Length >= 1 && a[0] == "--laufwerke-entfernen")
                return ErhoehtEntfernen();
            return null;
        }
    }
}
