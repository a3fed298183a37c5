/*
 * Turns launch at login on or off through a value in the current user's Run registry key that
 * holds this executable's quoted path. IsEnabled reports true only when that value exists and
 * names the currently running executable, so an entry pointing at a copy in another location reads
 * as off. Each method logs and swallows its own exceptions, returning false, an empty path or
 * nothing.
 */
using System;
using Microsoft.Win32;
using DorreTix.Models;
namespace DorreTix.Services;

public sealed class StartupService : IStartupService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly ILogger _logger;

    public StartupService(ILogger logger)
    {
        _logger = logger;
    }

    public bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
            if (key is null)
            {
                return false;
            }

            var raw = key.GetValue(AppInfo.StartupRegistryValueName) as string;
            if (raw is null)
            {
                return false;
            }

            var current = GetExecutablePath();
            if (string.IsNullOrEmpty(current))
            {
                return false;
            }

            // Surrounding whitespace and quotes are stripped because SetEnabled stores the path in
            // quotes, and the comparison ignores case.
            return string.Equals(raw.Trim().Trim('"'), current, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to read startup registry value.", ex);
            return false;
        }
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key if it exists or creates it, so enabling also works on a
            // profile that has no Run key yet.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key is null)
            {
                _logger.Warn("Could not open/create HKCU Run key; startup toggle ignored.");
                return;
            }

            if (enabled)
            {
                var exe = GetExecutablePath();
                if (string.IsNullOrEmpty(exe))
                {
                    _logger.Warn("Could not resolve current executable path; cannot enable startup.");
                    return;
                }

                // Quoting keeps a path that contains spaces intact when it is run as a command
                // line.
                key.SetValue(AppInfo.StartupRegistryValueName, "\"" + exe + "\"", RegistryValueKind.String);
            }
            else
            {
                // The value is deleted only if present, under the same name that IsEnabled reads.
                if (key.GetValue(AppInfo.StartupRegistryValueName) is not null)
                {
                    key.DeleteValue(AppInfo.StartupRegistryValueName, throwOnMissingValue: false);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Failed to set startup enabled={enabled}.", ex);
        }
    }

    private string GetExecutablePath()
    {
        try
        {
            // The main module's file name is the fallback when ProcessPath is null or empty; an
            // empty result means that neither source worked.
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                return processPath;
            }

            using var current = System.Diagnostics.Process.GetCurrentProcess();
            return current.MainModule?.FileName ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.Error("Failed to resolve current executable path.", ex);
            return string.Empty;
        }
    }
}
