using System;
using Avalonia;
using ViseNotes.App;
using ViseNotes.App.Services;

namespace ViseNotes.Windows;

/// <summary>
/// Windows entry point of the desktop app.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Application entry point that returns the app exit code.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        Platform.Current = new WindowsPlatform();
        // Runs before the UI starts, when the process that was moved aside by an earlier update
        // has exited, so its locked copy can now be deleted.
        WindowsPlatform.CleanupOldVersions();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Builds the Avalonia app with the shared app configuration and trace logging.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        ViseNotesApp.Configure(AppBuilder.Configure<ViseNotesApp>()
            .UsePlatformDetect())
            .LogToTrace();
}
