using System.IO;
using System.Text.Json;

namespace BimPdfAddin;

/// <summary>
/// Dialog choices remembered between exports, kept as a small JSON file in the user's
/// application-data folder. A missing or unreadable file gives the defaults.
/// </summary>
public sealed class AppSettings
{
    public string? LastOutputDir { get; set; }
    public bool OpenWhenDone { get; set; } = true;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BimPdfAddin", "settings.json");

    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings(); }
        catch { return new AppSettings(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
