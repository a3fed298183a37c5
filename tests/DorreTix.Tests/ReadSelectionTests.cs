using DorreTix.Models;
using Xunit;

namespace DorreTix.Tests;

/// <summary>The read-selection hotkey, on the program's own joined services.</summary>
public class ReadSelectionTests(AppFixture app) : IClassFixture<AppFixture>
{
    [Fact]
    public async Task ReadSelection_ReadsTogglesReReadsAndStaysSilent()
    {
        var controller = app.Controller;
        var states = new List<PlaybackState>();
        controller.StateChanged += (_, s) => states.Add(s);

        app.Actions.ReadCurrentSelection();
        Assert.Equal((PlaybackState.Idle, ""), (controller.State, controller.CurrentText));

        app.Capture.Text = "Hello   world. See https://www.example.com/x now.";
        var hold = app.HoldUi();
        app.Actions.ReadCurrentSelection();
        Assert.Equal((PlaybackState.Speaking, "Hello world. See example.com now."), (controller.State, controller.CurrentText));
        app.Actions.ReadCurrentSelection();
        Assert.Equal(PlaybackState.Paused, controller.State);
        app.Settings.Update(s => s.HotkeyWhilePlaying = HotkeyPlayingBehavior.ReadNewSelection);
        app.Actions.ReadCurrentSelection();
        Assert.Equal(PlaybackState.Idle, controller.State);
        hold.Set();
        await TestData.WaitFor(() => controller.State == PlaybackState.Idle);

        app.Capture.Text = "";
        app.Actions.ReadCurrentSelection();
        Assert.Equal(PlaybackState.Speaking, controller.State);
        await TestData.WaitFor(() => states.Count >= 4 && states[^1] == PlaybackState.Idle);
        Assert.Equal(new[] { PlaybackState.Speaking, PlaybackState.Paused }, states.Take(2));
    }
}
