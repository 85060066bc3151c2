/*
 * Reads a PTP DeviceInfo byte buffer field by field, in the fixed order the dataset lays them out,
 * using one cursor shared by small local readers. Fields it does not keep are still read, only to
 * move the cursor.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Lanlevan;

/// Parses a PTP DeviceInfo dataset.
internal class DeviceInfo
{
    public uint VendorExtensionId;
    public string VendorExtensionDesc = "";
    public string Manufacturer = "";
    public string Model = "";
    public string Version = "";
    public string Serial = "";
    public HashSet<ushort> Operations = new();
    public HashSet<ushort> Properties = new();

    public static DeviceInfo Parse(byte[] d)
    {
        var i = 0;
        // The readers share i, so every call advances it, and the call order below must follow the
        // dataset's field order.
        ushort u16() { var v = BitConverter.ToUInt16(d, i); i += 2; return v; }
        uint   u32() { var v = BitConverter.ToUInt32(d, i); i += 4; return v; }
        string str()
        {
            // The length byte counts two-byte characters, so n = 3 consumes 6 more bytes, and n =
            // 0 consumes none.
            int n = d[i++];
            if (n == 0) return "";
            var s = Encoding.Unicode.GetString(d, i, n * 2);
            i += n * 2;
            return s.TrimEnd('\0');
        }
        HashSet<ushort> arr()
        {
            var s = new HashSet<ushort>();
            var n = u32();
            for (uint k = 0; k < n; k++) s.Add(u16());
            return s;
        }

        u16();
        var info = new DeviceInfo { VendorExtensionId = u32() };
        u16();
        info.VendorExtensionDesc = str();
        u16();
        info.Operations = arr();
        arr();
        info.Properties = arr();
        arr(); arr();
        info.Manufacturer = str();
        info.Model = str();
        info.Version = str();
        info.Serial = str();
        return info;
    }
}
