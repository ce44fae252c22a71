using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace AetherWall.Launcher;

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
        // Responses over 64 KiB, or ones starting with '<' (an HTML page instead of JSON), are
        // rejected before parsing.
        if (json.Length > 65536 || json.TrimStart().StartsWith('<')) throw new InvalidDataException("Serwer nie zwrócił poprawnych danych o wydaniu.");
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Brak danych o wydaniu.");
        if (!Regex.IsMatch(manifest.Version, @"^\d+\.\d+\.\d+$") || !Version.TryParse(manifest.Version, out _)) throw new InvalidDataException("Niepoprawny numer wersji.");
        var legacy = "https://vendor.example/soft/aetherwall/downloads/AetherWall-" + manifest.Version + "-Setup-x64.exe";
        var tapeteka = "https://tapeteka.vendor.example/downloads/Tapeteka-" + manifest.Version + "-Setup-x64.exe";
        // SetupUrl must equal one of the two names built from the manifest's own version, so a
        // manifest cannot point at an installer for a different release. A null SetupSha256 is
        // treated as empty and fails the 64-hex-digit check.
        if ((manifest.SetupUrl != legacy && manifest.SetupUrl != tapeteka) || !Regex.IsMatch(manifest.SetupSha256 ?? "", "^[a-fA-F0-9]{64}$")) throw new InvalidDataException("Niepoprawny adres lub suma kontrolna instalatora.");
        return manifest;
    }

    internal static string SelfTest()
    {
        var valid = "{\"version\":\"0.13.6\",\"setupUrl\":\"https://vendor.example/soft/aetherwall/downloads/AetherWall-0.13.6-Setup-x64.exe\",\"setupSha256\":\"" + new string('a', 64) + "\"}";
        if (Validate(valid).Version != "0.13.6") throw new Exception("Valid feed rejected");
        if (Validate(valid.Replace("https://vendor.example/soft/aetherwall/downloads/AetherWall-","https://tapeteka.vendor.example/downloads/Tapeteka-")).Version != "0.13.6") throw new Exception("Tapeteka feed rejected");
        // Each case breaks one rule: HTML body, foreign host, wrong file name, short checksum,
        // path-like version.
        foreach (var bad in new[] { "<!doctype html>", valid.Replace("vendor.example", "evil.example"), valid.Replace("Setup-x64.exe", "other.exe"), valid.Replace(new string('a',64),"bad"), valid.Replace("0.13.6","../bad") })
        {
            // Only InvalidDataException counts as a rejection; any other exception escapes the
            // self-test.
            try { Validate(bad); throw new Exception("Unsafe release accepted"); } catch (InvalidDataException) { }
        }
        return JsonSerializer.Serialize(new { ok = true, notes = "valid feed, HTML, foreign host, wrong installer filename, checksum and version validation" });
    }
}

internal static class Program
{
    internal static int Main(string[] args)
    {
        if (args is ["--self-test", ..]) { Console.WriteLine(LauncherFeed.SelfTest()); return 0; }
        return 0;
    }
}
