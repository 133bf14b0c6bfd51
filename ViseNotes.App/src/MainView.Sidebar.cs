/*
 * Builds the main view's sidebar as a new control tree on each call. The tree has a header with
 * logo and title, buttons to create notes, a scrolling list of views, notebooks and tags, and a
 * footer row of tools. Every count and highlight is read from `_store`, `_section`, `_page`,
 * `_tag` and `_settings` while the tree is built, so the sidebar only shows later changes once it
 * is built again. Buttons call back into other `MainView` methods. Most of them close the drawer
 * first, and async work is started and not awaited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons.Avalonia;
using Material.Icons;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.Core.Model;
using ViseNotes.Core.Tasks;

namespace ViseNotes.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// The children are added in a set order. The top parts and the bottom footer go in first, and
    /// the `ScrollViewer` goes in last, so the `DockPanel` gives it the space left over.
    /// </summary>
    Control BuildSidebarContent()
    {
        var root = new DockPanel();

        // Kopf: Logo + Titel
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new(16, 16, 12, 12) };
        // `Logo()` may return null. In that case the header shows only the titles.
        var logo = Logo();
        if (logo is not null)
            head.Children.Add(new Image { Source = logo, Width = 34, Height = 34 });
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock
        {
            FontSize = 18,
            LetterSpacing = 1.5,
            Inlines =
            {
                new Avalonia.Controls.Documents.Run("PELDEVIO") { FontWeight = FontWeight.SemiBold, Foreground = Palette.Brush("Accent") },
                new Avalonia.Controls.Documents.Run("NOTES") { FontWeight = FontWeight.Light },
            }
        });
        // The subtitle uses the configured company name, or a default text when that name is
        // empty.
        titles.Children.Add(new TextBlock
        {
            Text = CompanyBranding.CompanyName.Length > 0 ? CompanyBranding.CompanyName : "Notizen, Checklisten und Aufgaben",
            FontSize = 11,
            Classes = { "mute" },
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 170,
        });
        head.Children.Add(titles);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        // Neue Notiz + Vorlage
        var add = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(12, 0, 12, 10) };
        var newBtn = new Button { Content = UiKit.IconLabel(MaterialIconKind.PlusCircle, "Neue Notiz"), Classes = { "primary" }, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center };
        // The discard starts `NewNoteAsync` without awaiting it, so the click handler returns at
        // once.
        newBtn.Click += (_, _) => { CloseDrawer(); _ = NewNoteAsync(); };
        ToolTip.SetTip(newBtn, "Neue Notiz (Strg+N)");
        add.Children.Add(newBtn);
        var templ = UiKit.Tool(MaterialIconKind.FileTreeOutline, "Aus Vorlage (Strg+Umschalt+N)", () => { CloseDrawer(); _ = NewFromTemplateAsync(); });
        templ.Margin = new(6, 0, 0, 0);
        Grid.SetColumn(templ, 1);
        add.Children.Add(templ);
        DockPanel.SetDock(add, Dock.Top);
        root.Children.Add(add);

        // Einstellungen etc. (unten)
        var foot = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new(8, 6, 8, 8), HorizontalAlignment = HorizontalAlignment.Left };
        foot.Children.Add(UiKit.Tool(MaterialIconKind.Cog, "Einstellungen", () => { CloseDrawer(); _ = ShowSettingsAsync(); }));
        foot.Children.Add(UiKit.Tool(MaterialIconKind.Import, "Markdown/Text importieren", () => { CloseDrawer(); _ = ImportAsync(); }));
        foot.Children.Add(UiKit.Tool(MaterialIconKind.KeyboardSettingsOutline, "Tastenkürzel (F1)", () => { CloseDrawer(); _ = ShowShortcutsAsync(); }));
        foot.Children.Add(UiKit.Tool(MaterialIconKind.InformationSlabCircleOutline, "Über ViseNotes", () => { CloseDrawer(); _ = ShowAboutAsync(); }));
        var footBorder = new Border { Child = foot, BorderThickness = new(0, 1, 0, 0) };
        // The border brush is bound to the `"Line"` resource rather than read once, so it follows
        // later resource changes.
        footBorder[!Border.BorderBrushProperty] = footBorder.GetResourceObservable("Line").ToBinding();
        DockPanel.SetDock(footBorder, Dock.Bottom);
        root.Children.Add(footBorder);

        // Hauptbereich: Sichten und Notizbücher
        var scroll = new StackPanel { Spacing = 1, Margin = new(8, 0, 8, 12) };
        // Tasks are counted only in notes that are not archived. Each such note is scanned once
        // here for open tasks and again below for overdue ones.
        int open = _store.Notes.Where(n => !n.Archived).Sum(n => TaskScanner.Scan(n).Count(t => !t.Done));
        int overdue = _store.Notes.Where(n => !n.Archived).Sum(n => TaskScanner.Scan(n).Count(t => t.IsOverdue(DateTime.Now)));
        // Archived notes also count here. A reminder counts if it is in the future or at most 12
        // hours past: one 10 hours ago counts, one 13 hours ago does not.
        int reminders = _store.Notes.Count(n => n.Reminder is { } r && r >= DateTime.Now.AddHours(-12));

        // A section entry is marked active only while the tasks page is not shown. On the tasks
        // page, "Aufgaben" is the only active entry.
        scroll.Children.Add(Nav(MaterialIconKind.Note, "Alle Notizen", _store.Notes.Count(n => !n.Archived), _section == Section.All && _page != Page.Tasks, () => SelectSection(Section.All)));
        scroll.Children.Add(Nav(MaterialIconKind.Pin, "Angeheftet", _store.Notes.Count(n => n.Pinned && !n.Archived), _section == Section.Pinned && _page != Page.Tasks, () => SelectSection(Section.Pinned)));
        // When any task is overdue, the "Danger" key is passed, otherwise null.
        scroll.Children.Add(Nav(MaterialIconKind.CheckboxMarkedOutline, "Aufgaben", open, _page == Page.Tasks, () => { CloseDrawer(); ShowPage(Page.Tasks); }, overdue > 0 ? "Danger" : null));
        // The daily note has no count, so -1 is passed instead.
        scroll.Children.Add(Nav(MaterialIconKind.CalendarTodayOutline, "Tagesnotiz", -1, false, () => { CloseDrawer(); OpenDailyNote(); }));
        scroll.Children.Add(Nav(MaterialIconKind.BellOutline, "Erinnerungen", reminders, _section == Section.Reminders && _page != Page.Tasks, () => SelectSection(Section.Reminders)));
        scroll.Children.Add(Nav(MaterialIconKind.Archive, "Archiv", _store.Notes.Count(n => n.Archived), _section == Section.Archive && _page != Page.Tasks, () => SelectSection(Section.Archive)));
        scroll.Children.Add(Nav(MaterialIconKind.Trash, "Papierkorb", _store.Trash.Count, _section == Section.Trash && _page != Page.Tasks, () => SelectSection(Section.Trash)));

        // Notizbücher
        var nbHeader = new Grid { ColumnDefinitions = new("*,Auto"), Margin = new(8, 16, 0, 4) };
        nbHeader.Children.Add(new TextBlock { Text = "NOTIZBÜCHER", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center });
        var addNb = UiKit.Tool(MaterialIconKind.FolderPlusOutline, "Neues Notizbuch", () => _ = CreateNotebookAsync(""));
        addNb.MinHeight = 28;
        addNb.MinWidth = 28;
        addNb.Padding = new(4);
        Grid.SetColumn(addNb, 1);
        nbHeader.Children.Add(addNb);
        scroll.Children.Add(nbHeader);

        var notebooks = _store.Notebooks();
        if (notebooks.Count == 0)
            scroll.Children.Add(new TextBlock { Text = "Noch keine – Notizen landen in „Allgemein“.", Classes = { "mute" }, FontSize = 12, Margin = new(10, 2, 0, 4), TextWrapping = TextWrapping.Wrap });

        // "Allgemein" stands for notes with an empty notebook path. Its row is shown when it has
        // such notes or when any notebook exists.
        int general = _store.Notes.Count(n => n.Notebook.Length == 0 && !n.Archived);
        if (general > 0 || notebooks.Count > 0)
            scroll.Children.Add(Notebook("", "Allgemein", 0, general, false));

        foreach (var nb in notebooks)
        {
            // Notebooks are paths separated by '/'. A row is skipped when its parent or any
            // ancestor is collapsed, so the collapsed notebook itself stays visible.
            var parentOf = nb.Contains('/') ? nb[..nb.LastIndexOf('/')] : null;
            if (parentOf is not null && IsCollapsed(parentOf)) continue;
            int depth = nb.Count(c => c == '/');
            // The count includes sub-notebooks. For nb "Arbeit/Alpha", notes in "Arbeit/Alpha" and
            // "Arbeit/Alpha/X" count, while "Arbeit/Alphabet" does not, because of the appended
            // '/'.
            int count = _store.Notes.Count(n => !n.Archived && (n.Notebook == nb || n.Notebook.StartsWith(nb + "/", StringComparison.Ordinal)));
            // For "Arbeit/Alpha" this gives depth 1 and the label "Alpha". The last argument says
            // whether any other notebook lies beneath this one.
            scroll.Children.Add(Notebook(nb, nb.Contains('/') ? nb[(nb.LastIndexOf('/') + 1)..] : nb, depth, count, notebooks.Any(b => b.StartsWith(nb + "/", StringComparison.Ordinal))));
        }

        // Schlagwörter
        var tags = _store.AllTags();
        if (tags.Count > 0)
        {
            scroll.Children.Add(new TextBlock { Text = "SCHLAGWÖRTER", Classes = { "label" }, Margin = new(8, 16, 0, 8) });
            var wrap = new WrapPanel { Margin = new(6, 0, 0, 0) };
            // At most the first 40 tags are shown, in the order `AllTags()` returns them.
            foreach (var (tag, count) in tags.Take(40))
            {
                var chip = new ToggleButton
                {
                    Classes = { "chip" },
                    Content = new TextBlock { Text = $"#{tag}  {count}", FontSize = 12 },
                    IsChecked = _section == Section.Tag && string.Equals(_tag, tag, StringComparison.CurrentCultureIgnoreCase)
                };
                chip.Click += (_, _) => SelectTag(tag);
                wrap.Children.Add(chip);
            }
            scroll.Children.Add(wrap);
        }

        // Speicherort
        var loc = new TextBlock { Text = _mobile ? "Auf diesem Gerät" : _store.Root, Classes = { "mute" }, FontSize = 11, Margin = new(10, 16, 4, 0), TextTrimming = TextTrimming.PathSegmentEllipsis };
        ToolTip.SetTip(loc, $"Notizen-Ordner: {_store.Root}");
        scroll.Children.Add(loc);
        // Horizontal scrolling is off, so entries are measured to the sidebar width and trim or
        // wrap instead of growing wider.
        root.Children.Add(new ScrollViewer { Content = scroll, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled });
        return root;
    }

    /// <summary>
    /// True when the notebook is a collapsed entry or lies under one. Appending '/' keeps a
    /// collapsed "Arbeit" from matching "Arbeitszeit".
    /// </summary>
    bool IsCollapsed(string notebook) =>
        _settings.CollapsedNotebooks.Any(c => notebook == c || notebook.StartsWith(c + "/", StringComparison.Ordinal));
}
