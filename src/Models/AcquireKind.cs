namespace DorreTix.Models
{
    /// <summary>
    /// How the "Get voice" flow will obtain a given catalog entry.
    /// </summary>
    public enum AcquireKind
    {
        /// <summary>Opens a Windows Settings page.</summary>
        WindowsSettings = 0,

        /// <summary>Opens a web page.</summary>
        OpenUrl = 1,

        /// <summary>Downloads an installer and runs it.</summary>
        DownloadInstaller = 2,

        /// <summary>Downloads a voice model to the local voice folder.</summary>
        DownloadModel = 3
    }
}
