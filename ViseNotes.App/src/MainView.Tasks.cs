/*
 * Part of the main view that wires window-level events and builds the task view. File-system
 * changes under the notes folder restart _refreshTimer, and its single tick calls ExternalRefresh,
 * so a burst of changes leads to one refresh. The task frame is built once per layout around
 * reused controls (_quickTask, _taskStats, _taskChips, _taskList), and GroupOf, GroupHeader and
 * TaskRow supply the list contents. Every task edit rewrites the owning note's Body through
 * TaskScanner and saves it with _store. When that note is _current, SaveNow runs before the
 * rewrite and OpenNote(keepPage: true) runs after it, so the editor and the stored body stay in
 * step. The color table and Chip factory serve note-card accents and filter chips.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.App.Views;
using ViseNotes.Core;
using ViseNotes.Core.Crypto;
using ViseNotes.Core.Model;
using ViseNotes.Core.Tasks;

namespace ViseNotes.App;

/// <summary>
/// Die Hauptansicht: Notebook-Leiste, Notizen-Liste, Editor (Quelle/Vorschau) oder Notiz-Galerie.
/// Responsiv: auf engen Breiten (Smartphone) liegen die Bänke als Schubladen (Overlays) über dem Inhalt</summary>
public sealed partial class MainView : UserControl
{
    private void OnDrawerScrimPressed(object? sender, PointerPressedEventArgs e)
    {
        // Tapping the dimmed area outside an open drawer closes it and marks the event handled, so
        // the press does not reach the content underneath.
        CloseDrawer();
        e.Handled = true;
    }

    private void OnRefreshTimerTick(object? sender, EventArgs e)
    {
        // The timer is one-shot: stopping it here means ExternalRefresh runs once per quiet period
        // rather than repeatedly.
        _refreshTimer.Stop();
        ExternalRefresh();
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        // Without a top level there is nothing to hook back navigation, keys or insets to, so
        // setup is skipped.
        if (top is null) return;
        top.BackRequested += OnBackRequested;
        // Tunnel routing lets OnPreviewKeyDown see keys before the focused child control handles
        // them.
        top.AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

        if (_mobile)
        {
            var insets = top.InsetsManager;
            if (insets is not null)
            {
                // Edge-to-edge drawing puts the view under the system bars, so ApplyMobileInsets
                // must pad the content; it reruns whenever the safe area or the on-screen keyboard
                // changes.
                insets.DisplayEdgeToEdgePreference = true;
                insets.SystemBarColor = Palette.Current.Bg1; // blendet die Statusleiste spaltenfrei ein
                insets.SafeAreaChanged += (_, _) => ApplyMobileInsets();
                if (top.InputPane is { } pane)
                    pane.StateChanged += (_, _) => ApplyMobileInsets();
                ApplyMobileInsets();
                // The background follows the Bg1 resource, the same color given to the system bar,
                // so theme changes update both.
                Bind(BackgroundProperty, this.GetResourceObservable("Bg1"));
            }
        }
    }

    /// <summary>Änderungen am Notizordner (außer im Verlauf) lösen verzögert eine Aktualisierung aus</summary>
    private void OnStoreFileChanged(object sender, FileSystemEventArgs e)
    {
        // Writes inside the note-history folder are ignored, so saving history snapshots does not
        // trigger a refresh of its own.
        if (e.FullPath.Contains(Path.DirectorySeparatorChar + NoteHistory.Folder)) return;
        // FileSystemWatcher raises events off the UI thread, so the timer is touched only through
        // the dispatcher. Stop followed by Start restarts the delay, and each new change postpones
        // the refresh.
        Dispatcher.UIThread.Post(() =>
        {
            _refreshTimer.Stop();
            _refreshTimer.Start();
        });
    }

    // ---------- Aufgaben ----------

    /// <summary>Baut den Aufgaben-Rumpf: Kopfzeile + Eingabe + Aufgabenliste. Die Liste selbst
    /// (<see cref="RefreshTasks"/>) verwaltet nur noch die Inhalte</summary>
    private void BuildTasksFrame()
    {
        // Recording the layout the frame was built for lets callers tell when a rebuild is needed.
        _tasksLayout = _layout;
        _tasksPane.Children.Clear();
        // These panes are reused across rebuilds and an Avalonia control can have only one parent,
        // so they are detached before being added to the new frame.
        DetachPane(_quickTask);
        DetachPane(_taskStats);
        DetachPane(_taskChips);
        DetachPane(_taskList);

        var narrow = _layout == Layout.Narrow;
        var frame = new DockPanel();

        // Three columns: the drawer button (only when not Wide), the title block, and the board
        // chips (only when not Narrow). Narrow layouts use 8 px side margins instead of 28.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(narrow ? 8 : 28, 14, narrow ? 8 : 28, 6) };
        if (_layout != Layout.Wide)
        {
            var drawerButton = UiKit.Tool(MaterialIconKind.NotebookOutline, "Notizbücher und Bereiche", OpenDrawer);
            drawerButton.Margin = new Thickness(0, 0, 6, 0);
            header.Children.Add(drawerButton);
        }
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock { Text = "Aufgaben", Classes = { "h1" } });
        titles.Children.Add(_taskStats);
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        if (narrow)
        {
            // Auf dem Smartphone stehen die Boards unter der Titelzeile
            var headStack = new StackPanel();
            headStack.Children.Add(header);
            _taskChips.Margin = new Thickness(12, 2, 0, 6);
            headStack.Children.Add(_taskChips);
            DockPanel.SetDock(headStack, Dock.Top);
            frame.Children.Add(headStack);
        }
        else
        {
            // Am Tablet/Desktop in derselben Zeile
            _taskChips.Margin = new Thickness(0);
            Grid.SetColumn(_taskChips, 2);
            header.Children.Add(_taskChips);
            DockPanel.SetDock(header, Dock.Top);
            frame.Children.Add(header);
        }

        var entry = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(narrow ? 12 : 28, 4, narrow ? 12 : 28, 10) };
        entry.Children.Add(_quickTask);
        // Narrow screens get a compact icon button; wider ones a labeled primary button. Both call
        // AddQuickTask, just like the entry box.
        var addButton = narrow
            ? UiKit.Tool(MaterialIconKind.PlusBox, "Hinzufügen", AddQuickTask)
            : UiKit.Primary("Hinzufügen", AddQuickTask);
        addButton.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(addButton, 1);
        entry.Children.Add(addButton);
        DockPanel.SetDock(entry, Dock.Top);
        frame.Children.Add(entry);

        // Horizontal scrolling is disabled, so the task list is measured to the viewport width and
        // wraps instead of scrolling sideways.
        var scroll = new ScrollViewer
        {
            Content = new Border { Child = _taskList,
                Margin = new Thickness(narrow ? 6 : 20, 0, narrow ? 6 : 20, 24) },
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        frame.Children.Add(scroll);
        _tasksPane.Children.Add(frame);
    }

    /// <summary>Fälligkeits-Gruppe einer Aufgabe (Rang, Anzeige-Titel, ein Farb-Schlüssel für den Punkt)</summary>
    private static (int Order, string Label, string Tint) GroupOf(TaskItem t, DateTime now)
    {
        // The checks run in order, so a done task is always "Erledigt" even with a past due date.
        // An overdue task due today lands in "Überfällig" because that check comes before "Heute".
        // Ranks skip 5, 7 and 8.
        if (t.Done) return (9, "Erledigt", "Success");
        if (t.Due is not { } due) return (6, "Ohne Datum", "TextDim");
        if (t.IsOverdue(now)) return (0, "Überfällig", "Danger");
        if (due.Date == now.Date) return (1, "Heute", "Warning");
        if (due.Date == now.Date.AddDays(1)) return (2, "Morgen", "Accent");
        // For example, with now on a Monday, a task due the following Monday (now.Date + 7) gets
        // rank 3, and one due a day later gets rank 4, "Später".
        if (due.Date <= now.Date.AddDays(7)) return (3, "Nächste 7 Tage", "Accent");
        return (4, "Später", "Accent2");
    }

    /// <summary>Gruppenüberschrift mit Farb-Punkt, Titel und Anzahl</summary>
    private Control GroupHeader(string title, int count, string key)
    {
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Margin = new Thickness(8, 16, 0, 6) };
        var dot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center };
        // The dot color is bound to the resource named by key, so it follows theme changes rather
        // than being fixed at build time.
        dot.Bind(Border.BackgroundProperty, dot.GetResourceObservable(key));
        head.Children.Add(dot);
        var label = new TextBlock { Text = title.ToUpperInvariant(), Classes = { "label" },
            VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(label);
        head.Children.Add(new TextBlock { Text = count.ToString(), FontSize = 11, Classes = { "mute" }, VerticalAlignment = VerticalAlignment.Center });
        return head;
    }

    /// <summary>Eine Aufgabenzeile: Haken · Text + Herkunfts-Notiz · Fälligkeit ändern · in der Notiz öffnen</summary>
    private Control TaskRow(TaskItem t)
    {
        var done = t.Done;
        // Eingerückt nach Ebene
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(t.Level * 24, 0, 0, 0) };

        var box = new CheckBox { IsChecked = done, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, _mobile ? 4 : 0, 4, 0), MinWidth = 0 };
        ToolTip.SetTip(box, done ? "Als offen markieren" : "Erledigt");
        // The handler writes the new state straight into the note; the row itself is not changed
        // here.
        box.IsCheckedChanged += (_, e) =>
        {
            if (e.Source is CheckBox cb && cb.IsChecked is { } isDone) SetTaskDone(t, isDone);
        };
        grid.Children.Add(box);

        var content = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, _mobile ? 8 : 5, 8, _mobile ? 8 : 5) };
        var text = new MarkdownView(false)
        {
            BaseSize = 14.5,
            OpenLink = u => Services.Platform.Current.OpenUrl(u),
            OpenWikiLink = title => OpenWikiAsync(title),
            OpenTag = SelectTag,
            Source = TaskScanner.CleanText(t.Text).Length == 0 ? "*(leer)*" : TaskScanner.CleanText(t.Text)
        };
        // Strikethrough and muted color are applied only to the text blocks the MarkdownView holds
        // at this point.
        if (done)
            foreach (var sel in text.GetLogicalDescendantsOfType<SelectableTextBlock>())
            {
                sel.TextDecorations = TextDecorations.Strikethrough;
                sel.Bind(TextBlock.ForegroundProperty, sel.GetResourceObservable("TextMute"));
            }
        content.Children.Add(text);

        // Fälligkeit, Priorität, Herkunfts-Notiz
        var meta = new WrapPanel();
        // Each meta item pairs an icon and a label that share one color resource key.
        void MetaLabel(MaterialIconKind icon, string label, string key)
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 12, 0) };
            item.Children.Add(UiKit.Icon(icon, 13).With(i => i.Bind(TemplatedControl.ForegroundProperty, i.GetResourceObservable(key))));
            item.Children.Add(new TextBlock { Text = label, FontSize = 12 }.With(t => t.Bind(TextBlock.ForegroundProperty, t.GetResourceObservable(key))));
            meta.Children.Add(item);
        }
        if (t.Due is { } due)
        {
            MetaLabel(MaterialIconKind.CalendarClockOutline,
                MarkdownView.FormatDate(due.ToString(t.HasTime ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd")),
                t.IsOverdue(DateTime.Now) ? "Danger" : t.IsToday(DateTime.Now) ? "Warning" : "Accent");
        }
        if (t.Priority == TaskPriority.High)
            MetaLabel(MaterialIconKind.ExclamationThick, "wichtig", "Danger");
        else if (t.Priority == TaskPriority.Medium)
            MetaLabel(MaterialIconKind.AlertOutline, "mittel", "Warning");
        // The source note's title is always shown, even when there is no due date or priority.
        MetaLabel(MaterialIconKind.NoteTextOutline, t.Note.DisplayTitle, "TextMute");
        content.Children.Add(meta);
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(UiKit.Tool(MaterialIconKind.CalendarMonthOutline, "Fälligkeit ändern",
            () => _ = TaskDueDialogAsync(t)));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.OpenInNew, "In der Notiz öffnen",
            () =>
            {
                OpenNote(t.Note);
                // Zur Zeile scrollen – im Quelle-Modus markieren, im Vorschau das ☐ in der Zeile
                Dispatcher.UIThread.Post(() =>
                    RevealTaskInEditor(t.Line, (uint)(DateTime.UtcNow.Ticks >> 16)), DispatcherPriority.Background);
            }));
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        var row = new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4, 0),
        };
        // Die ganze Zeile hebt sich beim Befahren ab
        row.PointerEntered += (_, _) => row.Bind(Border.BackgroundProperty, row.GetResourceObservable("Rise"));
        // Clearing the local value drops the hover binding, and the border returns to its default
        // background.
        row.PointerExited += (_, _) => row.ClearValue(Border.BackgroundProperty);
        return row;
    }

    /// <summary>Setzt (oder löst) die Erledigt-Markierung eines Aufgabeneintrags und speichert die Notiz</summary>
    private void SetTaskDone(TaskItem t, bool done)
    {
        // If the note is open in the editor, its unsaved edits are flushed into Body first, so the
        // toggle works on the latest text.
        if (ReferenceEquals(t.Note, _current)) SaveNow();
        var original = t.Note.Body;
        var body = TaskScanner.Toggle(t.Note.Body, t.Line, done);
        // If Toggle leaves the body unchanged, nothing is saved or reopened.
        if (body == original) return;
        t.Note.Body = body;
        if (Try("Speichern", () => _store.Save(t.Note)))
        {
            // The open note is reloaded, keeping its page, so the editor shows the toggled
            // checkbox. The toast appears only when a task is marked done.
            if (ReferenceEquals(t.Note, _current)) OpenNote(t.Note, keepPage: true);
            if (done) Dialogs.Toast("Erledigt ✓");
        }
    }

    /// <summary>Fälligkeitsdialog je Aufgabe – verankert im Body, nicht in der Aufgabensammlung</summary>
    private async Task TaskDueDialogAsync(TaskItem t)
    {
        var picked = await PickDateTimeAsync("Fälligkeit", t.Due, t.HasTime, t.Due is not null, false);
        // A null result means the dialog was cancelled. Remove clears the due date by passing null
        // to SetDue.
        if (picked is null) return;
        if (ReferenceEquals(t.Note, _current)) SaveNow();
        t.Note.Body = TaskScanner.SetDue(t.Note.Body, t.Line, picked.Remove ? null : picked.When, picked.WithTime);
        // The editor reloads only when the save succeeded and the note is the one on screen.
        if (Try("Speichern", () => _store.Save(t.Note)) && ReferenceEquals(t.Note, _current))
            OpenNote(t.Note, keepPage: true);
    }

    private sealed partial record DatePick(DateTime When, bool WithTime, bool Remove);

    /// <summary>
    /// Der schnelle Eingabekasten: liest eine Aufgabeneingabe aus gewöhnlicher Sprache und legt sie im
    /// Aufgaben-Eingang ab
    /// </summary>
    private void AddQuickTask()
    {
        // A null text box counts as empty, and whitespace-only input is ignored.
        var entered = (_quickTask.Text ?? "").Trim();
        if (entered.Length == 0) return;

        // Gewöhnliche Sprache wird vor dem Ablegen zu einem festen Datum
        var text = QuickDate.ToTaskText(entered, DateTime.Now);
        try
        {
            // The inbox is the first unencrypted note with the inbox title. If there is none, one
            // is created and saved before the task is appended.
            var inbox = _store.Notes.FirstOrDefault(n => n.Title == InboxTitle && !n.Encrypted);
            if (inbox is null)
            {
                inbox = new Note
                {
                    Title = InboxTitle,
                    Body = "Schnell erfasste Aufgaben aus der Aufgabenansicht.\n\n",
                    Tags = { "Aufgaben" }
                };
                _store.Save(inbox);
            }

            // When the inbox is open, editor edits are saved first so the append does not
            // overwrite them, and afterwards it is reopened to show the new line.
            if (ReferenceEquals(inbox, _current)) SaveNow();
            inbox.Body = TaskScanner.Append(inbox.Body, text);
            _store.Save(inbox);
            if (ReferenceEquals(inbox, _current)) OpenNote(inbox, keepPage: true);

            // The box is cleared only after both saves succeed; on an exception the typed text
            // stays for another try.
            _quickTask.Text = "";
            // When the task text contains " @", the part after the last " @" is treated as the due
            // value and formatted for the toast.
            Dialogs.Toast(text.Contains(" @")
                ? "Aufgabe angelegt – fällig " + MarkdownView.FormatDate(
                    text[(text.LastIndexOf(" @", StringComparison.Ordinal) + 2)..]) + "."
                : "Aufgabe angelegt.");
        }
        catch (Exception ex) { ShowError("Die Aufgabe konnte nicht gespeichert werden.\n\n" + ex.Message); }
    }

    // ---------- Farben (Notizkarten-Akzent) ----------

    /// <summary>Deutsche Schreibweise aller Zahlen/Daten (ohne einen System-Schalter abzuwarten)</summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Die Notiz-Farben (Wert, Anzeigename, Hex)</summary>
    internal static readonly (string Value, string Name, string Hex)[] NoteColors =
    {
        ("", "Keine", ""),
        ("cyan", "Cyan", "#00E5FF"), ("violett", "Violett", "#7C4DFF"), ("pink", "Pink", "#FF2BD6"),
        ("gruen", "Grün", "#2BFFA3"), ("gelb", "Gelb", "#FFC24D"), ("rot", "Rot", "#FF4D6D"), ("blau", "Blau", "#4C9DFF"),
    };

    /// <summary>Ein Kärtchen mit Symbol und Text in der Farbe <paramref name="key"/>; mit <paramref name="remove"/>
    /// zusätzlich ein Entfernen-Kreuz, das beim Klick statt <paramref name="click"/> ausgeführt wird</summary>
    internal static Control Chip(MaterialIconKind icon, string text, string key, Action click, string? tip = null, Action? remove = null)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        var glyph = UiKit.Icon(icon, 13);
        // Icon and label share the key resource, so the chip's color follows theme changes.
        glyph.Bind(TemplatedControl.ForegroundProperty, glyph.GetResourceObservable(key));
        content.Children.Add(glyph);
        var label = new TextBlock { Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable(key));
        content.Children.Add(label);
        // The close cross is only decoration inside the button content; it has no click target of
        // its own.
        if (remove != null)
        {
            var cross = UiKit.Icon(MaterialIconKind.Close, 12);
            cross.Bind(TemplatedControl.ForegroundProperty, cross.GetResourceObservable("TextMute"));
            content.Children.Add(cross);
        }

        var button = new Button
        {
            Content = content,
            Padding = new Thickness(9, 3),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 6, 4),
            BorderThickness = new Thickness(1),
        };
        button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable("Bg1"));
        button.Bind(TemplatedControl.BorderBrushProperty, button.GetResourceObservable("Line"));
        if (tip != null) ToolTip.SetTip(button, tip);
        // With a remove action, clicking anywhere on the chip runs remove and never click.
        button.Click += (_, _) => (remove ?? click)?.Invoke();
        return button;
    }
}
