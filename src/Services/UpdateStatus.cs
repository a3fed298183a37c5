/*
 * Stages of an update check, from idle through download to ready or error.
 */
namespace DorreTix.Services
{
    public enum UpdateStatus
    {
        Idle,
        Checking,
        UpToDate,
        Available,
        Downloading,
        Ready,
        Error,
    }
}
