/*
 * Checks SpeechController's rules through ControllerRig, whose engine double records Speak calls
 * and other calls separately and lets a test fire word marks and completions by hand. The tests
 * call Drain before they check the Words and Progress the rig collected. Text holds three
 * sentences that start at offsets 0, 9 and 21, and the offset checks below rely on them.
 */
using DorreTix.Models;
using DorreTix.Services;
using DorreTix.Speech;
using Xunit;

namespace DorreTix.Tests;

/// <summary>The controller's rules, over an engine double.</summary>
public class SpeechControllerTests
{
    private const string Text = "One two. Three four. Five six.";
    private readonly ControllerRig _rig = new();

    [Fact]
    public void StopAndPauseResume_ThroughTheReaderActions()
    {
        // AppActions is the path the reader's commands take; it routes ReadText, the pause toggle
        // and Stop to the same controller the rig watches.
        var actions = new AppActions(new AppFixture.CapturedText(), _rig.Controller, _rig.Settings, _rig.Logger);
        actions.ReadText(Text);
        Assert.Equal(PlaybackState.Speaking, _rig.Controller.State);

        actions.TogglePauseResume();
        Assert.Equal(PlaybackState.Paused, _rig.Controller.State);
        actions.TogglePauseResume();
        Assert.Equal(PlaybackState.Speaking, _rig.Controller.State);
        actions.Stop();

        _rig.Drain();
        Assert.Equal(PlaybackState.Idle, _rig.Controller.State);
        // Calls lists only Pause, Resume and Stop, since speaking is recorded in Spoken rather
        // than Calls.
        Assert.Equal(new[] { "Pause", "Resume", "Stop" }, _rig.Engine.Calls);
        // The last progress reported after Stop is 0, which resets progress.
        Assert.Equal(0, _rig.Progress[^1]);
    }

    [Fact]
    public void WordMarks_AreRebasedWidenedAndIgnoredWhilePreviewing()
    {
        _rig.Controller.Read(Text);
        // Skipping forward speaks again from the second sentence, so the engine's offsets from
        // here on count from document offset 9.
        _rig.Controller.NextSentence();
        Assert.Equal("Three four. Five six.", _rig.Engine.Spoken[^1].Text);

        // Rebased: slice offset 2 plus the slice start 9 gives document (11, 3).
        _rig.Engine.Word(2, 3);          // inside the skipped-to slice
        // A zero length at slice 0 widens to the whole sentence "Three four. ", which is (9, 12).
        _rig.Engine.Word(0, 0);          // no length: the sentence
        _rig.Settings.Update(s => s.NeuralWordHighlight = true);
        // Slice offset 7 falls inside "four.", which starts at slice offset 6, so the mark widens
        // to that word: (9 + 6, 5) = (15, 5).
        _rig.Engine.Word(7, 0);          // no length, word highlight on: the word "four."
        _rig.Controller.Preview("Sample words.", "b:2");
        // Marks that arrive while a preview plays are dropped, and the preview leaves CurrentText
        // and the sentence offset on the document.
        _rig.Engine.Word(0, 6);          // the sample's marks are not in the document

        _rig.Drain();
        Assert.Equal(new[] { (11, 3), (9, 12), (15, 5) }, _rig.Words);
        Assert.Equal(9, _rig.Controller.CurrentSentenceStartOffset);
        Assert.Equal(Text, _rig.Controller.CurrentText);
    }

    [Fact]
    public void EngineFailuresAndCancellations()
    {
        _rig.Controller.Read(Text);
        // A completion flagged as cancelled leaves the controller Speaking; only an uncancelled
        // completion returns it to Idle.
        _rig.Engine.Complete(cancelled: true);
        Assert.Equal(PlaybackState.Speaking, _rig.Controller.State);
        _rig.Engine.Complete(cancelled: false);
        Assert.Equal(PlaybackState.Idle, _rig.Controller.State);

        // With Speak throwing, both Read and ReRead end in Idle, and no exception reaches the
        // test.
        _rig.Engine.ThrowOnSpeak = true;
        _rig.Controller.Read(Text);
        Assert.Equal(PlaybackState.Idle, _rig.Controller.State);
        _rig.Controller.ReRead();
        Assert.Equal(PlaybackState.Idle, _rig.Controller.State);
    }

    [Fact]
    public async Task VoiceOrSpeedChange_ReSpeaksOnceFromTheLastWord_VolumeDoesNot()
    {
        _rig.Controller.Read(Text);
        // The last word mark is "Three" at offset 9, which is where the re-speak must start.
        _rig.Engine.Word(9, 5);
        _rig.Settings.Update(s => s.VoiceId = "b:2");
        _rig.Controller.RefreshParametersFromSettings();
        _rig.Settings.Update(s => s.SpeedMultiplier = 1.5);
        _rig.Controller.RefreshParametersFromSettings();

        // Both changes, made before the wait, lead to one extra Speak carrying the new voice and
        // speed together.
        await Task.Delay(600);
        Assert.Equal(2, _rig.Engine.Spoken.Count);
        Assert.Equal(("Three four. Five six.", "b:2", 1.5),
            (_rig.Engine.Spoken[1].Text, _rig.Engine.Spoken[1].Parameters.VoiceId, _rig.Engine.Spoken[1].Parameters.SpeedMultiplier));

        // A volume change is sent to the engine as a Volume call and does not speak the text
        // again.
        _rig.Settings.Update(s => s.Volume = 40);
        _rig.Controller.RefreshParametersFromSettings();
        await Task.Delay(600);
        Assert.Equal(2, _rig.Engine.Spoken.Count);
        Assert.Equal("Volume 40", _rig.Engine.Calls[^1]);
    }
}
