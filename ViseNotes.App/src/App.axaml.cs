/*
 * Starts the app and resolves which colour theme to use. At framework start it installs a
 * UI-thread error handler, then loads the settings, then initializes the company branding, then
 * applies the palette. Both settings and branding must be ready before the palette is applied,
 * because EffectiveTheme reads both. It then builds one MainView and hands it to a desktop window
 * or a single-view host, whichever lifetime is running.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Peldevio.Ui;
using Avalonia.Styling;
using Avalonia.Threading;
using ViseNotes.App.Services;

namespace ViseNotes.App;

public class ViseNotesApp : Application
{
    public static AppBuilder Configure(AppBuilder builder) => builder.WithInterFont();

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public static AppSettings Settings { get; private set; } = new();

    /// <summary>Wirksames Erscheinungsbild. Unbekannte Werte fallen auf das Firmenerscheinungsbild
    /// zurueck, sofern eines vorhanden ist, sonst auf das Neon-Design.</summary>
    public static string EffectiveTheme
    {
        get
        {
            var stored = Settings.Theme;
            // Any stored value other than "Neon" or "Dark", including "Firma" itself or null,
            // counts as unsupported and is turned into the company theme.
            bool unsupported = stored != "Neon" && stored != "Dark";
            if (unsupported && CompanyBranding.CompanyPalette() == null)
                return "Neon"; // Firmenerscheinungsbild konnte nicht wiederhergestellt werden
            return unsupported ? "Firma" : Settings.Theme;
        }
    }

    public static void ApplyTheme()
    {
        var app = Application.Current;
        if (app == null) return;
        var pal = EffectiveTheme switch
        {
            "Dark" => Palette.Dark,
            "Firma" => CompanyBranding.CompanyPalette() ?? Palette.Neon,
            _ => Palette.Neon,
        };
        Palette.Apply(app, pal);
    }

    public MainView? MainView { get; private set; }

    public override void OnFrameworkInitializationCompleted()
    {
        // Ausnahmen duerfen nicht lautlos verschwinden.
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            // Marking the exception handled keeps it from spreading further, and the next two
            // lines report it instead.
            e.Handled = true;
            Console.Error.WriteLine(e.Exception);
            DialogHost.Instance?.Toast("Unerwarteter Fehler: " + e.Exception.Message, 6);
        };
        // Settings must be loaded before ApplyTheme, which reads Settings.Theme through
        // EffectiveTheme.
        Settings = AppSettings.Load();
        CompanyBranding.Initialize();
        ApplyTheme();
        MainView = new MainView();
        // The same MainView instance is used for both lifetime kinds, so the property points at
        // whatever is actually shown.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow(MainView);
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            single.MainView = MainView;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
