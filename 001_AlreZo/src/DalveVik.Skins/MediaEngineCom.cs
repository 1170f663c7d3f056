using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DalveVik.Skins
{
    /// <summary>Media-Engine (mfmediaengine.h), die ganze Tabelle in SDK-Reihenfolge.</summary>
    [ComImport]
    [Guid("98a1b0bb-03eb-4935-ae7c-93c1fa0e1c93")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaEngine
    {
        /// <summary>
        /// Members must stay in exactly this order and count, because COM calls go by vtable slot:
        /// inserting, removing or reordering one shifts every later call to the wrong native
        /// method.
        /// </summary>
        void GetError(out IMFMediaError error);
        void SetErrorCode(ushort error);
        void SetSourceElements(IntPtr elemente);
        /// <summary>
        /// With PreserveSig the HRESULT comes back as the int result instead of being thrown, so
        /// callers must check it themselves; members without it throw on a failing HRESULT.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetSource([MarshalAs(UnmanagedType.BStr)] string url);
        void GetCurrentSource([MarshalAs(UnmanagedType.BStr)] out string url);
        /// <summary>
        /// These native methods return the value itself rather than an HRESULT, so PreserveSig is
        /// required here; without it the marshaller would read the value as an HRESULT.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        ushort GetNetworkState();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetPreload();
        void SetPreload(int preload);
        void GetBuffered(out IntPtr bereiche);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Load();
        void CanPlayType([MarshalAs(UnmanagedType.BStr)] string typ, out int antwort);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        ushort GetReadyState();
        /// <summary>
        /// Marshalled as the 4-byte Win32 BOOL, so any non-zero value reads as true.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool IsSeeking();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        double GetCurrentTime();
        void SetCurrentTime(double zeit);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        double GetStartTime();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        double GetDuration();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool IsPaused();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        double GetDefaultPlaybackRate();
        void SetDefaultPlaybackRate(double rate);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        double GetPlaybackRate();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetPlaybackRate(double rate);
        void GetPlayed(out IntPtr bereiche);
        void GetSeekable(out IntPtr bereiche);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool IsEnded();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool GetAutoPlay();
        void SetAutoPlay([MarshalAs(UnmanagedType.Bool)] bool an);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool GetLoop();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetLoop([MarshalAs(UnmanagedType.Bool)] bool an);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Play();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool GetMuted();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetMuted([MarshalAs(UnmanagedType.Bool)] bool stumm);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        double GetVolume();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetVolume(double laut);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool HasVideo();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        [return: MarshalAs(UnmanagedType.Bool)]
        bool HasAudio();
        void GetNativeVideoSize(out uint breite, out uint hoehe);
        void GetVideoAspectRatio(out uint x, out uint y);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Shutdown();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int TransferVideoFrame(IntPtr ziel, IntPtr quelle, IntPtr zielRect, IntPtr rand);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int OnVideoStreamTick(out long pts);
    }

    /// <summary>
    /// Implemented on the managed side; the int returned from EventNotify is the HRESULT handed
    /// back to the engine.
    /// </summary>
    [ComImport]
    [Guid("fee7c112-e776-42b5-9bbf-0048524e2bd5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaEngineNotify
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int EventNotify(uint eventCode, IntPtr param1, uint param2);
    }

    [ComImport]
    [Guid("4d645ace-26aa-4688-9be1-df3516990b93")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaEngineClassFactory
    {
        /// <summary>
        /// Failure comes back as an HRESULT instead of an exception; engine is only usable when the
        /// result is zero or positive.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreateInstance(uint flags, IMFAttributes attr, out IMFMediaEngine engine);
        void CreateTimeRange(out IntPtr bereich);
        void CreateError(out IMFMediaError fehler);
    }

    [ComImport]
    [Guid("fc0e10d2-ab2a-4501-a951-06bb1075184c")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaError
    {
        /// <summary>
        /// Returns the code directly, not an HRESULT, hence PreserveSig.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        ushort GetErrorCode();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetExtendedErrorCode();
        void SetErrorCode(ushort fehler);
        void SetExtendedErrorCode(int fehler);
    }
}
