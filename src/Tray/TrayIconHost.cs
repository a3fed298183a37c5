/*
 * Creates and owns the app's notification-area icon, wiring a TrayViewModel's commands to a
 * left-click action and a right-click context menu. The constructor sets up the icon, loads its
 * image, attaches the menu built by BuildContextMenu, BuildHeader, MakeItem and Sep, then forces
 * the icon to appear. Themed styles are looked up in application resources as each element is
 * built, and the default look stays when a key is missing or there is no current Application.
 * ShowNotification and Dispose both act on the same TaskbarIcon.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorreTix.Models;
using H.NotifyIcon;

namespace DorreTix.Tray;

public sealed class TrayIconHost : IDisposable
{
    private const string IconPackUri = "pack://application:,,,/Resources/dorretix.ico";
    private readonly TaskbarIcon _taskbar;
    private bool _disposed;

    public TrayIconHost(TrayViewModel vm)
    {
        _taskbar = new TaskbarIcon { ToolTipText = "DorreTix" };
        // If the pack resource is missing or cannot be decoded, the exception is swallowed, so
        // construction still succeeds and the icon just has no image.
        try
        {
            _taskbar.IconSource = new BitmapImage(new Uri(IconPackUri, UriKind.Absolute));
        }
        catch
        {
        }
        _taskbar.ContextMenu = BuildContextMenu(vm);
        _taskbar.LeftClickCommand = vm.LeftClickCommand;
        // The icon is built in code rather than placed in a window, so it is created explicitly
        // here instead of waiting to be loaded.
        _taskbar.ForceCreate();
    }

    private static ContextMenu BuildContextMenu(TrayViewModel vm)
    {
        var cm = new ContextMenu();
        if (Application.Current?.TryFindResource("ThemedContextMenu") is Style menuStyle)
        {
            cm.Style = menuStyle;
        }
        // Items appear in the order added. The header is a plain element, not a MenuItem, so it
        // has no command.
        cm.Items.Add(BuildHeader());
        cm.Items.Add(Sep());

        cm.Items.Add(MakeItem("Read selection", vm.ReadSelectionCommand));
        cm.Items.Add(MakeItem("Read clipboard", vm.ReadClipboardCommand));
        cm.Items.Add(MakeItem("Quick text...", vm.ShowQuickTextCommand));
        cm.Items.Add(MakeItem("Save reading as MP3...", vm.ExportAudioCommand));
        cm.Items.Add(Sep());

        cm.Items.Add(MakeItem("Show/Hide player", vm.ToggleMiniPlayerCommand));
        cm.Items.Add(MakeItem("Reader panel", vm.ToggleReaderPanelCommand));
        cm.Items.Add(Sep());

        cm.Items.Add(MakeItem("Voice Library...", vm.OpenVoiceLibraryCommand));
        cm.Items.Add(MakeItem("Settings...", vm.OpenSettingsCommand));
        cm.Items.Add(MakeItem("Check for updates...", vm.CheckForUpdatesCommand));
        cm.Items.Add(Sep());

        cm.Items.Add(MakeItem("Exit", vm.ExitCommand));
        return cm;
    }

    private static UIElement BuildHeader()
    {
        // Falls back to a fixed purple brush when the accent resource is absent, so the mark and
        // the "Reads" text always get a fill.
        Brush grad = Application.Current?.TryFindResource("Grad.Accent") as Brush
                     ?? System.Windows.Media.Brushes.MediumPurple;

        // Each bar is 3 wide and bottom-aligned in the 16x14 grid. Heights 8, 14 and 5 at left,
        // center and right form a small three-bar mark.
        Border Bar(double h, System.Windows.HorizontalAlignment ha) => new()
        {
            Width = 3,
            Height = h,
            CornerRadius = new CornerRadius(1.5),
            HorizontalAlignment = ha,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Background = grad
        };

        var mark = new Grid
        {
            Width = 16,
            Height = 14,
            Margin = new Thickness(2, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        mark.Children.Add(Bar(8, System.Windows.HorizontalAlignment.Left));
        mark.Children.Add(Bar(14, System.Windows.HorizontalAlignment.Center));
        mark.Children.Add(Bar(5, System.Windows.HorizontalAlignment.Right));

        var norsalix = new Run("Norsalix");
        // A resource reference follows theme changes to "Brush.Text", unlike the brush assigned
        // directly to "Reads".
        norsalix.SetResourceReference(TextElement.ForegroundProperty, "Brush.Text");
        var reads = new Run("Reads") { Foreground = grad };
        var ver = new Run("  " + AppInfo.Version) { FontSize = 11, FontWeight = System.Windows.FontWeights.Normal };
        ver.SetResourceReference(TextElement.ForegroundProperty, "Brush.TextMuted");
        var title = new TextBlock
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.Bold
        };
        title.Inlines.Add(norsalix);
        title.Inlines.Add(reads);
        title.Inlines.Add(ver);

        var row = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        row.Children.Add(mark);
        row.Children.Add(title);

        return new Border { Padding = new Thickness(8, 6, 8, 8), Child = row };
    }

    private static Separator Sep()
    {
        var sep = new Separator();
        if (Application.Current?.TryFindResource("ThemedMenuSeparator") is Style style)
        {
            sep.Style = style;
        }
        return sep;
    }

    public void ShowNotification(string title, string message)
    {
        // Any failure to show the notification is swallowed, so callers never receive an exception
        // from it.
        try
        {
            _taskbar.ShowNotification(title, message);
        }
        catch
        {
        }
    }

    private static MenuItem MakeItem(string header, System.Windows.Input.ICommand command)
    {
        var item = new MenuItem { Header = header, Command = command };
        if (Application.Current?.TryFindResource("ThemedMenuItem") is Style menuStyle)
        {
            item.Style = menuStyle;
        }
        return item;
    }

    public void Dispose()
    {
        // Repeat calls return early, so the TaskbarIcon is hidden and disposed only once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Hides the icon before releasing it, so it is taken out of the tray as part of disposal.
        _taskbar.Visibility = System.Windows.Visibility.Collapsed;
        _taskbar.Dispose();
    }
}
