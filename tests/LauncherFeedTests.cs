/*
 * Tests check the launcher's self-test run through Main, that feed validation rejects bad bodies,
 * and that fetching falls back to a second feed address when the first can't be reached.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AetherWall.Launcher;
using Xunit;

public class LauncherFeedTests
{
    /// <summary>
    /// The checksum is 64 characters, the length of a hex SHA-256 digest, so only the traits under
    /// test make a variant fail.
    /// </summary>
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
        // Trailing whitespace keeps the JSON well formed, so only its size can cause the
        // rejection.
        Assert.Throws<InvalidDataException>(() => LauncherFeed.Validate(Valid + new string(' ', 65536)));
        Assert.Throws<InvalidDataException>(() => LauncherFeed.Validate(Valid.Replace("\"" + new string('a', 64) + "\"", "null")));
    }

    [Fact]
    public async Task FetchFallsBackToTheNextAddress()
    {
        // Port 0 makes the OS pick a free port, which is released so HttpListener can bind it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var feed = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(feed);
        listener.Start();
        // Answers exactly one request.
        var serve = Task.Run(async () => { var context = await listener.GetContextAsync(); await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Valid)); context.Response.Close(); });
        // Nothing normally listens on loopback port 1, so the first address fails and the version
        // must come from the second.
        Assert.Equal("0.13.6", (await LauncherFeed.FetchAsync("http://127.0.0.1:1/latest.json", feed + "latest.json")).Version);
        await serve;
    }
}
