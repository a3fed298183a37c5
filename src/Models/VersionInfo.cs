namespace DorreTix.Models;

/// <summary>Window titles that carry the app's name and version.</summary>
public static class VersionInfo
{
    /// <summary>
    /// "DorreTix 2.0.1", followed by " - " and the suffix when one is given.
    /// </summary>
    public static string WindowTitle(string suffix) =>
        string.IsNullOrEmpty(suffix)
            ? $"{AppInfo.Name} {AppInfo.Version}"
            : $"{AppInfo.Name} {AppInfo.Version} - {suffix}";
}
