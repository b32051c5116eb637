using System;
using System.IO;
using System.Text.Json;

namespace PdfTool;

/// <summary>The user's settings, kept as JSON in the user's config folder.</summary>
public sealed class Settings
{
    public bool CheckForUpdates { get; set; } = true;
    public DateTime? LastUpdateCheck { get; set; }
    public bool FormTools { get; set; }
    /// <summary>Where the website says which version is the newest.</summary>
    public string UpdateUrl { get; set; } = "https://software.telnelix.com/pdf-tool/version.json";

    public static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PdfTool", "settings.json");

    public static Settings Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

public static class Edition
{
    /// <summary>The program's version, from its build.</summary>
    public static Version Version { get; } = typeof(Edition).Assembly.GetName().Version is { } v ? new(v.Major, v.Minor, v.Build) : new(1, 0, 0);
}
