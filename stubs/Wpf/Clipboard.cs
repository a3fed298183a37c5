// Stand-in for WPF's System.Windows.Clipboard, compiled only into the tests (the program uses the
// real clipboard). It holds the text that a test sets.
namespace System.Windows;

public static class Clipboard
{
    private static string _text = string.Empty;

    public static bool ContainsText() => _text.Length > 0;

    public static string GetText() => _text;

    public static void SetText(string text) => _text = text ?? string.Empty;
}
