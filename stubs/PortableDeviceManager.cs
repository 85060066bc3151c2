// Stand-in for the Windows Portable Devices manager (CLSID_PortableDeviceManager), compiled in off
// Windows, where there is no COM: the attached devices are the entries of the LANLEVAN_CAMERAS file.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lanlevan;

[Guid("0af10cec-2ecd-4b92-9581-34f6ae0637f3")]
internal class PortableDeviceManager : IPortableDeviceManager
{
    private List<Camera> cameras = Camera.Attached();

    public void GetDevices(nint[] ids, ref uint count)
    {
        if (ids == null) { count = (uint)cameras.Count; return; }
        count = Math.Min(count, (uint)cameras.Count);
        for (int i = 0; i < count; i++) ids[i] = Marshal.StringToCoTaskMemUni(cameras[i].Id);
    }

    public void RefreshDeviceList() => cameras = Camera.Attached();

    public void GetDeviceFriendlyName(string id, ushort[] name, ref uint cch) => Text(Camera.Find(cameras, id).Name, name, ref cch);
    public void GetDeviceDescription(string id, ushort[] text, ref uint cch) => Text(Camera.Find(cameras, id).Description, text, ref cch);
    public void GetDeviceManufacturer(string id, ushort[] text, ref uint cch) => Text(Camera.Find(cameras, id).Manufacturer, text, ref cch);

    /// With a null buffer only the length, terminator included, is given back in cch.
    private static void Text(string s, ushort[] buf, ref uint cch)
    {
        cch = (uint)s.Length + 1;
        if (buf == null) return;
        for (int i = 0; i < s.Length; i++) buf[i] = s[i];
        buf[s.Length] = 0;
    }
}
