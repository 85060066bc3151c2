using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Lanlevan.Tests;

/// Runs the program through its entry point, as a user does, on the sample cameras of stubs/.
public class ProgramTests
{
    private static readonly string Cameras = Path.Combine(AppContext.BaseDirectory, "cameras.json");

    private static (int Exit, JsonElement Json) Run(params string[] args)
    {
        Environment.SetEnvironmentVariable("LANLEVAN_CAMERAS", Cameras);
        var output = new StringWriter();
        Console.SetOut(output);
        var exit = (int)typeof(Wpd).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
        return (exit, JsonDocument.Parse(output.ToString()).RootElement);
    }

    private static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    [Fact]
    public void ListGivesTheAttachedDevicesInOrder()
    {
        var (exit, json) = Run("list");

        var expected = JsonDocument.Parse(File.ReadAllText(Cameras)).RootElement.EnumerateArray()
            .Select((c, i) => (i, S(c, "id"), S(c, "name"), S(c, "description"), S(c, "manufacturer")));
        var devices = json.GetProperty("devices").EnumerateArray()
            .Select(d => (d.GetProperty("index").GetInt32(), S(d, "id"), S(d, "name"), S(d, "description"), S(d, "manufacturer")));
        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal(4, devices.Count());
        Assert.Equal(expected, devices);
    }

    [Fact]
    public void SelftestPasses()
    {
        var (exit, json) = Run("selftest");

        Assert.Equal(0, exit);
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.Equal(5, json.GetProperty("values").GetInt32());
        Assert.Equal(2, json.GetProperty("collection").GetInt32());
        Assert.Equal(4, json.GetProperty("devices").GetInt32());
    }

    [Fact]
    public void AnUnknownCommandGivesTheUsageError()
    {
        var (exit, json) = Run("bogus");

        Assert.Equal(2, exit);
        Assert.Equal("usage: list | read <index> | selftest", S(json, "error"));
    }
}
