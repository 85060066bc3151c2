/*
 * Enumerates portable devices and, for a chosen index, reads identity fields and tries to get a
 * shutter count over PTP, printing one JSON object per run. Main dispatches on the first argument.
 * list, read and dump all index the array built by Devices, so an index only holds against a fresh
 * enumeration. Read parses DeviceInfo and picks a vendor path from the manufacturer text and the
 * supported operations. dump is a diagnostic that polls events and scans them for numbers in a
 * range.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Lanlevan;

internal static class Program
{
    private const uint PTP_OK = 0x2001;

    private static string J(string s)
    {
        if (s is null) return "null";
        var sb = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>
    /// The first call, made without a buffer, returns the needed length in UTF-16 units; the second
    /// fills a buffer of that size, and trailing terminators are trimmed. Any exception gives an
    /// empty string, so one unreadable property does not drop the device.
    /// </summary>
    private static string Text(Func<ushort[]?, uint, uint> call)
    {
        try
        {
            var need = call(null, 0);
            if (need == 0) return "";
            var buf = new ushort[need];
            call(buf, need);
            var chars = new char[need];
            for (int i = 0; i < need; i++) chars[i] = (char)buf[i];
            return new string(chars).TrimEnd('\0');
        }
        catch { return ""; }
    }

    private static List<string[]> Devices()
    {
        var mgr = Wpd.Create<IPortableDeviceManager>(Wpd.CLSID_PortableDeviceManager);
        mgr.RefreshDeviceList();
        uint n = 0;
        mgr.GetDevices(null, ref n);
        var list = new List<string[]>();
        if (n == 0) return list;

        var ids = new nint[n];
        mgr.GetDevices(ids, ref n);
        for (int i = 0; i < n; i++)
        {
            // The id is copied to a managed string before its native buffer is freed.
            var id = Marshal.PtrToStringUni(ids[i])!;
            Marshal.FreeCoTaskMem(ids[i]);
            string name = Text((b, c) => { uint cc = c; mgr.GetDeviceFriendlyName(id, b!, ref cc); return cc; });
            string desc = Text((b, c) => { uint cc = c; mgr.GetDeviceDescription(id, b!, ref cc); return cc; });
            string mfgr = Text((b, c) => { uint cc = c; mgr.GetDeviceManufacturer(id, b!, ref cc); return cc; });
            // The slots are id, friendly name, description and manufacturer; callers index them by
            // position.
            list.Add(new[] { id, name, desc, mfgr });
        }
        return list;
    }

    /// Prop values from Canon events, plus every value in the given range.
    /// A photo counter hides among whatever Canon names these.
    private static int Dump(int index, long min, long max)
    {
        var list = Devices();
        var d = list[index];
        using var sel = new PtpDevice(d[0]);

        sel.ExecRead(0x1001, out _);
        // Failures of these mode operations are ignored, so models that reject them are still
        // polled. The finally block resets both to 0 in reverse order.
        try { sel.Exec(0x9114, 1); } catch { }
        try { sel.Exec(0x9115, 1); } catch { }

        var props = new SortedDictionary<uint, string>();
        var hits = new List<string>();
        try
        {
            // Twelve polls, 250 ms apart; on i = 0, 3, 6 and 9, operation 0x911F is re-sent for
            // both property codes.
            for (int i = 0; i < 12; i++)
            {
                if (i % 3 == 0)
                {
                    try { sel.Exec(0x911F, 0xD1AC); } catch { }
                    try { sel.Exec(0x911F, 0xD167); } catch { }
                }
                var ev = sel.ExecRead(0x9116, out _);
                // Each record is a 32-bit size followed by a 32-bit code. Parsing stops at a size
                // under 8, at a size-8, code-0 terminator, or at a record that overruns the
                // buffer. A size of at least 8 guarantees the loop advances.
                for (int off = 0; off + 8 <= ev.Length; )
                {
                    uint size = BitConverter.ToUInt32(ev, off);
                    uint code = BitConverter.ToUInt32(ev, off + 4);
                    if (size < 8 || (size == 8 && code == 0) || off + size > ev.Length) break;
                    // Keeps up to six words after the property code; a later record for the same
                    // property overwrites the earlier text.
                    if (code == 0xC1A9 && size >= 16)
                    {
                        uint prop = BitConverter.ToUInt32(ev, off + 8);
                        var vals = new List<string>();
                        for (int p = off + 12; p + 4 <= off + size && vals.Count < 6; p += 4)
                            vals.Add(BitConverter.ToUInt32(ev, p).ToString());
                        props[prop] = $"size {size - 12}: {string.Join(" ", vals)}";
                    }
                    // Tries a 32-bit window at every 2-byte step of the payload, so values at
                    // unaligned offsets are found too. With the default range of 1000 to 1000000,
                    // a word of 48213 is a hit.
                    for (int p = off + 8; p + 4 <= off + size; p += 2)
                    {
                        uint v = BitConverter.ToUInt32(ev, p);
                        if (v >= min && v <= max)
                            hits.Add($"event 0x{code:X4} prop 0x{(size >= 12 ? BitConverter.ToUInt32(ev, off + 8) : 0):X4} +{p - off}: {v}");
                    }
                    off += (int)size;
                }
                Thread.Sleep(250);
            }
        }
        finally
        {
            try { sel.Exec(0x9115, 0); } catch { }
            try { sel.Exec(0x9114, 0); } catch { }
        }

        // Props print keyed by hex code, in ascending order because they come from the
        // SortedDictionary.
        var sb = new StringBuilder("{\"ok\":true,\"hits\":[");
        sb.Append(string.Join(",", hits.ConvertAll(J)));
        sb.Append("],\"props\":{");
        var parts = new List<string>();
        foreach (var kv in props) parts.Add(J($"0x{kv.Key:X4}") + ":" + J(kv.Value));
        sb.Append(string.Join(",", parts));
        sb.Append("},\"log\":[").Append(string.Join(",", sel.Log.ConvertAll(J))).Append("]}");
        Console.WriteLine(sb.ToString());
        return 0;
    }

    private static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        string cmd = args.Length > 0 ? args[0] : "list";
        try
        {
            if (cmd == "list") return List();
            if (cmd == "dump" && args.Length > 1) return Dump(int.Parse(args[1]), args.Length > 2 ? long.Parse(args[2]) : 1000, args.Length > 3 ? long.Parse(args[3]) : 1000000);
            if (cmd == "read" && args.Length > 1) return Read(int.Parse(args[1]));
            if (cmd == "selftest") return SelfTest();
            // An unknown command or a missing index exits with 2; a thrown exception, including a
            // bad number argument, exits with 1.
            Console.WriteLine("{\"ok\":false,\"error\":\"usage: list | read <index> | selftest\"}");
            return 2;
        }
        catch (Exception ex)
        {
            Console.WriteLine("{\"ok\":false,\"error\":" + J(ex.Message) + "}");
            return 1;
        }
    }

    private static int List()
    {
        var devices = new List<string>();
        int i = 0;
        foreach (var d in Devices())
            devices.Add($"{{\"index\":{i++},\"id\":{J(d[0])},\"name\":{J(d[1])},\"description\":{J(d[2])},\"manufacturer\":{J(d[3])}}}");
        Console.WriteLine("{\"ok\":true,\"devices\":[" + string.Join(",", devices) + "]}");
        return 0;
    }

    private static int Read(int index)
    {
        var list = Devices();
        // The list is rebuilt here, so an index from an earlier list may name another device if
        // the set of devices changed.
        if (index < 0 || index >= list.Count)
            throw new Exception("That camera is no longer connected.");
        var d = list[index];

        using var dev = new PtpDevice(d[0]);
        var info = DeviceInfo.Parse(dev.ExecRead(0x1001, out _));

        // Falls back to the device manager's manufacturer when DeviceInfo's is empty.
        string mfgr = info.Manufacturer.Length > 0 ? info.Manufacturer : d[3];
        long count = -1;
        string method = null;
        string message = null;

        // This path also needs operation 0x9116, the event poll that the count arrives through.
        // Without it, and without the second name match, the generic message is used.
        bool canon = mfgr.IndexOf("Canon", StringComparison.OrdinalIgnoreCase) >= 0
                     && info.Operations.Contains(0x9116);
        bool fuji = mfgr.IndexOf("Fuji", StringComparison.OrdinalIgnoreCase) >= 0;

        if (canon)
        {
            count = CanonEos(dev, out method);
            if (count < 0)
                message = "This Canon model does not share its shutter count over USB. Canon DSLRs do; most R-series mirrorless bodies write it into their photos instead, so check a CR3 file.";
        }
        else if (fuji)
        {
            // Standard PTP — no session needed.
            if (info.Properties.Contains(0xD310))
            {
                var v = dev.ExecRead(0x1015, out var resp, 0xD310);
                if (resp == PTP_OK && v.Length >= 4)
                {
                    // The count is the high 16 bits of the first word; for example, the word
                    // 0x002A0000 gives 42.
                    count = BitConverter.ToUInt32(v, 0) >> 16;
                    method = "Fujifilm 0xD310 TotalShotCount";
                }
            }
            if (count < 0) message = "This Fujifilm model did not report a shot count over USB.";
        }
        else
        {
            message = "Reading the count over USB works for Canon EOS and Fujifilm cameras. For this camera, check a photo instead.";
        }

        // ok is true only when there is a count. Identity fields and the log print either way, and
        // an unset method or message prints as null.
        Console.WriteLine(
            "{\"ok\":" + (count >= 0 ? "true" : "false") +
            ",\"make\":" + J(mfgr) +
            ",\"model\":" + J(info.Model) +
            ",\"serial\":" + J(info.Serial) +
            ",\"firmware\":" + J(info.Version) +
            ",\"count\":" + (count >= 0 ? count.ToString() : "null") +
            ",\"method\":" + J(method) +
            ",\"message\":" + J(message) +
            ",\"log\":[" + string.Join(",", dev.Log.ConvertAll(J)) + "]}");
        return 0;
    }

    /// Ask the shutter counter to report, then read the events back until the
    /// value appears.
    private static long CanonEos(PtpDevice dev, out string method)
    {
        method = null;
        // Failures are ignored; the finally block undoes both modes in reverse order, even if
        // polling throws.
        try { dev.Exec(0x9114, 1); } catch { }
        try { dev.Exec(0x9115, 1); } catch { }
        try { dev.Exec(0x911F, 0xD1AC); } catch { }

        long count = -1;
        try
        {
            // Up to ten polls, stopping once a count is set; in the worst case this sleeps about
            // two seconds.
            for (int attempt = 0; attempt < 10 && count < 0; attempt++)
            {
                var ev = dev.ExecRead(0x9116, out _);
                int off = 0;
                while (off + 8 <= ev.Length)
                {
                    uint size = BitConverter.ToUInt32(ev, off);
                    uint code = BitConverter.ToUInt32(ev, off + 4);
                    if (size < 8 || (size == 8 && code == 0) || off + size > ev.Length) break;
                    if (code == 0xC1A9 && size >= 16)
                    {
                        uint prop = BitConverter.ToUInt32(ev, off + 8);
                        uint val = BitConverter.ToUInt32(ev, off + 12);
                        // Zero is treated as not yet reported; if several records match, the last
                        // one wins.
                        if (prop == 0xD1AC /* ShutterCounter */ && val > 0)
                        {
                            count = val;
                            method = "Canon EOS 0xD1AC ShutterCounter";
                        }
                    }
                    off += (int)size;
                }
                // Not every body sends it at once; wait and poll again.
                if (count < 0) Thread.Sleep(200);
            }
        }
        finally
        {
            try { dev.Exec(0x9115, 0); } catch { }
            try { dev.Exec(0x9114, 0); } catch { }
        }
        // -1 means no count was seen.
        return count;
    }

    /// Marshalling exercised without a camera attached.
    private static int SelfTest()
    {
        // Sets and then reads back each accessor the program uses, so a slot out of order in
        // IPortableDeviceValues shows up as a wrong value or a failure.
        var v = Wpd.Values();
        var s1 = new PropertyKey(Wpd.MTPX, 1);
        var s2 = new PropertyKey(Wpd.MTPX, 2);
        var s3 = new PropertyKey(Wpd.MTPX, 3);
        var s4 = new PropertyKey(Wpd.MTPX, 4);
        var s5 = new PropertyKey(Wpd.MTPX, 5);
        v.SetStringValue(ref s1, "héllo");
        v.SetUnsignedIntegerValue(ref s2, 0xD1AC);
        v.SetUnsignedLargeIntegerValue(ref s3, 1234567890123);
        v.SetGuidValue(ref s4, ref Wpd.MTPX);
        v.SetBufferValue(ref s5, [1, 2, 3, 4, 5], 5);

        v.GetStringValue(ref s1, out string str);
        v.GetUnsignedIntegerValue(ref s2, out uint u32);
        v.GetUnsignedLargeIntegerValue(ref s3, out ulong u64);
        v.GetGuidValue(ref s4, out Guid g);
        v.GetBufferValue(ref s5, out nint buf, out uint cb);
        var back = new byte[cb];
        Marshal.Copy(buf, back, 0, (int)cb);
        Marshal.FreeCoTaskMem(buf);
        v.GetCount(out uint n);

        var coll = Wpd.Create<IPortableDevicePropVariantCollection>(Wpd.CLSID_PropVariantCollection);
        // Has the same shape that Params builds; 54032 is 0xD310.
        var item = new PropVariant { vt = 19, ulVal = 54032 };
        coll.Add(ref item);
        coll.Add(ref item);
        coll.GetCount(out uint cn);
        var got = new PropVariant();
        coll.GetAt(1, ref got);

        var key = new PropertyKey(Wpd.MTPX, 6);
        v.SetIPortableDevicePropVariantCollectionValue(ref key, coll);
        v.GetIPortableDevicePropVariantCollectionValue(ref key, out var back2);
        // Reading the collection back through the values object checks that the interface pointer
        // survives with both items.
        back2.GetCount(out uint cn2);

        bool ok = str == "héllo" && u32 == 0xD1AC && u64 == 1234567890123UL
                  && g == Wpd.MTPX && cb == 5 && back[4] == 5 && n == 5
                  && cn == 2 && got.vt == 19 && got.ulVal == 54032 && cn2 == 2;

        int devices = Devices().Count;    // exercises the manager interface
        Console.WriteLine("{\"ok\":" + (ok ? "true" : "false")
            + ",\"values\":" + n + ",\"collection\":" + cn
            + ",\"pointerSize\":" + IntPtr.Size + ",\"devices\":" + devices + "}");
        return ok ? 0 : 1;
    }
}
