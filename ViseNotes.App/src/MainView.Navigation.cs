/*
 * Builds the sidebar rows, switches between sections, notebooks and tags, runs the notebook
 * create, rename and delete dialogs and note moves, and renders the task list gathered from all
 * notes. Nav makes a generic clickable row, and Notebook wraps it with indentation, a context menu
 * and a drop handler that calls MoveNote. SelectNotebook and SelectTag set their filter field
 * before calling SelectSection, which leaves the task page and rebuilds the sidebar, list header,
 * list and bottom nav. The notebook operations call SaveNow before running their store call inside
 * Try. RefreshTasks rescans every non-archived note on each call, then filters, sorts and groups
 * the tasks.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.Core.Export;
using ViseNotes.Core.Model;
using ViseNotes.Core.Tasks;

namespace ViseNotes.App;

public sealed partial class MainView : UserControl
{
    // ======================================================================
    // Sidebar rows
    // ======================================================================
    Button Nav(MaterialIconKind icon, string label, int count, bool selected, Action click, string? badgeKey = null)
    {
        // Three columns: the icon, the label that takes the remaining width, and an optional count
        // badge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var glyph = UiKit.Icon(icon, 19); glyph.Margin = new Thickness(0, 0, 12, 0); grid.Children.Add(glyph);
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(text, 1); grid.Children.Add(text);

        // The badge appears only for a positive count, and values above 999 are capped, so 1200
        // shows as "999+".
        if (count > 0)
        {
            var badge = new Border { CornerRadius = new CornerRadius(9), VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(7, 1),
                Child = new TextBlock { Text = count > 999 ? "999+" : count.ToString(), FontSize = 11, FontWeight = FontWeight.SemiBold } };
            // With a badgeKey the background is always DangerSoft and badgeKey only picks the text
            // colour; without one, the selection state picks accent or neutral colours.
            if (badgeKey is not null) {
                badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("DangerSoft"));
                ((TextBlock)badge.Child!).Bind(TextBlock.ForegroundProperty, badge.GetResourceObservable(badgeKey)); }
            else {
                badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable(selected ? "AccentSoft" : "Bg3"));
                ((TextBlock)badge.Child!).Bind(TextBlock.ForegroundProperty, badge.GetResourceObservable(selected ? "Accent" : "TextDim")); }
            Grid.SetColumn(badge, 2); grid.Children.Add(badge);
        }
        // Rows get 11 units of vertical padding when _mobile is set and 7 otherwise.
        var b = new Button { Content = grid,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(10, _mobile ? 11 : 7) };
        b.Classes.Add("row");
        if (selected)
        {
            b.Bind(BackgroundProperty, b.GetResourceObservable("AccentFaint"));
            glyph.Bind(ForegroundProperty, glyph.GetResourceObservable("Accent"));
            text.FontWeight = FontWeight.SemiBold;
        }
        else glyph.Bind(ForegroundProperty, glyph.GetResourceObservable("TextDim"));
        // The row keeps no state of its own; a click just invokes the callback.
        b.Click += (_, _) => click();
        return b;
    }

    Control Notebook(string notebook, string label, int depth, int count, bool hasChildren = false)
    {
        // A notebook row is highlighted only in the notebook section, for the same path, and only
        // while the Tasks page is not showing.
        var selected = _section == Section.Notebook && _notebook == notebook && _page != Page.Tasks;
        // Collapse state counts only for notebooks with children, so leftover entries for leaf
        // notebooks have no effect.
        var collapsed = hasChildren && _settings.CollapsedNotebooks.Contains(notebook);
        // Icon choice: an empty name gets the inbox icon, a collapsed parent a closed folder, an
        // expanded parent an open folder, and a leaf a notebook icon.
        var row = Nav(
            notebook.Length == 0 ? MaterialIconKind.InboxOutline
            : collapsed ? MaterialIconKind.FolderOutline
            : hasChildren ? MaterialIconKind.FolderOpenOutline
            : MaterialIconKind.NotebookOutline,
            label, count, selected, () => SelectNotebook(notebook));

        MenuItem Item(string header, MaterialIconKind icon, Action a)
        {
            var mi = new MenuItem { Header = header, Icon = UiKit.Icon(icon, 16) };
            mi.Click += (_, _) => a();
            return mi;
        }

        // eingerückte Sub-Notizbücher
        row.Margin = new Thickness(depth * 16, 0, 0, 0);
        // The empty-named notebook is returned after indenting, without a context menu and without
        // being a drop target.
        if (notebook.Length == 0) return row; // „Allgemein" bleibt schlank

        var menu = new ContextMenu();
        // The notebook is selected first, so it is the current one when NewNoteAsync runs.
        menu.Items.Add(Item("Neue Notiz hier", MaterialIconKind.Plus, () => { SelectNotebook(notebook); NewNoteAsync(); }));
        menu.Items.Add(Item("Unter-Notizbuch …", MaterialIconKind.FolderPlusOutline, () => CreateNotebookAsync(notebook)));
        // collapse/expand
        if (hasChildren)
            menu.Items.Add(Item(collapsed ? "Aufklappen" : "Zuklappen",
                collapsed ? MaterialIconKind.ChevronDown : MaterialIconKind.ChevronUp, () =>
                {
                    // Toggles membership: Remove returns false when the name was absent, and the
                    // name is then added. The setting is saved and the sidebar rebuilt so icons
                    // and children follow.
                    if (!_settings.CollapsedNotebooks.Remove(notebook))
                        _settings.CollapsedNotebooks.Add(notebook);
                    _settings.Save();
                    RebuildSidebar();
                }));
        menu.Items.Add(Item("Umbenennen …", MaterialIconKind.PencilOutline, () => RenameNotebookAsync(notebook)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Löschen …", MaterialIconKind.DeleteOutline, () => DeleteNotebookAsync(notebook)));
        row.ContextMenu = menu;
        // On mobile a long press opens the same menu.
        if (_mobile) row.Holding += (_, _) => menu.Open(row);

        // Drop target: a note dragged onto the notebook moves into it
        DragDrop.SetAllowDrop(row, true);
        // Direct and Bubble routing lets drops that land on the row's child elements reach this
        // handler.
        row.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            // Only an in-process string payload in the "visenotes/note" format is accepted; any
            // other drop stays unhandled.
            if (e.DataTransfer.TryGetValue(DataFormat.CreateInProcessFormat<string>("visenotes/note")) is not string id) return;
            var dragged = _store.Find(id);
            // An id that no longer resolves to a note is ignored.
            if (dragged is null) return;
            e.Handled = true;
            MoveNote(dragged, notebook);
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return row;
    }

    // ======================================================================
    // Navigation
    // ======================================================================
    void SelectSection(Section s) { CloseDrawer(); _section = s; if (_page == Page.Tasks) _page = Page.List;
        // ApplyLayout runs only when the task pane is visible or the layout is narrow.
        if (_tasksVisible || _layout == Layout.Narrow) ApplyLayout(); // leave the task pane, or swap to the phone layout
        RebuildSidebar(); RebuildListHeader(); RefreshList(); UpdateBottomNav(); }
    /// <summary>
    /// The field must be set before SelectSection, because the rebuilds it triggers read _notebook.
    /// </summary>
    void SelectNotebook(string notebook) { _notebook = notebook; SelectSection(Section.Notebook); }
    void SelectTag(string tag) { _tag = tag; SelectSection(Section.Tag); }

    /// <summary>
    /// Nested paths are shown with separators, so "Work/Clients" becomes "Work › Clients".
    /// </summary>
    string SectionTitle => _section switch
    {
        Section.Pinned => "Angeheftet",
        Section.Reminders => "Erinnerungen",
        Section.Archive => "Archiv",
        Section.Trash => "Papierkorb",
        Section.Notebook => _notebook.Length == 0 ? "Allgemein" : _notebook.Replace("/", " › "),
        Section.Tag => "#" + _tag,
        _ => "Alle Notizen",
    };

    // ======================================================================
    // Notebooks
    // ======================================================================
    async Task CreateNotebookAsync(string parent)
    {
        // The validator rejects input that NoteStore.SafeName reduces to an empty string. An empty
        // parent creates a top-level notebook.
        var name = await Dialogs.InputAsync(parent.Length == 0 ? "Neues Notizbuch" : $"Neues Notizbuch in „{parent}“",
            "Name des Notizbuchs:", "",
            v => NoteStore.SafeName(v).Length == 0 ? "Bitte einen Namen eingeben." : null,
            false, "Anlegen", "z. B. Projekte, Kunden, Privat");
        // A null result means the dialog was cancelled.
        if (name is null) return;
        // CreateNotebook returns the full path, which is then selected.
        Try("Anlegen", () => { var path = _store.CreateNotebook(name, parent); SelectNotebook(path); });
    }

    async Task RenameNotebookAsync(string notebook)
    {
        // Only the last path segment is edited, so "Work/Clients" offers "Clients".
        var current = notebook.Contains('/') ? notebook[(notebook.LastIndexOf('/') + 1)..] : notebook;
        var name = await Dialogs.InputAsync("Notizbuch umbenennen", "Neuer Name:", current,
            v => NoteStore.SafeName(v).Length == 0 ? "Bitte einen Namen eingeben." : null,
            false, "Umbenennen");
        // A cancelled dialog or an unchanged name does nothing.
        if (name is null || name == current) return;
        SaveNow();
        Try("Umbenennen", () =>
        {
            var path = _store.RenameNotebook(notebook, name);
            // Rewrites the viewed path when it is the renamed notebook or one below it. Renaming
            // "A/B" to "C" gives path "A/C", so a view of "A/B/X" becomes "A/C/X". Appending "/"
            // keeps "A/Bee" from matching.
            if (_section == Section.Notebook && (_notebook == notebook || _notebook.StartsWith(notebook + "/", StringComparison.Ordinal)))
                _notebook = path + _notebook[notebook.Length..];
            // re-show the open note under its new path
            if (_current is not null) _current = _store.Find(_current.Id);
            // The open note is looked up again by Id because its path changed; if it is no longer
            // found, nothing is reopened.
            if (_current is not null) OpenNote(_current, startEditing: true);
            RebuildSidebar(); RefreshList();
        });
    }

    async Task DeleteNotebookAsync(string notebook)
    {
        // The count covers the notebook and every sub-notebook and is used only for the
        // confirmation text.
        var count = _store.Notes.Count(n => n.Notebook == notebook || n.Notebook.StartsWith(notebook + "/", StringComparison.Ordinal));
        if (!await Dialogs.ConfirmAsync("Notizbuch löschen",
                $"„{notebook}“ löschen?" + (count > 0 ? $"\n\n{count} Notiz{(count == 1 ? "" : "en")} wandern in den Papierkorb und lassen sich von dort wiederherstellen." : ""),
                "Löschen", "Abbrechen")) return;
        SaveNow();
        Try("Löschen", () =>
        {
            _store.DeleteNotebook(notebook);
            // If the open note ended up in the trash, the editor is cleared.
            if (_current is not null && _store.IsInTrash(_current)) ShowEmptyEditor();
            // After a delete the view always returns to the All section.
            SelectSection(Section.All);
        });
    }

    void MoveNote(Note n, string notebook)
    {
        // Moving a note into its own notebook is a no-op.
        if (n.Notebook == notebook) return;
        SaveNow();
        // Try reports success, and the toast is shown only when the move succeeded.
        if (Try("Verschieben", () => _store.Move(n, notebook)))
            Dialogs.Toast($"Verschoben nach „{(notebook.Length == 0 ? "Allgemein" : notebook)}“.", 3.2);
        // The editor chrome is rebuilt whenever the moved note is open, whether or not the move
        // succeeded.
        if (ReferenceEquals(_current, n)) RebuildEditorChrome();
    }

    // ======================================================================
    // Tasks
    // ======================================================================
    void EnsureTasksPane()
    {
        // This guard makes sure the Enter handler is attached only once.
        if (_tasksBuilt) return;
        _tasksBuilt = true;
        _quickTask.KeyDown += (_, e) => { if (e.Key != Key.Enter) return; e.Handled = true; AddQuickTask(); };
    }

    /// <summary>Rebuild the task list across all notes.</summary>
    void RefreshTasks()
    {
        EnsureTasksPane();
        // The frame is rebuilt when the layout changed since the last build or when the pane is
        // empty.
        if (_tasksLayout != _layout || _tasksPane.Children.Count == 0) BuildTasksFrame();

        // Tasks from archived notes are excluded, and every other note is scanned with
        // TaskScanner.Scan.
        var all = _store.Notes.Where(n => !n.Archived).SelectMany(TaskScanner.Scan).ToList();
        var now = DateTime.Now;
        // The stats are counted over all tasks, not the filtered view; the done count is the total
        // minus the open tasks.
        var open = all.Count(t => !t.Done);
        _taskStats.Text = $"{open} offen · {all.Count(t => !t.Done && t.IsToday(now))} heute · {all.Count(t => t.IsOverdue(now))} überfällig · {all.Count - open} erledigt";

        _taskChips.Children.Clear();
        // Clicking a chip sets the filter and calls RefreshTasks again, which also rebuilds the
        // chips.
        foreach (var (key, label) in new[] { ("offen", "Offen"), ("alle", "Alle"), ("erledigt", "Erledigt") })
        {
            var chip = new ToggleButton { Content = label, IsChecked = _taskFilter == key, Margin = new Thickness(0, 0, 4, 0) };
            chip.Classes.Add("chip");
            chip.Click += (_, _) => { _taskFilter = key; RefreshTasks(); };
            _taskChips.Children.Add(chip);
        }

        _taskList.Children.Clear();
        // Any filter value other than "erledigt" or "alle" shows only open tasks.
        IEnumerable<TaskItem> view = _taskFilter switch
        {
            "erledigt" => all.Where(t => t.Done),
            "alle" => all,
            _ => all.Where(t => !t.Done),
        };
        // Sort order: open before done, then by due date with undated tasks last (MaxValue), then
        // higher priority, then the most recently updated note.
        var sorted = view
            .OrderBy(t => t.Done)                                            // open tasks first
            .ThenBy(t => t.Due ?? DateTime.MaxValue)                         // then by due date
            .ThenByDescending(t => t.Priority)                               // then priority
            .ThenByDescending(t => t.Note.Updated);
        // GroupBy keeps the sorted order inside each group, and the groups are ordered by their
        // Order key.
        var groups = sorted.GroupBy(t => GroupOf(t, now)).OrderBy(g => g.Key.Order);
        int shown = 0;
        foreach (var g in groups)
        {
            _taskList.Children.Add(GroupHeader(g.Key.Label, g.Count(), g.Key.Tint));
            // At most 300 rows are rendered per group, while the header still shows the group's
            // full count; shown counts only rendered rows.
            foreach (var t in g.Take(300)) { _taskList.Children.Add(TaskRow(t)); shown++; }
        }
        // When no rows were rendered, an empty-state panel is shown, with a heading that depends
        // on the filter.
        if (shown == 0)
            _taskList.Children.Add(new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(24, 60),
                Children = { UiKit.Icon(MaterialIconKind.CheckCircleOutline, 48).With(i => i.Bind(ForegroundProperty, i.GetResourceObservable("Success"))),
                    new TextBlock { Text = _taskFilter == "erledigt" ? "Noch nichts erledigt" : "Alles erledigt!", Classes = { "h2" }, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = "Aufgaben sind Zeilen wie „- [ ] Text“ in beliebigen Notizen. Fällig: @2026-11-01, wichtig: !!",
                        Classes = { "mute" }, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 360 } } });
    }
}
