/*
 * Opens a Direct3D 11 device and a DXGI swap chain on a window and presents whole BGRA frames into
 * it. Erzeugen walks the COM chain from device to DXGI device, adapter and factory, creates the
 * swap chain with flip and falls back to discard, and caches three vtable functions as delegates.
 * Zeigen copies one frame into the back buffer and presents it. Dispose releases swap chain,
 * context and device. Failures do not escape Erzeugen or Zeigen; they return null or false and
 * leave a reason in grund or Grund.
 */
using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DalveVik.Skins
{
    /// <summary>
    /// DIREKTES Rastermalen ins Fenster - D3D11CreateDevice + DXGI-Swapkette auf das HWND.
    /// </summary>
    internal sealed class DxgiTafel : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int CreateSwapFn(IntPtr self, IntPtr device, IntPtr desc, out IntPtr swapChain);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetAdapterFn(IntPtr self, out IntPtr adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetParentFn(IntPtr self, ref Guid iid, out IntPtr parent);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int MakeAssocFn(IntPtr self, IntPtr hwnd, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int PresentFn(IntPtr self, uint sync, uint flags);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetBufferFn(IntPtr self, uint buffer, ref Guid iid, out IntPtr surface);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void UpdateFn(IntPtr self, IntPtr res, uint sub, IntPtr box,
            [MarshalAs(UnmanagedType.LPArray)] byte[] data, uint row, uint depth);

        /// <summary>
        /// Owned COM pointers; Dispose releases each one and sets it to zero.
        /// </summary>
        private IntPtr dev, ctx, swap;
        private PresentFn present;
        private GetBufferFn buffer;
        private UpdateFn update;
        public readonly int Breite, Hoehe;
        /// <summary>
        /// Counts successful presents; Grund holds the chosen swap chain or the latest failure.
        /// </summary>
        public int Gezeigt = 0;
        public string Grund = "nicht-versucht";

        private DxgiTafel(int w, int h) { Breite = w; Hoehe = h; }

        /// <summary>
        /// A COM pointer points to its vtable pointer: the first read gets the table, and the
        /// second gets the i-th function pointer, with each slot IntPtr.Size bytes wide.
        /// </summary>
        private static IntPtr Slot(IntPtr com, int i)
        {
            return Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), i * IntPtr.Size);
        }

        private static T F<T>(IntPtr com, int i) where T : class
        {
            return (T)(object)Marshal.GetDelegateForFunctionPointer(Slot(com, i), typeof(T));
        }

        public static DxgiTafel Erzeugen(IntPtr hwnd, int w, int h, out string grund)
        {
            DxgiTafel d = new DxgiTafel(w, h);
            try
            {
                int level;
                // If the first driver type fails, a second driver type is tried with otherwise
                // identical arguments.
                int hr = NativeMf.D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, VideoRahmen.DeviceFlagBgra, NativeMf.FeatureLevels, (uint)NativeMf.FeatureLevels.Length,
                    7, out d.dev, out level, out d.ctx);
                if (hr < 0 || d.dev == IntPtr.Zero)
                    hr = NativeMf.D3D11CreateDevice(IntPtr.Zero, 5, IntPtr.Zero, VideoRahmen.DeviceFlagBgra, NativeMf.FeatureLevels, (uint)NativeMf.FeatureLevels.Length,
                        7, out d.dev, out level, out d.ctx);
                if (hr < 0 || d.dev == IntPtr.Zero) { grund = "geraet hr=0x" + hr.ToString("X8"); d.Dispose(); return null; }

                Guid giid = NativeMf.DxgiDevice;
                IntPtr gp; int q = Marshal.QueryInterface(d.dev, ref giid, out gp);
                if (q < 0 || gp == IntPtr.Zero) { grund = "idxgidevice hr=0x" + q.ToString("X8"); d.Dispose(); return null; }
                // Adapter, factory and the DXGI device interface are released in the finally
                // below, whether creation succeeded or not.
                IntPtr adapter = IntPtr.Zero, factory = IntPtr.Zero;
                try
                {
                    hr = F<GetAdapterFn>(gp, VideoRahmen.DxgiDeviceGetAdapter)(gp, out adapter);
                    if (hr < 0 || adapter == IntPtr.Zero) { grund = "adapter hr=0x" + hr.ToString("X8"); d.Dispose(); return null; }
                    Guid fiid = NativeMf.DxgiFactory;
                    hr = F<GetParentFn>(adapter, VideoRahmen.DxgiObjectGetParent)(adapter, ref fiid, out factory);
                    if (hr < 0 || factory == IntPtr.Zero) { grund = "factory hr=0x" + hr.ToString("X8"); d.Dispose(); return null; }
                    // The result of the window association call is ignored.
                    F<MakeAssocFn>(factory, VideoRahmen.DxgiFactoryMakeAssoc)(factory, hwnd, 1 | 2);   // KEINE Fensteraenderung
                    CreateSwapFn mk = F<CreateSwapFn>(factory, VideoRahmen.DxgiFactoryCreateSwapChain);
                    // Index 0 is the flip attempt with 2 buffers and swap effect 4; index 1 is
                    // discard with 1 buffer and swap effect 0. The loop stops at the first chain
                    // returned.
                    uint[] pufferZahl = new uint[] { 2, 1 }, swp = new uint[] { 4, 0 };
                    string[] namen = new string[] { "flip", "discard" };
                    string letzterFehler = "";
                    for (int tries = 0; tries < 2 && d.swap == IntPtr.Zero; tries++)
                    {
                        VideoRahmen.SwapKettenBeschreibung desc = new VideoRahmen.SwapKettenBeschreibung();
                        desc.Width = (uint)w; desc.Height = (uint)h; desc.Format = 87; // B8G8R8A8
                        desc.SampleCount = 1; desc.BufferUsage = 0x20; desc.BufferCount = pufferZahl[tries];
                        desc.OutputWindow = hwnd; desc.Windowed = 1; desc.SwapEffect = swp[tries];
                        // The description is copied to unmanaged memory, which is freed after each
                        // attempt.
                        IntPtr pd = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(VideoRahmen.SwapKettenBeschreibung)));
                        try
                        {
                            Marshal.StructureToPtr(desc, pd, false);
                            IntPtr kette;
                            hr = mk(factory, d.dev, pd, out kette);
                            letzterFehler = namen[tries] + " hr=0x" + hr.ToString("X8");
                            // A chain returned together with a failing HRESULT is released and not
                            // kept.
                            if (hr >= 0 && kette != IntPtr.Zero) { d.swap = kette; d.Grund = "swapchain " + namen[tries]; }
                            else if (kette != IntPtr.Zero) Marshal.Release(kette);
                        }
                        finally { Marshal.FreeHGlobal(pd); }
                    }
                    // letzterFehler names the last attempt and its HRESULT.
                    if (d.swap == IntPtr.Zero) { grund = "swapchain " + letzterFehler; d.Dispose(); return null; }
                }
                finally
                {
                    if (factory != IntPtr.Zero) Marshal.Release(factory);
                    if (adapter != IntPtr.Zero) Marshal.Release(adapter);
                    Marshal.Release(gp);
                }
                // Delegates are bound once from the swap chain's and the context's tables, so
                // Zeigen does not look them up for each frame.
                d.present = F<PresentFn>(d.swap, VideoRahmen.DxgiSwapPresent);
                d.buffer = F<GetBufferFn>(d.swap, VideoRahmen.DxgiSwapGetBuffer);
                d.update = F<UpdateFn>(d.ctx, 48);
                grund = d.Grund + " " + w + "x" + h + " level=0x" + level.ToString("X");
                return d;
            }
            catch (Exception ex) { grund = "ausnahme " + ex.GetType().Name; d.Dispose(); return null; }
        }

        /// <summary>
        /// Ein BGRA-Bild per UpdateSubresource vollstaendig in den Hinterpuffer laden und
        /// praesentieren. Zeilenbreite = 4*Breite.
        /// </summary>
        public bool Zeigen(byte[] bgra, int w, int h)
        {
            // Only frames of exactly the creation size are accepted; the chain is never resized.
            if (swap == IntPtr.Zero || w != Breite || h != Hoehe) return false;
            IntPtr buf = IntPtr.Zero;
            try
            {
                Guid tiid = NativeMf.Texture2D;
                int hr = buffer(swap, 0, ref tiid, out buf);
                if (hr < 0 || buf == IntPtr.Zero) { Grund = "getbuffer hr=0x" + hr.ToString("X8"); return false; }
                // The row pitch is 4*w bytes (e.g. 1280 wide gives 5120), so bgra must hold h such
                // rows; a null box writes the whole texture.
                update(ctx, buf, 0, IntPtr.Zero, bgra, (uint)(w * 4), 0);
                hr = present(swap, 1, 0);
                if (hr < 0) { Grund = "present hr=0x" + hr.ToString("X8"); return false; }
                Gezeigt++;
                return true;
            }
            catch (Exception ex) { Grund = "ausnahme " + ex.GetType().Name; return false; }
            finally { if (buf != IntPtr.Zero) Marshal.Release(buf); }
        }

        public void Dispose()
        {
            // Released in reverse order of creation; zeroing makes a second Dispose do nothing.
            if (swap != IntPtr.Zero) { Marshal.Release(swap); swap = IntPtr.Zero; }
            if (ctx != IntPtr.Zero) { Marshal.Release(ctx); ctx = IntPtr.Zero; }
            if (dev != IntPtr.Zero) { Marshal.Release(dev); dev = IntPtr.Zero; }
        }
    }
}
