// Stand-in for the Windows Portable Devices values object (CLSID_Values), compiled in off Windows,
// where there is no COM: it keeps each value in memory under its key.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lanlevan;

[Guid("0c15d503-d017-47ce-9016-7b3f978721cc")]
internal class PortableDeviceValues : IPortableDeviceValues
{
    /// The stand-in device puts its HRESULT here as an int, which GetErrorValue gives back.
    internal readonly Dictionary<PropertyKey, object> Items = new();

    /// A key never set throws element not found, as Windows does.
    private T Get<T>(PropertyKey key) =>
        Items.TryGetValue(key, out var v) ? (T)v : throw new COMException("Element not found.", unchecked((int)0x80070490));

    public void GetCount(out uint count) => count = (uint)Items.Count;
    /// <summary>
    /// These members throw NotImplementedException in this stub, while the Windows values object
    /// implements GetAt, SetValue, GetValue and the other typed getters and setters, so only the
    /// named typed accessors below can be used here.
    /// </summary>
    public void _GetAt() => throw new NotImplementedException();
    public void _SetValue() => throw new NotImplementedException();
    public void _GetValue() => throw new NotImplementedException();
    public void SetStringValue(ref PropertyKey key, string v) => Items[key] = v;
    public void GetStringValue(ref PropertyKey key, out string v) => v = Get<string>(key);
    public void SetUnsignedIntegerValue(ref PropertyKey key, uint v) => Items[key] = v;
    public void GetUnsignedIntegerValue(ref PropertyKey key, out uint v) => v = Get<uint>(key);
    public void _SetSignedIntegerValue() => throw new NotImplementedException();
    public void _GetSignedIntegerValue() => throw new NotImplementedException();
    public void SetUnsignedLargeIntegerValue(ref PropertyKey key, ulong v) => Items[key] = v;
    public void GetUnsignedLargeIntegerValue(ref PropertyKey key, out ulong v) => v = Get<ulong>(key);
    public void _SetSignedLargeIntegerValue() => throw new NotImplementedException();
    public void _GetSignedLargeIntegerValue() => throw new NotImplementedException();
    public void _SetFloatValue() => throw new NotImplementedException();
    public void _GetFloatValue() => throw new NotImplementedException();
    public void _SetErrorValue() => throw new NotImplementedException();
    public void GetErrorValue(ref PropertyKey key, out int hr) => hr = Get<int>(key);
    public void _SetKeyValue() => throw new NotImplementedException();
    public void _GetKeyValue() => throw new NotImplementedException();
    public void _SetBoolValue() => throw new NotImplementedException();
    public void _GetBoolValue() => throw new NotImplementedException();
    public void _SetIUnknownValue() => throw new NotImplementedException();
    public void _GetIUnknownValue() => throw new NotImplementedException();
    public void SetGuidValue(ref PropertyKey key, ref Guid v) => Items[key] = v;
    public void GetGuidValue(ref PropertyKey key, out Guid v) => v = Get<Guid>(key);
    public void SetBufferValue(ref PropertyKey key, byte[] v, uint cb) => Items[key] = v[..(int)cb];

    public void GetBufferValue(ref PropertyKey key, out nint v, out uint cb)
    {
        var b = Get<byte[]>(key);
        v = Marshal.AllocCoTaskMem(b.Length);
        Marshal.Copy(b, 0, v, b.Length);
        cb = (uint)b.Length;
    }

    public void _SetIPortableDeviceValuesValue() => throw new NotImplementedException();
    public void _GetIPortableDeviceValuesValue() => throw new NotImplementedException();
    public void SetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, IPortableDevicePropVariantCollection v) => Items[key] = v;
    public void GetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, out IPortableDevicePropVariantCollection v) =>
        v = Get<IPortableDevicePropVariantCollection>(key);
}
