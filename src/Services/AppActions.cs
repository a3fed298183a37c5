using System;
using System.Threading;
using System.Windows;
using DorreTix.Models;
using DorreTix.Speech;

namespace DorreTix.Services
{
    /// <summary>
    /// Default <see cref="IReaderActions"/>: orchestrates selection/clipboard capture and playback.
    /// </summary>
    public sealed class AppActions : IReaderActions
    {
        // Last text submitted by a hotkey, so capturing the text that is already playing toggles
        // pause/resume instead of restarting it.
        private string _lastReadText = string.Empty;

        private readonly ISelectionCapture _capture;
        private readonly ISpeechController _controller;
        private readonly ISettingsService _settings;
        private readonly ILogger _logger;

        public AppActions(ISelectionCapture capture, ISpeechController controller, ISettingsService settings, ILogger logger)
        {
            _capture = capture;
            _controller = controller;
            _settings = settings;
            _logger = logger;
        }

        public void ReadCurrentSelection()
        {
            var settings = _settings.Settings;
            string captured;
            try
            {
                captured = _capture.CaptureSelection(settings);
            }
            catch (Exception ex)
            {
                _logger.Error("Selection capture threw", ex);
                captured = string.Empty;
            }

            // Paused also counts as playing here, so the hotkey can resume.
            var isPlaying = _controller.State != PlaybackState.Idle;

            // Ordinal comparison. Any difference, even whitespace, starts a new read.
            if (!string.IsNullOrWhiteSpace(captured)
                && !(isPlaying && string.Equals(captured, _lastReadText, StringComparison.Ordinal)))
            {
                // Recorded only for hotkey reads. Clipboard and ReadText reads leave it unchanged.
                _lastReadText = captured;
                _controller.Read(captured);
                return;
            }

            // Capture found nothing new while playback is running (no text, or the text already
            // playing). With the default HotkeyWhilePlaying setting this toggles pause/resume.
            if (isPlaying)
            {
                // Any setting other than ReadNewSelection toggles. With ReadNewSelection there is
                // no new selection to read, so the current reading is stopped.
                if (settings.HotkeyWhilePlaying != HotkeyPlayingBehavior.ReadNewSelection)
                    _controller.TogglePauseResume();
                else
                    _controller.Stop();
                return;
            }

            // Idle with a loaded text → the hotkey re-reads it via the non-capturing ReRead.
            if (!string.IsNullOrEmpty(_controller.CurrentText))
            {
                _controller.ReRead();
                return;
            }

            // Nothing to replay (first hotkey / after a stop with no prior document). Never speak the
            // clipboard here: it may hold an image or stale unrelated text. The tray
            // "Read clipboard" command remains the explicit clipboard path.
            _logger.Info("ReadCurrentSelection: nothing to read; staying silent.");
        }

        public void ReadClipboard()
        {
            var text = ReadClipboardTextSafe();
            if (string.IsNullOrWhiteSpace(text))
            {
                _logger.Info("ReadClipboard: clipboard had no text.");
                return;
            }

            _controller.Read(text);
        }

        public void ReadText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            _controller.Read(text);
        }

        public void Stop() => _controller.Stop();

        public void TogglePauseResume() => _controller.TogglePauseResume();

        private string ReadClipboardTextSafe()
        {
            // Clipboard access can fail transiently (another app is holding it open), and right
            // after a copy it may not be published yet — so retry a few times with a short pause.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // STA clipboard calls. They run on the calling thread and can throw while
                    // another process holds the clipboard.
                    return Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
                }
                catch (Exception ex)
                {
                    // The fifth failure gives up. This bounds the wait to about 80 ms of sleeps.
                    if (attempt == 4)
                    {
                        _logger.Warn($"ReadClipboard failed after retries: {ex.Message}");
                        return string.Empty;
                    }
                    Thread.Sleep(20);
                }
            }

            return string.Empty;
        }
    }
}
