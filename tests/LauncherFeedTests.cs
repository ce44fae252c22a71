using System;
using System.IO;
using System.Text.Json;
using AetherWall.Launcher;
using Xunit;

public class LauncherFeedTests
{
    static readonly string Valid = "{\"version\":\"0.13.6\",\"setupUrl\":\"https://vendor.example/soft/aetherwall/downloads/AetherWall-0.13.6-Setup-x64.exe\",\"setupSha256\":\"" + new string('a', 64) + "\"}";

    [Fact]
    public void SelfTestJobPrintsOk()
    {
        var output = new StringWriter();
        Console.SetOut(output);
        Assert.Equal(0, Program.Main(["--self-test"]));
        Assert.True(JsonDocument.Parse(output.ToString()).RootElement.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void ValidateRejectsOversizedBodyAndNullChecksum()
    {
        Assert.Throws<InvalidDataException>(() => LauncherFeed.Validate(Valid + new string(' ', 65536)));
        Assert.Throws<InvalidDataException>(() => LauncherFeed.Validate(Valid.Replace("\"" + new string('a', 64) + "\"", "null")));
    }
}
