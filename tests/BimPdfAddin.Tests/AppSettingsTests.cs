/*
 * Checks that AppSettings round-trips through its JSON file and that a corrupt file falls back to
 * the defaults.
 */
using Xunit;

namespace BimPdfAddin.Tests;

// Points the application-data folder at a fresh folder for each test.
public class AppSettingsTests
{
    private readonly string _appData = Exports.NewFolder();

    /// <summary>
    /// On Unix, .NET resolves the ApplicationData folder from XDG_CONFIG_HOME, so Load and Save use
    /// a settings.json under _appData.
    /// </summary>
    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _appData);

    [Fact]
    public void SavedFolderIsLoadedAgain()
    {
        var settings = AppSettings.Load();
        Assert.True(settings.OpenWhenDone);
        settings.LastOutputDir = "/projects/out";
        settings.OpenWhenDone = false;
        settings.Save();

        var loaded = AppSettings.Load();

        Assert.Equal("/projects/out", loaded.LastOutputDir);
        Assert.False(loaded.OpenWhenDone);
    }

    [Fact]
    public void CorruptFileGivesTheDefaults()
    {
        new AppSettings { LastOutputDir = "/projects/out" }.Save();
        // Single locates the one file Save wrote, whatever subfolder it sits in.
        var file = Directory.GetFiles(_appData, "*.json", SearchOption.AllDirectories).Single();
        File.WriteAllText(file, "{ not json");

        var loaded = AppSettings.Load();

        // The unreadable file gives a fresh AppSettings, so the saved folder is lost and
        // OpenWhenDone is back to true.
        Assert.Null(loaded.LastOutputDir);
        Assert.True(loaded.OpenWhenDone);
    }
}
