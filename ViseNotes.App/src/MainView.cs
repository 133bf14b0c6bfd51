/*
 * Arranges the window's panes in a grid according to the current layout width class and page, and
 * keeps the narrow-mode bottom navigation and the sidebar drawer in step with them. It also
 * handles global shortcuts, the back action, closing and file drops, and supplies small dialog
 * helpers including a date and time picker. ApplyLayout is the central rebuild: it first detaches
 * every pane from whatever parent holds it, because a control can only have one parent, then
 * re-adds the panes to _body and refreshes the list, editor and tasks. ShowPage decides whether a
 * page change needs that full rebuild or only a new navigation highlight. The methods share _page,
 * _layout, _section and _tasksVisible.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.Core;
using ViseNotes.Core.Model;

namespace ViseNotes.App;

public sealed partial class MainView : UserControl
{
    // ===== Layout =====

    private void ApplyLayout()
    {
        // Closing the drawer first frees the sidebar from the drawer host, so it can be placed in
        // a body column again.
        CloseDrawer();
        _body.Children.Clear();
        _body.ColumnDefinitions.Clear();
        DetachPane(_sidebar);
        DetachPane(_listPane);
        DetachPane(_editorPane);
        DetachPane(_tasksPane);

        var tasks = _page == Page.Tasks;
        // ShowPage compares against this flag to tell whether the tasks pane is currently on
        // screen.
        _tasksVisible = tasks;

        switch (_layout)
        {
            case Layout.Wide:
                // Example with SidebarWidth 240 and ListWidth 320 gives "240,320,*" for notes and
                // "240,*,0" for tasks, where the tasks pane fills column 1 and column 2 collapses.
                // ListWidth is formatted with the invariant culture so that a decimal comma cannot
                // be read as a column separator.
                _body.ColumnDefinitions = new ColumnDefinitions(
                    $"{_settings.SidebarWidth}," +
                    $"{(tasks ? "*" : _settings.ListWidth.ToString(System.Globalization.CultureInfo.InvariantCulture))}," +
                    (tasks ? "0" : "*"));
                // Sidebar content is rebuilt on every layout pass, so it reflects the current
                // state.
                _sidebar.Child = BuildSidebarContent();
                Add(_sidebar, 0);
                if (tasks) { Add(_tasksPane, 1); }
                else { Add(_listPane, 1); Add(_editorPane, 2); }
                break;

            case Layout.Medium:
                // Medium shows no sidebar; the list column is fixed at 320 and the editor takes
                // the rest.
                _body.ColumnDefinitions = tasks
                    ? new ColumnDefinitions("*")
                    : new ColumnDefinitions("320,*");
                if (tasks) { Add(_tasksPane, 0); }
                else { Add(_listPane, 0); Add(_editorPane, 1); }
                break;

            default: // Narrow — Vollbild pro Seite
                _body.ColumnDefinitions = new ColumnDefinitions("*");
                // Narrow shows exactly one pane; List and any other page fall back to the list
                // pane.
                Control pane = _page switch
                {
                    Page.Editor => _editorPane,
                    Page.Tasks => _tasksPane,
                    _ => _listPane
                };
                Add(pane, 0);
                break;
        }

        // The bottom bar only appears in Narrow, and it is hidden there while the editor is open.
        _bottomNav.IsVisible = _layout == Layout.Narrow && _page != Page.Editor;
        UpdateBottomNav();
        // The rebuilt header has a new, empty count label, which RefreshList fills.
        RebuildListHeader();
        RefreshList();
        RebuildEditorChrome();
        // Tasks are only refreshed when their pane is actually shown.
        if (tasks) { RefreshTasks(); }
    }

    private void Add(Control c, int column)
    {
        Grid.SetColumn(c, column);
        _body.Children.Add(c);
    }

    /// <summary>
    /// Handles the three parent kinds a pane can sit in; a control with no parent, or with another
    /// kind of parent, is left untouched.
    /// </summary>
    private static void DetachPane(Control c)
    {
        if (c.Parent is Panel p) { p.Children.Remove(c); }
        else if (c.Parent is Decorator d) { d.Child = null; }
        else if (c.Parent is ContentControl cc) { cc.Content = null; }
    }

    private void ShowPage(Page page)
    {
        // The child count check lets the very first call build the layout even when _page already
        // equals the requested page.
        if (_page == page && _body.Children.Count > 0) { return; }
        // Example: in Narrow every page change swaps the single pane, so a rebuild is needed; in
        // Wide, going from List to Editor changes nothing because both panes are already visible,
        // so only the bottom navigation is updated.
        var sectionSwitch = _layout == Layout.Narrow || (page == Page.Tasks) != _tasksVisible;
        _page = page;
        if (sectionSwitch) { ApplyLayout(); }
        else { UpdateBottomNav(); }
    }

    private void OpenDrawer()
    {
        // Example: a 320 wide window gives 275.2; from about 349 upward the width is capped at
        // 300.
        _drawerHost.Width = Math.Min(300, Bounds.Width * 0.86);
        // The sidebar may still be in a body column in Wide layout, so it is detached before it
        // moves into the drawer.
        DetachPane(_sidebar);
        _sidebar.Child = BuildSidebarContent();
        _drawerHost.Child = _sidebar;
        _drawerLayer.IsVisible = true;
    }

    private void CloseDrawer()
    {
        // Returns early when the drawer is already hidden, which makes the call from ApplyLayout
        // harmless.
        if (!_drawerLayer.IsVisible) { return; }
        _drawerLayer.IsVisible = false;
        _drawerHost.Child = null;
    }

    // ===== Fußleiste (schmal) =====

    private void BuildBottomNav()
    {
        var grid = new UniformGrid { Rows = 1, Height = 60 };
        // Each button is recorded with the page and section it represents, so UpdateBottomNav can
        // work out its highlight later.
        Button Nav(MaterialIconKind ic, string label, Action act, Page page, Section? section)
        {
            var b = NavButton(ic, label, act);
            _navButtons.Add((page, section, b));
            grid.Children.Add(b);
            return b;
        }
        Nav(MaterialIconKind.NoteMultipleOutline, "Notizen", () => { SelectSection(Section.All); ShowPage(Page.List); }, Page.List, Section.All);
        Nav(MaterialIconKind.CheckCircle, "Aufgaben", () => ShowPage(Page.Tasks), Page.Tasks, null);
        Nav(MaterialIconKind.Plus, "Neu", () => NewNoteAsync("", "", null), Page.Editor, null);
        // "Bücher" opens the drawer, but it is highlighted as the list page in the Notebook
        // section.
        Nav(MaterialIconKind.BookOpenVariant, "Bücher", OpenDrawer, Page.List, Section.Notebook);
        Nav(MaterialIconKind.DotsHorizontal, "Mehr", () => ShowMoreMenuAsync(), Page.List, null);
        _bottomNav.Child = grid;
    }

    private void UpdateBottomNav()
    {
        foreach (var (page, section, btn) in _navButtons)
        {
            // Example: on the list page with the Pinned section, "Notizen" (List, All) is active
            // through the final clause, and "Bücher" (List, Notebook) is not.
            var active = page == _page && (page != Page.List || section == _section ||
                (section == Section.Notebook && _section == Section.Notebook) || (section == Section.All && _section != Section.Notebook));
            // The "Mehr" entry has no section and is never highlighted; the "Neu" entry is
            // excluded the same way by the next check.
            if (page == Page.List && section == null) { active = false; }
            if (page == Page.Editor) { active = false; }
            // Binding to a resource observable, rather than setting a brush once, keeps the colour
            // in step with theme changes.
            btn.Bind(TemplatedControl.ForegroundProperty, btn.GetResourceObservable(active ? "Accent" : "TextDim"));
        }
    }

    private async Task ShowMoreMenuAsync()
    {
        var items = new List<(MaterialIconKind, string, string?)>
        {
            (MaterialIconKind.Pin, "Angeheftet", null),
            (MaterialIconKind.Bell, "Erinnerungen", null),
            (MaterialIconKind.ArchiveOutline, "Archiv", null),
            (MaterialIconKind.DeleteOutline, "Papierkorb", null),
            (MaterialIconKind.CalendarToday, "Tagesnotiz", "Notiz für heute öffnen oder anlegen"),
            (MaterialIconKind.FileImportOutline, "Importieren", "Markdown- und Textdateien"),
            (MaterialIconKind.Cog, "Einstellungen", null),
            (MaterialIconKind.InformationOutline, "Über ViseNotes", UpdateService.DisplayVersion),
        };
        var index = await Dialogs.ChooseAsync("Mehr", items);
        // Indices follow the order of the items above; any index outside 0 to 7 matches no case
        // and nothing happens.
        switch (index)
        {
            case 0: SelectSection(Section.Pinned); ShowPage(Page.List); break;
            case 1: SelectSection(Section.Reminders); ShowPage(Page.List); break;
            case 2: SelectSection(Section.Archive); ShowPage(Page.List); break;
            case 3: SelectSection(Section.Trash); ShowPage(Page.List); break;
            case 4: OpenDailyNote(); break;
            case 5: await ImportAsync(); break;
            case 6: await ShowSettingsAsync(); break;
            case 7: await ShowAboutAsync(); break;
        }
    }

    // ===== Tastatur und Zurück =====

    /// <summary>Globale Tastenkürzel, bevor sie im Editor laufen.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        if (Dialogs.HasOpenDialog) { return; } // Eingaben gehören dann dem Dialog
        // Meta is treated like Control so the same shortcuts work with the Command key.
        var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Keys not listed here fall through to the checks below and stay unhandled, so the editor
        // still receives them.
        if (ctrl && !shift)
        {
            switch (e.Key)
            {
                case Key.N: _ = NewNoteAsync("", "", null); e.Handled = true; return;
                case Key.F: FocusSearch(); e.Handled = true; return;
                case Key.E: CycleMode(); e.Handled = true; return;
                case Key.S: SaveNow(); Dialogs.Toast("Gespeichert."); e.Handled = true; return;
                case Key.D1: SelectSection(Section.All); e.Handled = true; return;
                case Key.D2: ShowPage(Page.Tasks); e.Handled = true; return;
                case Key.T: OpenDailyNote(); e.Handled = true; return;
                case Key.P: _ = ExportAsync("pdf"); e.Handled = true; return;
            }
        }

        if (ctrl && shift)
        {
            switch (e.Key)
            {
                case Key.N: _ = NewFromTemplateAsync(); e.Handled = true; return;
            }
        }

        // F1 and Escape are checked regardless of modifiers; Escape is only consumed while the
        // drawer is open.
        if (e.Key == Key.F1) { _ = ShowShortcutsAsync(); e.Handled = true; }
        if (e.Key == Key.Escape && _drawerLayer.IsVisible) { CloseDrawer(); e.Handled = true; }
    }

    /// <summary>
    /// Each back press undoes one level in a fixed priority order: dialog, drawer, narrow editor,
    /// narrow tasks, a non-default section, then search text. Only when none of these apply does it
    /// save and request quit.
    /// </summary>
    private async void OnBackRequested(object? sender, RoutedEventArgs e)
    {
        // Marked handled up front so the platform does not run its own back behaviour.
        e.Handled = true;
        if (Dialogs.CancelTop()) { return; }
        if (_drawerLayer.IsVisible) { CloseDrawer(); return; }
        if (_layout == Layout.Narrow && _page == Page.Editor) { CloseEditorPage(); return; }
        if (_layout == Layout.Narrow && _page == Page.Tasks) { ShowPage(Page.List); return; }
        if (_section != Section.All) { SelectSection(Section.All); return; }
        if (_searchBox.Text?.Length > 0) { _searchBox.Text = ""; return; }
        SaveNow();
        // Yielding makes the quit event run in a later continuation instead of directly inside the
        // back event handler.
        await Task.Yield();
        QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Ablauf beim Beenden: speichern und Einstellungen sichern.</summary>
    public Task<bool> ConfirmCloseAsync()
    {
        // Always returns true, so closing is never blocked; saving happens before the settings are
        // written.
        SaveNow();
        _settings.Save();
        return Task.FromResult(true);
    }

    private async void OnDrop(object? sender, DragEventArgs e)
    {
        // A drop without files yields null or an empty list and is ignored.
        var files = e.DataTransfer.TryGetFiles()?.ToList();
        if (files == null || files.Count == 0) { return; }
        var images = files.Where(f => IsImage(f.Name)).ToList();
        var texts = files.Where(f => !IsImage(f.Name)).ToList();

        // Images are only attached to an open, unencrypted note; otherwise dropped images are
        // skipped, because the text list excludes them.
        if (images.Count > 0 && _current != null && !_current.Encrypted)
        {
            // Attachments are awaited one after another.
            foreach (var img in images) { await AttachAsync(img); }
        }
        if (texts.Count > 0) { await ImportFilesAsync(texts); }
    }

    /// <summary>
    /// Example: "Foto.JPG" becomes ".jpg" and matches; a name without an extension gives an empty
    /// string and does not match.
    /// </summary>
    private static bool IsImage(string name)
    {
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp";
    }

    // ===== Hilfen =====

    private Task ShowError(string message)
        => Dialogs.MessageAsync("ViseNotes", message, DialogKind.Warning);

    /// <summary>
    /// On failure the warning is shown without waiting for it, so Try returns false immediately and
    /// the caller can carry on.
    /// </summary>
    private bool Try(string what, Action action)
    {
        try { action(); return true; }
        catch (Exception ex)
        {
            _ = ShowError(what + " fehlgeschlagen.\n\n" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns null on any load failure, so callers must cope with a missing logo.
    /// </summary>
    private static Bitmap? Logo()
    {
        try
        {
            using var s = AssetLoader.Open(new Uri("avares://ViseNotes.App/Assets/logo.png"));
            return new Bitmap(s);
        }
        catch { return null; }
    }

    // ===== Dialog-Bausteine =====

    internal static Border Card(Control child, double padding = 14)
    => new() { Padding = new Thickness(padding), Child = child, Classes = { "card" } };

    internal static Control HLine(double margin = 8)
    {
        // A one-pixel rule with vertical margin only; its colour follows the "Line" resource.
        var line = new Border { Height = 1, Margin = new Thickness(0, margin) };
        line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Line"));
        return line;
    }

    /// <summary>
    /// Checks run from newest to oldest, so the first match wins. Examples: 30 seconds ago gives
    /// "gerade eben", 45 minutes ago gives "vor 45 Min.", earlier today gives "heute 14:05", and
    /// within the last week gives the German weekday name. Older dates show day and short month,
    /// with the year only for other years. A time in the future has a negative difference and also
    /// reads "gerade eben".
    /// </summary>
    internal static string Relative(DateTime t)
    {
        var de = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var diff = DateTime.Now - t;
        if (diff.TotalSeconds < 60) { return "gerade eben"; }
        if (diff.TotalMinutes < 60) { return $"vor {(int)diff.TotalMinutes} Min."; }
        if (t.Date == DateTime.Today) { return "heute " + t.ToString("HH:mm", de); }
        if (t.Date == DateTime.Today.AddDays(-1)) { return "gestern " + t.ToString("HH:mm", de); }
        if (diff.TotalDays < 7) { return t.ToString("dddd", de); }
        return t.Year == DateTime.Now.Year ? t.ToString("d. MMM", de) : t.ToString("d. MMM yyyy", de);
    }

    /// <summary>
    /// Returns null on cancel, a DatePick with the remove flag for "Entfernen", and otherwise the
    /// chosen date, with the time when one applies. Without an initial value the dialog starts at
    /// tomorrow 9:00.
    /// </summary>
    private async Task<DatePick?> PickDateTimeAsync(string title, DateTime? initial, bool initialWithTime, bool allowRemove, bool requireTime = false)
    {
        var start = initial ?? DateTime.Today.AddDays(1).AddHours(9);
        var cal = new Calendar
        {
            SelectedDate = start.Date,
            DisplayDate = start.Date,
            HorizontalAlignment = HorizontalAlignment.Center,
            FirstDayOfWeek = DayOfWeek.Monday
        };

        // Checked when a time is required or the initial value had one; hidden when requireTime is
        // set, because the time is then mandatory.
        var withTime = new CheckBox { Content = "Mit Uhrzeit", IsChecked = requireTime || initialWithTime || (initial == null && requireTime), IsVisible = !requireTime };
        // Shows the start time when a time is relevant, otherwise 09:00.
        var time = new TextBox { Text = ((initialWithTime || requireTime) ? start : DateTime.Today.AddHours(9)).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), Width = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        Avalonia.Input.TextInput.TextInputOptions.SetContentType(time, Avalonia.Input.TextInput.TextInputContentType.Number);
        time.IsEnabled = withTime.IsChecked == true;
        withTime.IsCheckedChanged += delegate { time.IsEnabled = withTime.IsChecked == true; };
        var err = new TextBlock { IsVisible = false, FontSize = 12.5 };
        err.Bind(TextBlock.ForegroundProperty, err.GetResourceObservable("Danger"));

        // Schnelldaten
        var quick = new WrapPanel();
        var today = DateTime.Today;
        // Days until the next Monday, with 0 replaced by 7. Example: on a Wednesday (3), (1 - 3 +
        // 7) % 7 = 5; on a Monday the result 0 becomes 7, which is the following week's Monday.
        var nextMonday = today.AddDays(((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7 == 0 ? 7 : (((int)DayOfWeek.Monday - (int)today.DayOfWeek + 7) % 7));
        DatePick? quickResult = null;
        var options = new List<(string Label, DateTime When, bool WithTime)>
        {
            ("In 1 Stunde", DateTime.Now.AddHours(1), true),
            ("Heute 18:00", today.AddHours(18), true),
            ("Morgen 9:00", today.AddDays(1).AddHours(9), true),
            ("Montag 9:00", nextMonday.AddHours(9), true),
            ("In einer Woche", today.AddDays(7).AddHours(9), requireTime),
        };
        // Timed options already in the past are left out, for example "Heute 18:00" at 19:00.
        // Untimed options are always offered.
        foreach (var opt in options.Where(o => o.When > DateTime.Now || !o.WithTime))
        {
            var b = new Button { Content = opt.Label, Padding = new Thickness(12, 5), CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 0, 6, 6) };
            b.Classes.Add("ghost");
            // A quick button stores its result and accepts the dialog at once. The stored result
            // then skips validation and is returned before the calendar is read.
            b.Click += delegate { quickResult = new DatePick(opt.When, opt.WithTime || requireTime, false); Dialogs.AcceptTop(); };
            quick.Children.Add(b);
        }

        var off = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        off.Children.Add(withTime); off.Children.Add(time);
        if (requireTime) { off.Children.Insert(0, new TextBlock { Text = "Uhrzeit", VerticalAlignment = VerticalAlignment.Center, Classes = { "dim" } }); }
        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(quick);
        content.Children.Add(cal);
        content.Children.Add(off);
        content.Children.Add(err);

        // Button indices are 0 for apply, 1 for cancel and 2 for remove, which the checks after
        // the dialog rely on.
        var buttons = allowRemove ? new[] { "Übernehmen", "Abbrechen", "Entfernen" } : new[] { "Übernehmen", "Abbrechen" };
        var parsed = default(TimeSpan);
        var chosen = await Dialogs.ShowAsync(title, content, buttons, 0, 1, i =>
        {
            // Validation only runs for "Übernehmen" without a quick choice; returning false keeps
            // the dialog open with the error shown.
            if (i != 0 || quickResult != null) { return true; }
            if (withTime.IsChecked == true || requireTime)
            {
                // Normalises the input, so "14.30" becomes "14:30" and a bare hour like "9"
                // becomes "9:00". "25" is left unchanged and fails the parse below.
                var t = (time.Text ?? "").Trim().Replace('.', ':');
                if (!t.Contains(':') && int.TryParse(t, out var h) && h < 24) { t = h + ":00"; }
                // The parse result is kept in the outer variable and later added to the selected
                // date; minutes must have two digits, so "9:5" is rejected.
                if (!TimeSpan.TryParseExact(t, new[] { "h\\:mm", "hh\\:mm" }, System.Globalization.CultureInfo.InvariantCulture, out parsed) || parsed.TotalHours >= 24)
                {
                    err.Text = "Uhrzeit bitte als HH:MM eingeben, z. B. 14:30.";
                    err.IsVisible = true;
                    return false;
                }
            }
            return true;
        }, MaterialIconKind.CalendarClock, 420);

        if (quickResult != null) { return quickResult; }
        // Removal carries no date; callers tell it apart by the remove flag.
        if (chosen == 2) { return new DatePick(default, false, true); }
        if (chosen != 0) { return null; }
        // Falls back to the start date if the calendar has no selection.
        var d = cal.SelectedDate ?? start.Date;
        var wt = withTime.IsChecked == true || requireTime;
        // Example: 12th selected with 14:30 gives that day at 14:30; without a time the date stays
        // at midnight, and parsed stays zero.
        return new DatePick(wt ? d.Date + parsed : d.Date, wt, false);
    }
}
