/*
 * Picks playable video versions from a catalog and measures GPU memory use. Vorschlag keeps only
 * versions that VideoKompat rates as documented, sorts them by width and chooses against a screen
 * edge. Ladbar and Ladbare use the looser rule "anything not NichtBelegt". DownloadUrls and
 * Groesse prepare the download and its display. VideoSpeicher creates a short-lived D3D11 device,
 * walks from it to the DXGI adapter and queries local and non-local memory, releasing every raw
 * COM pointer in finally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace DalveVik.Skins
{
    // Die machbare Fassung wird an der billigsten ehrlichen Kante des
    // Bildschirms gewaehlt, nicht nach Wunsch des Skins.
    public static class VideoAuswahl
    {
        public static VideoFassungKatalog Vorschlag(IList<VideoFassungKatalog> alle, int bildschirmKante)
        {
            if (alle == null) return null;
            // Only versions rated Dokumentiert survive, sorted by ascending width.
            var nutzbar = alle.Where(f => f != null && VideoKompat.Bewerten(f).Stufe == VideoStufe.Dokumentiert).OrderBy(f => f.Breite).ToList();
            if (nutzbar.Count == 0) return null;
            if (bildschirmKante > 0)
            {
                // Takes the narrowest version whose width or height reaches the edge. With widths
                // 1280, 1920 and 3840 (heights 720, 1080, 2160) and edge 2000, only 3840
                // qualifies.
                var erste = nutzbar.FirstOrDefault(f => f.Breite >= bildschirmKante || f.Hoehe >= bildschirmKante);
                if (erste != null) return erste;
            }
            // With no edge given, or no version large enough, the widest documented version is
            // used.
            return nutzbar[nutzbar.Count - 1];
        }

        public static bool Ladbar(VideoFassungKatalog f)
        {
            if (f == null) return false;
            // Broader than Vorschlag: a version is loadable at any stage except NichtBelegt.
            return VideoKompat.Bewerten(f).Stufe != VideoStufe.NichtBelegt;
        }

        public static List<VideoFassungKatalog> Ladbare(IList<VideoFassungKatalog> alle)
        {
            var r = new List<VideoFassungKatalog>();
            if (alle == null) return r;
            foreach (var f in alle) if (Ladbar(f)) r.Add(f);
            return r;
        }

        public static VideoFassungKatalog Finden(IList<VideoFassungKatalog> alle, string id)
        {
            if (alle == null || string.IsNullOrEmpty(id)) return null;
            // Ids are compared ordinally; with duplicates, the first match is returned.
            return alle.FirstOrDefault(f => f != null && f.Id == id);
        }

        public static List<string> DownloadUrls(VideoFassungKatalog gewaehlt, KatalogSkin skin, bool posterMit)
        {
            var liste = new List<string>();
            // Without a chosen version or URL, the list stays empty even if a poster exists.
            if (gewaehlt == null || string.IsNullOrEmpty(gewaehlt.Url)) return liste;
            liste.Add(gewaehlt.Url);
            // The video URL is always first. The poster is added second, and only when requested
            // and complete.
            if (posterMit && skin != null && VideoKatalog.PosterVollstaendig(skin)) liste.Add(skin.Poster);
            return liste;
        }

        public static string Groesse(long b)
        {
            // MB uses a German comma with one decimal, so 1572864 gives "1,5 MB". KB uses integer
            // division, so 1536 gives "1 KB".
            if (b >= 1048576) return (b / 1048576.0).ToString("0.0", CultureInfo.GetCultureInfo("de-DE")) + " MB";
            if (b >= 1024) return (b / 1024) + " KB";
            return b + " B";
        }
    }

    // Nichtlokales VRAM kommt aus DXGI_QUERY_VIDEO_MEMORY_INFO.
    public static class VideoSpeicher
    {
        /// <summary>
        /// With an IUnknown-based COM import, the declaration order, not the method names, decides
        /// which vtable slot is called. Only GetAdapter is used, but the entries before it must
        /// stay in place.
        /// </summary>
        [ComImport, Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface DxgiGeraet
        {
            void SetPrivateData(ref Guid name, uint laenge, IntPtr daten);
            void SetPrivateDataInterface(ref Guid name, IntPtr unk);
            void GetPrivateData(ref Guid name, ref uint laenge, IntPtr daten);
            void GetParent(ref Guid riid, out IntPtr parent);
            void GetAdapter(out IntPtr adapter);
        }

        /// <summary>
        /// Same slot-order rule; QueryVideoMemoryInfo only works because every preceding method
        /// stays declared in order.
        /// </summary>
        [ComImport, Guid("645967A4-1392-4310-A798-8053CE3E93FD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface Adapter3
        {
            void SetPrivateData(ref Guid name, uint laenge, IntPtr daten);
            void SetPrivateDataInterface(ref Guid name, IntPtr unk);
            void GetPrivateData(ref Guid name, ref uint laenge, IntPtr daten);
            void GetParent(ref Guid riid, out IntPtr parent);
            void EnumOutputs(uint index, out IntPtr output);
            void GetDesc(IntPtr desc);
            void CheckInterfaceSupport(ref Guid iface, out long umd);
            void GetDesc1(IntPtr desc);
            void GetDesc2(IntPtr desc);
            void RegisterHardwareContentProtectionTeardownStatusEvent(IntPtr ereignis, out uint cookie);
            void UnregisterHardwareContentProtectionTeardownStatus(uint cookie);
            /// <summary>
            /// PreserveSig returns the HRESULT as an int instead of throwing, so each segment's
            /// failure can be handled separately.
            /// </summary>
            [PreserveSig]
            int QueryVideoMemoryInfo(uint knoten, uint segment, out SpeicherInfo info);
            void SetVideoMemoryReservation(uint knoten, uint segment, ulong reserve);
            void RegisterVideoMemoryBudgetChangeNotificationEvent(IntPtr ereignis, out uint cookie);
            void UnregisterVideoMemoryBudgetChangeNotification(uint cookie);
        }

        public struct Probe
        {
            /// <summary>
            /// Stays false, with all values 0, whenever nothing could be read.
            /// </summary>
            public bool Gelesen;
            public ulong Lokal;
            public ulong BudgetLokal;
            public ulong Nichtlokal;
            public ulong BudgetNichtlokal;
        }

        struct SpeicherInfo
        {
            /// <summary>
            /// The field order follows DXGI_QUERY_VIDEO_MEMORY_INFO: budget, current usage,
            /// available for reservation, current reservation.
            /// </summary>
            public ulong Budget, Nutzung, Reservierbar, Reserviert;
        }

        public static Probe Lesen()
        {
            var r = new Probe();
            // On other platforms, an unread probe is returned without touching native code.
            if (!VideoDesktopHost.IstWindows) return r;
            IntPtr dev = IntPtr.Zero, ctx = IntPtr.Zero, dxgi = IntPtr.Zero, unk = IntPtr.Zero;
            try
            {
                int stufe;
                int hr = NativeMf.D3D11CreateDevice(IntPtr.Zero, 1, IntPtr.Zero, VideoRahmen.DeviceFlagBgra, NativeMf.FeatureLevels,
                    (uint)NativeMf.FeatureLevels.Length, 7, out dev, out stufe, out ctx);
                if (hr < 0 || dev == IntPtr.Zero) return r;
                // The runtime wrapper queries the interface when the object is cast; a failed cast
                // releases the wrapper and returns an unread probe.
                object objekt = Marshal.GetObjectForIUnknown(dev);
                var geraet = objekt as DxgiGeraet;
                if (geraet == null) { Marshal.ReleaseComObject(objekt); return r; }
                geraet.GetAdapter(out dxgi);
                // The wrapper is released right after GetAdapter. The raw device pointer is still
                // released separately in finally.
                Marshal.ReleaseComObject(objekt);
                if (dxgi == IntPtr.Zero) return r;
                Guid id = new Guid("645967A4-1392-4310-A798-8053CE3E93FD");
                // If the adapter lacks this interface, the probe stays unread.
                if (Marshal.QueryInterface(dxgi, ref id, out unk) < 0 || unk == IntPtr.Zero) return r;
                var ad3 = (Adapter3)Marshal.GetObjectForIUnknown(unk);
                SpeicherInfo lokal, neben;
                // Node 0 with segment group 0 is local memory, and group 1 is non-local.
                int hLokal = ad3.QueryVideoMemoryInfo(0, 0, out lokal);
                int hNeben = ad3.QueryVideoMemoryInfo(0, 1, out neben);
                Marshal.ReleaseComObject(ad3);
                // The probe counts as read if at least one segment succeeded; the failed half
                // keeps zeros.
                if (hLokal < 0 && hNeben < 0) return r;
                r.Gelesen = true;
                if (hLokal >= 0) { r.Lokal = lokal.Nutzung; r.BudgetLokal = lokal.Budget; }
                if (hNeben >= 0) { r.Nichtlokal = neben.Nutzung; r.BudgetNichtlokal = neben.Budget; }
                return r;
            }
            catch (Exception e)
            {
                // Any exception is logged by type name only, and an unread probe is returned.
                Log.Schreiben("VRAM prozess fehler=" + e.GetType().Name + " quelle=keine");
                return r;
            }
            finally
            {
                // Releases run in reverse order of acquisition and also cover every early return
                // above.
                if (unk != IntPtr.Zero) Marshal.Release(unk);
                if (dxgi != IntPtr.Zero) Marshal.Release(dxgi);
                if (ctx != IntPtr.Zero) Marshal.Release(ctx);
                if (dev != IntPtr.Zero) Marshal.Release(dev);
            }
        }

        public static string Zeile(string phase, Probe p)
        {
            // Both variants keep the same trailing keys, so log parsers find quelle, einheit,
            // decoder and fps either way.
            if (!p.Gelesen) return "VRAM phase=" + phase + " prozess=nicht-gelesen quelle=keine einheit=bytes decoder=nein fps=nein";
            return "VRAM phase=" + phase + " prozessLokal=" + p.Lokal + " budgetLokal=" + p.BudgetLokal + " prozessNichtlokal=" + p.Nichtlokal
                + " budgetNichtlokal=" + p.BudgetNichtlokal + " quelle=QueryVideoMemoryInfo einheit=bytes decoder=nein fps=nein";
        }
    }
}
