/*
 * Holds one AppSettings instance for the process, read from the settings JSON file at construction
 * and written back in full on every Update or Save. Enums are stored by name, and comments and
 * trailing commas in a hand-edited file are accepted. Any failure while reading falls back to a
 * fresh AppSettings, and write failures are logged rather than thrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorreTix.Models;

namespace DorreTix.Services;

/// <summary>JSON settings store. Loads once at construction; on corrupt or missing JSON, defaults are used.</summary>
public sealed class SettingsService : ISettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private readonly ILogger _logger;
    /// <summary>
    /// The same instance is handed out through Settings for the service's whole lifetime, so
    /// changes made through Update are seen by everyone holding it.
    /// </summary>
    private readonly AppSettings _settings;

    public SettingsService(ILogger logger)
    {
        _logger = logger;
        _settings = Load();
    }

    public AppSettings Settings => _settings;

    public event EventHandler? Changed;

    private AppSettings Load()
    {
        try
        {
            var path = AppInfo.SettingsPath;
            if (!File.Exists(path))
            {
                _logger.Info("Settings file not found; using defaults.");
                return new AppSettings();
            }

            var json = File.ReadAllText(path);
            if (string.IsNullOrWhiteSpace(json))
            {
                _logger.Warn("Settings file was empty; using defaults.");
                return new AppSettings();
            }

            var loaded = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions);
            if (loaded is null)
            {
                _logger.Warn("Settings file deserialised to null; using defaults.");
                return new AppSettings();
            }

            Sanitize(loaded);
            return loaded;
        }
        catch (Exception ex)
        {
            _logger.Warn($"Failed to load settings ({ex.GetType().Name}: {ex.Message}); using defaults.");
            return new AppSettings();
        }
    }

    /// <summary>
    /// JSON can set these members to null explicitly; replacing them with empty values lets the
    /// rest of the app treat them as non-null.
    /// </summary>
    private static void Sanitize(AppSettings s)
    {
        s.ReadSelectionHotkey ??= HotkeySpec.Empty;
        s.StopHotkey ??= HotkeySpec.Empty;
        s.PauseResumeHotkey ??= HotkeySpec.Empty;
        s.ReadClipboardHotkey ??= HotkeySpec.Empty;
        s.VoiceId ??= string.Empty;
    }

    public void Save()
    {
        try
        {
            var path = AppInfo.SettingsPath;
            var json = JsonSerializer.Serialize(_settings, JsonOptions);
            // The JSON is written to a temporary file and then moved over the target, so a failed
            // write leaves the previous settings file intact rather than half written.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(path))
            {
                File.Move(tmp, path, overwrite: true);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to save settings.", ex);
        }
    }

    public void Update(Action<AppSettings> mutate)
    {
        try
        {
            // If the mutation throws, whatever it changed before the exception is still saved and
            // Changed still fires.
            mutate(_settings);
        }
        catch (Exception ex)
        {
            _logger.Error("Settings mutation threw.", ex);
        }

        Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
