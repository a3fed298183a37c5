/*
 * Splash window with the version title that closes itself 850 milliseconds after each activation,
 * without blocking the UI thread.
 */
using System.Windows;
using DorreTix.Models;

namespace DorreTix.UI;

public partial class SplashWindow : Window
{
    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        Title = VersionInfo.WindowTitle("");
    }

    protected override async void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        await Task.Delay(850);
        Close();
    }
}
