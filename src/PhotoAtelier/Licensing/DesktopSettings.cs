/*
 * Reads the license server address from a JSON file beside the executable, returning an empty
 * string when the file or the value is missing.
 */
using System;
using System.IO;
using System.Text.Json;
namespace PhotoAtelier.Licensing;
static class DesktopSettings
{
    internal const string FileName = "framekit.settings.json";
    sealed record Settings(string? LicenseServer);
    public static string LoadServerAddress()
    {
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path)) return "";
        var settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), LicenseVerifier.Json);
        return settings?.LicenseServer?.Trim() ?? "";
    }
}
