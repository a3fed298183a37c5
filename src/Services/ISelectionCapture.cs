/*
 * Returns the user's selected text, with settings choosing how it is captured.
 */
using DorreTix.Models;

namespace DorreTix.Services
{
    public interface ISelectionCapture
    {
        string CaptureSelection(AppSettings settings);
    }
}
