/*
 * Opens modal dialogs that change one note's reminder, tags, colour or notebook, or restore an
 * earlier saved version of it, and two dialogs that insert Markdown links into the editor. The
 * reminder, tag and colour dialogs share one order of steps: await the dialog and return on
 * cancel, call SaveNow when the note is the open one so pending editor text is stored first, set
 * the property, save through _store inside Try, then rebuild the bars of the open note. The insert
 * dialogs read the editor selection before the dialog opens and write their result through
 * EditorAssist.Insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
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
using ViseNotes.Core.Model;
using ViseNotes.Core.Search;

namespace ViseNotes.App;

public sealed partial class MainView
{
    // ── Datum & Uhrzeit ─────────────────────────────────────────────
    private async Task ReminderDialogAsync(Note n)
    {
        var pick = await PickDateTimeAsync("Erinnerung", n.Reminder, true, n.Reminder.HasValue, true);
        // A null result means the picker was cancelled; pick.Remove clears the reminder instead of
        // setting pick.When.
        if (pick == null) return;
        if (ReferenceEquals(n, _current)) SaveNow();
        n.Reminder = pick.Remove ? null : pick.When;
        // The toast and Reschedule run only when the save succeeded, but the bars below are
        // rebuilt either way, so they show the in-memory value.
        if (Try("Speichern", () => _store.Save(n)))
        {
            // The reminder is first formatted as a year-month-day hours:minutes string, which
            // MarkdownView.FormatDate then turns into display text.
            Dialogs.Toast(n.Reminder is { } r
                ? "Erinnerung " + MarkdownView.FormatDate(r.ToString("yyyy-MM-dd HH:mm")) + "."
                : "Erinnerung entfernt.");
            _reminders.Reschedule();
        }
        if (ReferenceEquals(n, _current)) { BuildTopBar(); BuildMetaRow(); }
    }

    // ── Mehrfach-Schlagwörter ───────────────────────────────────────
    private async Task TagsDialogAsync(Note n)
    {
        var col = new StackPanel { Spacing = 8 };
        var hint = new TextBlock { Text = "Mehrere mit Komma trennen. Unterebenen mit „/“, z. B. Projekt/Alpha. Im Text gehen auch #Schlagwörter.", TextWrapping = TextWrapping.Wrap };
        hint.Classes.Add("dim");
        col.Children.Add(hint);
        var box = new TextBox { Text = string.Join(", ", n.Tags), Watermark = "z. B. Arbeit, Idee, Projekt/Alpha" };
        col.Children.Add(box);
        // Suggestions are tags from the whole store that the note does not already carry, compared
        // case-insensitively in the current culture and capped at 24, so every chip starts
        // unchecked.
        var existing = _store.AllTags().Select(t => t.tag).Where(t => !n.Tags.Contains(t, StringComparer.CurrentCultureIgnoreCase)).Take(24).ToList();
        if (existing.Count > 0)
        {
            var label = new TextBlock { Text = "VORHANDEN" };
            label.Classes.Add("label");
            label.Margin = new Thickness(0, 6, 0, 0);
            col.Children.Add(label);
            var chips = new WrapPanel();
            foreach (var tag in existing)
            {
                var chip = new ToggleButton { Content = "#" + tag };
                chip.Classes.Add("chip");
                // Each click re-parses the text box, so typing done in the box is kept; checking
                // adds the tag once, unchecking removes every case-insensitive match.
                chip.Click += (_, _) =>
                {
                    var list = FrontMatter.ParseList(box.Text ?? "");
                    if (chip.IsChecked == true) { if (!list.Contains(tag, StringComparer.CurrentCultureIgnoreCase)) list.Add(tag); }
                    else list.RemoveAll(x => string.Equals(x, tag, StringComparison.CurrentCultureIgnoreCase));
                    box.Text = string.Join(", ", list);
                };
                chips.Children.Add(chip);
            }
            col.Children.Add(chips);
        }
        // Only button 0 applies the change; any other result, including cancel, leaves the note
        // untouched.
        if (await Dialogs.ShowAsync("Schlagwörter", col, new[] { "Übernehmen", "Abbrechen" }, primary: 0, cancel: 1, icon: MaterialIconKind.Tag) != 0) return;
        if (ReferenceEquals(n, _current)) SaveNow();
        // Each parsed entry is trimmed and its spaces become hyphens, so " Projekt Alpha " is
        // stored as "Projekt-Alpha"; entries left empty are dropped.
        n.Tags = FrontMatter.ParseList(box.Text ?? "").Select(t => t.Trim().Replace(' ', '-')).Where(t => t.Length > 0).ToList();
        Try("Speichern", () => _store.Save(n));
        if (ReferenceEquals(n, _current)) BuildMetaRow();
    }

    // ── Notizfarbe ──────────────────────────────────────────────────
    private async Task ColorDialogAsync(Note n)
    {
        var col = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        string? chosen = null;
        // An empty hex value gives a transparent circle with a placeholder icon; the note's
        // current colour gets a 3-pixel border, the others 1 pixel.
        foreach (var (key, label, hex) in NoteColors)
        {
            var circle = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(17),
                Background = string.IsNullOrEmpty(hex) ? Brushes.Transparent : new SolidColorBrush(Color.Parse(hex)),
                BorderThickness = new Thickness(n.Color == key ? 3 : 1),
            };
            // Binding to the resource observable lets the border brush follow theme changes while
            // the dialog is open.
            circle.Bind(Border.BorderBrushProperty, circle.GetResourceObservable(n.Color == key ? "Text" : "LineBright"));
            if (string.IsNullOrEmpty(hex)) circle.Child = UiKit.Icon(MaterialIconKind.BlockHelper, 16);
            var btn = new Button { Content = circle, Background = Brushes.Transparent, Padding = new Thickness(5), BorderThickness = new Thickness(0) };
            ToolTip.SetTip(btn, label);
            // A swatch click records its key and closes the dialog; the dialog's own return value
            // is ignored and only chosen decides.
            btn.Click += (_, _) => { chosen = key; Dialogs.CancelTop(); };
            col.Children.Add(btn);
        }
        await Dialogs.ShowAsync("Farbe", col, new[] { "Schließen" }, primary: -1, cancel: 0, icon: MaterialIconKind.Palette, width: 380);
        // Closing without a pick, or picking the current colour, skips the save entirely.
        if (chosen == null || chosen == n.Color) return;
        if (ReferenceEquals(n, _current)) SaveNow();
        n.Color = chosen;
        Try("Speichern", () => _store.Save(n));
        if (ReferenceEquals(n, _current)) BuildMetaRow();
    }

    // ── Verschieben in ein Notizbuch ────────────────────────────────
    private async Task MoveDialogAsync(Note n)
    {
        // Index 0 is the empty name, shown as the general notebook; nested names display "/" as "
        // › ".
        var books = new List<string> { "" }; books.AddRange(_store.Notebooks());
        var items = books.Select(b => (b.Length == 0 ? MaterialIconKind.Home : MaterialIconKind.NotebookMultiple,
            b.Length == 0 ? "Allgemein" : b.Replace("/", " › "), b == n.Notebook ? "aktuell" : null)).ToList();
        // This extra entry sits at index books.Count, which the check below uses to detect it.
        items.Add((MaterialIconKind.BookPlusMultiple, "Neues Notizbuch …", null));
        int pick = await Dialogs.ChooseAsync("Verschieben nach", items);
        if (pick < 0) return;
        string target;
        if (pick == books.Count)
        {
            // The validator rejects names that NoteStore.SafeName reduces to nothing; the target
            // is whatever name CreateNotebook returns, and a thrown error is shown and aborts the
            // move.
            var name = await Dialogs.InputAsync("Neues Notizbuch", "Name:", "", v => NoteStore.SafeName(v).Length == 0 ? "Bitte einen Namen eingeben." : null, commit: "Anlegen");
            if (name == null) return;
            try { target = _store.CreateNotebook(name); } catch (Exception ex) { await ShowError(ex.Message); return; }
        }
        else target = books[pick];
        MoveNote(n, target);
    }

    // ── Versionsverlauf ─────────────────────────────────────────────
    private async Task HistoryDialogAsync(Note n)
    {
        // Saving first, whatever note is open, means any pending edits are written before the
        // version list is read.
        SaveNow();
        var versions = _store.History.List(n.Id);
        if (versions.Count == 0)
        {
            await Dialogs.MessageAsync("Versionsverlauf", _store.KeepHistory
                ? "Noch keine früheren Fassungen. ViseNotes sichert beim Bearbeiten höchstens alle 10 Minuten eine Version (die letzten 50 bleiben)."
                : "Der Versionsverlauf ist in den Einstellungen ausgeschaltet.");
            return;
        }
        // Each row shows the time in the De culture plus the size, e.g. a Size of 2560 gives 2560
        // / 1024 = 2.5 KB.
        var list = new ListBox
        {
            ItemsSource = versions.Select(v => v.Time.ToString("dddd, dd.MM.yyyy HH:mm", De) + $"  ·  {v.Size / 1024.0:0.0} KB").ToList(),
            MaxHeight = 380,
        };
        var preview = new MarkdownView(false) { BaseSize = 13.5 };
        var previewBox = new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = new ScrollViewer { Content = preview, MaxHeight = 380 } };
        previewBox.Bind(Border.BorderBrushProperty, previewBox.GetResourceObservable("Line"));
        list.SelectionChanged += (_, _) =>
        {
            // Each selection loads that version from disk; encrypted versions show a lock
            // placeholder instead of their body.
            if (list.SelectedIndex < 0) return;
            var old = NoteHistory.Load(versions[list.SelectedIndex]);
            preview.Source = old.Encrypted ? "🔒 Verschlüsselte Fassung" : old.Body;
        };
        // Set after the handler is attached, so the newest-listed version is previewed
        // immediately.
        list.SelectedIndex = 0;
        Control body;
        // The narrow layout stacks list and preview; otherwise a grid puts a 280-pixel list beside
        // the preview.
        if (_layout == Layout.Narrow)
            body = new StackPanel { Spacing = 10, Children = { list, previewBox } };
        else
        {
            previewBox.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(previewBox, 1);
            body = new Grid { ColumnDefinitions = new ColumnDefinitions("280,*"), Children = { list, previewBox } };
        }
        // Only button 0, restore, continues; closing returns without changes.
        if (await Dialogs.ShowAsync("Versionen von „" + n.DisplayTitle + "“", body,
                new[] { "Diese Fassung wiederherstellen", "Schließen" }, 1, 1, null, MaterialIconKind.History, 900, true) != 0) return;
        if (list.SelectedIndex < 0) return;
        var chosen = NoteHistory.Load(versions[list.SelectedIndex]);
        // A version whose encryption state differs from the note's is refused rather than mixed
        // into it.
        if (chosen.Encrypted != n.Encrypted)
        { await ShowError("Diese Fassung wurde mit anderer Verschlüsselung gespeichert und kann nicht direkt übernommen werden."); return; }
        // An empty title in the stored version keeps the note's current title.
        n.Body = chosen.Body; n.Title = chosen.Title.Length > 0 ? chosen.Title : n.Title;
        if (Try("Wiederherstellen", () => _store.Save(n, true))) { OpenNote(n, true); Dialogs.Toast("Fassung wiederhergestellt – die vorherige ist im Verlauf gesichert."); }
    }

    // ── sonstige Einfüge-Dialoge & Listen ───────────────────────────
    private async Task InsertLinkAsync()
    {
        // The editor loses its selection to the dialog, so its range is set again before the insert.
        int selStart = _editor.SelectionStart, selEnd = _editor.SelectionEnd;
        string sel = _editor.SelectedText ?? "";
        var col = new StackPanel { Spacing = 8 };
        var text = new TextBox { Text = sel, Watermark = "Angezeigter Text" };
        var url = new TextBox { Text = sel.StartsWith("http") ? sel : "https://", Watermark = "Adresse" };
        Avalonia.Input.TextInput.TextInputOptions.SetContentType(url, Avalonia.Input.TextInput.TextInputContentType.Url);
        col.Children.Add(text); col.Children.Add(url);
        if (await Dialogs.ShowAsync("Link einfügen", col, new[] { "Einfügen", "Abbrechen" }, primary: 0, cancel: 1, icon: MaterialIconKind.Link) != 0) return;
        string u = (url.Text ?? "").Trim();
        // An empty address or the untouched default prefix aborts without inserting.
        if (u.Length == 0 || u == "https://") return;
        if (!u.Contains("://") && !u.StartsWith("mailto:")) u = (u.Contains('@') ? "mailto:" : "https://") + u;
        string t = (text.Text ?? "").Trim();
        _editor.SelectionStart = selStart; _editor.SelectionEnd = selEnd;
        // Without display text the address is inserted as an autolink in angle brackets; otherwise
        // as [text](address).
        EditorAssist.Insert(_editor, t.Length == 0 ? "<" + u + ">" : $"[{t}]({u})");
        _editor.Focus();
    }

    private async Task InsertNoteLinkAsync()
    {
        // Candidates exclude the open note and untitled notes, and are the 200 most recently
        // updated.
        var notes = _store.Notes.Where(n => !ReferenceEquals(n, _current) && n.Title.Length > 0).OrderByDescending(n => n.Updated).Take(200).ToList();
        var search = new TextBox { Watermark = "Notiz suchen …" };
        var list = new ListBox { MaxHeight = 320, ItemsSource = notes.Select(n => n.DisplayTitle).ToList() };
        search.TextChanged += (_, _) =>
        {
            // Query and titles are both passed through NoteSearch.Fold before the substring test,
            // and the first match is reselected after each keystroke.
            string f = NoteSearch.Fold(search.Text ?? "");
            list.ItemsSource = notes.Where(n => NoteSearch.Fold(n.Title).Contains(f)).Select(n => n.DisplayTitle).ToList();
            list.SelectedIndex = 0;
        };
        var col = new StackPanel { Spacing = 8 };
        col.Children.Add(search); col.Children.Add(list);
        // Double-tapping an entry accepts the dialog as if the insert button were pressed.
        list.DoubleTapped += (_, _) => Dialogs.AcceptTop();
        if (await Dialogs.ShowAsync("Verweis auf Notiz", col, new[] { "Einfügen", "Abbrechen" }, primary: 0, cancel: 1, icon: MaterialIconKind.LinkVariant) != 0) return;
        // With nothing selected the typed search text is used instead, so a reference to a title
        // not in the list can still be inserted as [[name]].
        string target = list.SelectedItem as string ?? (search.Text ?? "").Trim();
        if (target.Length == 0) return;
        EditorAssist.Insert(_editor, "[[" + target + "]]");
        _editor.Focus();
    }
}
