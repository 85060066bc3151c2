// Stand-in for the Windows Portable Devices device object (CLSID_PortableDevice), compiled in off
// Windows, where there is no COM: it takes the MTP extension commands that PtpDevice sends and runs
// their PTP operations on the stand-in camera of the LANLEVAN_CAMERAS file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Lanlevan;

[Guid("728a21c5-3d9e-48d7-9810-864848f0f404")]
internal class PortableDevice : IPortableDevice
{
    private const int E_NOTIMPL = unchecked((int)0x80004001);
    private const int E_INVALIDARG = unchecked((int)0x80070057);

    private Camera camera = null!;
    /// Each read's response code and the data not yet handed back, under its transfer context.
    private readonly Dictionary<string, (uint Resp, MemoryStream Data)> transfers = new();
    private int next;

    public void Open(string id, IPortableDeviceValues clientInfo) => camera = Camera.Find(Camera.Attached(), id);

    /// The results always carry HResult: 0, or the failure of a command it doesn't take.
    public void SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results)
    {
        var res = new PortableDeviceValues();
        res.Items[Wpd.HResult] = Answer(parameters, res);
        results = res;
    }

    private int Answer(IPortableDeviceValues p, PortableDeviceValues res)
    {
        p.GetGuidValue(ref Wpd.CommandCategory, out var category);
        p.GetUnsignedIntegerValue(ref Wpd.CommandId, out var id);
        if (category != Wpd.MTPX) return E_NOTIMPL;
        switch (id)
        {
            case Wpd.CMD_NO_DATA:
                res.SetUnsignedIntegerValue(ref Wpd.RespCode, Run(p, out _));
                return 0;
            case Wpd.CMD_READ:
                var ctx = (++next).ToString();
                transfers[ctx] = (Run(p, out var data), new MemoryStream(data));
                res.SetStringValue(ref Wpd.Context, ctx);
                res.SetUnsignedLargeIntegerValue(ref Wpd.TotalSize, (ulong)data.Length);
                return 0;
            case Wpd.CMD_READ_DATA or Wpd.CMD_END:
                p.GetStringValue(ref Wpd.Context, out var context);
                if (!transfers.TryGetValue(context, out var t)) return E_INVALIDARG;
                if (id == Wpd.CMD_END)
                {
                    transfers.Remove(context);
                    res.SetUnsignedIntegerValue(ref Wpd.RespCode, t.Resp);
                    return 0;
                }
                p.GetUnsignedIntegerValue(ref Wpd.BytesToRead, out var want);
                var buf = new byte[want];
                var got = (uint)t.Data.Read(buf, 0, buf.Length);
                res.SetBufferValue(ref Wpd.Data, buf, got);
                res.SetUnsignedIntegerValue(ref Wpd.BytesRead, got);
                return 0;
            default:
                return E_NOTIMPL;
        }
    }

    private uint Run(IPortableDeviceValues p, out byte[] data)
    {
        p.GetUnsignedIntegerValue(ref Wpd.OpCode, out var op);
        p.GetIPortableDevicePropVariantCollectionValue(ref Wpd.OpParams, out var c);
        c.GetCount(out var n);
        var ps = new uint[n];
        for (uint i = 0; i < n; i++)
        {
            var v = new PropVariant();
            c.GetAt(i, ref v);
            ps[i] = v.ulVal;
        }
        return camera.Run(op, ps, out data);
    }

    public void Content(out nint content) => throw new NotImplementedException();
    public void Capabilities(out nint caps) => throw new NotImplementedException();
    public void Cancel() => throw new NotImplementedException();
    public void Close() => transfers.Clear();
}
