/*
 * Shows a still image as a borderless child window inside the desktop's WorkerW window, kept
 * alongside other desktop content, with one window per string key. Starten stores a registry entry
 * only after an Instanz has loaded the file, scaled it to cover the target rectangle and brought
 * up its own STA thread with a window and message loop; the caller blocks until that thread
 * signals readiness. Painting first tries a DxgiTafel fed with packed pixel bytes and otherwise
 * falls back to copying a GDI bitmap in WM_PAINT. Stoppen posts WM_CLOSE so that the window thread
 * tears everything down itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Diagnostics;
using System.Text;

namespace DalveVik.Skins
{
    /// <summary>
    /// Zweiter Wandträger neben dem Video: zeigt ein Standbild in einem eigenen Fenster
    /// im WorkerW des Desktops, wenn moeglich unter den Symbolen und ueber dem Hintergrund.
    /// Gezeichnet wird bei jedem WM_PAINT aus dem gehaltenen Bild.
    /// </summary>
    public static class BildFlaeche
    {
        /// <summary>
        /// Optional image reader tried before the Bitmap file constructor; if it is null or returns
        /// null, the file is opened with new Bitmap(Datei) instead.
        /// </summary>
        public static Func<string, Bitmap> Leser;

        /// <summary>
        /// Guards only the dictionary; the slow start and stop work of an Instanz runs outside this
        /// lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Instanz> flaechen = new Dictionary<string, Instanz>(StringComparer.Ordinal);
        /// <summary>
        /// Incremented per start so every Instanz gets its own window class name, even when the
        /// same key is restarted.
        /// </summary>
        private static int zaehler;

        private const uint WM_DESTROY = 0x0002;
        private const uint WM_PAINT = 0x000F;
        private const uint WM_CLOSE = 0x0010;
        private const uint WM_ERASEBKGND = 0x0014;
        private const uint WS_CHILD = 0x40000000;
        private const uint WS_VISIBLE = 0x10000000;
        private const uint WS_CLIPSIBLINGS = 0x04000000;
        private const uint SWP_NOACTIVATE = 0x0010;

        /// <summary>
        /// Returns false without logging when not on Windows, when the key is null or empty, or
        /// when the rectangle is not set.
        /// </summary>
        public static bool Starten(string schluessel, string datei, VideoRechteck ort)
        {
            if (!VideoDesktopHost.IstWindows || string.IsNullOrEmpty(schluessel) || !ort.Gesetzt)
            {
                return false;
            }
            // Any surface already running under this key is stopped first with reason "neu", so a
            // key maps to at most one window.
            Stoppen(schluessel, "neu");
            var instanz = new Instanz(schluessel, datei, ort, Interlocked.Increment(ref zaehler));
            var ok = instanz.Starten();
            // A failed instance is never registered, so Laufend and Stand list only surfaces whose
            // window existed when Starten returned.
            if (ok)
            {
                lock (Gate)
                {
                    flaechen[schluessel] = instanz;
                }
            }
            Log.Schreiben("MONITOR bild start schluessel=" + schluessel + " ergebnis=" + (ok ? "ok" : "fehler " + instanz.Fehler)
                + " flaeche=" + ort.X + "," + ort.Y + " " + ort.B + "x" + ort.H + " lage=" + instanz.Lage + " datei=" + Path.GetFileName(datei) + " hintergrund=unberuehrt");
            return ok;
        }

        /// <summary>
        /// Unknown and null keys return false; a null key is looked up as the empty string.
        /// </summary>
        public static bool Stoppen(string schluessel, string grund)
        {
            Instanz instanz;
            lock (Gate)
            {
                if (!flaechen.TryGetValue(schluessel ?? "", out instanz))
                {
                    return false;
                }
                // The entry is removed under the lock, but the instance is stopped afterwards,
                // because stopping can wait up to three seconds on the window thread.
                flaechen.Remove(schluessel);
            }
            instanz.Stoppen();
            Log.Schreiben("MONITOR bild stopp schluessel=" + schluessel + " grund=" + grund);
            return true;
        }

        /// <summary>Alle Bildflaechen stoppen.</summary>
        public static int AlleStoppen(string grund)
        {
            // The keys are copied first because each Stoppen call removes entries from the
            // dictionary; keys that disappear meanwhile are not counted.
            List<string> keys;
            lock (Gate)
            {
                keys = flaechen.Keys.ToList();
            }
            var gestoppt = 0;
            foreach (var k in keys)
            {
                if (Stoppen(k, grund))
                {
                    gestoppt++;
                }
            }
            return gestoppt;
        }

        public static IList<string> Laufend()
        {
            lock (Gate)
            {
                return flaechen.Keys.ToList();
            }
        }

        /// <summary>Zustand aller Bildflaechen als Text.</summary>
        public static string Stand()
        {
            lock (Gate)
            {
                // Each entry reads key:file:WxH:path, with "(tot)" after the file name once the
                // window thread has ended, for example "a:bild.png:1920x1080:dxgi".
                return string.Join(" ", flaechen.Select(kv =>
                    kv.Key + ":" + Path.GetFileName(kv.Value.Datei) + (kv.Value.Lebt ? "" : "(tot)")
                    + ":" + kv.Value.Breite + "x" + kv.Value.Hoehe + ":" + kv.Value.Weg).ToArray());
            }
        }

        /// <summary>
        /// Das Bild in die Flaeche einpassen: Mittelpunkt der Flaeche = Mittelpunkt des Bildes,
        /// Seitenverhaeltnis bleibt, die Flaeche wird ganz gefuellt und der Ueberstand abgeschnitten.
        /// </summary>
        public static Bitmap Fuellen(Bitmap quelle, int w, int h)
        {
            // Sizes are clamped to at least 1 pixel, so a zero or negative width or height still
            // yields a valid 1-pixel bitmap.
            var skaliert = new Bitmap(Math.Max(1, w), Math.Max(1, h), PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(skaliert))
            {
                g.Clear(Color.Black);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Uses the larger of the two scale factors so both sides cover the target; for a
                // 1000x1000 source into 1920x1080, zw = max(1.92, 1.08) = 1.92, giving 1920x1920
                // drawn at y = (1080 - 1920) / 2 = -420, so 420 rows are cut at the top and at the
                // bottom.
                double zw = Math.Max((double)w / quelle.Width, (double)h / quelle.Height);
                int nw = (int)Math.Ceiling(quelle.Width * zw);
                int nh = (int)Math.Ceiling(quelle.Height * zw);
                using (var r = new ImageAttributes())
                {
                    // Gespiegelte Kachelung verhindert helle Raender beim Skalieren.
                    r.SetWrapMode(WrapMode.TileFlipXY);
                    g.DrawImage(
                        quelle,
                        new Rectangle((w - nw) / 2, (h - nh) / 2, nw, nh),
                        0, 0, quelle.Width, quelle.Height,
                        GraphicsUnit.Pixel,
                        r);
                }
            }
            return skaliert;
        }

        /// <summary>
        /// Copies row by row into a packed buffer of exactly Width * 4 bytes per row, whatever
        /// data.Stride is; in memory each pixel is B, G, R, A.
        /// </summary>
        public static byte[] Bytes(Bitmap b)
        {
            var r = new Rectangle(0, 0, b.Width, b.Height);
            var data = b.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var stride = b.Width * 4;
                var px = new byte[stride * b.Height];
                for (var y = 0; y < b.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, px, y * stride, stride);
                }
                // Every fourth byte is the alpha channel, and it is forced opaque; a 2x1 bitmap
                // gives 8 bytes with alpha at indices 3 and 7.
                for (var i = 3; i < px.Length; i += 4)
                {
                    px[i] = 255; // voll deckend
                }
                return px;
            }
            finally
            {
                b.UnlockBits(data);
            }
        }

        // -- Die Flaeche selbst ----------------

        private sealed class Instanz
        {
            /// <summary>
            /// One surface: owns the scaled bitmap, the GDI bitmap handle, the optional DXGI target
            /// and the window, all of which are released on its own thread in Lauf.
            /// </summary>
            public readonly string Schluessel, Datei;
            private readonly VideoRechteck ort;
            private readonly int nummer;
            private Thread faden;
            private IntPtr hwnd;
            private Bitmap bild;
            private IntPtr hBitmap;
            private DxgiTafel tafel;   // die DXGI-Tafel, falls verfuegbar
            private byte[] bgra;       // die eingepassten Pixel fuer die Tafel
            /// <summary>
            /// Size of the scaled bitmap, at least 1x1; both painting paths use it as the draw
            /// extent.
            /// </summary>
            public int Breite;   // endgueltige Groesse des Bildzeichenbereichs
            public int Hoehe;
            public bool Lebt { get { return faden != null && faden.IsAlive; } }
            /// <summary>
            /// Signalled by the window thread once setup succeeds, and again in the finally block,
            /// so Starten never waits the full timeout after an early failure.
            /// </summary>
            private readonly ManualResetEvent bereit = new ManualResetEvent(false);
            public string Fehler = "";
            public string Lage = "";
            public string Weg = "";              // der gezeichnete Weg: dxgi oder gdi
            /// <summary>
            /// Holds the delegate whose function pointer is registered with the window class, so
            /// the garbage collector cannot collect it while Windows can still call it.
            /// </summary>
            private WndProc proc;
            private string klasse;

            public Instanz(string schluessel, string datei, VideoRechteck ort, int nummer)
            {
                Schluessel = schluessel;
                Datei = datei;
                this.ort = ort;
                this.nummer = nummer;
            }

            public bool Starten()
            {
                Bitmap quelle = null;
                try
                {
                    // An exception from the reader or the file constructor is recorded in Fehler
                    // as "lesen" plus the exception type.
                    quelle = Leser != null ? Leser(Datei) : null;
                    if (quelle == null)
                    {
                        quelle = new Bitmap(Datei);
                    }
                }
                catch (Exception e)
                {
                    Fehler = "lesen " + e.GetType().Name;
                }
                if (quelle == null)
                {
                    if (Fehler.Length == 0)
                    {
                        Fehler = "lesen";
                    }
                    return false;
                }
                try
                {
                    bild = Fuellen(quelle, ort.B, ort.H);
                    Breite = bild.Width;
                    Hoehe = bild.Height;
                }
                catch (Exception e)
                {
                    Fehler = "skalieren " + e.GetType().Name;
                    return false;
                }
                finally
                {
                    // The source is disposed in every case, because Fuellen draws into a new
                    // bitmap and keeps no reference to it.
                    quelle.Dispose();
                }
                faden = new Thread(Lauf) { IsBackground = true, Name = "DalveVikBildFlaeche" };
                faden.SetApartmentState(ApartmentState.STA);
                faden.Start();
                // Waits at most five seconds; the result depends only on whether hwnd was set when
                // the wait ended.
                bereit.WaitOne(5000);
                return hwnd != IntPtr.Zero;
            }

            public void Stoppen()
            {
                var h = hwnd;
                if (h != IntPtr.Zero)
                {
                    // WM_CLOSE is handled on the window thread, which destroys the window;
                    // WM_DESTROY then ends the message loop and Lauf's finally block releases the
                    // resources.
                    PostMessage(h, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                }
                // If the thread does not finish within three seconds, this is only logged and the
                // method returns anyway.
                if (faden != null && !faden.Join(3000))
                {
                    Log.Schreiben("MONITOR bild stopp haengt schluessel=" + Schluessel);
                }
            }

            private void Lauf()
            {
                try
                {
                    var workerw = NativeMf.WorkerWFinden();
                    if (workerw == IntPtr.Zero)
                    {
                        Fehler = "kein-WorkerW";
                        return;
                    }
                    var cls = new StringBuilder(64);
                    // The class of the found window decides placement below: only "Progman" is
                    // searched for SHELLDLL_DefView.
                    NativeMf.GetClassNameW(workerw, cls, cls.Capacity);
                    var desktopKlasse = cls.ToString();

                    proc = Wnd;
                    // Process id plus instance number keeps class names unique, so registering
                    // never clashes with a window class that is still registered.
                    klasse = "DalveVikVideoWandBild" + Process.GetCurrentProcess().Id + "_" + nummer;
                    var wc = new NativeMf.WNDCLASS
                    {
                        lpfnWndProc = Marshal.GetFunctionPointerForDelegate(proc),
                        lpszClassName = klasse,
                        hbrBackground = IntPtr.Zero
                    };
                    if (NativeMf.RegisterClassW(ref wc) == 0)
                    {
                        Fehler = "klasse " + Marshal.GetLastWin32Error();
                        return;
                    }
                    var pos = new NativeMf.PUNKT { X = ort.X, Y = ort.Y };
                    // Converts the screen coordinates of the target rectangle into client
                    // coordinates of WorkerW, because the child window is positioned relative to
                    // its parent.
                    NativeMf.MapWindowPoints(IntPtr.Zero, workerw, ref pos, 1);

                    // Liegt der Desktop unter Progman, wird das Fenster direkt hinter
                    // SHELLDLL_DefView einsortiert: unter den Symbolen, ueber dem Hintergrund.
                    var desktop = IntPtr.Zero;
                    if (desktopKlasse == "Progman")
                    {
                        desktop = NativeMf.FindWindowExW(workerw, IntPtr.Zero, "SHELLDLL_DefView", null);
                    }
                    // The GDI handle is created before the window because WM_PAINT may use it as
                    // soon as the window exists.
                    hBitmap = bild.GetHbitmap(Color.Black);
                    hwnd = NativeMf.CreateWindowExW(0, klasse, "",
                        WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS,
                        pos.X, pos.Y, ort.B, ort.H,
                        workerw, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                    if (hwnd == IntPtr.Zero)
                    {
                        Fehler = "fenster " + Marshal.GetLastWin32Error();
                        return;
                    }
                    // Ohne SHELLDLL_DefView ganz unten einsortieren.
                    var einsortieren = new IntPtr(1);   // HWND_BOTTOM
                    Lage = "ganz-unten";
                    if (desktopKlasse == "Progman" && desktop != IntPtr.Zero)
                    {
                        einsortieren = desktop;
                        Lage = "unter-symbolen-ueber-hintergrund";
                    }
                    // Passing SHELLDLL_DefView as the insert-after window places this window
                    // directly below it.
                    NativeMf.SetWindowPos(hwnd, einsortieren, pos.X, pos.Y, ort.B, ort.H, SWP_NOACTIVATE);

                    // Zuerst die DXGI-Tafel versuchen, sonst per GDI aus der Bitmap zeichnen.
                    bgra = Bytes(bild);
                    string grund;
                    tafel = DxgiTafel.Erzeugen(hwnd, Breite, Hoehe, out grund);
                    if (tafel != null && tafel.Zeigen(bgra, Breite, Hoehe))
                    {
                        Weg = "dxgi";
                    }
                    else
                    {
                        Weg = "gdi";
                        if (tafel != null)
                        {
                            grund = tafel.Grund;
                            tafel.Dispose();
                            tafel = null;
                        }
                        bgra = null;
                    }
                    Log.Schreiben("MONITOR bild weg=" + Weg + " " + grund + " schluessel=" + Schluessel);
                    // Requests a first WM_PAINT so the GDI path draws the image as soon as the
                    // loop runs.
                    InvalidateRect(hwnd, IntPtr.Zero, false);
                    // Signalled only after hwnd, Lage and Weg are set, so Starten reads final
                    // values.
                    bereit.Set();
                    NativeMf.MSG m;
                    // GetMessage returns 0 on WM_QUIT, posted from WM_DESTROY, and -1 on error;
                    // both end the loop.
                    while (NativeMf.GetMessage(out m, IntPtr.Zero, 0, 0) > 0)
                    {
                        NativeMf.TranslateMessage(ref m);
                        NativeMf.DispatchMessage(ref m);
                    }
                }
                catch (Exception e)
                {
                    Fehler = "ausnahme " + e.GetType().Name;
                    Log.Schreiben("MONITOR bild ausnahme " + e.GetType().Name + " " + e.Message);
                }
                finally
                {
                    bereit.Set();
                    // The window is destroyed only if it still exists, because on a normal exit
                    // WM_DESTROY has already run.
                    if (hwnd != IntPtr.Zero && NativeMf.IsWindow(hwnd))
                    {
                        NativeMf.DestroyWindow(hwnd);
                    }
                    hwnd = IntPtr.Zero;
                    if (hBitmap != IntPtr.Zero)
                    {
                        DeleteObject(hBitmap);
                        hBitmap = IntPtr.Zero;
                    }
                    if (tafel != null)
                    {
                        tafel.Dispose();
                        tafel = null;
                    }
                    bgra = null;
                    if (klasse != null)
                    {
                        // Unregistered after the window is gone, since a class cannot be
                        // unregistered while a window of that class exists.
                        UnregisterClassW(klasse, IntPtr.Zero);
                    }
                    if (bild != null)
                    {
                        bild.Dispose();
                        bild = null;
                    }
                }
            }

            private IntPtr Wnd(IntPtr h, uint msg, IntPtr w, IntPtr l)
            {
                switch (msg)
                {
                    case WM_ERASEBKGND:
                        // Returning nonzero reports the background as erased; the class has no
                        // background brush, and the paint handler covers the whole area.
                        return (IntPtr)1;
                    case WM_PAINT:
                        PAINTSTRUCT ps;
                        // BeginPaint and EndPaint run on the DXGI path too, so the update region
                        // is validated and Windows does not send WM_PAINT again at once.
                        var dc = BeginPaint(h, out ps);
                        if (tafel != null && bgra != null)
                        {
                            tafel.Zeigen(bgra, Breite, Hoehe);
                        }
                        else if (dc != IntPtr.Zero && hBitmap != IntPtr.Zero)
                        {
                            // GDI-Weg: die gehaltene Bitmap ins Fenster kopieren.
                            var src = CreateCompatibleDC(dc);
                            var alt = SelectObject(src, hBitmap);
                            // SRCCOPY raster operation: copies the held bitmap unchanged to the
                            // window origin over Breite by Hoehe pixels.
                            BitBlt(dc, 0, 0, Breite, Hoehe, src, 0, 0, 0x00CC0020);
                            // The previous object is selected back before the memory DC is
                            // deleted, so hBitmap stays valid for later paints.
                            SelectObject(src, alt);
                            DeleteDC(src);
                        }
                        EndPaint(h, ref ps);
                        return IntPtr.Zero;
                    case WM_CLOSE:
                        NativeMf.DestroyWindow(h);
                        return IntPtr.Zero;
                    case WM_DESTROY:
                        // Clearing hwnd here means later Stoppen calls post nothing and the
                        // finally block does not destroy the window twice.
                        hwnd = IntPtr.Zero;
                        NativeMf.PostQuitMessage(0);
                        return IntPtr.Zero;
                }
                return DefWindowProcW(h, msg, w, l);
            }
        }

        private delegate IntPtr WndProc(IntPtr h, uint msg, IntPtr w, IntPtr l);

        /// <summary>
        /// Mirrors the Win32 PAINTSTRUCT layout, including its 32 reserved bytes, so BeginPaint can
        /// fill it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PAINTSTRUCT
        {
            public IntPtr hdc;
            public int fErase;
            public NativeMf.RECT rcPaint;
            public int fRestore;
            public int fIncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] rgbReserved;
        }

        [DllImport("user32.dll")] private static extern IntPtr BeginPaint(IntPtr h, out PAINTSTRUCT ps);
        [DllImport("user32.dll")] private static extern bool EndPaint(IntPtr h, ref PAINTSTRUCT ps);
        [DllImport("user32.dll")] private static extern bool InvalidateRect(IntPtr h, IntPtr r, bool erase);
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] private static extern IntPtr DefWindowProcW(IntPtr h, uint m, IntPtr w, IntPtr l);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool UnregisterClassW(string cls, IntPtr inst);
        [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
        [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dc, int x, int y, int w, int h, IntPtr src, int sx, int sy, uint rop);
    }
}
