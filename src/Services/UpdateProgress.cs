namespace DorreTix.Services
{
    /// <summary>
    /// One phase of an update check, raised through IUpdateService.StatusChanged.
    /// </summary>
    public sealed record UpdateProgress(UpdateStatus Status);
}
