/*
 * Hosts the MainView in a window, restores its saved size and maximized state, and saves them
 * again on close. A close attempt without confirmation is cancelled while the view is asked. If
 * the view agrees, `_closeConfirmed` is set and `Close` runs again, and this time it passes and
 * saves the placement. A quit request from the view sets the flag directly. Once the window has
 * opened, it is shrunk and centered if it does not fit the working area.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace ViseNotes.App;

public sealed class MainWindow : Window
{
    private readonly MainView _view;
    private bool _closeConfirmed;

    public MainWindow(MainView view)
    {
        _view = view;
        Content = view;
        Title = "ViseNotes";
        MinWidth = 420;
        MinHeight = 420;
        var settings = ViseNotesApp.Settings;
        // A stored size below the minimum is raised to it, so a stored width of 300 becomes 420.
        Width = Math.Max(MinWidth, settings.WindowWidth);
        Height = Math.Max(MinHeight, settings.WindowHeight);
        Opened += FitToScreen;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (settings.WindowMaximized) WindowState = WindowState.Maximized;
        // If the icon cannot be loaded, the window keeps its default icon.
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://ViseNotes.App/Assets/logo.png"));
            Icon = new WindowIcon(new Bitmap(stream));
        }
        catch { }
        view.TitleChanged += (_, t) => Title = t;
        view.QuitRequested += (_, _) =>
        {
            _closeConfirmed = true;
            Close();
        };
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        if (_closeConfirmed)
        {
            SavePlacement();
            return;
        }
        // This must be set before the first await, because the closing event has already finished
        // once the handler awaits.
        e.Cancel = true;
        if (await _view.ConfirmCloseAsync())
        {
            _closeConfirmed = true;
            SavePlacement();
            Close();
        }
    }

    private void SavePlacement()
    {
        var settings = ViseNotesApp.Settings;
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is stored only in the normal state, so maximized bounds do not replace the restore
        // size.
        if (WindowState == WindowState.Normal)
        {
            settings.WindowWidth = Bounds.Width;
            settings.WindowHeight = Bounds.Height;
        }
        settings.Save();
    }

    /// <summary>Verkleinert und zentriert das Fenster, wenn es nicht auf den Bildschirm passt.</summary>
    private void FitToScreen(object? sender, EventArgs e)
    {
        var screen = Screens.ScreenFromWindow(this);
        if (screen == null) return;
        // The working area is in pixels and is converted to scaled units. For example, 2560 pixels
        // at scaling 2 gives 1280.
        var area = screen.WorkingArea.ToRect(screen.Scaling);
        if (Width <= area.Width && Height <= area.Height) return;
        // Leaves a 20-unit margin but never goes below the minimum. A 1400x900 window in a
        // 1280x700 area becomes 1260x680.
        Width = Math.Max(MinWidth, Math.Min(Width, area.Width - 20));
        Height = Math.Max(MinHeight, Math.Min(Height, area.Height - 20));
        // Half the spare space is converted back to pixels. For example, (1280 − 1260) / 2 × 2
        // gives an offset of 20 pixels.
        Position = new PixelPoint(
            screen.WorkingArea.X + (int)((area.Width - Width) / 2 * screen.Scaling),
            screen.WorkingArea.Y + (int)((area.Height - Height) / 2 * screen.Scaling));
    }
}
