/*
 * Reading commands: read selection, clipboard or given text; stop; pause or resume.
 */
namespace DorreTix.Services
{
    public interface IReaderActions
    {
        void ReadCurrentSelection();
        void ReadClipboard();
        void ReadText(string text);
        void Stop();
        void TogglePauseResume();
    }
}
