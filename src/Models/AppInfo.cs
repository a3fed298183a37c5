using System.IO;
using System.Reflection;

namespace DorreTix.Models;

/// <summary>Application identity and default locations under the per-user AppData folder.</summary>
public static class AppInfo
{
    public const string Name = "DorreTix";
    public const string Tagline = "Highlight text anywhere, press a hotkey, hear it read aloud.";
    public const string Author = "Jordan Vale";
    public const string Website = "https://hearit.example";
    public const string WebsiteDisplay = "HearIt.example";

    /// <summary>App version, taken from the assembly's InformationalVersion (or AssemblyVersion).</summary>
    public static string Version { get; } = ResolveVersion();

    private static string ResolveVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Strip any "+build-metadata" suffix for a clean display string ("2.0.1" rather than "2.0.1+abc1234").
            var plus = info.IndexOf('+');
            // Only the text before the first '+' is kept. For example, "2.0.1+abc1234" becomes
            // "2.0.1".
            return plus < 0 ? info : info[..plus];
        }
        var version = assembly.GetName().Version;
        return version is null ? "2.0.0" : $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}";
    }

    /// <summary>Local mutex name that enforces a single DorreTix instance per session.</summary>
    public static string SingleInstanceMutexName => @"Local\DorreTix.SingleInstance.Mutex";

    /// <summary>Named event signalled by a second launch so the running instance can show its main window.</summary>
    public static string ShowUiEventName => @"Local\DorreTix.ShowUi.Event";

    /// <summary>Per-user data root: %APPDATA%\DorreTix.</summary>
    public static string DataDirectory
    {
        // Each call builds the path and creates the folder if needed, so callers can write to it
        // without checking first.
        get
        {
            // The folder name comes from Name, so renaming the app moves settings, logs, downloads
            // and voices to a new folder.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Name);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Full path to the settings file.</summary>
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>Directory for runtime log files.</summary>
    public static string LogDirectory
    {
        get
        {
            var dir = Path.Combine(DataDirectory, "logs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Cache for downloaded voice archives, installers, etc.</summary>
    public static string DownloadsDirectory
    {
        get
        {
            var dir = Path.Combine(DataDirectory, "downloads");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Root folder where the app looks for locally installed engine voice packages (e.g. Kokoro).</summary>
    public static string VoicesDirectory
    {
        get
        {
            var dir = Path.Combine(DataDirectory, "voices");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Registry value name written under the Run key when "Start with Windows" is enabled.</summary>
    public static string StartupRegistryValueName => Name;
}
