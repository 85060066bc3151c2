/*
 * Checks that PtpDevice.ExecRead sends the end-of-transfer command even when a data read fails,
 * using a hand-made device in place of the driver.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

namespace Lanlevan.Tests;

public class PtpDeviceTests
{
    /// A device whose driver fails every data read of a transfer, and that notes the end command.
    private class FailingReads : IPortableDevice
    {
        public bool Ended;

        /// <summary>
        /// Every reply carries context "1", total size 8 and response 0x2001, so the transfer
        /// starts normally; only the data-read command gets a failing HRESULT.
        /// </summary>
        public void SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results)
        {
            parameters.GetUnsignedIntegerValue(ref Wpd.CommandId, out var id);
            var res = new PortableDeviceValues();
            res.Items[Wpd.HResult] = id == Wpd.CMD_READ_DATA ? unchecked((int)0x80004005) : 0;
            res.SetStringValue(ref Wpd.Context, "1");
            res.SetUnsignedLargeIntegerValue(ref Wpd.TotalSize, 8);
            res.SetUnsignedIntegerValue(ref Wpd.RespCode, 0x2001);
            Ended |= id == Wpd.CMD_END;
            results = res;
        }

        public void Open(string id, IPortableDeviceValues clientInfo) { }
        public void Content(out nint content) => throw new NotImplementedException();
        public void Capabilities(out nint caps) => throw new NotImplementedException();
        public void Cancel() { }
        public void Close() { }
    }

    [Fact]
    public void AFailedDataReadStillEndsTheTransfer()
    {
        var fake = new FailingReads();
        // GetUninitializedObject skips the constructor so no device is opened; the private dev
        // field is then set to the fake by reflection.
        var dev = (PtpDevice)RuntimeHelpers.GetUninitializedObject(typeof(PtpDevice));
        typeof(PtpDevice).GetField("dev", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(dev, fake);

        // The failed read must surface as a COMException.
        Assert.Throws<COMException>(() => dev.ExecRead(0x1001, out _));
        // The end command must still have gone out after the failure.
        Assert.True(fake.Ended);
    }
}
