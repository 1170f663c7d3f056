/*
 * Managed declarations of Media Foundation COM interfaces: a source-reader callback, the attribute
 * store and the DXGI device manager. Their methods are called by vtable slot, so the declared
 * order must match the native interfaces exactly. Most methods turn a failed HRESULT into an
 * exception. The ones marked PreserveSig instead return the raw HRESULT, which the caller has to
 * check. On the callback, PreserveSig means the managed implementation returns its own HRESULT to
 * Media Foundation.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DalveVik.Skins
{
    /// <summary>Rückruf des Quell-Lesers (Media Foundation).</summary>
    [ComImport]
    [Guid("deec8d99-fa1d-4d82-84c2-2c8969944867")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILeserRueckruf
    {
        /// <summary>
        /// hr carries the status of the read. The sample arrives as a raw pointer, so the
        /// implementation decides how to wrap or release it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int OnReadSample(int hr, uint stream, uint flags, long timestamp, IntPtr sample);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int OnFlush(uint stream);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        int OnEvent(uint stream, IntPtr ereignis);
    }

    [ComImport]
    [Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        /// <summary>
        /// Item values are passed as raw pointers, so the caller supplies and frees the memory
        /// behind them.
        /// </summary>
        void GetItem(ref Guid key, IntPtr value);
        void GetItemType(ref Guid key, out int type);
        void CompareItem(ref Guid key, IntPtr value, [MarshalAs(UnmanagedType.Bool)] out bool result);
        void Compare(IntPtr theirs, int match, [MarshalAs(UnmanagedType.Bool)] out bool result);
        void GetUINT32(ref Guid key, out uint value);
        void GetUINT64(ref Guid key, out ulong value);
        void GetDouble(ref Guid key, out double value);
        void GetGUID(ref Guid key, out Guid value);
        void GetStringLength(ref Guid key, out uint len);
        void GetString(ref Guid key, IntPtr value, uint cch, IntPtr len);
        void GetAllocatedString(ref Guid key, out IntPtr value, out uint len);
        void GetBlobSize(ref Guid key, out uint size);
        void GetBlob(ref Guid key, IntPtr buf, uint size, IntPtr written);
        void GetAllocatedBlob(ref Guid key, out IntPtr buf, out uint size);
        void GetUnknown(ref Guid key, ref Guid riid, out IntPtr ppv);
        void SetItem(ref Guid key, IntPtr value);
        void DeleteItem(ref Guid key);
        void DeleteAllItems();
        void SetUINT32(ref Guid key, uint value);

        /// <summary>
        /// Returns the HRESULT instead of throwing, so a failed set can be handled without an
        /// exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetUINT64(ref Guid key, ulong value);

        void SetDouble(ref Guid key, double value);
        void SetGUID(ref Guid key, ref Guid value);
        void SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        void SetBlob(ref Guid key, IntPtr buf, uint size);

        /// <summary>
        /// The object is marshalled as IUnknown, and the result is returned as an HRESULT for the
        /// caller to check.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetUnknown(ref Guid key, [MarshalAs(UnmanagedType.IUnknown)] object unk);
    }

    [ComImport]
    [Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFDXGIDeviceManager
    {
        void CloseDeviceHandle(IntPtr device);
        void GetVideoService(IntPtr device, ref Guid riid, out IntPtr service);
        void LockDevice(IntPtr device, ref Guid riid, out IntPtr ppv, [MarshalAs(UnmanagedType.Bool)] bool block);
        void OpenDeviceHandle(out IntPtr device);

        /// <summary>
        /// Binds a device to the manager, and its failure is reported as a returned HRESULT rather
        /// than an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ResetDevice([MarshalAs(UnmanagedType.IUnknown)] object device, uint token);

        void TestDevice(IntPtr device);
        void UnlockDevice(IntPtr device, [MarshalAs(UnmanagedType.Bool)] bool state);
    }
}
