/*
 * Managed declarations for the Windows desktop-wallpaper COM object. Creating DesktopWallpaperCo
 * with new yields a runtime-callable wrapper that can be cast to IDesktopWallpaper. The interface
 * methods are called by vtable slot, so their order must stay exactly as declared: inserting or
 * moving one would make calls land in the wrong native method. Failed HRESULTs surface as
 * exceptions because none of the methods preserves its signature.
 */
using System;
using System.Runtime.InteropServices;

namespace DalveVik.Skins
{
    /// <summary>
    /// The numeric values match the Windows position constants and are passed to SetPosition
    /// unchanged, so they must not be renumbered.
    /// </summary>
    public enum DESKTOP_WALLPAPER_POSITION : int
    {
        Center = 0,
        Tile = 1,
        Stretch = 2,
        Fit = 3,
        Fill = 4,
        Span = 5,
    }

    /// <summary>
    /// The sequential layout of four ints matches the Win32 RECT filled by GetMonitorRECT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>Die COM-Klasse DesktopWallpaper; liefert <see cref="IDesktopWallpaper"/>.</summary>
    [ComImport]
    [Guid("C2CF3110-460E-4FC1-B9D0-8A1C0C9CC4BD")]
    public class DesktopWallpaperCo { }

    /// <summary>Windows' eigenes Desktop-Hintergrundbild (COM).</summary>
    [ComImport]
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDesktopWallpaper
    {
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID);

        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMonitorDevicePathAt(uint monitorIndex);

        [return: MarshalAs(UnmanagedType.U4)]
        uint GetMonitorDevicePathCount();

        void GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorID, out RECT displayRect);

        void SetBackgroundColor([MarshalAs(UnmanagedType.U4)] uint color);

        [return: MarshalAs(UnmanagedType.U4)]
        uint GetBackgroundColor();

        void SetPosition([MarshalAs(UnmanagedType.I4)] DESKTOP_WALLPAPER_POSITION position);

        [return: MarshalAs(UnmanagedType.I4)]
        DESKTOP_WALLPAPER_POSITION GetPosition();

        /// <summary>
        /// Slideshow items are exchanged as raw pointers, so any conversion and release is left to
        /// the caller.
        /// </summary>
        void SetSlideshow(IntPtr items);
        IntPtr GetSlideshow();
        void SetSlideshowOptions(int options, uint slideshowTick);
        void GetSlideshowOptions(out int options, out uint slideshowTick);
        void AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string monitorID, int direction);
        void GetStatus(out int status);
        void Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
    }
}
