using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DorreTix.Models;

namespace DorreTix.UI;

/// <summary>
/// A brief start-up card showing the tagline and version: it holds for two seconds, then
/// fades out and closes.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();

        Tagline.Text = "Neural text-to-speech for Windows";
        VersionText.Text = "v" + AppInfo.Version;

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Opacity is animated on the whole window, which AllowsTransparency in the XAML makes
    /// possible.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Hold for two seconds, then fade the whole window out and close.
        var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        hold.Tick += (_, _) =>
        {
            // The timer is stopped on its first tick, so the fade starts only once.
            hold.Stop();
            var fadeOut = new DoubleAnimation(
                fromValue: 1,
                toValue: 0,
                duration: new Duration(TimeSpan.FromSeconds(0.45)));
            fadeOut.Completed += (_, _) =>
            {
                try
                {
                    // Close runs after the 0.45 second fade, so the card is fully transparent when
                    // it goes; the whole sequence takes about 2.45 seconds.
                    Close();
                }
                catch
                {
                    // Window already gone (e.g. an external close).
                }
            };
            BeginAnimation(OpacityProperty, fadeOut);
        };
        hold.Start();
    }
}
