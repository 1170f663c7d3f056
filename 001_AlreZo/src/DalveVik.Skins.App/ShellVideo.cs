using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DalveVik.Skins.App
{
    // Miniatur und Angaben eigener Videos, so wie Windows sie kennt: das Bild aus dem Miniaturcache
    // der Shell, Breite, Höhe und Länge aus den Dateieigenschaften, Größe und Datum aus der Datei.
    // Holen fragt jede Datei einmal im Hintergrund; hat Windows nichts, bleibt das Bild null und die Maße 0.
    internal static class ShellVideo
    {
        public sealed class Angaben
        {
            public int Breite, Hoehe;
            public long DauerMs, Bytes;
            public DateTime Geaendert;
        }

        private static readonly object tor = new object();
        private static readonly Dictionary<string, Image> bilder = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Angaben> angaben = new Dictionary<string, Angaben>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> laeuft = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static Image BildAusCache(string pfad)
        {
            Image b;
            // A null key would throw in the dictionary, so null is answered before the lookup.
            lock (tor) return pfad != null && bilder.TryGetValue(pfad, out b) ? b : null;
        }

        public static Angaben AngabenAusCache(string pfad)
        {
            Angaben a;
            lock (tor) return pfad != null && angaben.TryGetValue(pfad, out a) ? a : null;
        }

        public static Angaben AngabenSofort(string pfad)
        {
            Angaben a = Lesen(pfad);
            // Reads on the caller's thread and overwrites the cache. A background fetch still
            // running for the same path may overwrite it again.
            lock (tor) angaben[pfad] = a;
            return a;
        }

        /// <summary>Holt, was noch nie gefragt wurde, und ruft danach fertig im Faden von ziel auf.
        /// Ist nichts offen, passiert nichts.</summary>
        public static void Holen(IEnumerable<string> pfade, Control ziel, Action fertig)
        {
            List<string> offen = new List<string>();
            lock (tor)
                foreach (string p in pfade)
                    if (p != null && !angaben.ContainsKey(p) && laeuft.Add(p)) offen.Add(p);
            if (offen.Count == 0) return;
            Thread t = new Thread(delegate()
            {
                foreach (string p in offen)
                {
                    Image b = Miniatur(p);
                    Angaben a = Lesen(p);
                    // The entry in angaben is written even when nothing was found, so a file is
                    // asked only once. It leaves laeuft under the same lock, so a concurrent Holen
                    // finds it either running or already cached.
                    lock (tor) { if (b != null) bilder[p] = b; angaben[p] = a; laeuft.Remove(p); }
                }
                // fertig runs once per batch, after all paths. If the handle is missing or the
                // control is disposed between the check and the call, BeginInvoke throws and
                // fertig is silently dropped.
                try { if (!ziel.IsDisposed) ziel.BeginInvoke(fertig); } catch (InvalidOperationException) { }
            }) { IsBackground = true };
            // The shell objects are created on this thread. The apartment can only be set before
            // Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private static Image Miniatur(string pfad)
        {
            IShellItemImageFactory f = null;
            try
            {
                Guid iid = typeof(IShellItemImageFactory).GUID;
                IntPtr h;
                if (SHCreateItemFromParsingName(pfad, IntPtr.Zero, ref iid, out f) != 0 || f == null) return null;
                // Nur was im Miniaturcache liegt, ohne Symbol als Ersatz.
                if (f.GetImage(new Groesse { cx = 256, cy = 256 }, SIIGBF_BIGGERSIZEOK | SIIGBF_THUMBNAILONLY | SIIGBF_INCACHEONLY, out h) != 0 || h == IntPtr.Zero) return null;
                // FromHbitmap copies the pixels, so the HBITMAP is deleted right after, even if
                // the copy fails.
                try { return Image.FromHbitmap(h); }
                finally { DeleteObject(h); }
            }
            catch (Exception e) { Log.Schreiben("SHELLVIDEO miniatur " + e.GetType().Name); return null; }
            finally { if (f != null) Marshal.ReleaseComObject(f); }
        }

        private static Angaben Lesen(string pfad)
        {
            Angaben a = new Angaben();
            try
            {
                FileInfo fi = new FileInfo(pfad);
                // A missing file or an invalid path leaves Bytes 0 and Geaendert at its default.
                if (fi.Exists) { a.Bytes = fi.Length; a.Geaendert = fi.LastWriteTime; }
            }
            catch (Exception) { }
            IPropertyStore ps = null;
            try
            {
                Guid iid = typeof(IPropertyStore).GUID;
                if (SHGetPropertyStoreFromParsingName(pfad, IntPtr.Zero, 0, ref iid, out ps) == 0 && ps != null)
                {
                    a.Breite = (int)Zahl(ps, VideoFmt, 3);
                    a.Hoehe = (int)Zahl(ps, VideoFmt, 4);
                    // Duration counts 100 ns ticks: 600,000,000 / 10000 = 60,000 ms.
                    a.DauerMs = (long)(Zahl(ps, MedienFmt, 3) / 10000);   // in 100 ns
                }
            }
            catch (Exception e) { Log.Schreiben("SHELLVIDEO angaben " + e.GetType().Name); }
            finally { if (ps != null) Marshal.ReleaseComObject(ps); }
            return a;
        }

        private static ulong Zahl(IPropertyStore ps, Guid fmt, uint pid)
        {
            Schluessel k = new Schluessel { fmtid = fmt, pid = pid };
            Wert v;
            // A failed read or any other value type gives 0, which callers see as unknown.
            if (ps.GetValue(ref k, out v) != 0) return 0;
            // VT_UI4 fills only the low four bytes of the eight-byte field. The cast drops
            // whatever lies above them.
            if (v.vt == 19) return (uint)v.zahl;     // VT_UI4
            if (v.vt == 21) return (ulong)v.zahl;    // VT_UI8
            return 0;
        }

        // System.Video.FrameWidth/FrameHeight (3/4) und System.Media.Duration (3).
        private static readonly Guid VideoFmt = new Guid("64440491-4C8B-11D1-8B70-080036B11A03");
        private static readonly Guid MedienFmt = new Guid("64440490-4C8B-11D1-8B70-080036B11A03");
        private const int SIIGBF_BIGGERSIZEOK = 0x1, SIIGBF_THUMBNAILONLY = 0x8, SIIGBF_INCACHEONLY = 0x10;

        [StructLayout(LayoutKind.Sequential)]
        private struct Groesse { public int cx, cy; }

        [StructLayout(LayoutKind.Sequential)]
        private struct Schluessel { public Guid fmtid; public uint pid; }

        // PROPVARIANT: Typ, drei Reserven, dann der Wert; Platz für die 24 Byte unter x64.
        [StructLayout(LayoutKind.Sequential)]
        private struct Wert { public ushort vt, r1, r2, r3; public long zahl; public IntPtr rest; }

        [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemImageFactory
        {
            [PreserveSig] int GetImage(Groesse groesse, int flags, out IntPtr hbitmap);
        }

        [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyStore
        {
            /// <summary>
            /// GetCount and GetAt are never called, but they hold the vtable slots. Removing or
            /// reordering them would shift GetValue to the wrong slot.
            /// </summary>
            [PreserveSig] int GetCount(out uint n);
            [PreserveSig] int GetAt(uint i, out Schluessel k);
            [PreserveSig] int GetValue(ref Schluessel k, out Wert v);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string pfad, IntPtr bindCtx, ref Guid iid, out IShellItemImageFactory f);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetPropertyStoreFromParsingName(string pfad, IntPtr bindCtx, int flags, ref Guid iid, out IPropertyStore ps);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr h);
    }
}
