/*
 * Builds the note list pane: a header bar, the filtered and ordered list of notes, and a card for
 * each note. RefreshList takes the notes of the current section from SectionNotes, then either
 * runs a search or applies the sort chosen in the settings. It turns each note into a NoteRow
 * carrying a search snippet and task counts, and swaps them into _list. RebuildListHeader
 * recreates _listCount, which RefreshList then fills, so changes to sort or density save the
 * settings, rebuild the header and refresh the list, in that order. BuildCard reads
 * _settings.CompactList and _section when the card is built, and adds either a long-press menu on
 * mobile or mouse dragging on desktop.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using ViseNotes.Core.Model;
using ViseNotes.Core.Search;
using ViseNotes.Core.Tasks;
using ViseNotes.App.Services;

namespace ViseNotes.App;

public sealed partial class MainView
{
    /// <summary>
    /// Replaces the whole header content with a new three-column grid. _listCount is a new, empty
    /// TextBlock until the next RefreshList writes the count into it.
    /// </summary>
    private void RebuildListHeader()
    {
        EnsureListPane();
        // Wide layout gets 16 px of left margin, other layouts 8 px, because there the drawer
        // button takes the left edge.
        var bar = new Grid { ColumnDefinitions = new("Auto,*,Auto"), Margin = new(_layout == Layout.Wide ? 16 : 8, 12, 8, 10) };
        if (_layout != Layout.Wide)
        {
            // The drawer button exists only outside Wide layout and sits in column 0, left of the
            // title.
            var drawer = UiKit.Tool(MaterialIconKind.Menu, "Notizbücher und Bereiche", OpenDrawer);
            drawer.Margin = new(0, 0, 6, 0);
            bar.Children.Add(drawer);
        }

        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock { Text = SectionTitle, Classes = { "h1" }, TextTrimming = TextTrimming.CharacterEllipsis });
        _listCount = new TextBlock { FontSize = 12, Classes = { "mute" } };
        title.Children.Add(_listCount);
        Grid.SetColumn(title, 1);
        bar.Children.Add(title);

        var btns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // The trash shows only the empty-trash action. Other sections get the sort menu, and the
        // new-note button only when not on mobile.
        if (_section == Section.Trash)
            btns.Children.Add(UiKit.Tool(MaterialIconKind.DeleteSweepOutline, "Papierkorb leeren", () => _ = EmptyTrashAsync()));
        else
        {
            btns.Children.Add(SortButton());
            if (!_mobile)
                btns.Children.Add(UiKit.Tool(MaterialIconKind.Plus, "Neue Notiz (Strg+N)", () => _ = NewNoteAsync()));
        }
        Grid.SetColumn(btns, 2);
        bar.Children.Add(btns);
        _listHeader.Content = bar;
    }

    private Button SortButton()
    {
        // The click action is empty because the button opens the flyout assigned at the end.
        var btn = UiKit.Tool(MaterialIconKind.SortVariant, "Sortieren und Ansicht", () => { });
        var menu = new MenuFlyout();
        // RadioItem is a local function declared below; it adds to menu, which already exists at
        // this point, so the items appear in call order before the separator.
        RadioItem("geaendert", "Zuletzt geändert");
        RadioItem("erstellt", "Zuletzt erstellt");
        RadioItem("titel", "Titel (A–Z)");
        menu.Items.Add(new Separator());
        // The check mark is set when the button is built. The Opening handler below refreshes it,
        // because this flyout can outlive a toggle.
        var compact = new MenuItem { Header = "Kompakte Liste", Icon = _settings.CompactList ? UiKit.Icon(MaterialIconKind.Check) : null };
        compact.Click += (_, _) =>
        {
            // Flip, persist, then rebuild the header and list, so the new menu shows correct
            // checks and cards are rebuilt with the new density.
            _settings.CompactList = !_settings.CompactList;
            _settings.Save();
            RebuildListHeader();
            RefreshList();
        };
        menu.Items.Add(compact);

        void RadioItem(string value, string label)
        {
            var item = new MenuItem { Header = label, Icon = _settings.Sort == value ? UiKit.Icon(MaterialIconKind.Check) : null };
            item.Click += (_, _) =>
            {
                _settings.Sort = value;
                _settings.Save();
                RebuildListHeader();
                RefreshList();
            };
            menu.Items.Add(item);
        }
        // Recomputes the compact check every time the flyout opens. Sort checks need no such
        // refresh, since every sort click builds a new button.
        menu.Opening += (_, _) => compact.Icon = _settings.CompactList ? UiKit.Icon(MaterialIconKind.Check) : null;
        btn.Flyout = menu;
        return btn;
    }

    // --- Liste ---

    private IEnumerable<Note> SectionNotes()
    {
        // Every section except Archive and Trash leaves archived notes out, but Reminders keeps
        // archived notes that have a reminder. A notebook matches itself and any nested path, so
        // "Arbeit" matches "Arbeit" and "Arbeit/Projekte" but not "Arbeitszeit". An empty
        // _notebook matches only notes with an empty notebook. Tags match case-insensitively,
        // including subtags under "tag/".
        IEnumerable<Note> src = _section switch
        {
            Section.Pinned => _store.Notes.Where(n => n.Pinned && !n.Archived),
            Section.Reminders => _store.Notes.Where(n => n.Reminder is not null).OrderBy(n => n.Reminder),
            Section.Archive => _store.Notes.Where(n => n.Archived),
            Section.Trash => _store.Trash,
            Section.Notebook => _store.Notes.Where(n => !n.Archived && (n.Notebook == _notebook || (_notebook.Length > 0 && n.Notebook.StartsWith(_notebook + "/", StringComparison.Ordinal)))),
            Section.Tag => _store.Notes.Where(n => !n.Archived && NoteStore.TagsOf(n).Any(t => string.Equals(t, _tag, StringComparison.CurrentCultureIgnoreCase)
                || t.StartsWith(_tag + "/", StringComparison.CurrentCultureIgnoreCase))),
            _ => _store.Notes.Where(n => !n.Archived),
        };
        return src;
    }

    private void RefreshList()
    {
        EnsureListPane();
        // A null search text counts as an empty query.
        var query = _searchBox.Text?.Trim() ?? "";
        IEnumerable<Note> src = SectionNotes();
        var snippets = new Dictionary<string, string>();
        List<Note> ordered;
        if (query.Length > 0)
        {
            // Search results keep the order NoteSearch.Run returns, with no sorting or pin
            // grouping. Snippets exist only here, keyed by note Id.
            var hits = NoteSearch.Run(src, query);
            ordered = hits.Select(h => h.Note).ToList();
            foreach (var h in hits)
                snippets[h.Note.Id] = h.Snippet;
        }
        else
        {
            // Any sort value other than "erstellt" or "titel" falls back to newest change first.
            IOrderedEnumerable<Note> ord = _settings.Sort switch
            {
                "erstellt" => src.OrderByDescending(n => n.Created),
                "titel" => src.OrderBy(n => n.DisplayTitle, StringComparer.CurrentCultureIgnoreCase),
                _ => src.OrderByDescending(n => n.Updated),
            };
            IEnumerable<Note> list = ord;
            // Reminders ignore the chosen sort and stay ordered by reminder time. Other sections
            // except Trash lift pinned notes to the top; because LINQ ordering is stable, the
            // chosen order still holds within the pinned and unpinned groups.
            if (_section == Section.Reminders)
                list = src.OrderBy(n => n.Reminder);
            else if (_section != Section.Trash)
                list = list.OrderByDescending(n => n.Pinned);
            ordered = list.ToList();
        }
        var rows = ordered.Select(n =>
        {
            // Each row scans its note for tasks, giving done and total counts for the card's
            // progress label.
            var tasks = TaskScanner.Scan(n);
            return new NoteRow(n, snippets.TryGetValue(n.Id, out var s) ? s : "", tasks.Count(t => t.Done), tasks.Count);
        }).ToList();
        // _selectingInList is true only while the items are swapped and the selection is restored.
        _selectingInList = true;
        _list.ItemsSource = rows;
        // Rows are new objects on each refresh, so the current note is found again by Id. If it is
        // no longer in the list, the selection becomes null.
        _list.SelectedItem = _current is null ? null : rows.FirstOrDefault(r => r.Note.Id == _current.Id);
        _selectingInList = false;
        if (_listCount is not null)
            _listCount.Text = query.Length > 0 ? $"{rows.Count} Treffer für „{query}“" : rows.Count == 1 ? "1 Notiz" : $"{rows.Count} Notizen";

        _listEmpty.IsVisible = rows.Count == 0;
        if (rows.Count == 0)
            _listEmpty.Content = EmptyListHint(query);
    }

    private Control EmptyListHint(string query)
    {
        // An active query takes priority over the section. Sections not listed, such as All,
        // Notebook and Tag, share the generic hint.
        var (icon, title, text) = query.Length > 0
            ? (MaterialIconKind.MagnifyClose, "Nichts gefunden", "Andere Wörter probieren – Groß-/Kleinschreibung und Umlaute spielen keine Rolle.")
            : _section switch
            {
                Section.Trash => (MaterialIconKind.DeleteEmptyOutline, "Papierkorb ist leer", $"Gelöschte Notizen bleiben {_settings.TrashDays} Tage hier."),
                Section.Archive => (MaterialIconKind.ArchiveOutline, "Archiv ist leer", "Archivierte Notizen verschwinden aus den Listen, bleiben aber durchsuchbar."),
                Section.Pinned => (MaterialIconKind.PinOutline, "Nichts angeheftet", "Wichtige Notizen mit der Nadel oben anheften."),
                Section.Reminders => (MaterialIconKind.BellOutline, "Keine Erinnerungen", "Über die Glocke im Editor an eine Notiz erinnern lassen."),
                _ => (MaterialIconKind.NotebookOutline, "Noch keine Notizen", "Mit „Neue Notiz“ geht’s los."),
            };
        var box = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new(24), MaxWidth = 280 };
        var glyph = UiKit.Icon(icon, 44);
        // Binding to the "LineBright" resource instead of copying the colour lets the glyph follow
        // theme changes.
        glyph.Bind(TemplatedControl.ForegroundProperty, glyph.GetResourceObservable("LineBright"));
        box.Children.Add(glyph);
        box.Children.Add(new TextBlock { Text = title, Classes = { "h2" }, HorizontalAlignment = HorizontalAlignment.Center });
        box.Children.Add(new TextBlock { Text = text, Classes = { "mute" }, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        // The create button appears only when there is no query and new notes would land in the
        // shown section (All or Notebook).
        if (query.Length == 0 && (_section == Section.All || _section == Section.Notebook))
        {
            var create = UiKit.Primary("Neue Notiz", () => _ = NewNoteAsync());
            create.HorizontalAlignment = HorizontalAlignment.Center;
            create.Margin = new(0, 8, 0, 0);
            box.Children.Add(create);
        }
        return box;
    }

    internal static Color? NoteColor(string key)
    {
        // Finds the entry whose Value equals the key and parses its Hex. An empty or null Hex
        // gives null, which leaves the card stripe without a background.
        var hex = NoteColors.FirstOrDefault(c => c.Value == key).Hex;
        return !string.IsNullOrEmpty(hex) ? Color.Parse(hex) : null;
    }

    private Control BuildCard(NoteRow row)
    {
        var n = row.Note;
        var compact = _settings.CompactList;
        // A 4 px colour stripe column, then the text column filling the rest.
        var grid = new Grid { ColumnDefinitions = new("4,*") };

        var stripe = new Border { CornerRadius = new(2), Margin = new(0, 10, 0, 10) };
        if (NoteColor(n.Color) is { } c)
            stripe.Background = new SolidColorBrush(c);
        grid.Children.Add(stripe);

        // Compact mode tightens spacing and uses 7 px instead of 11 px vertical padding.
        var text = new StackPanel { Spacing = compact ? 1 : 4, Margin = new(10, compact ? 7 : 11, 12, compact ? 7 : 11) };
        var titleRow = new DockPanel();
        var icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (n.Pinned) AddFlag(icons, MaterialIconKind.Pin, "Accent", "Angeheftet");
        // A past reminder is drawn muted and a future one in the warning colour; the flag's
        // tooltip gives the exact date and time.
        if (n.Reminder is { } rem) AddFlag(icons, MaterialIconKind.BellRingOutline, rem < DateTime.Now ? "TextMute" : "Warning", "Erinnerung " + rem.ToString("dd.MM.yyyy HH:mm"));
        if (n.Encrypted) AddFlag(icons, MaterialIconKind.LockOutline, "Accent2", "Verschlüsselt");
        // The icons are docked right and added before the title, so the title fills the remaining
        // width and trims with an ellipsis.
        DockPanel.SetDock(icons, Dock.Right);
        icons.Margin = new(6, 0, 0, 0);
        titleRow.Children.Add(icons);
        titleRow.Children.Add(new TextBlock { Text = n.DisplayTitle, FontSize = 14.5, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(titleRow);

        // Snippets are non-empty only during a search, so this line appears only in search results
        // in the full layout.
        if (!compact && row.Snippet.Length > 0)
            text.Children.Add(new TextBlock { Text = row.Snippet, FontSize = 12.5, Classes = { "dim" }, TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis, LineHeight = 18 });

        // Metazeile
        var meta = new WrapPanel { Orientation = Orientation.Horizontal };
        // The icon and the label both bind their foreground to the same resource key, so they
        // share a colour and follow the theme.
        void AddMeta(string label, MaterialIconKind? icon, string colorKey)
        {
            var col = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3, Margin = new(0, 0, 9, 0) };
            if (icon is not null) col.Children.Add(UiKit.Icon(icon.Value, 11).With(i => i.Bind(MaterialIcon.ForegroundProperty, i.GetResourceObservable(colorKey))));
            col.Children.Add(new TextBlock { Text = label, FontSize = 11.5 }.With(t => t.Bind(TextBlock.ForegroundProperty, t.GetResourceObservable(colorKey))));
            meta.Children.Add(col);
        }
        // In Reminders the first item is the reminder time in German format, for example "Mo
        // 03.02. 14:30", with a bell icon. Elsewhere it is the relative time since the last
        // change.
        AddMeta(_section == Section.Reminders && n.Reminder is { } r ? r.ToString("ddd dd.MM. HH:mm", CultureInfo.GetCultureInfo("de-DE")) : Relative(n.Updated), _section == Section.Reminders ? MaterialIconKind.BellOutline : null, "TextMute");
        // Shows only the last path segment, so "Arbeit/Projekte" becomes "Projekte". It is hidden
        // inside a notebook view, where it would be redundant.
        if (_section != Section.Notebook && n.Notebook.Length > 0)
            AddMeta(n.Notebook.Split('/')[^1], MaterialIconKind.Notebook, "TextMute");
        // Task progress such as "2/5" turns to the success colour once all tasks are done.
        if (row.TasksTotal > 0)
            AddMeta($"{row.TasksDone}/{row.TasksTotal}", MaterialIconKind.CheckCircleOutline, row.TasksDone == row.TasksTotal ? "Success" : "TextMute");
        // Shows at most one tag in compact mode and three otherwise, taken from n.Tags.
        foreach (var tag in n.Tags.Take(compact ? 1 : 3))
            AddMeta("#" + tag, null, "Accent2");
        text.Children.Add(meta);

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // A transparent background, unlike a null one, makes the whole card area hit-testable for
        // the pointer and the context menu.
        var card = new Border { Child = grid, CornerRadius = new(10), Background = Brushes.Transparent, ContextMenu = NoteMenu(n) };
        // On mobile a long press opens a freshly built menu through the dispatcher and marks the
        // event handled. On desktop the card can be dragged instead.
        if (_mobile) card.Holding += (_, e) => { e.Handled = true; _ = Dispatcher.UIThread.InvokeAsync(() => NoteMenu(n).Open(card)); };
        else AttachDrag(card, n);
        return card;
    }

    private static void AttachDrag(Control card, Note n)
    {
        // Each card keeps its own press point and press event in these closures.
        Point? start = null;
        PointerPressedEventArgs? pressed = null;
        card.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
            {
                start = e.GetPosition(card);
                pressed = e;
            }
        };
        // Releasing the button cancels a drag that has not started.
        card.PointerReleased += (_, _) => start = null;
        card.PointerMoved += async (_, e) =>
        {
            if (start is not { } s || !e.GetCurrentPoint(card).Properties.IsLeftButtonPressed)
                return;
            var p = e.GetPosition(card);
            // Movement is measured as the sum of horizontal and vertical distance: 5 px right and
            // 4 px down gives 9, which starts the drag, while 3 and 4 give 7, which does not.
            if (Math.Abs(p.X - s.X) + Math.Abs(p.Y - s.Y) < 8)
                return;
            // Cleared before awaiting, so further move events during the drag cannot start a
            // second one.
            start = null;
            var data = new DataTransfer();
            // The in-process payload carries only the note Id, under the "visenotes/note" format.
            data.Add(DataTransferItem.Create(DataFormat.CreateInProcessFormat<string>("visenotes/note"), n.Id));
            // The drag uses the original press event, not the move event that crossed the
            // threshold.
            await DragDrop.DoDragDropAsync(pressed!, data, DragDropEffects.Move);
        };
    }

    /// <summary>
    /// Labels and actions reflect the note's state when the menu is built. Notes in the trash get
    /// only restore and permanent delete.
    /// </summary>
    private ContextMenu NoteMenu(Note n)
    {
        // Wraps an action as a menu item with a header and an icon.
        MenuItem Item(string header, MaterialIconKind icon, Action a)
        {
            var item = new MenuItem { Header = header, Icon = UiKit.Icon(icon) };
            item.Click += (_, _) => a();
            return item;
        }
        var menu = new ContextMenu();
        if (_store.IsInTrash(n))
        {
            menu.Items.Add(Item("Wiederherstellen", MaterialIconKind.Restore, () => RestoreNote(n)));
            menu.Items.Add(Item("Endgültig löschen", MaterialIconKind.DeleteForeverOutline, () => _ = DeleteForeverAsync(n)));
            return menu;
        }
        menu.Items.Add(Item("Öffnen", MaterialIconKind.OpenInNew, () => OpenNote(n, false)));
        menu.Items.Add(Item(n.Pinned ? "Lösen" : "Anheften", n.Pinned ? MaterialIconKind.PinOffOutline : MaterialIconKind.Pin, () => TogglePin(n)));
        menu.Items.Add(Item("Duplizieren", MaterialIconKind.ContentCopy, () => Duplicate(n)));
        menu.Items.Add(Item("Verschieben …", MaterialIconKind.FolderMoveOutline, () => _ = MoveDialogAsync(n)));
        menu.Items.Add(Item(n.Archived ? "Aus dem Archiv holen" : "Archivieren", MaterialIconKind.Archive, () => ToggleArchive(n)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("In den Papierkorb", MaterialIconKind.DeleteOutline, () => TrashNote(n)));
        return menu;
    }
}
