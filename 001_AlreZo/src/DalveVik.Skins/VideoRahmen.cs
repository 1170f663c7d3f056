/*
 * Constants and small checks for the video frame path: slot indexes, device flags and swap-chain
 * values, plus the 72-byte swap chain description layout. The helpers decide which events mean a
 * frame, whether a time is plausible, how seconds are printed, and whether a run passes.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace DalveVik.Skins
{
    public static class VideoRahmen
    {
        public const int SlotCurrentTime = 16;
        public const int SlotDuration = 19;
        public const int SlotIsPaused = 20;
        public const int DxgiObjectGetParent = 6;
        public const int DxgiDeviceGetAdapter = 7;
        public const int DxgiFactoryMakeAssoc = 8;
        public const int DxgiFactoryCreateSwapChain = 10;
        public const int DxgiSwapPresent = 8;
        public const int DxgiSwapGetBuffer = 9;
        public const int DxgiSwapResize = 13;
        public const int D3dMultithreadSet = 5;
        public const uint DeviceFlagBgra = 0x20;
        public const uint DeviceFlagVideo = 0x800;
        public const int EngineStatistikSlot = 46;
        public const int EngineZahlStroemeSlot = 54;
        public const int EngineStromAttributSlot = 55;
        public const int DxgiPresentDoNotWait = 8;
        public const int SwapEffektFlip = 4;
        public const bool RohAufruf = false;

        public static bool BildEreignis(uint code)
        {
            return code == VideoEreignis.FirstFrameReady || code == VideoEreignis.Playing;
        }

        public static bool ZeitPlausibel(double wert)
        {
            // Rejects NaN, infinity, negatives and anything from 86400 seconds (one day) upward.
            return !double.IsNaN(wert) && !double.IsInfinity(wert) &&
                   wert >= 0 && wert < 86400;
        }

        // Beleg formatiert mit Punkt. Ein deutsches Dezimal macht den Beweis
        // unlesbar und zerlegt ihn in Saetze.
        public static string Sekunden(double wert)
        {
            // 1.5 gives "1.500" in any culture.
            return wert.ToString("0.000", CultureInfo.InvariantCulture);
        }

        public static bool TickHatRahmen(int hr)
        {
            return hr == 0;
        }

        public static int Laufbeleg(int code, bool uhrBewegt, bool dxgi,
                                    int transferOk, int presentOk)
        {
            // An existing failure code passes through unchanged. Otherwise the clock must have
            // moved.
            if (code != 0) return code;
            if (!uhrBewegt) return 10;
            // On the DXGI path, at least one transfer and one present must have succeeded: (0,
            // true, true, 3, 0) gives 10.
            if (dxgi && (transferOk <= 0 || presentOk <= 0)) return 10;
            return 0;
        }


        // DXGI_SWAP_CHAIN_DESC.
        [StructLayout(LayoutKind.Explicit, Size = 72)]
        public struct SwapKettenBeschreibung
        {
            [FieldOffset(0)] public uint Width;
            [FieldOffset(4)] public uint Height;
            [FieldOffset(8)] public uint RefreshNum;
            [FieldOffset(12)] public uint RefreshDen;
            [FieldOffset(16)] public uint Format;
            [FieldOffset(20)] public uint Scanline;
            [FieldOffset(24)] public uint Scaling;
            [FieldOffset(28)] public uint SampleCount;
            [FieldOffset(32)] public uint SampleQuality;
            [FieldOffset(36)] public uint BufferUsage;
            [FieldOffset(40)] public uint BufferCount;
            /// <summary>
            /// Offset 48 leaves bytes 44–47 as padding so the window handle is 8-byte aligned. This
            /// layout only fits 8-byte pointers.
            /// </summary>
            [FieldOffset(48)] public IntPtr OutputWindow;
            [FieldOffset(56)] public int Windowed;
            [FieldOffset(60)] public uint SwapEffect;
            [FieldOffset(64)] public uint Flags;
        }
    }
}
