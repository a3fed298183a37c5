using System.Windows;
using DorreTix.ViewModels;

namespace DorreTix.UI;

/// <summary>
/// The voice-library window. Its layout is declared in <c>VoiceLibraryWindow.xaml</c>; this
/// code-behind only sets the title and the view model.
/// </summary>
public partial class VoiceLibraryWindow : Window
{
    public VoiceLibraryWindow(VoiceLibraryViewModel vm)
    {
        InitializeComponent();
        // DataContext is set after InitializeComponent, so bindings in the XAML resolve against
        // this view model once it is assigned.
        DataContext = vm;
        Title = "DorreTix — Voice Library";
    }
}
