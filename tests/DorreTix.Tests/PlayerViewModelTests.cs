using DorreTix.ViewModels;
using Xunit;

namespace DorreTix.Tests;

/// <summary>The mini player, the expanded player and the reader panel through the view models, on the real controller and settings.</summary>
public class PlayerViewModelTests
{
    private readonly ControllerRig _rig = new();

    [Fact]
    public async Task MiniPlayer_SnapsClampsSavesAndAppliesItsControls()
    {
        var vm = new MiniPlayerViewModel(_rig.Controller, null!, _rig.Settings, null!);
        _rig.Controller.Read("One two. Three four.");

        vm.SpeedMultiplier = 1.23;
        vm.Volume = 130;
        vm.SelectedVoice = vm.Voices[1];
        vm.ToggleCompactCommand.Execute(null);

        var s = _rig.Settings.Settings;
        Assert.Equal((1.2, 100, "b:2", true), (s.SpeedMultiplier, s.Volume, s.VoiceId, s.MiniPlayerCompact));
        Assert.Equal(("1.2×  ~216 wpm", "Ben"), (vm.SpeedLabel, vm.VoiceName));
        await TestData.WaitFor(() => _rig.Engine.Spoken.Count == 2);
        Assert.Equal(("b:2", 1.2), (_rig.Engine.Spoken[^1].Parameters.VoiceId, _rig.Engine.Spoken[^1].Parameters.SpeedMultiplier));
    }

    [Fact]
    public void ExpandedPlayer_CyclesSpeedAndTimesTheText()
    {
        var vm = new ExpandedPlayerViewModel(_rig.Controller, null!, _rig.Settings, null!);
        _rig.Controller.Read(string.Join(' ', Enumerable.Repeat("word", 180)) + ".");
        _rig.Drain();
        Assert.Equal(("0:00", "1:00"), (vm.CurrentTimeLabel, vm.TotalTimeLabel));

        _rig.Engine.Word(450, 4);
        _rig.Drain();
        Assert.Equal(("0:30", 450), (vm.CurrentTimeLabel, vm.HighlightStart));

        vm.CycleSpeedCommand.Execute(null);
        Assert.Equal((1.3, "1.3×", "0:46"), (vm.SpeedMultiplier, vm.SpeedBadge, vm.TotalTimeLabel));
        vm.SpeedMultiplier = 3.0;
        vm.CycleSpeedCommand.Execute(null);
        Assert.Equal(0.5, _rig.Settings.Settings.SpeedMultiplier);
    }

    [Fact]
    public void ReaderPanel_FollowsWordsAndResetsOnNewText()
    {
        var vm = new ReaderPanelViewModel(_rig.Controller, _rig.Settings);
        _rig.Controller.Read("First text here.");
        _rig.Engine.Word(6, 4);
        _rig.Drain();
        Assert.Equal(("First text here.", 6, 4, 10), (vm.FullText, vm.HighlightStart, vm.HighlightLength, vm.SpokenUpTo));

        _rig.Controller.Read("Second text.");
        _rig.Drain();
        Assert.Equal(("Second text.", 0, 0, 0), (vm.FullText, vm.HighlightStart, vm.HighlightLength, vm.SpokenUpTo));
    }
}
