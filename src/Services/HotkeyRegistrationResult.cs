namespace DorreTix.Services
{
    /// <summary>Outcome of registering a global hotkey, with an error message on failure.</summary>
    public readonly record struct HotkeyRegistrationResult(bool Success, string? Error)
    {
        /// <summary>
        /// A property, so each access builds a new value. Error is null only on success.
        /// </summary>
        public static HotkeyRegistrationResult Ok => new(true, null);

        /// <summary>
        /// The message is not checked, so callers may pass an empty string.
        /// </summary>
        public static HotkeyRegistrationResult Fail(string error) => new(false, error);
    }
}
