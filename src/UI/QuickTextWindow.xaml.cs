using System.Windows;
using System.Windows.Input;
using DorreTix.Services;

namespace DorreTix.UI;

public partial class QuickTextWindow : Window
{
    private readonly IReaderActions _actions;

    public QuickTextWindow(IReaderActions actions)
    {
        _actions = actions;
        InitializeComponent();
        Title = "DorreTix - Quick Text";
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus goes to the text box so the user can start typing straight away.
        InputTextBox.Focus();
    }

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Ctrl+Enter = read current text. Plain Enter inserts a newline in the
        // multi-line TextBox as the user expects.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            ReadCurrent();
            e.Handled = true;
        }
    }

    private void OnReadClick(object sender, RoutedEventArgs e)
    {
        ReadCurrent();
    }

    private void OnStopClick(object sender, RoutedEventArgs e)
    {
        // Stop does not depend on the text box and is always passed through, even when it is
        // empty.
        _actions.Stop();
    }

    private void ReadCurrent()
    {
        var text = InputTextBox.Text;
        // Empty or whitespace-only text is ignored, so nothing is sent to be read.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        _actions.ReadText(text);
        // Leave the window open — user typically wants to queue up another line
        // without re-opening the dialog.
    }
}
