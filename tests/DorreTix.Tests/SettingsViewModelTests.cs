/*
 * Drives SettingsViewModel over ControllerRig's settings and controller and a hotkey double. It
 * checks hotkey validation, refused registrations, clearing, value rounding, reset and the
 * start-with-Windows fallback. The double either fails every registration with its Failure message
 * or records the id, so a test can both force a refusal and see which ids were registered or
 * unregistered. The last constructor argument is passed as null!.
 */
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.ViewModels;
using Xunit;

namespace DorreTix.Tests;

/// <summary>Settings and start with Windows through the Settings view model.</summary>
public class SettingsViewModelTests
{
    private readonly ControllerRig _rig = new();
    private readonly Hotkeys _hotkeys = new();
    private readonly SettingsViewModel _vm;

    public SettingsViewModelTests()
    {
        _vm = new SettingsViewModel(_rig.Settings, new StartupService(_rig.Logger), _hotkeys, _rig.Controller, null!);
    }

    [Fact]
    public void SetHotkey_RejectsConflictsShowsFailuresSavesAndClears()
    {
        var settings = _rig.Settings.Settings;
        var ctrlAltF5 = new HotkeySpec { Modifiers = 0x0003, Key = 0x74 };

        // Giving slot 2 the hotkey that Read selection already holds is refused with a message
        // that names the owner; by default that hotkey formats as Ctrl + Shift + Space.
        _vm.SetHotkey(2, settings.ReadSelectionHotkey);
        Assert.Equal("Ctrl + Shift + Space is already used by \"Read selection\".", _vm.HotkeyError);

        // When registration fails, its message becomes HotkeyError, the slot shows "(none)" and
        // the stored hotkey stays empty, so a refused hotkey is never kept in settings.
        _hotkeys.Failure = "That hotkey is already in use by another application.";
        _vm.SetHotkey(4, ctrlAltF5);
        Assert.Equal((_hotkeys.Failure, "(none)"), (_vm.HotkeyError, _vm.ReadClipboardHotkeyText));
        Assert.True(settings.ReadClipboardHotkey.IsEmpty);

        _hotkeys.Failure = null;
        // A successful registration clears the error and shows the formatted keys, and a new
        // SettingsService reading from disk sees the hotkey, so it was saved.
        _vm.SetHotkey(4, ctrlAltF5);
        Assert.Equal(("", "Ctrl + Alt + F5"), (_vm.HotkeyError, _vm.ReadClipboardHotkeyText));
        Assert.True(new SettingsService(_rig.Logger).Settings.ReadClipboardHotkey.SameAs(ctrlAltF5));

        // The command takes the slot id as the string "4". Registered ends holding one 4, from the
        // successful call only: the refused attempt added nothing, and clearing unregisters
        // without registering again.
        _vm.ClearHotkeyCommand.Execute("4");
        Assert.Equal(("(none)", 4), (_vm.ReadClipboardHotkeyText, _hotkeys.Unregistered[^1]));
        Assert.True(settings.ReadClipboardHotkey.IsEmpty);
        Assert.Equal(new[] { 4 }, _hotkeys.Registered);
    }

    [Fact]
    public void ResetToDefaults_AndStartWithWindowsFallsBackWhenTheRegistryRefuses()
    {
        _vm.SpeedMultiplier = 2.0;
        _vm.Volume = 40;
        // A pause scale of 1.77 is stored as 1.8, i.e. rounded to one decimal place, while speed
        // and volume are stored as given.
        _vm.PauseScale = 1.77;
        Assert.Equal((2.0, 40, 1.8), (_rig.Settings.Settings.SpeedMultiplier, _rig.Settings.Settings.Volume, _rig.Settings.Settings.NeuralPauseScale));

        _vm.ResetToDefaultsCommand.Execute(null);
        Assert.Equal((1.0, 100, 1.0), (_rig.Settings.Settings.SpeedMultiplier, _rig.Settings.Settings.Volume, _rig.Settings.Settings.NeuralPauseScale));

        // The startup service cannot turn the setting on here, so both the view model and the
        // stored settings fall back to false instead of keeping true.
        _vm.StartWithWindows = true;
        Assert.False(_vm.StartWithWindows);
        Assert.False(_rig.Settings.Settings.StartWithWindows);
    }

    private sealed class Hotkeys : IGlobalHotkeyService
    {
        public string? Failure { get; set; }
        public List<int> Registered { get; } = new();
        public List<int> Unregistered { get; } = new();

        public HotkeyRegistrationResult Register(int id, HotkeySpec spec)
        {
            if (Failure is not null) return HotkeyRegistrationResult.Fail(Failure);
            Registered.Add(id);
            return HotkeyRegistrationResult.Ok;
        }

        public void Unregister(int id) => Unregistered.Add(id);
        public void UnregisterAll() { }
        public void Dispose() { }
        /// <summary>
        /// The empty add and remove accessors drop every subscription, so the double never raises a
        /// hotkey press.
        /// </summary>
        public event EventHandler<int>? HotkeyPressed { add { } remove { } }
    }
}
