using System;

namespace DorreTix.Speech
{
    /// <summary>
    /// Word position data carried from the engine to the controller and then to the UI.
    /// </summary>
    public sealed class WordSpokenEventArgs : EventArgs
    {
        /// <summary>
        /// Index into the controller's processed text, not the caller's raw input; the controller
        /// rebases engine-relative positions before raising this to the UI.
        /// </summary>
        public int CharacterPosition { get; }
        /// <summary>
        /// Zero means the engine gave no word length, so the controller rebuilds a word or sentence
        /// span itself.
        /// </summary>
        public int CharacterCount { get; }
        public string Text { get; }

        public WordSpokenEventArgs(int characterPosition, int characterCount, string text)
        {
            CharacterPosition = characterPosition;
            CharacterCount = characterCount;
            // Null text becomes empty, so handlers never need a null check.
            Text = text ?? string.Empty;
        }
    }

    /// <summary>Raised by the engine when an utterance finishes, is cancelled, or fails.</summary>
    public sealed class SpeakCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// True when the utterance was cut short, such as by Stop or a new Speak. The controller
        /// keeps its state in that case.
        /// </summary>
        public bool Cancelled { get; }
        /// <summary>
        /// Set when the engine failed. It can come with either value of Cancelled.
        /// </summary>
        public Exception? Error { get; }

        public SpeakCompletedEventArgs(bool cancelled, Exception? error = null)
        {
            Cancelled = cancelled;
            Error = error;
        }
    }
}
