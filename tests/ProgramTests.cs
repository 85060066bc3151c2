/*
 * Runs the program's entry point in-process with its console output captured, then checks the
 * single JSON document it prints and its exit code for list, selftest, read, dump and bad
 * arguments. Each run first points LANLEVAN_CAMERAS at the cameras.json in the test output folder,
 * so results depend on that file's four entries and their order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Lanlevan.Tests;

/// Runs the program through its entry point, as a user does, on the sample cameras of stubs/.
public class ProgramTests
{
    /// <summary>
    /// Resolved against the test assembly's folder, so cameras.json must be copied to the build
    /// output.
    /// </summary>
    private static readonly string Cameras = Path.Combine(AppContext.BaseDirectory, "cameras.json");

    private static (int Exit, JsonElement Json) Run(params string[] args)
    {
        // Set before every run, because the stub Camera.Attached reads this variable each time it
        // lists cameras.
        Environment.SetEnvironmentVariable("LANLEVAN_CAMERAS", Cameras);
        var output = new StringWriter();
        // Console.SetOut is process-wide, and the whole output is parsed as one JSON document, so
        // the program must print exactly one JSON value per run.
        Console.SetOut(output);
        // Wpd serves only to find the program's assembly; the cast to int requires an entry point
        // that returns the exit code.
        var exit = (int)typeof(Wpd).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
        return (exit, JsonDocument.Parse(output.ToString()).RootElement);
    }

    private static string S(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    [Fact]
    public void ListGivesTheAttachedDevicesInOrder()
    {
        var (exit, json) = Run("list");

        // Pairs each file entry with its position, so the devices must come back in file order
        // with matching indexes; Assert.Equal compares the two sequences element by element.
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

    [Theory]
    [InlineData("bogus", 2, "usage: list | read <index> | selftest")]
    [InlineData("read 9", 1, "That camera is no longer connected.")]
    public void ErrorsAreAnsweredWithTheirExitCode(string args, int expectedExit, string error)
    {
        // "read 9" asks for an index past the four sample cameras.
        var (exit, json) = Run(args.Split(' '));

        Assert.Equal(expectedExit, exit);
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.Equal(error, S(json, "error"));
    }

    [Theory]
    [InlineData(0, "Canon Inc.", "Canon EOS 5D Mark IV", "012345678901", "3-1.0.4", 48213L, "Canon EOS 0xD1AC ShutterCounter", null)]
    [InlineData(1, "Canon Inc.", "Canon EOS R6", "103029000412", "3-1.8.1", null, null, "This Canon model does not share")]
    [InlineData(2, "Fujifilm", "X-T4", "0A1B2C3D4E", "1.60", 20012L, "Fujifilm 0xD310 TotalShotCount", null)]
    [InlineData(3, "Nikon Corporation", "D7500", "3001234", "V1.20", null, null, "Reading the count over USB works for Canon EOS and Fujifilm")]
    public void ReadGivesTheCountOrWhyThereIsNone(int index, string make, string model, string serial, string firmware,
        long? count, string? method, string? message)
    {
        var (exit, json) = Run("read", index.ToString());

        Assert.Equal(0, exit);
        // ok is true exactly when a count is expected, yet the exit code stays 0 even when no
        // count can be read.
        Assert.Equal(count != null, json.GetProperty("ok").GetBoolean());
        Assert.Equal((make, model, serial, firmware), (S(json, "make"), S(json, "model"), S(json, "serial"), S(json, "firmware")));
        var c = json.GetProperty("count");
        // A JSON null count is mapped to a null long so that it compares with the null rows of the
        // theory.
        Assert.Equal(count, c.ValueKind == JsonValueKind.Null ? null : c.GetInt64());
        Assert.Equal(method, json.GetProperty("method").GetString());
        // Only the start of the message is fixed, so StartsWith is used.
        if (message == null) Assert.Equal(JsonValueKind.Null, json.GetProperty("message").ValueKind);
        else Assert.StartsWith(message, S(json, "message"));
    }

    [Fact]
    public void DumpGivesTheEventPropertiesAndTheHits()
    {
        var (exit, json) = Run("dump", "0");

        Assert.Equal(0, exit);
        var props = json.GetProperty("props");
        // Properties are keyed by hex code, and each value shows its byte size and number.
        Assert.Equal("size 4: 48213", S(props, "0xD1AC"));
        Assert.Equal("size 4: 51002", S(props, "0xD167"));
        // 48213 is the count that read gives for camera 0, so some hit must point at it.
        Assert.Contains(json.GetProperty("hits").EnumerateArray(), h => h.GetString()!.EndsWith(": 48213"));
    }
}
