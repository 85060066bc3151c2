/*
 * Builds a PTP DeviceInfo dataset by hand and checks that DeviceInfo.Parse reads its header,
 * strings and code arrays back, and that it throws on a dataset cut short.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Lanlevan.Tests;

public class DeviceInfoTests
{
    private static byte[] Dataset()
    {
        var d = new List<byte>();
        void u16(ushort v) => d.AddRange(BitConverter.GetBytes(v));
        void u32(uint v) => d.AddRange(BitConverter.GetBytes(v));
        void str(string s)
        {
            // The length byte counts characters including the terminator, so "Canon Inc." gives 11
            // followed by 22 bytes of UTF-16.
            d.Add((byte)(s.Length + 1));
            d.AddRange(Encoding.Unicode.GetBytes(s + "\0"));
        }
        void arr(params ushort[] codes)
        {
            u32((uint)codes.Length);
            foreach (var c in codes) u16(c);
        }
        // Fields in PTP order: standard version, vendor extension ID 11, vendor extension version,
        // vendor extension description, then functional mode.
        u16(100); u32(11); u16(100); str("canon.com: 1.0"); u16(0);
        arr(0x1001, 0x1015, 0x9116);
        // The events-supported array comes before the properties array, so Parse must skip it to
        // find 0xD1AC and 0xD167.
        arr(0xC1A9);
        arr(0xD1AC, 0xD167);
        // Capture formats, then image formats.
        arr(0x3801); arr(0x3801, 0xB108);
        str("Canon Inc."); str("Canon EOS 5D Mark IV"); str("3-1.0.4"); str("012345678901");
        return d.ToArray();
    }

    [Fact]
    public void ParseReadsStringsOperationsAndProperties()
    {
        var info = DeviceInfo.Parse(Dataset());

        Assert.Equal(11u, info.VendorExtensionId);
        Assert.Equal("canon.com: 1.0", info.VendorExtensionDesc);
        Assert.Equal("Canon Inc.", info.Manufacturer);
        Assert.Equal("Canon EOS 5D Mark IV", info.Model);
        Assert.Equal("3-1.0.4", info.Version);
        Assert.Equal("012345678901", info.Serial);
        Assert.Equal(new HashSet<ushort> { 0x1001, 0x1015, 0x9116 }, info.Operations);
        Assert.Equal(new HashSet<ushort> { 0xD1AC, 0xD167 }, info.Properties);
    }

    [Fact]
    public void ParseOfACutShortDatasetThrows()
    {
        var d = Dataset();
        // Dropping the last 5 bytes cuts into the serial string, so the parser must reach past the
        // end.
        Assert.ThrowsAny<Exception>(() => DeviceInfo.Parse(d[..(d.Length - 5)]));
    }
}
