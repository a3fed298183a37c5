namespace DorreTix.Models
{
    /// <summary>
    /// Selects the capture path SelectionCapture tries first.
    /// </summary>
    public enum CaptureMethod
    {
        /// <summary>Synthesise Ctrl+C against the foreground window. Works in most apps.</summary>
        Clipboard = 0,

        /// <summary>UI Automation <c>TextPattern</c>; doesn't touch the clipboard.</summary>
        UiAutomation = 1
    }
}
