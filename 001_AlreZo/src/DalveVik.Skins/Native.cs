/*
 * Declares Windows API calls from shell32, kernel32, user32 and dwmapi and wraps a few of them.
 * Reading a folder icon tries SHGetSetFolderCustomSettings first and falls back to parsing the
 * folder's desktop.ini with GetPrivateProfileString. Writing a folder icon goes through the shell
 * call only. Other wrappers fetch known folder paths, send shell change notifications, and read or
 * set the desktop wallpaper through SystemParametersInfo. Every wrapper that allocates unmanaged
 * memory frees it in a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DalveVik.Skins
{
    /// <summary>
    /// Windows-API-Schicht: Ordnersymbole, Shell-Benachrichtigungen, bekannte Ordner,
    /// Fensterhilfen und Desktop-Hintergrund.
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// Sequential layout mirrors the native struct; dwSize is filled from Marshal.SizeOf, so
        /// the field order and types must match the native definition.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFOLDERCUSTOMSETTINGS
        {
            public uint dwSize; public uint dwMask;
            public IntPtr pvid;
            public IntPtr pszWebViewTemplate; public uint cchWebViewTemplate;
            public IntPtr pszWebViewTemplateVersion; public IntPtr pszInfoTip; public uint cchInfoTip;
            public IntPtr pclsid; public uint dwFlags;
            public IntPtr pszIconFile; public uint cchIconFile; public int iIconIndex;
            public IntPtr pszLogo; public uint cchLogo;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHGetSetFolderCustomSettings(ref SHFOLDERCUSTOMSETTINGS pfcs, string pszPath, uint dwReadWrite);

        /// <summary>
        /// FCSM_ICONFILE selects only the icon fields; FCS_READ and FCS_FORCEWRITE choose the
        /// direction of SHGetSetFolderCustomSettings.
        /// </summary>
        public const uint FCSM_ICONFILE = 0x00000010; public const uint FCS_READ = 1; public const uint FCS_FORCEWRITE = 2;
        public const int SHCNE_ASSOCCHANGED = 0x08000000, SHCNE_UPDATEDIR = 0x00001000, SHCNE_UPDATEITEM = 0x00002000;
        public const uint SHCNF_IDLIST = 0x0000, SHCNF_PATHW = 0x0005, SHCNF_FLUSH = 0x1000;
        public const int MOVEFILE_DELAY_UNTIL_REBOOT = 0x4;

        [DllImport("shell32.dll")] public static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
        [DllImport("shell32.dll")] public static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>Bekanntes Benutzerverzeichnis über die offizielle Shell-API, inkl. lokalisiertem/verlegtem Desktop.</summary>
        public static string KnownFolder(Guid id)
        {
            IntPtr p;
            // A nonzero HRESULT means failure and yields null.
            if (SHGetKnownFolderPath(id, 0, IntPtr.Zero, out p) != 0) return null;
            // The shell allocates the path with the COM task allocator, so it is copied into a
            // managed string and then freed with FreeCoTaskMem.
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.FreeCoTaskMem(p); }
        }

        /// <summary>
        /// Announces a global association change; SHCNF_FLUSH makes the call wait until the
        /// notification is processed.
        /// </summary>
        public static void NotifyAssoc() { SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero); }

        public static void NotifyDir(string path)
        {
            // SHCNF_PATHW expects an unmanaged UTF-16 path, so the string is copied to the HGlobal
            // heap and freed after both notifications.
            IntPtr p = Marshal.StringToHGlobalUni(path);
            // The folder item itself is refreshed first, then its contents.
            try { SHChangeNotify(SHCNE_UPDATEITEM, SHCNF_PATHW | SHCNF_FLUSH, p, IntPtr.Zero); SHChangeNotify(SHCNE_UPDATEDIR, SHCNF_PATHW | SHCNF_FLUSH, p, IntPtr.Zero); }
            finally { Marshal.FreeHGlobal(p); }
        }

        /// <summary>Liest eine bestehende Ordnersymbol-Zuordnung ohne eigene Änderung.</summary>
        public static bool ReadFolderIcon(string folder, out string file, out int index)
        {
            file = null; index = 0;
            SHFOLDERCUSTOMSETTINGS s = new SHFOLDERCUSTOMSETTINGS();
            s.dwSize = (uint)Marshal.SizeOf(typeof(SHFOLDERCUSTOMSETTINGS)); s.dwMask = FCSM_ICONFILE;
            // 2048 bytes hold 1024 UTF-16 characters, matching the character count given in
            // cchIconFile.
            s.pszIconFile = Marshal.AllocHGlobal(2048); s.cchIconFile = 1024;
            try
            {
                // A terminator at the start makes the buffer read as empty if the call succeeds
                // without writing a path.
                Marshal.WriteInt16(s.pszIconFile, 0);
                if (SHGetSetFolderCustomSettings(ref s, folder, FCS_READ) == 0)
                {
                    file = Marshal.PtrToStringUni(s.pszIconFile); index = s.iIconIndex;
                    // A successful call with an empty path falls through to the desktop.ini
                    // fallback.
                    if (!string.IsNullOrEmpty(file)) return true;
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(s.pszIconFile); }
            // Liefert die Shell-API nichts, direkt aus desktop.ini lesen.
            return ReadFolderIconIni(folder, out file, out index);
        }

        /// <summary>Liest IconResource bzw. IconFile/IconIndex aus der desktop.ini des Ordners.</summary>
        public static bool ReadFolderIconIni(string folder, out string file, out int index)
        {
            file = null; index = 0;
            string desktopIni = Path.Combine(folder, "desktop.ini");
            if (!File.Exists(desktopIni)) return false;
            StringBuilder sb = new StringBuilder(1024);
            // IconResource, in the form "path,index", is checked before the IconFile/IconIndex
            // pair.
            GetPrivateProfileString(".ShellClassInfo", "IconResource", "", sb, sb.Capacity, desktopIni);
            string value = sb.ToString().Trim();
            if (value.Length > 0)
            {
                // The last comma splits, so commas inside the path survive: "C:\a,b\x.dll,-3"
                // gives file "C:\a,b\x.dll" and index -3. If the tail is not an integer, the whole
                // value is the file with index 0.
                int comma = value.LastIndexOf(',');
                int parsed;
                if (comma > 0 && int.TryParse(value.Substring(comma + 1).Trim(), out parsed)) { file = value.Substring(0, comma).Trim(); index = parsed; }
                else file = value;
                return file.Length > 0;
            }
            sb.Clear();
            // Without IconResource, IconFile is required; if it is empty, file is reset to null
            // and false is returned.
            GetPrivateProfileString(".ShellClassInfo", "IconFile", "", sb, sb.Capacity, desktopIni);
            file = sb.ToString().Trim();
            if (file.Length == 0) { file = null; return false; }
            sb.Clear();
            GetPrivateProfileString(".ShellClassInfo", "IconIndex", "0", sb, sb.Capacity, desktopIni);
            // IconIndex defaults to "0", and an unparsable value leaves index at 0 because
            // TryParse sets it on failure.
            int.TryParse(sb.ToString().Trim(), out index);
            return true;
        }

        /// <summary>Setzt das Ordnersymbol über die Shell-API; Rückgabe ist deren HRESULT.</summary>
        public static int WriteFolderIcon(string folder, string file, int index)
        {
            SHFOLDERCUSTOMSETTINGS s = new SHFOLDERCUSTOMSETTINGS();
            s.dwSize = (uint)Marshal.SizeOf(typeof(SHFOLDERCUSTOMSETTINGS)); s.dwMask = FCSM_ICONFILE;
            // The path is passed as a null-terminated unmanaged string; the buffer is freed after
            // the call whatever it returns.
            s.pszIconFile = Marshal.StringToHGlobalUni(file); s.cchIconFile = 0; s.iIconIndex = index;
            try { return SHGetSetFolderCustomSettings(ref s, folder, FCS_FORCEWRITE); }
            finally { Marshal.FreeHGlobal(s.pszIconFile); }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool MoveFileEx(string existing, string newName, int flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder ret, int size, string file);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WritePrivateProfileString(string section, string key, string value, string file);

        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Message and hit-test values for a left-button press on the caption area, used with
        /// ReleaseCapture and SendMessage.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1, HTCAPTION = 0x2;

        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // Desktop-Hintergrund lesen und setzen.
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SystemParametersInfo(uint action, uint param, string vparam, uint winIni);
        /// <summary>
        /// A second entry point to the same W function, needed because the get direction writes
        /// into a StringBuilder and the set direction passes a string.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SystemParametersInfoW")]
        public static extern bool SystemParametersInfoGet(uint action, uint param, StringBuilder vparam, uint winIni);
        public const uint SPI_SETDESKWALLPAPER = 20, SPI_GETDESKWALLPAPER = 115;
        public const uint SPIF_UPDATEINIFILE = 0x1, SPIF_SENDCHANGE = 0x2;

        public static string HintergrundLesen()
        {
            StringBuilder sb = new StringBuilder(1024);
            // The builder's capacity is passed as the buffer length; a failed call yields null.
            if (!SystemParametersInfoGet(SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0)) return null;
            return sb.ToString();
        }
        /// <summary>
        /// A null path is passed as an empty string.
        /// </summary>
        public static bool HintergrundSetzen(string path)
        {
            // SPIF_UPDATEINIFILE|SPIF_SENDCHANGE: dauerhaft speichern und alle Fenster benachrichtigen.
            return SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path ?? "", SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
        }
    }
}
