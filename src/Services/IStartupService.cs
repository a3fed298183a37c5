/*
 * Reads whether startup is enabled and turns it on or off.
 */
namespace DorreTix.Services
{
    public interface IStartupService
    {
        bool IsEnabled();
        void SetEnabled(bool enabled);
    }
}
