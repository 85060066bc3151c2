// Stand-in for the cameras attached over USB, compiled in off Windows: each is an entry of the JSON
// file that the environment variable LANLEVAN_CAMERAS names; with it unset, none is attached.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Lanlevan;

internal class Camera
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Manufacturer { get; set; } = "";

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static List<Camera> Attached()
    {
        var path = Environment.GetEnvironmentVariable("LANLEVAN_CAMERAS");
        return string.IsNullOrEmpty(path) ? new() : JsonSerializer.Deserialize<List<Camera>>(File.ReadAllText(path), Options)!;
    }

    public static Camera Find(List<Camera> cameras, string id) =>
        cameras.Find(c => c.Id == id) ?? throw new COMException($"No device {id} is attached.", unchecked((int)0x80070490));
}
