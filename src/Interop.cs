/*
 * Declares the COM interfaces and the variant layout used to drive the Windows Portable Devices
 * stack. Each interface derives from IUnknown and lists its methods in vtable order, because calls
 * are dispatched by slot position, not by name. Reordering, adding or removing a member shifts
 * every later slot. PropVariant exposes only the type tag and the value union at offset 8.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanlevan;

/// <summary>
/// Open must succeed before SendCommand; PtpDevice opens in its constructor and closes in Dispose.
/// </summary>
[ComImport]
[Guid("625e2df8-6392-4cf0-9ad1-3cfa5f17775c")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPortableDevice
{
    void Open([MarshalAs(UnmanagedType.LPWStr)] string id, IPortableDeviceValues clientInfo);
    void SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results);
    void Content(out nint content);
    void Capabilities(out nint caps);
    void Cancel();
    void Close();
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("a1567595-4c2f-4574-a6fa-ecef917b9a40")]
internal interface IPortableDeviceManager
{
    /// <summary>
    /// Devices calls this twice, first with a null array to get the count, and frees each returned
    /// string pointer with FreeCoTaskMem.
    /// </summary>
    void GetDevices([In, Out, MarshalAs(UnmanagedType.LPArray)] nint[] ids, ref uint count);
    void RefreshDeviceList();
    /// <summary>
    /// Uses the same size-query pattern, with cch counted in UTF-16 units; Program.Text drives both
    /// calls.
    /// </summary>
    void GetDeviceFriendlyName([MarshalAs(UnmanagedType.LPWStr)] string id, [In, Out, MarshalAs(UnmanagedType.LPArray)] ushort[] name, ref uint cch);
    void GetDeviceDescription([MarshalAs(UnmanagedType.LPWStr)] string id, [In, Out, MarshalAs(UnmanagedType.LPArray)] ushort[] text, ref uint cch);
    void GetDeviceManufacturer([MarshalAs(UnmanagedType.LPWStr)] string id, [In, Out, MarshalAs(UnmanagedType.LPArray)] ushort[] text, ref uint cch);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("89b2e422-4f1b-4316-bcef-a44afea83eb3")]
internal interface IPortableDevicePropVariantCollection
{
    void GetCount(out uint count);
    void GetAt(uint index, ref PropVariant v);
    void Add(ref PropVariant v);
}

/// Slots that are never called keep their place in the table as stubs.
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("6848f6f2-3155-4f86-b6f5-263eeeab3143")]
internal interface IPortableDeviceValues
{
    void GetCount(out uint count);
    void _GetAt();
    void _SetValue();
    void _GetValue();
    /// <summary>
    /// Strings are passed and returned as LPWStr, so non-ASCII text such as the self test's
    /// survives the round trip.
    /// </summary>
    void SetStringValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] string v);
    void GetStringValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPWStr)] out string v);
    void SetUnsignedIntegerValue(ref PropertyKey key, uint v);
    void GetUnsignedIntegerValue(ref PropertyKey key, out uint v);
    void _SetSignedIntegerValue();
    void _GetSignedIntegerValue();
    void SetUnsignedLargeIntegerValue(ref PropertyKey key, ulong v);
    void GetUnsignedLargeIntegerValue(ref PropertyKey key, out ulong v);
    void _SetSignedLargeIntegerValue();
    void _GetSignedLargeIntegerValue();
    void _SetFloatValue();
    void _GetFloatValue();
    void _SetErrorValue();
    void GetErrorValue(ref PropertyKey key, out int hr);
    void _SetKeyValue();
    void _GetKeyValue();
    void _SetBoolValue();
    void _GetBoolValue();
    void _SetIUnknownValue();
    void _GetIUnknownValue();
    void SetGuidValue(ref PropertyKey key, ref Guid v);
    void GetGuidValue(ref PropertyKey key, out Guid v);
    void SetBufferValue(ref PropertyKey key, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] v, uint cb);
    /// <summary>
    /// The returned buffer is native memory that the caller frees with FreeCoTaskMem, as ExecRead
    /// and SelfTest do.
    /// </summary>
    void GetBufferValue(ref PropertyKey key, out nint v, out uint cb);
    void _SetIPortableDeviceValuesValue();
    void _GetIPortableDeviceValuesValue();
    void SetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, IPortableDevicePropVariantCollection v);
    void GetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, out IPortableDevicePropVariantCollection v);
}

/// <summary>
/// Size 24 reserves room for the whole native variant that GetAt writes into. ulVal and ptr overlay
/// the same bytes, so which one is meaningful depends on vt.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct PropVariant
{
    [FieldOffset(0)] public ushort vt;
    [FieldOffset(8)] public uint ulVal;
    [FieldOffset(8)] public nint ptr;
}
