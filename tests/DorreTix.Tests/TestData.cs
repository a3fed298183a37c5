using System.Runtime.CompilerServices;
using DorreTix.Models;
using Xunit;

// The tests share one per-user data folder, the kokoro model and the clipboard, so they run one
// at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorreTix.Tests;

internal static class TestData
{
    /// <summary>
    /// Points the per-user config folder (ApplicationData on Linux) at a temporary folder before
    /// AppInfo is first used, so settings, logs, downloads and voices never touch the user's own.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var root = Path.Combine(Path.GetTempPath(), "dorretix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, recursive: true);
    }

    /// <summary>The model files the neural engine looks for, empty, in the voices folder.</summary>
    internal static void InstallModelFiles()
    {
        var dir = Path.Combine(AppInfo.VoicesDirectory, "kokoro-en-v0_19");
        Directory.CreateDirectory(Path.Combine(dir, "espeak-ng-data"));
        foreach (var name in new[] { "model.onnx", "voices.bin", "tokens.txt" })
            File.WriteAllBytes(Path.Combine(dir, name), Array.Empty<byte>());
    }

    internal static void RemoveVoices() => Directory.Delete(AppInfo.VoicesDirectory, recursive: true);

    /// <summary>Waits up to ten seconds for work on other threads to make the condition true.</summary>
    internal static async Task WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }
}
