/*
 * Builds and runs three modal dialogs for the main view: a settings form, an about panel and a
 * fixed shortcut list. The settings dialog loads current values from _settings and _store into
 * controls and shows them through Dialogs.ShowAsync. Only when the first button is returned does
 * it write the values back, reapply the theme, editor font and preview, possibly switch the notes
 * folder, and then persist the settings. The about dialog assembles version, platform, paths and,
 * where the platform needs it, license details, and it can start a manual update check. Each
 * dialog's controls live only in local variables and in the lambdas that capture them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Material.Icons;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.Core.Model;

namespace ViseNotes.App;

public sealed partial class MainView : UserControl
{
    /// <summary>Einstellungen: Oberfläche, Editor, Papierkorb, Speicherort.</summary>
    private async Task ShowSettingsAsync()
    {
        var p = new StackPanel { Spacing = 10 };
        p.Children.Add(new TextBlock { Text = "DARSTELLUNG" }.WithClasses("label"));
        var theme = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Pairs each theme key with its display name; the position in this list is the ComboBox
        // index, so both the initial selection and the saved key are looked up by position.
        var themes = new List<(string Key, string Name)>();
        // The company theme is offered only when a palette exists, which shifts the other indices:
        // with a palette Neon is index 1, without one it is index 0.
        if (CompanyBranding.CompanyPalette() is not null)
            themes.Add(("Firma",
                "Firmen-Design" + (CompanyBranding.CompanyName.Length > 0 ? $" ({CompanyBranding.CompanyName})" : "")));
        themes.Add(("Neon", "Neon (futuristisch)"));
        themes.Add(("Dark", "Dunkel (schlicht)"));
        theme.ItemsSource = themes.Select(t => t.Name).ToList();
        var currentTheme = ViseNotesApp.EffectiveTheme;
        // FindIndex gives -1 when the effective theme is not in the list, for example a company
        // theme without a palette; Math.Max then selects the first entry.
        theme.SelectedIndex = Math.Max(0, themes.FindIndex(t => t.Key == currentTheme));
        p.Children.Add(theme);

        p.Children.Add(new TextBlock { Text = "EDITOR" }.WithClasses("label").WithMargin(new Thickness(0, 8, 0, 0)));
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        row.Children.Add(new TextBlock { Text = "Schriftgröße", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
        var size = new Slider { Minimum = 12, Maximum = 22, Value = _settings.EditorFontSize, TickFrequency = 1, IsSnapToTickEnabled = true };
        Grid.SetColumn(size, 1);
        row.Children.Add(size);
        var sizeText = new TextBlock { Text = $"{_settings.EditorFontSize:0} pt", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0), MinWidth = 40 };
        // Only the label follows the slider live; EditorFontSize changes only after the dialog is
        // confirmed.
        size.ValueChanged += (_, _) => sizeText.Text = $"{size.Value:0} pt";
        Grid.SetColumn(sizeText, 2);
        row.Children.Add(sizeText);
        p.Children.Add(row);
        var mono = new CheckBox { Content = "Feste Zeichenbreite im Editor (Monospace)", IsChecked = _settings.EditorMonospace };
        p.Children.Add(mono);

        p.Children.Add(new TextBlock { Text = "SPEICHERN" }.WithClasses("label").WithMargin(new Thickness(0, 8, 0, 0)));
        var history = new CheckBox { Content = "Versionsverlauf führen (höchstens alle 10 Minuten eine Fassung)", IsChecked = _settings.KeepHistory };
        p.Children.Add(history);
        var trashRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        trashRow.Children.Add(new TextBlock { Text = "Papierkorb automatisch leeren nach", VerticalAlignment = VerticalAlignment.Center });
        var trash = new ComboBox { ItemsSource = new[] { "7 Tagen", "30 Tagen", "90 Tagen", "nie" } };
        // Maps stored days to an index; any other value, including 0, selects "nie". A stored 14
        // therefore shows "nie" and is saved as 0 on confirm (see the reverse mapping below).
        trash.SelectedIndex = _settings.TrashDays switch { 7 => 0, 30 => 1, 90 => 2, _ => 3 };
        trashRow.Children.Add(trash);
        p.Children.Add(trashRow);

        // Captured by the picker lambda; it stays null unless a local folder was actually chosen.
        string? newLibrary = null;
        // The folder section is added only on platforms that allow choosing a library.
        if (Platform.Current.CanChooseLibrary)
        {
            p.Children.Add(new TextBlock { Text = "NOTIZEN-ORDNER" }.WithClasses("label").WithMargin(new Thickness(0, 8, 0, 0)));
            var path = new TextBlock { Text = _store.Root, TextWrapping = TextWrapping.Wrap }.WithClasses("dim");
            p.Children.Add(path);
            p.Children.Add(new TextBlock { Text = "Tipp: Einen Nextcloud-, OneDrive- oder Netzwerk-Ordner wählen – dann sind die Notizen auf allen Geräten gleich.", TextWrapping = TextWrapping.Wrap, FontSize = 12 }.WithClasses("mute"));
            var pick = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            pick.Children.Add(UiKit.Ghost("Ordner wählen …", async () =>
            {
                // Without a top level, for example when the view is detached, there is no storage
                // provider and the button does nothing.
                var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (sp is null) return;
                var folders = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions
                { Title = "Ordner für die Notizen", AllowMultiple = false });
                if (folders.Count > 0)
                {
                    // TryGetLocalPath yields null for storage items that have no local path, and
                    // those are ignored.
                    var folder = folders[0].TryGetLocalPath();
                    if (folder is not null) { newLibrary = folder; path.Text = folder + "  (wird übernommen)"; }
                }
            }));
            // Turns the root path into a file URI, because OpenUrl receives a URI string.
            pick.Children.Add(UiKit.Ghost("Im Dateimanager zeigen", () => Platform.Current.OpenUrl(new Uri(_store.Root).AbsoluteUri)));
            p.Children.Add(pick);
        }

        p.Children.Add(new TextBlock { Text = "UPDATES" }.WithClasses("label").WithMargin(new Thickness(0, 8, 0, 0)));
        var auto = new CheckBox { Content = "Beim Start automatisch nach Updates suchen", IsChecked = _settings.CheckUpdatesOnStartup };
        p.Children.Add(auto);

        // Button index 0 applies and index 1 cancels; any result other than 0 leaves every setting
        // untouched.
        var result = await Dialogs.ShowAsync("Einstellungen", p, new[] { "Übernehmen", "Abbrechen" }, primary: 0, cancel: 1, icon: MaterialIconKind.Cog, width: 560);
        if (result == 0)
        {
            _settings.EditorFontSize = size.Value;
            _settings.EditorMonospace = mono.IsChecked == true;
            _settings.KeepHistory = history.IsChecked == true;
            // Inverse of the mapping used on load: index 3, or -1 when nothing is selected, stores
            // 0.
            _settings.TrashDays = trash.SelectedIndex switch { 0 => 7, 1 => 30, 2 => 90, _ => 0 };
            _settings.CheckUpdatesOnStartup = auto.IsChecked == true;
            // Math.Max guards against a selected index of -1.
            var chosenTheme = themes[Math.Max(0, theme.SelectedIndex)].Key;
            // The UI is rebuilt only on a real theme change; ApplyTheme runs first, then the
            // sidebar, editor chrome and list are rebuilt.
            if (chosenTheme != currentTheme)
            {
                _settings.Theme = chosenTheme;
                ViseNotesApp.ApplyTheme();
                RebuildSidebar();
                RebuildEditorChrome();
                RefreshList();
            }
            // The store's history flag is synced on every confirm, whether or not it changed.
            _store.KeepHistory = _settings.KeepHistory;
            ApplyEditorFont();
            UpdatePreview();
            // Comparing with the current root avoids reopening the folder that is already open.
            if (newLibrary is not null && newLibrary != _store.Root)
            {
                // Saves pending edits before Library and the open folder are switched.
                SaveNow();
                _settings.Library = newLibrary;
                OpenLibrary(newLibrary, animate: false);
                ApplyLayout();
                Dialogs.Toast("Notizen-Ordner gewechselt.");
            }
            // Persisted once at the end, so the new Library value is included.
            _settings.Save();
        }
    }

    private async Task ShowAboutAsync()
    {
        var p = new StackPanel { Spacing = 4 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // Logo may return null, in which case the row shows only the name block.
        var logo = Logo();
        if (logo is not null) row.Children.Add(new Image { Source = logo, Width = 68, Height = 68 });
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { FontSize = 26, LetterSpacing = 2 };
        // The title is built from two runs with different weights; Inlines is asserted non-null.
        title.Inlines!.Add(new Avalonia.Controls.Documents.Run("PELDEVIO") { FontWeight = FontWeight.SemiBold, Foreground = Palette.Brush("Accent") });
        title.Inlines.Add(new Avalonia.Controls.Documents.Run("NOTES") { FontWeight = FontWeight.Light });
        names.Children.Add(title);
        names.Children.Add(new TextBlock { Text = $"Version {UpdateService.DisplayVersion} · {Platform.Current.Name}" }.WithClasses("dim"));
        row.Children.Add(names);
        p.Children.Add(row);
        // The company line appears only when a company name is set.
        if (CompanyBranding.CompanyName.Length > 0)
            p.Children.Add(new TextBlock { Text = $"Für {CompanyBranding.CompanyName} · Gebaut von GalvoVel" }.WithClasses("accent").WithMargin(new Thickness(0, 8, 0, 0)));
        p.Children.Add(new TextBlock
        {
            Text = "Notizen, Checklisten und Aufgaben im PELDEVIO-Office-Design: Markdown mit Live-Vorschau, Notizbücher, "
                 + "Schlagwörter, Verweise zwischen Notizen, Aufgaben mit Fälligkeit über alle Notizen, Erinnerungen, "
                 + "Vorlagen, Versionsverlauf, Verschlüsselung und Export als Word, PDF, HTML und Markdown.",
            TextWrapping = TextWrapping.Wrap
        }.WithMargin(new Thickness(0, 10, 0, 0)));
        p.Children.Add(new TextBlock { Text = $"Notizen: {_store.Root}\nEinstellungen: {Platform.Current.DataDirectory}\n\nVerwendete Bibliotheken: Avalonia (MIT), Open XML SDK (MIT), BouncyCastle (MIT), Material Design Icons (Apache 2.0), Schrift Inter (SIL OFL 1.1).", TextWrapping = TextWrapping.Wrap, FontSize = 12 }.WithClasses("mute").WithMargin(new Thickness(0, 6, 0, 0)));
        // Shown only when the platform requires a license and License.Current() returns a valid
        // one; label and expiry are appended only when they are present.
        if (Platform.Current.RequiresLicense && License.Current() is { Valid: true } lic)
            p.Children.Add(new TextBlock
            {
                Text = $"Lizenz: PeldevioOffice für Android · {lic.Company}{(lic.Label is null ? "" : $" ({lic.Label})")} · Schlüssel {lic.Key}"
                       + (lic.Expires is null ? "" : $" · gültig bis {lic.Expires}"),
                TextWrapping = TextWrapping.Wrap, FontSize = 12
            }.WithClasses("dim").WithMargin(new Thickness(0, 6, 0, 0)));
        // „Ein Programm von GalvoVel · galvovel.global" – der Link ist anklickbar.
        var foot = new StackPanel { Orientation = Orientation.Horizontal }.WithMargin(new Thickness(0, 10, 0, 0));
        foot.Children.Add(new TextBlock { Text = "Ein Programm von GalvoVel · " }.WithClasses("dim").WithVerticalAlignment(VerticalAlignment.Center));
        var link = new Button { Content = "galvovel.global", Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        // Binding to the resource observable keeps the link colour in step when the Accent
        // resource changes.
        link.Bind(TemplatedControl.ForegroundProperty, link.GetResourceObservable("Accent"));
        link.Click += (_, _) => Platform.Current.OpenUrl("https://galvovel.global");
        foot.Children.Add(link);
        p.Children.Add(foot);
        // The year is read from the local clock each time the dialog opens.
        p.Children.Add(new TextBlock { Text = $"© {DateTime.Now.Year} GalvoVel" }.WithClasses("mute").With(t => t.FontSize = 11));

        // cancel: 0 makes a dismissal count as OK, so only the second button starts the update
        // check.
        var r = await Dialogs.ShowAsync("Über ViseNotes", p, new[] { "OK", "Nach Updates suchen" }, primary: 0, cancel: 0, width: 520);
        if (r == 1) await CheckUpdatesAsync(manual: true);
    }

    /// <summary>
    /// The text is fixed, so the message task is returned directly without async.
    /// </summary>
    private Task ShowShortcutsAsync() => Dialogs.MessageAsync("Tastenkürzel",
        "Strg+N – Neue Notiz · Strg+Umschalt+N – aus Vorlage · Strg+T – Tagesnotiz\n"
        + "Strg+F – Suchen · Strg+1 – Alle Notizen · Strg+2 – Aufgaben\n"
        + "Strg+E – Lesen / Bearbeiten · Strg+S – sofort speichern · Strg+P – als PDF\n\n"
        + "Im Editor:\n"
        + "Strg+B / Strg+I – Fett / Kursiv · Strg+Umschalt+H – Markieren · Strg+K – Link\n"
        + "Strg+Umschalt+C – Checkliste · Strg+Umschalt+L – Aufzählung · Strg+Umschalt+1/2/3 – Überschrift\n"
        + "Tab / Umschalt+Tab – Listenpunkt ein-/ausrücken · Strg+Enter – Aufgabe abhaken\n"
        + "[[ – Verweis auf eine andere Notiz (mit Vorschlägen)\n\n"
        + "Aufgaben: „- [ ] Text @2026-11-01 14:00 !!“ (Fälligkeit, Uhrzeit, wichtig)");
}
