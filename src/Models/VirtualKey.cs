namespace DorreTix.Models
{
    /// <summary>Virtual-key codes used by the app.</summary>
    public enum VirtualKey : uint
    {
        /// <summary>
        /// Values are Win32 virtual-key codes passed straight to RegisterHotKey.
        /// </summary>
        Space   = 0x20,
        OemPeriod = 0xBE,
        OemComma  = 0xBC
    }
}
