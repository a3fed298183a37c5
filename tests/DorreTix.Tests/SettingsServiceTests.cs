/*
 * Checks three things: settings load with defaults when the file is missing or unreadable, null
 * fields come back as empty values, and an update is written, announced and read back. It also
 * checks that the logger writes a file named for today. Each check builds a fresh SettingsService
 * over the shared settings path, because a new instance is how the tests see what was written to
 * disk.
 */
using DorreTix.Models;
using DorreTix.Services;
using Xunit;

namespace DorreTix.Tests;

/// <summary>The settings file and the daily log.</summary>
public class SettingsServiceTests
{
    private readonly FileLogger _logger = new();

    [Fact]
    public void MissingOrCorruptFile_GivesDefaults_NullsAreSanitized()
    {
        // Starting with no file shows the plain defaults: speed 1.0 here and volume 100 on the
        // unreadable file below.
        File.Delete(AppInfo.SettingsPath);
        Assert.Equal(1.0, new SettingsService(_logger).Settings.SpeedMultiplier);

        File.WriteAllText(AppInfo.SettingsPath, "{ not json");
        Assert.Equal(100, new SettingsService(_logger).Settings.Volume);

        // A JSON null for a string or hotkey field loads as an empty string and an empty hotkey,
        // while fields given real values, such as Volume 30, are kept.
        File.WriteAllText(AppInfo.SettingsPath, """{ "VoiceId": null, "StopHotkey": null, "Volume": 30 }""");
        var loaded = new SettingsService(_logger).Settings;
        Assert.Equal(("", true, 30), (loaded.VoiceId, loaded.StopHotkey.IsEmpty, loaded.Volume));
    }

    [Fact]
    public void Update_SavesAtomicallyRaisesChangedAndReloads()
    {
        File.Delete(AppInfo.SettingsPath);
        var service = new SettingsService(_logger);
        int changed = 0;
        // Counting Changed events lets the test prove that one Update call raises exactly one
        // event.
        service.Changed += (_, _) => changed++;

        service.Update(s => { s.Theme = ThemeMode.Dark; s.VoiceId = "kokoro:4"; });

        Assert.Equal(1, changed);
        // The save is checked by showing that no settings.json.tmp is left beside the settings
        // file after Update returns.
        Assert.False(File.Exists(AppInfo.SettingsPath + ".tmp"));
        var reloaded = new SettingsService(_logger).Settings;
        Assert.Equal((ThemeMode.Dark, "kokoro:4"), (reloaded.Theme, reloaded.VoiceId));
    }

    [Fact]
    public void Logger_WritesTodaysFile()
    {
        _logger.Error("logged for the test", new InvalidOperationException("boom"));

        // The log file name carries the local date in yyyyMMdd form, so there is one file per
        // local day.
        var file = Path.Combine(AppInfo.LogDirectory, $"dorretix-{DateTime.Now:yyyyMMdd}.log");
        var text = File.ReadAllText(file);
        Assert.Contains("[ERROR] logged for the test", text);
        Assert.Contains("boom", text);
    }
}
