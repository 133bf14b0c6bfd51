/*
 * Builds the whole main view in code, opens a note library and restores the session. The
 * constructor assembles a two-row grid: the body on top, the bottom navigation below, and the
 * drawer layer, wiki popup and dialog host stacked over both rows. It then opens the library,
 * empties old trash, reopens the last note, starts reminders and may check for updates.
 * OpenLibrary swaps the store and the file watcher as a pair. Store change events are merged into
 * one posted UI refresh. ExternalRefresh re-reads files without overwriting unsaved edits. The
 * toolbar methods each hand _editor to an EditorAssist helper.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.App.Views;
using ViseNotes.Core.Crypto;
using ViseNotes.Core.Model;

namespace ViseNotes.App;

/// <summary>
/// Der Kern der Hauptansicht: ihre Felder, der Aufbau der Steuerelemente und der Start, der die
/// Ansicht mit der Notizbibliothek verbindet.
/// </summary>
public sealed partial class MainView : UserControl
{
    /// <summary>Die Notiz, in der die schnell erfassten Aufgaben landen.</summary>
    private const string InboxTitle = "Aufgaben-Eingang";

    /// <summary>
    /// Carries the full window title text. OpenLibrary sends the bare program name, and the
    /// constructor sends the reopened note's display title with the program name appended.
    /// </summary>
    public event EventHandler<string>? TitleChanged;
    public event EventHandler? QuitRequested;

    /// <summary>
    /// Sits over both grid rows and is added to _root last, so dialogs draw above the body, the
    /// bottom navigation and the drawer.
    /// </summary>
    internal DialogHost Dialogs { get; } = new();

    /// <summary>
    /// Row 0 is the star-sized body and row 1 the auto-sized bottom navigation; the layers added
    /// later span both rows.
    /// </summary>
    private readonly Grid _root = new() { RowDefinitions = new RowDefinitions("*,Auto") };
    private readonly Grid _body = new();
    private readonly Border _bottomNav = new() { BorderThickness = new Thickness(0, 1, 0, 0) };
    /// <summary>
    /// Starts hidden; it holds the dark scrim and, on top of it, the left-aligned _drawerHost.
    /// </summary>
    private readonly Grid _drawerLayer = new() { IsVisible = false };
    private readonly Border _drawerHost = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly Border _sidebar = new() { BorderThickness = new Thickness(0, 0, 1, 0) };
    private readonly Border _listPane = new() { BorderThickness = new Thickness(0, 0, 1, 0) };
    private readonly Grid _editorPane = new();
    private readonly Grid _tasksPane = new();
    private readonly ContentControl _topBar = new();
    private readonly ContentControl _metaRow = new();
    private readonly ContentControl _listHeader = new();
    private readonly ContentControl _listEmpty = new() { IsVisible = false };
    private TextBlock? _listCount;
    private readonly TextBlock _status = new() { FontSize = 11.5, Classes = { "mute" } };
    private readonly Grid _content = new();
    private readonly Panel _lockLayer = new();
    private readonly TextBox _editor = new()
    {
        AcceptsReturn = true, AcceptsTab = true, TextWrapping = TextWrapping.Wrap, MinHeight = 300,
        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Watermark = "Einfach losschreiben – Markdown geht auch.", Classes = { "bare" },
    };
    private readonly TextBox _titleBox = new()
    {
        FontSize = 26, FontWeight = FontWeight.SemiBold, Watermark = "Titel",
        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Classes = { "bare" },
    };
    private readonly MarkdownView _preview = new();
    private readonly StackPanel _backlinks = new() { Margin = new Thickness(0, 24, 0, 24) };
    private readonly ScrollViewer _editorScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly ScrollViewer _previewScroll = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly TextBox _searchBox = new() { Watermark = "Suchen … (#Schlagwort, -ohne, \"Wortfolge\")", Padding = new Thickness(34, 8, 34, 8) };
    private readonly ListBox _list = new() { Background = Brushes.Transparent };
    private readonly Popup _wikiPopup = new();
    private ListBox? _wikiList;
    private readonly TextBox _quickTask = new() { Watermark = "Neue Aufgabe, z. B. „Zahnarzt morgen um 9“ …" };
    private readonly TextBlock _taskStats = new() { FontSize = 12, Classes = { "mute" } };
    private readonly StackPanel _taskChips = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _taskList = new();
    /// <summary>
    /// Records which Page and optional Section each navigation button stands for.
    /// </summary>
    private readonly List<(Page Page, Section? Section, Button Button)> _navButtons = new();

    /// <summary>
    /// Only the interval is set on each of these timers here; the constructor attaches a Tick
    /// handler to _refreshTimer alone.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DispatcherTimer _syncTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly DispatcherTimer _refreshTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    /// <summary>
    /// The constructor calls OpenLibrary before anything touches the store, so the trash purge and
    /// Find in the constructor already see a loaded store.
    /// </summary>
    private NoteStore _store = null!;
    /// <summary>
    /// Replaced on each OpenLibrary call, and the previous watcher is disposed first.
    /// </summary>
    private FileSystemWatcher? _watcher;
    private readonly AppSettings _settings = ViseNotesApp.Settings;
    private readonly ReminderService _reminders;
    /// <summary>
    /// OpenLibrary clears this together with _plain, so no note of the previous library stays open.
    /// </summary>
    private Note? _current;
    private string? _plain;
    /// <summary>Kennwörter der in dieser Sitzung entsperrten Notizen, nach Id.</summary>
    private readonly Dictionary<string, string> _unlocked = new();
    private readonly Dictionary<string, string> _snippetCache = new();
    private Section _section = Section.All;
    private string _notebook = "";
    private string _tag = "";
    private Page _page = Page.List;
    private Layout _layout = Layout.Wide;
    private EditMode _mode = EditMode.Split;
    private string _taskFilter = "offen";
    private string _lastText = "";
    private readonly bool _mobile = Platform.Current.IsMobile;

    /// <summary>
    /// _storeChangePosted keeps at most one refresh queued for OnStoreChanged. _dirty stops
    /// ExternalRefresh from reloading the open note. _started is set only at the very end of the
    /// constructor.
    /// </summary>
    private bool _started, _dirty, _loading, _selectingInList, _updateRunning, _storeChangePosted;
    private bool _tasksVisible, _tasksBuilt, _listBuilt, _editorBuilt;
    private Layout? _tasksLayout;

    /// <summary>
    /// The order of steps matters. The layout is assembled first, then OpenLibrary creates _store,
    /// and only after that can the trash purge, the note lookup and the reminders use it.
    /// </summary>
    public MainView()
    {
        _reminders = new ReminderService(this);
        // Bound through resource observables instead of set once, so a later Palette.Apply that
        // replaces the brush under "Bg0" in the application resources recolors the view.
        Bind(BackgroundProperty, this.GetResourceObservable("Bg0"));
        _sidebar.Bind(Border.BackgroundProperty, _sidebar.GetResourceObservable("Bg1"));
        foreach (var pane in new[] { _sidebar, _listPane, _bottomNav })
            pane.Bind(Border.BorderBrushProperty, pane.GetResourceObservable("Line"));
        _bottomNav.Bind(Border.BackgroundProperty, _bottomNav.GetResourceObservable("Bg1"));
        _drawerHost.Bind(Border.BackgroundProperty, _drawerHost.GetResourceObservable("Bg1"));
        // Gives the body a 300 ms opacity fade; OpenLibrary uses it when called with animate set.
        _body.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(300) } };

        // Semi-transparent black scrim behind the drawer. Pressing it is handled by
        // OnDrawerScrimPressed.
        var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
        scrim.PointerPressed += OnDrawerScrimPressed;
        _drawerLayer.Children.Add(scrim);
        _drawerLayer.Children.Add(_drawerHost);
        // The bottom navigation takes row 1. The drawer and dialog layers span both rows, so they
        // also cover the navigation.
        Grid.SetRow(_bottomNav, 1);
        Grid.SetRowSpan(_drawerLayer, 2);
        Grid.SetRowSpan(Dialogs, 2);
        // Children are added in drawing order, so the dialog host, added last, lies above
        // everything else.
        _root.Children.Add(_body);
        _root.Children.Add(_bottomNav);
        _root.Children.Add(_drawerLayer);
        _root.Children.Add(_wikiPopup);
        _root.Children.Add(Dialogs);
        Content = _root;

        AttachedToVisualTree += OnAttachedToVisualTree;
        DragDrop.SetAllowDrop(this, true);
        AddHandler(DragDrop.DropEvent, OnDrop);
        _refreshTimer.Tick += OnRefreshTimerTick;
        BuildBottomNav();
        // Maps width to three layout classes: for example 1200 gives Wide, 800 gives Medium and
        // 679 gives Narrow. ApplyLayout runs only when the class actually changes, not on every
        // resize.
        SizeChanged += (_, e) =>
        {
            var layout = e.NewSize.Width >= 1000 ? Layout.Wide : e.NewSize.Width >= 680 ? Layout.Medium : Layout.Narrow;
            if (layout == _layout) return;
            _layout = layout;
            ApplyLayout();
        };

        // An empty Library setting falls back to the platform's default library folder.
        OpenLibrary(_settings.Library.Length > 0 ? _settings.Library : Platform.Current.DefaultLibrary, animate: true);
        // Trash is emptied only when TrashDays is above zero, and only after OpenLibrary has
        // created the store.
        if (_settings.TrashDays > 0) Try("Papierkorb leeren", () => _store.PurgeTrash(_settings.TrashDays));
        // The last note is reopened only if the store still finds it and it is not in the trash;
        // keepPage leaves the current page as it is.
        if (_store.Find(_settings.LastNoteId) is { } last && !_store.IsInTrash(last)) OpenNote(last, keepPage: true);
        // The window subscribes to TitleChanged only after construction, so it learns the reopened note's title here.
        AttachedToVisualTree += (_, _) => { if (_current is { } n) TitleChanged?.Invoke(this, n.DisplayTitle + " – ViseNotes"); };
        _reminders.Start();
        // The update check is started without awaiting, so the constructor finishes first.
        if (_settings.CheckUpdatesOnStartup) _ = CheckUpdatesAsync(false);
        _started = true;
    }

    /// <summary>Öffnet den Notizordner: einlesen, auf Änderungen von außen achten, anzeigen.</summary>
    private void OpenLibrary(string path, bool animate)
    {
        // Disposing the old watcher first means files of the previous library no longer trigger
        // refreshes.
        _watcher?.Dispose();
        _current = null;
        _plain = null;
        // Resets the window title because no note is open after the switch.
        TitleChanged?.Invoke(this, "ViseNotes");
        _section = Section.All;
        // Refresh loads the library's files before Changed is subscribed on the next line.
        _store = new NoteStore(path) { KeepHistory = _settings.KeepHistory };
        _store.Refresh();
        _store.Changed += OnStoreChanged;
        // Watches the store root and its subfolders; changes, creations, deletions and renames all
        // go to the same handler.
        _watcher = new FileSystemWatcher(_store.Root) { IncludeSubdirectories = true };
        _watcher.Changed += OnStoreFileChanged;
        _watcher.Created += OnStoreFileChanged;
        _watcher.Deleted += OnStoreFileChanged;
        _watcher.Renamed += OnStoreFileChanged;
        _watcher.EnableRaisingEvents = true;
        ApplyLayout();
        if (animate)
        {
            // The body is set to opacity 0 and the return to 1 is posted at Background priority,
            // so the 300 ms transition from the constructor is what the user sees.
            _body.Opacity = 0;
            Dispatcher.UIThread.Post(() => _body.Opacity = 1, DispatcherPriority.Background);
        }
    }

    /// <summary>Jede Änderung der Bibliothek zeigt sich einmal in Liste, Seitenleiste und Aufgaben.</summary>
    private void OnStoreChanged(object? sender, EventArgs e)
    {
        // Merges bursts of Changed events into one refresh: while a callback is queued, further
        // events return here. The flag is cleared at the start of the callback, so a change during
        // the refresh queues another one.
        if (_storeChangePosted) return;
        _storeChangePosted = true;
        Dispatcher.UIThread.Post(() =>
        {
            _storeChangePosted = false;
            RefreshList();
            RebuildSidebar();
            // The task pane is rebuilt only while it is visible; the list, the sidebar and the
            // reminder schedule are always updated.
            if (_tasksVisible) RefreshTasks();
            _reminders.Reschedule();
        });
    }

    /// <summary>Liest Änderungen von außen ein; die offene Notiz wird nur ohne eigene Änderungen neu geladen.</summary>
    private void ExternalRefresh()
    {
        // The open note is captured before Refresh so it can be compared with the object the store
        // holds afterwards.
        var open = _current;
        // Stops when Refresh reports false, when no note is open, or when there are unsaved edits,
        // so edits in progress are never replaced by the file's contents.
        if (!_store.Refresh() || open is null || _dirty) return;
        // The store reads a changed file into a new Note, so another object under the same Id
        // means that the open note's file was changed.
        if (_store.Find(open.Id) is { } reread && !ReferenceEquals(reread, open)) OpenNote(reread, keepPage: true);
    }

    /// <summary>
    /// A vertical tool button stretched across its cell, with its content centered so that all
    /// navigation buttons look alike.
    /// </summary>
    private Button NavButton(MaterialIconKind icon, string label, Action action)
    {
        var b = UiKit.Tool(icon, label, action, label, vertical: true);
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.HorizontalContentAlignment = HorizontalAlignment.Center;
        return b;
    }

    /// <summary>
    /// Adds a 14-pixel icon whose color follows the resource colorKey and shows tip on hover.
    /// </summary>
    private static void AddFlag(Panel icons, MaterialIconKind icon, string colorKey, string tip)
    {
        var glyph = UiKit.Icon(icon, 14);
        glyph.Bind(TemplatedControl.ForegroundProperty, glyph.GetResourceObservable(colorKey));
        ToolTip.SetTip(glyph, tip);
        icons.Children.Add(glyph);
    }

    /// <summary>Entsperrt eine verschlüsselte Notiz für diese Sitzung.</summary>
    private void Unlock(Note n, TextBox passwordBox, TextBlock error)
    {
        var password = passwordBox.Text ?? "";
        try
        {
            // The decrypted text is discarded, so this call only checks the password. A
            // CryptographicException is treated as a wrong password: the error is shown and the
            // input selected for retyping.
            NoteCrypto.Decrypt(n.Body, password);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            error.Text = "Das Kennwort stimmt nicht.";
            error.IsVisible = true;
            passwordBox.SelectAll();
            return;
        }
        // The password is kept per note Id for the rest of the session, and then the note is
        // opened again.
        _unlocked[n.Id] = password;
        OpenNote(n, keepPage: true);
    }

    /// <summary>Hält den Inhalt im sicheren Bereich und über der Bildschirmtastatur (nur mobil).</summary>
    private void ApplyMobileInsets()
    {
        // Without an insets manager the root margin is left unchanged.
        var top = TopLevel.GetTopLevel(this);
        if (top?.InsetsManager is not { } insets) return;
        var safe = insets.SafeAreaPadding;
        // The keyboard height counts only while the input pane is open. The bottom margin takes
        // the larger of the two values; for example, a safe bottom of 34 and a keyboard of 300
        // give 300.
        var keyboard = top.InputPane is { State: Avalonia.Controls.Platform.InputPaneState.Open } pane ? pane.OccludedRect.Height : 0;
        _root.Margin = new Thickness(safe.Left, safe.Top, safe.Right, Math.Max(safe.Bottom, keyboard));
    }

    /// <summary>Öffnet die Zeile einer Aufgabe im Editor und markiert sie.</summary>
    private void RevealTaskInEditor(int line, uint _)
    {
        // Read mode shows no editor, so the view switches to Edit on Narrow layouts and to Split
        // otherwise. The second parameter is not used.
        if (_mode == EditMode.Read) SetMode(_layout == Layout.Narrow ? EditMode.Edit : EditMode.Split);
        EditorAssist.GoToLine(_editor, line);
        _editor.Focus();
    }

    // ----- Werkzeugleiste -----
    private void ToggleBold() => EditorAssist.Wrap(_editor, "**");
    private void ToggleItalic() => EditorAssist.Wrap(_editor, "*");
    private void ToggleStrike() => EditorAssist.Wrap(_editor, "~~");
    private void ToggleHighlight() => EditorAssist.Wrap(_editor, "==");
    private void ToggleInlineCode() => EditorAssist.Wrap(_editor, "`");
    private void ToggleBullets() => EditorAssist.TogglePrefix(_editor, "- ");
    private void ToggleNumbering() => EditorAssist.TogglePrefix(_editor, "1. ");
    private void ToggleChecklist() => EditorAssist.TogglePrefix(_editor, "- [ ] ");
    private void ToggleQuote() => EditorAssist.TogglePrefix(_editor, "> ");
    private void IndentLines() => EditorAssist.Indent(_editor, false);
    private void OutdentLines() => EditorAssist.Indent(_editor, true);
    /// <summary>
    /// TogglePrefix is called only when the current heading prefix differs, so choosing the heading
    /// the line already has leaves the line unchanged.
    /// </summary>
    private void SetHeading(string prefix)
    {
        if (CurrentHeadingPrefix() != prefix) EditorAssist.TogglePrefix(_editor, prefix);
    }
    private void InsertTable() => EditorAssist.InsertBlock(_editor, "| Spalte 1 | Spalte 2 |\n| --- | --- |\n|  |  |\n", 2);
    private void InsertCodeBlock() => EditorAssist.InsertBlock(_editor, "```\n\n```\n", 4);
    private void InsertRule() => EditorAssist.InsertBlock(_editor, "---\n");
    private void InsertAtCaret(string text) => EditorAssist.Insert(_editor, text);

    /// <summary>Bilddaten eines Anhangs für die HTML-Ausgabe.</summary>
    private byte[]? ExportImageBytes(Note n, string src) => _store.ResolveLocal(n, src) is { } file ? File.ReadAllBytes(file) : null;
}
