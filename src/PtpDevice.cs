/*
 * Holds one opened portable device and runs PTP operations through the MTP extension commands of
 * SendCommand. Each command is a fresh values object tagged with the extension category and a
 * command id, and Send turns a failing HRESULT into an exception. Exec has no data phase, while
 * ExecRead runs start, data and end commands tied together by a context string. Both append a line
 * to Log.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lanlevan;

/// Runs a PTP operation by wrapping it in a WPD MTP command.
internal class PtpDevice : IDisposable
{
    private readonly IPortableDevice dev;
    /// <summary>
    /// Gets one entry per completed Exec or ExecRead; a call that throws adds none.
    /// </summary>
    public readonly List<string> Log = new();

    public PtpDevice(string pnpId)
    {
        dev = Wpd.Create<IPortableDevice>(Wpd.CLSID_PortableDevice);
        var info = Wpd.Values();
        info.SetStringValue(ref Wpd.ClientName, "Lanlevan");
        info.SetUnsignedIntegerValue(ref Wpd.ClientQos, 0x00020000);
        dev.Open(pnpId, info);
    }

    private IPortableDeviceValues Command(uint id)
    {
        var p = Wpd.Values();
        p.SetGuidValue(ref Wpd.CommandCategory, ref Wpd.MTPX);
        p.SetUnsignedIntegerValue(ref Wpd.CommandId, id);
        return p;
    }

    private IPortableDeviceValues Send(IPortableDeviceValues p)
    {
        dev.SendCommand(0, p, out var res);
        // Negative HRESULTs are rethrown, so callers only see successful results.
        res.GetErrorValue(ref Wpd.HResult, out int hr);
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
        return res;
    }

    private static IPortableDevicePropVariantCollection Params(uint[] ps)
    {
        var c = Wpd.Create<IPortableDevicePropVariantCollection>(Wpd.CLSID_PropVariantCollection);
        foreach (var u in ps)
        {
            // Each parameter becomes a type-19 variant holding its 32-bit value; no parameters
            // give an empty collection.
            var v = new PropVariant { vt = 19, ulVal = u };
            c.Add(ref v);
        }
        return c;
    }

    /// No data phase. Returns the PTP response code.
    public uint Exec(uint op, params uint[] ps)
    {
        var m = Command(Wpd.CMD_NO_DATA);
        m.SetUnsignedIntegerValue(ref Wpd.OpCode, op);
        m.SetIPortableDevicePropVariantCollectionValue(ref Wpd.OpParams, Params(ps));
        Send(m).GetUnsignedIntegerValue(ref Wpd.RespCode, out uint resp);
        Log.Add($"op 0x{op:X4} -> 0x{resp:X4}");
        return resp;
    }

    /// A read exchange: start, then pull the data back a buffer at a time, then
    /// close the exchange so the next one can start.
    public byte[] ExecRead(uint op, out uint resp, params uint[] ps)
    {
        var s = Command(Wpd.CMD_READ);
        s.SetUnsignedIntegerValue(ref Wpd.OpCode, op);
        s.SetIPortableDevicePropVariantCollectionValue(ref Wpd.OpParams, Params(ps));
        var r = Send(s);

        r.GetStringValue(ref Wpd.Context, out string ctx);
        ulong total = 0;
        // When no total size is given, total stays 0, the loop below requests nothing, and an
        // empty array is returned.
        try { r.GetUnsignedLargeIntegerValue(ref Wpd.TotalSize, out total); } catch { /* not reported up front */ }

        var all = new List<byte>();
        try
        {
            while ((ulong)all.Count < total)
            {
                // Chunks are at most 256 KiB; for example, a total of 600000 reads 262144, then
                // 262144, then 75712.
                uint want = (uint)Math.Min(total - (ulong)all.Count, 256 * 1024);
                var d = Command(Wpd.CMD_READ_DATA);
                d.SetStringValue(ref Wpd.Context, ctx);
                d.SetUnsignedIntegerValue(ref Wpd.BytesToRead, want);
                d.SetBufferValue(ref Wpd.Data, new byte[want], want);

                var res = Send(d);
                uint got = 0;
                try { res.GetUnsignedIntegerValue(ref Wpd.BytesRead, out got); } catch { }
                res.GetBufferValue(ref Wpd.Data, out nint ptr, out uint cb);
                // Uses BytesRead when it is nonzero, capped at the returned buffer length, and
                // otherwise the whole buffer. An empty chunk ends the loop, so a device that
                // returns nothing cannot keep it spinning.
                var chunk = new byte[got == 0 ? cb : Math.Min(got, cb)];
                Marshal.Copy(ptr, chunk, 0, chunk.Length);
                Marshal.FreeCoTaskMem(ptr);
                if (chunk.Length == 0) break;
                all.AddRange(chunk);
            }
        }
        finally
        {
            // The end command must be sent even after a short or failed read, otherwise the next
            // exchange on this device cannot start.
            var end = Command(Wpd.CMD_END);
            end.SetStringValue(ref Wpd.Context, ctx);
            // resp comes from the end command, so it is the response code for the whole operation.
            Send(end).GetUnsignedIntegerValue(ref Wpd.RespCode, out resp);
        }
        Log.Add($"op 0x{op:X4} -> 0x{resp:X4}, {all.Count} bytes");
        return all.ToArray();
    }

    public void Dispose()
    {
        // Close errors are swallowed, so disposal after a failed exchange does not replace the
        // original exception.
        try { dev.Close(); } catch { }
    }
}
