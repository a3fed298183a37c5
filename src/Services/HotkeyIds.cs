namespace DorreTix.Services
{
    /// <summary>Stable ids passed to RegisterHotKey so we can match WM_HOTKEY messages back to actions.</summary>
    public static class HotkeyIds
    {
        /// <summary>
        /// Each id is unique per hotkey; registering again under the same id replaces the earlier
        /// combination.
        /// </summary>
        public const int ReadSelection = 1;
        public const int Stop = 2;
        public const int PauseResume = 3;
        public const int ReadClipboard = 4;
    }
}
