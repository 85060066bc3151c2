// Stand-in for the cameras attached over USB, compiled in off Windows: each is an entry of the JSON
// file that the environment variable LANLEVAN_CAMERAS names; with it unset, none is attached. It
// answers the PTP operations that the program sends from its entry's info, operations and properties.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Lanlevan;

internal class Camera
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    /// What the camera itself answers: manufacturer, model, version and serial.
    public Dictionary<string, string> Info { get; set; } = new();
    public List<string> Operations { get; set; } = new();
    /// Raw 32-bit values under their hex codes.
    public Dictionary<string, uint> Properties { get; set; } = new();

    private bool eventMode;
    private readonly List<byte> events = new();

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static List<Camera> Attached()
    {
        var path = Environment.GetEnvironmentVariable("LANLEVAN_CAMERAS");
        return string.IsNullOrEmpty(path) ? new() : JsonSerializer.Deserialize<List<Camera>>(File.ReadAllText(path), Options)!;
    }

    public static Camera Find(List<Camera> cameras, string id) =>
        cameras.Find(c => c.Id == id) ?? throw new COMException($"No device {id} is attached.", unchecked((int)0x80070490));

    private static ushort Code(string hex) => Convert.ToUInt16(hex, 16);

    private bool Holds(uint code, out uint value)
    {
        foreach (var (k, v) in Properties)
            if (Code(k) == code) { value = v; return true; }
        value = 0;
        return false;
    }

    /// Runs a PTP operation and gives back its response code; data is what its data phase carries.
    public uint Run(uint op, uint[] ps, out byte[] data)
    {
        data = Array.Empty<byte>();
        if (!Operations.Exists(o => Code(o) == op)) return 0x2005;
        switch (op)
        {
            case 0x1001:
                data = DeviceInfoDataset();
                break;
            case 0x1015:
                if (!Holds(ps[0], out var value)) return 0x200A;
                data = BitConverter.GetBytes(value);
                break;
            case 0x9115:
                eventMode = ps[0] != 0;
                break;
            case 0x911F:
                if (eventMode && Holds(ps[0], out var v))
                    foreach (var u in new[] { 16u, 0xC1A9u, ps[0], v }) events.AddRange(BitConverter.GetBytes(u));
                break;
            case 0x9116:
                events.AddRange(new byte[8]);
                data = events.ToArray();
                events.Clear();
                break;
        }
        return 0x2001;
    }

    /// The DeviceInfo dataset in PTP order; event and format arrays are empty.
    private byte[] DeviceInfoDataset()
    {
        var d = new List<byte>();
        void u16(ushort v) => d.AddRange(BitConverter.GetBytes(v));
        void u32(uint v) => d.AddRange(BitConverter.GetBytes(v));
        void str(string s)
        {
            if (s.Length > 0) s += "\0";
            d.Add((byte)s.Length);
            d.AddRange(Encoding.Unicode.GetBytes(s));
        }
        void arr(List<string> codes)
        {
            u32((uint)codes.Count);
            foreach (var c in codes) u16(Code(c));
        }
        u16(100); u32(0); u16(0); str(""); u16(0);
        arr(Operations); arr(new()); arr(new(Properties.Keys)); arr(new()); arr(new());
        foreach (var key in new[] { "manufacturer", "model", "version", "serial" }) str(Info[key]);
        return d.ToArray();
    }
}
