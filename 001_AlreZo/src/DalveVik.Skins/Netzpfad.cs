/*
 * Decides whether a file path ends up on the network, so that such paths can be refused with a
 * message. Grund normalizes the path, then walks it one folder at a time from the drive root; at
 * each reparse point it reads the link target, joins the rest of the path onto it and starts over.
 * It stops when the path is UNC, lies on a drive taken as network, holds no more links, or the hop
 * limit runs out. Grund returns null or a reason key, which Text turns into a German message,
 * while EndPfad and EndPfadImNetz check an already opened handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace DalveVik.Skins
{
    public static class Netzpfad
    {
        /// <summary>IO_REPARSE_TAG_MOUNT_POINT.</summary>
        public const uint TagMountPoint = 0xA0000003;
        /// <summary>IO_REPARSE_TAG_SYMLINK.</summary>
        public const uint TagSymlink = 0xA000000C;
        /// <summary>
        /// Grund makes at most MaxSpruenge + 1 passes, each following one link; if the last pass
        /// still follows one, the result is zu-viele-verknuepfungen.
        /// </summary>
        public const int MaxSpruenge = 16;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle h, StringBuilder p, uint len, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributesW(string p);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFileW(string p, uint zugriff, uint teilen, IntPtr sa, uint art, uint flags, IntPtr vorlage);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr h, uint code, IntPtr ein, int einLen, byte[] aus, int ausLen, out int n, IntPtr ov);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        public static string Grund(string voll)
        {
            // Wires the walk to the Windows attribute, reparse-point and drive-type queries below.
            return Grund(voll, Attribute, ZielLesen, IstNetzLaufwerk);
        }

        /// <summary>
        /// The three callbacks carry all filesystem access, so the walk can be driven without a
        /// disk: attr returns a negative value on failure, ziel returns null for no link and an
        /// empty string for an unreadable one, and netzLaufwerk may be null to skip the drive
        /// check. Once any link has been followed, a network hit is reported as verknuepfung-netz
        /// instead of unc or netzlaufwerk.
        /// </summary>
        public static string Grund(string voll, Func<string, long> attr, Func<string, string> ziel, Func<string, bool> netzLaufwerk)
        {
            string p = Normal(voll);
            if (p == null)
                return "pfad-ungueltig";

            bool verlinkt = false;
            for (int sprung = 0; sprung <= MaxSpruenge; sprung++)
            {
                if (Befehlszeile.IstNetzpfad(p))
                    return verlinkt ? "verknuepfung-netz" : "unc";
                if (netzLaufwerk != null && netzLaufwerk(p))
                    return verlinkt ? "verknuepfung-netz" : "netzlaufwerk";

                string wurzel;
                string[] teile;
                if (!Zerlegen(p, out wurzel, out teile))
                    return "pfad-ungueltig";

                string dir = wurzel;
                string zielNeu = null;
                for (int i = 0; i < teile.Length; i++)
                {
                    // dir grows one component at a time from the root, e.g. C:\a, then C:\a\b, so
                    // the first link on the way is found before any deeper part is looked at.
                    dir = dir.EndsWith(@"\") ? dir + teile[i] : dir + @"\" + teile[i];
                    long a = attr(dir);
                    if (a < 0) return null;
                    // Folders without the reparse attribute cannot redirect, so only flagged ones
                    // are read.
                    if ((a & 0x400) == 0) continue; // FILE_ATTRIBUTE_REPARSE_POINT

                    string was = ziel(dir);
                    if (was == null) continue; // war kein Verweis
                    // An empty target means the link exists but could not be read, and the path is
                    // refused rather than taken as local.
                    if (was.Length == 0) return "verknuepfung-unlesbar";

                    // rest is the part after the link, e.g. for C:\a\b\c with C:\a a link it is
                    // b\c.
                    string rest = string.Join(@"\", teile, i + 1, teile.Length - i - 1);
                    // The second argument is the link's parent folder: for C:\a the last backslash
                    // sits at index 2, so the root C:\ is kept with its backslash; for C:\a\b it
                    // is C:\a.
                    string nach = ZielNormal(was, dir.Substring(0, dir.LastIndexOf('\\') <= 2 ? 3 : dir.LastIndexOf('\\')));
                    if (nach == null)
                        return "verknuepfung-unlesbar";
                    // Links to a volume name have no drive path to follow, so the walk goes on
                    // with the next component of the same path.
                    if (nach == "volume")
                        continue;
                    // Example: C:\a linking to \??\D:\x with rest b\c gives D:\x\b\c, which the
                    // next pass checks from its own root.
                    zielNeu = rest.Length == 0 ? nach : nach.TrimEnd('\\') + @"\" + rest;
                    break;
                }
                if (zielNeu == null)
                    return null; // kein Verweis mehr im Weg: die Datei liegt auf der Platte

                // The new path is normalized again so that .. parts in the target are folded
                // before the next pass.
                p = Normal(zielNeu);
                verlinkt = true;
                if (p == null)
                    return "verknuepfung-unlesbar";
            }
            return "zu-viele-verknuepfungen";
        }

        /// <summary>
        /// Returns a backslashed path, or null for empty or unresolvable input.
        /// </summary>
        private static string Normal(string voll)
        {
            if (string.IsNullOrWhiteSpace(voll)) return null;
            string p = voll.Trim().Trim('"').Replace('/', '\\');
            // \\?\ and \\.\ prefixes are dropped only before a drive letter, e.g. \\?\C:\x becomes
            // C:\x.
            if (p.StartsWith(@"\\?\") && p.Length > 6 && p[5] == ':') p = p.Substring(4);
            if (p.StartsWith(@"\\.\") && p.Length > 6 && p[5] == ':') p = p.Substring(4);
            if (Befehlszeile.IstNetzpfad(p)) return p;
            // Drive paths are folded by hand: c:/a/./b/../d becomes C:\a\d, and .. at the root is
            // dropped rather than going above it.
            if (p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && p[2] == '\\')
            {
                var teile = new List<string>();
                foreach (string t in p.Substring(3).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (t == ".") continue;
                    if (t == "..") { if (teile.Count > 0) teile.RemoveAt(teile.Count - 1); continue; }
                    teile.Add(t);
                }
                return char.ToUpperInvariant(p[0]) + @":\" + string.Join(@"\", teile);
            }
            // Anything else goes through Path.GetFullPath, whose exceptions give null.
            try { return System.IO.Path.GetFullPath(p); } catch { return null; }
        }

        private static bool Zerlegen(string p, out string wurzel, out string[] teile)
        {
            wurzel = null;
            teile = null;
            // Only the X:\ form is split; anything else makes Grund return pfad-ungueltig.
            if (p.Length < 3 || p[1] != ':' || p[2] != '\\') return false;
            wurzel = p.Substring(0, 3);
            teile = p.Substring(3).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            return true;
        }

        /// <summary>
        /// Turns a raw link target into a path Grund can walk, into the marker volume for
        /// volume-name targets, or into null when it cannot be placed.
        /// </summary>
        public static string ZielNormal(string z, string ordnerDerVerknuepfung)
        {
            if (string.IsNullOrEmpty(z)) return null;
            z = z.Replace('/', '\\');
            // \??\UNC\srv\share becomes \\srv\share: the eight-character prefix is replaced by two
            // backslashes.
            if (z.StartsWith(@"\??\UNC\", StringComparison.OrdinalIgnoreCase))
                return @"\\" + z.Substring(8);
            if (z.StartsWith(@"\??\Volume{", StringComparison.OrdinalIgnoreCase)
                || z.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase))
                return "volume";
            if (z.StartsWith(@"\??\") || z.StartsWith(@"\\?\")) z = z.Substring(4);
            if (z.StartsWith(@"\\")) return z;
            if (z.Length >= 2 && z[1] == ':') return z;               // Laufwerksbuchstabe

            // A target starting with a single backslash is rooted on the link's own drive: with
            // folder C:\a, \x becomes C:\x.
            if (z.StartsWith(@"\"))
            {
                if (ordnerDerVerknuepfung == null || ordnerDerVerknuepfung.Length < 2) return null;
                return ordnerDerVerknuepfung.Substring(0, 2) + z;
            }
            // A relative target is joined to the link's folder, so x under C:\a becomes C:\a\x.
            if (string.IsNullOrEmpty(ordnerDerVerknuepfung)) return null;
            return ordnerDerVerknuepfung.TrimEnd('\\') + @"\" + z;
        }

        /// <summary>
        /// Reads the target from a raw reparse data buffer of n valid bytes; returns null when the
        /// tag is neither symlink nor mount point, and an empty string when the buffer is too short
        /// or neither name fits.
        /// </summary>
        public static string ZielAusDaten(byte[] b, int n)
        {
            if (b == null || n < 8) return "";
            uint tag = BitConverter.ToUInt32(b, 0);
            if (tag != TagSymlink && tag != TagMountPoint) return null;

            int kopf = 8;           // ReparseTag, Länge, ReservedZero
            if (n < kopf + 8) return "";
            ushort dNamOff = BitConverter.ToUInt16(b, kopf);
            ushort dNamLen = BitConverter.ToUInt16(b, kopf + 2);
            ushort aNamOff = BitConverter.ToUInt16(b, kopf + 4);
            ushort aNamLen = BitConverter.ToUInt16(b, kopf + 6);
            // The path buffer starts after the eight-byte header and four offset/length fields,
            // plus four more bytes for symlinks: offset 20 for a symlink, 16 for a mount point.
            int pfad = kopf + 8 + (tag == TagSymlink ? 4 : 0);

            string Lesen(int off, int len)
            {
                // Offsets and lengths are in bytes relative to the path buffer; a name that would
                // run past n is ignored.
                if (len <= 0 || pfad + off + len > n) return null;
                return Encoding.Unicode.GetString(b, pfad + off, len);
            }
            // The first name pair is tried first, the second only when the first is empty or out
            // of range.
            string nam = Lesen(dNamOff, dNamLen) ?? Lesen(aNamOff, aNamLen) ?? "";
            return nam.Length == 0 ? "" : nam;
        }

        private static long Attribute(string p)
        {
            uint a = GetFileAttributesW(p);
            // A failed attribute query comes back as uint.MaxValue and is mapped to -1, the
            // failure signal the walk checks for.
            return a == uint.MaxValue ? -1 : a;
        }

        private static string ZielLesen(string p)
        {
            // The handle is opened on the link itself rather than its target, with backup
            // semantics so folders can be opened too; a failed open counts as unreadable (empty
            // string).
            IntPtr h = CreateFileW(p, 0x80 /* Attribute lesen */, 0x7, IntPtr.Zero, 3 /*OPEN_EXISTING*/,
                0x02200000 /*OPEN_REPARSE_POINT|BACKUP_SEMANTICS*/, IntPtr.Zero);
            if (h == new IntPtr(-1)) return "";
            try
            {
                byte[] buf = new byte[16384];
                int gelesen;
                // Only the error code that the inline note marks as no link gives null; any other
                // failure is treated as unreadable.
                if (!DeviceIoControl(h, 0x000900A8 /*FSCTL_GET_REPARSE_POINT*/, IntPtr.Zero, 0, buf, buf.Length, out gelesen, IntPtr.Zero))
                    return Marshal.GetLastWin32Error() == 4390 ? null : ""; // kein Verweis
                return ZielAusDaten(buf, gelesen);
            }
            finally
            {
                // Closing in finally releases the handle on every return path.
                CloseHandle(h);
            }
        }

        /// <summary>
        /// Counts a drive letter as network when its drive type is Network, NoRootDirectory or
        /// Unknown, and any exception as network too; paths without a drive-letter root return
        /// false.
        /// </summary>
        private static bool IstNetzLaufwerk(string voll)
        {
            string p = (voll ?? "").Replace('/', '\\');
            try
            {
                string wurzel = System.IO.Path.GetPathRoot(p);
                if (string.IsNullOrEmpty(wurzel) || wurzel.Length < 2 || wurzel[1] != ':') return false;
                var typ = new System.IO.DriveInfo(wurzel.Substring(0, 2)).DriveType;
                return typ == System.IO.DriveType.Network
                    || typ == System.IO.DriveType.NoRootDirectory || typ == System.IO.DriveType.Unknown;
            }
            catch { return true; }
        }

        /// <summary>
        /// Maps Grund's reason keys to user messages; null stays null, and unc, netzlaufwerk or any
        /// other key gets the generic network text.
        /// </summary>
        public static string Text(string grund)
        {
            if (grund == null) return null;
            switch (grund)
            {
                case "verknuepfung-netz": return "Der Ordner ist mit einem Netzwerkpfad verknüpft. Bitte eine lokale Datei angeben.";
                case "verknuepfung-unlesbar": return "Ein verknüpfter Ordner im Pfad lässt sich nicht prüfen. Bitte eine lokale Datei angeben.";
                case "zu-viele-verknuepfungen": return "Der Pfad führt über zu viele verknüpfte Ordner.";
                case "pfad-ungueltig": return "Pfad ungültig.";
                default: return "Netzwerkpfade werden nicht geöffnet. Bitte eine lokale Datei angeben.";
            }
        }

        /// <summary>
        /// Asks Windows for the final path of an open handle, only on Windows NT; the call returns
        /// the length written or a larger value when the 1024-character buffer is too small, and
        /// both 0 and a length that does not fit give null.
        /// </summary>
        public static string EndPfad(Microsoft.Win32.SafeHandles.SafeFileHandle h)
        {
            if (h == null || h.IsInvalid || Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            var b = new StringBuilder(1024);
            uint n = GetFinalPathNameByHandleW(h, b, (uint)b.Capacity, 0);
            return n == 0 || n >= (uint)b.Capacity ? null : b.ToString(0, (int)n);
        }

        /// <summary>
        /// \\?\UNC\ counts as network, other \\?\ or \\.\ forms as local, and a plain \\ prefix as
        /// network.
        /// </summary>
        public static bool EndPfadImNetz(string end)
        {
            if (string.IsNullOrEmpty(end)) return false;
            if (end.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return true;
            if (end.StartsWith(@"\\?\") || end.StartsWith(@"\\.\")) return false;
            return end.StartsWith(@"\\");
        }
    }
}
