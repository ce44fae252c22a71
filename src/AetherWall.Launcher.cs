/*
 * Reads a JSON release description from a web address, checks it strictly and shows the newest
 * version with its notes in a small Avalonia window. When the window opens, FetchAsync downloads
 * the JSON, trying one address after another. Validate then turns it into a ReleaseManifest or
 * throws InvalidDataException. Any error's message becomes the window text. Started with
 * --self-test, the program instead runs fixed good and bad samples through Validate and prints a
 * JSON result without opening a window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
namespace AetherWall.Launcher;

/// <summary>
/// Filled by case-insensitive JSON binding; properties missing from the JSON keep their
/// empty-string defaults.
/// </summary>
internal sealed class ReleaseManifest
{
    public string Version { get; set; } = "";
    public string SetupUrl { get; set; } = "";
    public string SetupSha256 { get; set; } = "";
    public string Notes { get; set; } = "";
}

internal static class LauncherFeed
{
    internal const string Url = "https://tapeteka.vendor.example/downloads/latest.json";
    internal const string LegacyUrl = "https://vendor.example/soft/aetherwall/downloads/latest.json";

    internal static ReleaseManifest Validate(string json)
    {
        // Refuses bodies over 65536 characters and any body whose first non-blank character is
        // '<', such as an HTML error page.
        if (json.Length > 65536 || json.TrimStart().StartsWith('<')) throw new InvalidDataException("Serwer nie zwrócił poprawnych danych o wydaniu.");
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Brak danych o wydaniu.");
        // The pattern allows only three dot-separated digit groups; Version.TryParse also refuses
        // a group too large for an int.
        if (!Regex.IsMatch(manifest.Version, @"^\d+\.\d+\.\d+$") || !Version.TryParse(manifest.Version, out _)) throw new InvalidDataException("Niepoprawny numer wersji.");
        var legacy = "https://vendor.example/soft/aetherwall/downloads/AetherWall-" + manifest.Version + "-Setup-x64.exe";
        var tapeteka = "https://tapeteka.vendor.example/downloads/Tapeteka-" + manifest.Version + "-Setup-x64.exe";
        // The installer address must equal one of two addresses built from the version, which
        // fixes both host and file name. For 0.13.6 only the two names ending in
        // -0.13.6-Setup-x64.exe pass. The hash must be 64 hex digits in either case. Notes are not
        // checked.
        if ((manifest.SetupUrl != legacy && manifest.SetupUrl != tapeteka) || !Regex.IsMatch(manifest.SetupSha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Niepoprawny adres lub suma kontrolna instalatora.");
        return manifest;
    }

    // Tries the addresses in order; one that can't be read passes on to the next, the last one's
    // error comes out. A body that Validate refuses is final.
    internal static async Task<ReleaseManifest> FetchAsync(params string[] urls)
    {
        using var http = new HttpClient();
        for (var i = 0; ; i++)
        {
            string json;
            try { json = await http.GetStringAsync(urls[i]); } catch (HttpRequestException) when (i < urls.Length - 1) { continue; }
            return Validate(json);
        }
    }

    /// <summary>
    /// Runs one valid sample under both installer hosts, then five samples that must each be
    /// refused.
    /// </summary>
    internal static string SelfTest()
    {
        var valid = "{\"version\":\"0.13.6\",\"setupUrl\":\"https://vendor.example/soft/aetherwall/downloads/AetherWall-0.13.6-Setup-x64.exe\",\"setupSha256\":\"" + new string('a', 64) + "\"}";
        if (Validate(valid).Version != "0.13.6") throw new Exception("Valid feed rejected");
        if (Validate(valid.Replace("https://vendor.example/soft/aetherwall/downloads/AetherWall-","https://tapeteka.vendor.example/downloads/Tapeteka-")).Version != "0.13.6") throw new Exception("Tapeteka feed rejected");
        foreach (var bad in new[] { "<!doctype html>", valid.Replace("vendor.example", "evil.example"), valid.Replace("Setup-x64.exe", "other.exe"), valid.Replace(new string('a',64),"bad"), valid.Replace("0.13.6","../bad") })
        {
            // Acceptance throws a plain Exception, which this catch does not take, so a wrongly
            // accepted sample ends the test.
            try { Validate(bad); throw new Exception("Unsafe release accepted"); } catch (InvalidDataException) { }
        }
        return JsonSerializer.Serialize(new { ok = true, notes = "valid feed, HTML, foreign host, wrong installer filename, checksum and version validation" });
    }
}

internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        // Only the first argument is checked; an exception from SelfTest leaves Main without
        // printing.
        if (args is ["--self-test", ..]) { Console.WriteLine(LauncherFeed.SelfTest()); return 0; }
        return AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
    }
}

internal sealed class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // The window is created only under the classic desktop lifetime.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.MainWindow = new LauncherWindow();
        base.OnFrameworkInitializationCompleted();
    }
}

internal sealed class LauncherWindow : Window
{
    public LauncherWindow()
    {
        Title = "AetherWall";
        Width = 480; Height = 320;
        var status = new TextBlock { Text = "Sprawdzanie najnowszej wersji...", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center };
        Content = status;
        Opened += async (_, _) =>
        {
            // The environment variable replaces only the first address; the legacy address is
            // still tried after it. A blank line separates the version from the notes.
            try { var manifest = await LauncherFeed.FetchAsync(Environment.GetEnvironmentVariable("AETHERWALL_FEED") ?? LauncherFeed.Url, LauncherFeed.LegacyUrl); status.Text = "Najnowsza wersja: " + manifest.Version + "\n\n" + manifest.Notes; }
            catch (Exception e) { status.Text = e.Message; }
        };
    }
}
