namespace DorreTix.Services
{
    /// <summary>
    /// A newer release named by the update feed: its version and the address of its installer.
    /// </summary>
    public sealed record UpdateInfo(string Version, string InstallerUrl);
}
