namespace DorreTix.Models
{
    /// <summary>What pressing the Read hotkey does while playback is already in progress.</summary>
    public enum HotkeyPlayingBehavior
    {
        /// <summary>Pause or resume the current reading.</summary>
        TogglePause = 0,

        /// <summary>Stop current, read the new selection.</summary>
        ReadNewSelection = 1
    }
}
