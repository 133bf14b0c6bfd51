/*
 * Manages the note open in the editor: edits mark it dirty and restart a debounce timer, and
 * SaveNow writes the title and editor text back into the note, re-encrypting unlocked encrypted
 * notes, before storing it. The methods share _current, _dirty, _plain, _mode and the editor's
 * text. Status line, preview, backlinks and caret-synced scrolling are all derived from the live
 * editor text, not the stored body. Keyboard shortcuts and a "[[" autocomplete popup edit that
 * text. Note commands call SaveNow before they switch or change a note, so pending edits are
 * written before _current or the stored note changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using ViseNotes.App.Views;
using ViseNotes.Core.Crypto;
using ViseNotes.Core.Export;
using ViseNotes.Core.Markdown;
using ViseNotes.Core.Model;
using ViseNotes.Core.Search;
using ViseNotes.Core.Tasks;

namespace ViseNotes.App;

public sealed partial class MainView : UserControl
{
    // --- Aktuelle Notiz ----------------------------------------------------

    private void MarkDirty()
    {
        // With no open note, or with a note in the trash, edits are never flagged dirty, so the
        // timer is not started for them.
        if (_current == null || _store.IsInTrash(_current)) return;
        _dirty = true;
        // Stop followed by Start restarts the interval, so each further edit pushes the pending
        // save back again.
        _saveTimer.Stop();
        _saveTimer.Start();
        _status.Text = "Ungespeichert …";
    }

    /// <summary>Speichert die aktuelle Notiz sofort (Debounce abwarten ist normal beim Tippen).</summary>
    private void SaveNow()
    {
        // The timer is stopped first, so an explicit save is not followed by a pending debounce
        // tick.
        _saveTimer.Stop();
        if (!_dirty || _current == null) return;
        var n = _current;
        // An encrypted note with no session plaintext is locked, so there is no new text to store;
        // the flag is simply cleared.
        if (n.Encrypted && _plain == null) { _dirty = false; return; } // gesperrt: nichts Neues im Text

        string text = _editor.Text ?? "";
        try
        {
            n.Title = (_titleBox.Text ?? "").Trim();
            if (n.Encrypted)
            {
                // The session plaintext is updated and the body is resealed with the key held for
                // this note's id in _unlocked.
                _plain = text; // entsperrte Notiz: Klartext der Sitzung, Umschlag neu versiegeln
                n.Body = NoteCrypto.Encrypt(text, _unlocked[n.Id]);
            }
            else n.Body = text;
            _store.Save(n, touch: true);
            _dirty = false;
            // The cached snippet for this note is dropped, so it is built again from the new body.
            _snippetCache.Remove(n.Id);
            UpdateStatus();
        }
        catch (Exception ex)
        {
            // On failure _dirty stays true, so a later save attempt writes the text again.
            _status.Text = "Speichern fehlgeschlagen: " + ex.Message;
            Dialogs.Toast("Speichern fehlgeschlagen: " + ex.Message, 6);
        }
    }

    /// <summary>
    /// The counts come from the editor text, so they include unsaved changes. Tasks are found by
    /// scanning a temporary note built from that text; with 1 of 2 boxes checked the line reads
    /// "1/2 Aufgaben erledigt". The character count is the string length.
    /// </summary>
    private void UpdateStatus()
    {
        if (_current == null) return;
        string text = _editor.Text ?? "";
        int words = EditorAssist.WordCount(text);
        var items = TaskScanner.Scan(new Note { Body = text });
        // "Wort" for a count of 1, "Wörter" for every other count, including 0.
        var parts = new List<string> { $"{words} " + (words == 1 ? "Wort" : "Wörter"), $"{text.Length} Zeichen" };
        if (items.Count > 0) parts.Add($"{items.Count(t => t.Done)}/{items.Count} Aufgaben erledigt");
        parts.Add(_dirty ? "ungespeichert" : "gespeichert " + Relative(_current.Updated));
        _status.Text = string.Join(" · ", parts);
    }

    private void UpdatePreview()
    {
        // In Edit mode the preview is not refreshed; it is only fed while Read or Split shows it.
        if (_current == null || _mode == EditMode.Edit) return;
        _preview.Source = _editor.Text ?? "";
        UpdateBacklinks();
    }

    private void UpdateBacklinks()
    {
        _backlinks.Children.Clear();
        // An untitled note gets no backlinks, and the panel stays cleared.
        if (_current == null || _current.Title.Trim().Length == 0) return;
        // The needle has no closing brackets, so for title "Plan" it also matches "[[Plan B]]" and
        // "[[Plan|x]]". Encrypted notes are skipped because their body holds ciphertext.
        var needle = "[[" + _current.Title.Trim();
        var links = _store.Notes
            .Where(n => !ReferenceEquals(n, _current) && !n.Encrypted
                        && n.Body.Contains(needle, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        if (links.Count == 0) return;
        _backlinks.Children.Add(HLine(4));
        _backlinks.Children.Add(new TextBlock { Text = $"VERWEISE HIERHER · {links.Count}", Classes = { "label" }, Margin = new Thickness(0, 4, 0, 4) });
        // The header counts every linking note, but only the first 20 get a row.
        foreach (var n in links.Take(20))
        {
            var row = UiKit.Row(MaterialIconKind.FileDocumentOutline, n.DisplayTitle,
                n.Notebook.Length > 0 ? n.Notebook : null, () => OpenNote(n));
            _backlinks.Children.Add(row);
        }
    }

    /// <summary>Im geteilten Modus scrollt die Vorschau rechts so, dass der Abschnitt unter
    /// dem Cursor links sichtbar bleibt.</summary>
    private void SyncPreviewToCaret()
    {
        if (_mode != EditMode.Split) return;
        // Die Kindelemente der Vorschau tragen ihre Quellzeile in Tag (MarkdownView).
        int line = EditorAssist.CaretLine(_editor);
        Control? target = null;
        foreach (var child in _preview.Children)
            if (child.Tag is int l && l <= line) target = child;
        if (target == null)
        {
            // A caret above the first tagged block scrolls the preview to the top.
            _previewScroll.Offset = new Vector(0, 0);
            return;
        }
        var p = target.TranslatePoint(new Point(0, 0), _preview);
        if (p != null)
        {
            // The block is placed 30% of the viewport height below the top edge, clamped at 0;
            // with the block at y=500 and a 400-high viewport the offset is 380.
            double y = Math.Max(0, p.Value.Y - _previewScroll.Viewport.Height * 0.3);
            _previewScroll.Offset = new Vector(0, y);
        }
    }

    /// <summary>Hakt den Kasten in Editor-Zeile <paramref name="line"/> ab und sichert sofort.</summary>
    private void ToggleTaskInCurrent(int line)
    {
        if (_current == null || _store.IsInTrash(_current)) return;
        string text = _editor.Text ?? "";
        string toggled = TaskScanner.Toggle(text, line);
        // If the line holds no checkbox, Toggle returns the same text and nothing changes.
        if (toggled == text) return;
        _loading = true;
        int caret = _editor.CaretIndex;
        // The text is replaced while _loading is set, and _lastText is kept in step with it. The
        // old caret is clamped to the new length.
        _editor.Text = toggled; _lastText = toggled; _editor.CaretIndex = Math.Min(caret, toggled.Length);
        _loading = false;
        // MarkDirty followed by SaveNow writes the toggle at once instead of after the debounce;
        // MarkDirty also blocks notes in the trash.
        MarkDirty();
        SaveNow();
        UpdatePreview();
    }

    // --- Editor: Tastatur & Wiki-Link-Autovervollständigung -------------------

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        bool open = _wikiPopup.IsOpen && _wikiList != null;
        // Meta or Control both count as the command key.
        bool cmd = e.KeyModifiers.HasFlag(KeyModifiers.Meta) || e.KeyModifiers.HasFlag(KeyModifiers.Control);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        if (open)
        {
            if (e.Key == Key.Down) { _wikiList!.SelectedIndex = Math.Min(_wikiList.ItemCount - 1, _wikiList.SelectedIndex + 1); e.Handled = true; return; }
            if (e.Key == Key.Up) { _wikiList!.SelectedIndex = Math.Max(0, _wikiList.SelectedIndex - 1); e.Handled = true; return; }
            // Tab and Enter are consumed only when an item is selected; otherwise they fall
            // through to the normal handling below.
            if (e.Key is Key.Tab or Key.Enter)
            {
                if (_wikiList!.SelectedItem is string pick) { CompleteWiki(pick); e.Handled = true; return; }
            }
            if (e.Key == Key.Escape) { _wikiPopup.IsOpen = false; e.Handled = true; return; }
        }

        // Tab first tries to indent the selected lines. Failing that, plain Tab inserts four
        // spaces, while Shift+Tab does nothing and stays unhandled.
        if (e.Key == Key.Tab && !cmd)
        {
            if (EditorAssist.Indent(_editor, shift)) { e.Handled = true; return; }
            if (!shift) { EditorAssist.Insert(_editor, "    "); e.Handled = true; }
            return;
        }

        if (!cmd) return;
        switch (e.Key)
        {
            case Key.B when !shift: EditorAssist.Wrap(_editor, "**"); e.Handled = true; break;
            case Key.I when !shift: EditorAssist.Wrap(_editor, "*"); e.Handled = true; break;
            // The async link dialog is started without awaiting it.
            case Key.K when !shift: InsertLinkAsync(); e.Handled = true; break;
            case Key.C when shift: EditorAssist.TogglePrefix(_editor, "- [ ] "); e.Handled = true; break;
            case Key.H when shift: EditorAssist.Wrap(_editor, "=="); e.Handled = true; break;     // Markierung
            case Key.L when shift: EditorAssist.TogglePrefix(_editor, "- "); e.Handled = true; break; // Liste
            case Key.D1 when shift: EditorAssist.TogglePrefix(_editor, "# "); e.Handled = true; break;
            case Key.D2 when shift: EditorAssist.TogglePrefix(_editor, "## "); e.Handled = true; break;
            case Key.D3 when shift: EditorAssist.TogglePrefix(_editor, "### "); e.Handled = true; break;
            // There is no shift guard here, so Shift+Command+Enter toggles the task as well.
            case Key.Enter:
                // ⌘↵: Aufgabenkasten der Cursorzeile abhaken (und sichern) statt neue Zeile
                ToggleTaskInCurrent(EditorAssist.CaretLine(_editor));
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// The popup opens only when the last "[[" before the caret on this line is unclosed and holds
    /// no "|"; for "see [[Pro" the prefix is "Pro". Titles match by folded substring. Titles that
    /// start with the prefix come first, then the most recently updated. Duplicate titles collapse,
    /// and at most 8 are shown.
    /// </summary>
    private void UpdateWikiPopup()
    {
        string before = EditorAssist.LineBeforeCaret(_editor);
        int open = before.LastIndexOf("[[", StringComparison.Ordinal);
        if (open < 0 || before.IndexOf("]]", open, StringComparison.Ordinal) >= 0) { _wikiPopup.IsOpen = false; return; }
        string prefix = before[(open + 2)..];
        if (prefix.Contains('|')) { _wikiPopup.IsOpen = false; return; }

        var folded = NoteSearch.Fold(prefix);
        var matches = _store.Notes
            .Where(n => !ReferenceEquals(n, _current) && n.Title.Length > 0
                        && NoteSearch.Fold(n.Title).Contains(folded))
            .OrderByDescending(n => NoteSearch.Fold(n.Title).StartsWith(folded))
            .ThenByDescending(n => n.Updated)
            .Select(n => n.Title).Distinct()
            .Take(8)
            .ToList();
        if (matches.Count == 0) { _wikiPopup.IsOpen = false; return; }

        // A new list is built on each call with the first item preselected, so Tab or Enter
        // completes at once.
        _wikiList = new ListBox { ItemsSource = matches, SelectedIndex = 0, MaxHeight = 260, MinWidth = 240 };
        _wikiList.Tapped += (_, _) => { if (_wikiList.SelectedItem is string t) CompleteWiki(t); };
        var box = new Border
        {
            Child = _wikiList, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Padding = new Thickness(4),
            BoxShadow = BoxShadows.Parse("0 6 20 0 #80000000")
        };
        // The colors are bound to theme resources instead of being copied, so they follow resource
        // changes.
        box.Bind(Border.BackgroundProperty, box.GetResourceObservable("Bg2"));
        box.Bind(Border.BorderBrushProperty, box.GetResourceObservable("LineBright"));
        // An open popup does not take on a new child, so it is closed first.
        _wikiPopup.IsOpen = false;
        _wikiPopup.Child = box;
        // The popup is anchored below the caret rectangle.
        _wikiPopup.PlacementRect = _editor.TextLayoutCaretRect();
        _wikiPopup.Placement = PlacementMode.Bottom;
        _wikiPopup.IsOpen = true;
    }

    /// <summary>
    /// The selection covers the typed prefix after "[[", plus an existing "]]" right after the
    /// caret, and is replaced with title + "]]". Example: "[[Pro" with "]]" behind the caret
    /// becomes "[[Projekt]]". It assumes the line still has an open "[[".
    /// </summary>
    private void CompleteWiki(string title)
    {
        _wikiPopup.IsOpen = false;
        string before = EditorAssist.LineBeforeCaret(_editor);
        int open = before.LastIndexOf("[[", StringComparison.Ordinal);
        int prefixLen = before.Length - open - 2;
        int caret = _editor.CaretIndex;
        // Ist ]] direkt hinter dem Cursor schon da (Autoklammer), nicht doppelt setzen
        string text = _editor.Text ?? "";
        // The length check keeps Substring within the text when the caret is near the end.
        bool haveClose = text.Length >= caret + 2 && text.Substring(caret, 2) == "]]";
        _editor.SelectionStart = caret - prefixLen;
        _editor.SelectionEnd = caret + (haveClose ? 2 : 0);
        EditorAssist.Insert(_editor, title + "]]");
        _editor.Focus();
    }

    // --- Notizen anlegen & navigieren -------------------------------------

    private async Task NewNoteAsync(string title = "", string body = "", IEnumerable<string>? tags = null)
    {
        SaveNow();
        await Task.Yield(); // Menü sauber schließen lassen, bevor der Editor umschaltet
        // The new note inherits the notebook only while a notebook is shown, and gets the tag
        // while a tag section is shown. Extra tags are added unless already present, ignoring
        // case.
        string nb = _section == Section.Notebook ? _notebook : "";
        try
        {
            var n = new Note { Title = title, Body = body, Notebook = nb };
            if (_section == Section.Tag && _tag.Length > 0) n.Tags.Add(_tag);
            if (tags != null) foreach (var t in tags)
                    if (!n.Tags.Contains(t, StringComparer.CurrentCultureIgnoreCase)) n.Tags.Add(t);
            if (_section == Section.Pinned) n.Pinned = true;
            _store.Save(n, true);
            // After creation, the pinned, archive and trash sections switch to All.
            if (_section is Section.Pinned or Section.Archive or Section.Trash) SelectSection(Section.All);
            OpenNote(n, startEditing: true);
            // Read mode becomes Edit on a narrow layout and Split otherwise, so the new note can
            // be typed into.
            if (_mode == EditMode.Read) SetMode(_layout == Layout.Narrow ? EditMode.Edit : EditMode.Split);
            // Focus is posted at Background priority so it runs after the note is opened and the
            // mode changes. An empty title focuses the title box; otherwise the caret goes to the
            // end of the body.
            Dispatcher.UIThread.Post(() =>
            {
                if (title.Length == 0) _titleBox.Focus();
                else { _editor.Focus(); _editor.CaretIndex = (_editor.Text ?? "").Length; }
            }, DispatcherPriority.Background);
        }
        catch (Exception ex) { await ShowError("Die Notiz konnte nicht angelegt werden.\n\n" + ex.Message); }
    }

    private async Task NewFromTemplateAsync()
    {
        // Icons are picked by template key, with a generic icon for unknown keys. The list keeps
        // Templates.All order, so the chosen index maps straight back.
        var items = Templates.All
            .Select(t => (
                kind: t.Key switch
                {
                    "checkliste" => MaterialIconKind.CheckboxMultipleMarkedOutline,
                    "besprechung" => MaterialIconKind.AccountMultipleOutline,
                    "tagebuch" => MaterialIconKind.CalendarTodayOutline,
                    "projekt" => MaterialIconKind.RocketLaunchOutline,
                    "idee" => MaterialIconKind.LightbulbOnOutline,
                    "woche" => MaterialIconKind.CalendarWeekOutline,
                    _ => MaterialIconKind.FileDocumentOutline
                },
                t.Name, t.Description)).ToList();
        int i = await Dialogs.ChooseAsync("Neue Notiz aus Vorlage", items);
        // A negative index means the dialog was cancelled.
        if (i < 0) return;
        var t = Templates.All[i];
        var now = DateTime.Now;
        await NewNoteAsync(Templates.Fill(t.Title, now), Templates.Fill(t.Body, now), t.Tags);
    }

    private void OpenDailyNote()
    {
        SaveNow();
        // The daily note is titled with today's date in the "Tagebuch" notebook; an existing one
        // is opened instead of creating a second.
        string title = DateTime.Today.ToString("yyyy-MM-dd");
        var existing = _store.Notes.FirstOrDefault(n => n.Title == title && n.Notebook == "Tagebuch");
        if (existing != null) { OpenNote(existing); return; }
        // Fehlendes Notizbuch (z. B. gelöschtes Tagebuch) anlegen
        try
        {
            if (!_store.Notebooks().Contains("Tagebuch")) _store.CreateNotebook("Tagebuch");
            var tpl = Templates.All.First(t => t.Key == "tagebuch");
            var n = new Note { Title = title, Body = Templates.Fill(tpl.Body, DateTime.Now), Notebook = "Tagebuch", Tags = tpl.Tags.ToList() };
            // Brücke vom letzten Eintrag rüber: noch offene „Heute wichtig"-Punkte tragen in den
            // neuen Tag, abgehakte bleiben historisch.
            var previous = _store.Notes
                .Where(x => x.Notebook == "Tagebuch" && string.CompareOrdinal(x.Title, title) < 0)
                .OrderByDescending(x => x.Title).FirstOrDefault();
            if (previous != null)
            {
                // Only unchecked, top-level, non-empty tasks of the previous entry carry over.
                // Ordinal comparison of yyyy-MM-dd titles sorts them by date, so the largest title
                // below today's is the latest earlier entry. Replace only works if the template
                // body has that exact section with three empty boxes; otherwise the body stays as
                // filled. Open items "A" and "B" give "- [ ] A\n- [ ] B\n- [ ] \n".
                var open = TaskScanner.Scan(previous).Where(t => !t.Done && t.Level == 0 && t.Text.Trim().Length > 0).ToList();
                if (open.Count > 0)
                    n.Body = n.Body.Replace("## Heute wichtig\n\n- [ ] \n- [ ] \n- [ ] \n",
                        "## Heute wichtig\n\n" + string.Concat(open.Select(t => $"- [ ] {t.Text}\n")) + "- [ ] \n");
            }
            _store.Save(n, true);
            OpenNote(n, startEditing: true);
        }
        catch (Exception ex) { ShowError("Die Tagesnotiz konnte nicht angelegt werden.\n\n" + ex.Message); }
    }

    private async Task OpenWikiAsync(string title)
    {
        SaveNow();
        var n = _store.FindByTitle(title);
        if (n != null) { OpenNote(n); return; }
        // A missing link target is created only after confirmation, in the current note's
        // notebook.
        if (!await Dialogs.ConfirmAsync("Notiz anlegen", $"Es gibt noch keine Notiz „{title}“. Jetzt anlegen?", "Anlegen", "Abbrechen")) return;
        string nb = _current?.Notebook ?? "";
        var m = new Note { Title = title, Notebook = nb };
        _store.Save(m, true);
        OpenNote(m, startEditing: true);
    }

    private void TogglePin(Note n)
    {
        // SaveNow first copies the editor text into the note, so the following store save does not
        // write an outdated body.
        if (ReferenceEquals(n, _current)) SaveNow();
        n.Pinned = !n.Pinned;
        Try("Speichern", () => _store.Save(n));
        if (ReferenceEquals(n, _current)) RebuildEditorChrome();
    }

    private void ToggleArchive(Note n)
    {
        if (ReferenceEquals(n, _current)) SaveNow();
        n.Archived = !n.Archived;
        if (Try("Speichern", () => _store.Save(n))) Dialogs.Toast(n.Archived ? "Archiviert." : "Aus dem Archiv geholt.");
        if (ReferenceEquals(n, _current)) RebuildEditorChrome(); // Hinweisleiste (archiviert/Papierkorb)
    }

    private void Duplicate(Note n)
    {
        if (ReferenceEquals(n, _current)) SaveNow();
        // The copy gets a new id and no file path, so storing it creates a separate note rather
        // than overwriting the original.
        var copy = n.Clone();
        copy.Id = Note.NewId(); copy.FilePath = null;
        copy.Title = n.DisplayTitle + " (Kopie)";
        copy.Created = DateTime.Now; copy.Pinned = false; copy.Reminder = null;
        if (Try("Duplizieren", () => _store.Save(copy, true))) OpenNote(copy);
    }

    private void TrashNote(Note n)
    {
        if (ReferenceEquals(n, _current)) SaveNow();
        string title = n.DisplayTitle;
        // The title is read before the move for the toast; if the move fails, the editor is left
        // as it is.
        if (!Try("Löschen", () => _store.MoveToTrash(n))) return;
        // The editor is emptied only when the trashed note was the open one.
        if (ReferenceEquals(n, _current)) ShowEmptyEditor();
        Dialogs.Toast($"„{title}“ liegt im Papierkorb.");
    }

    private void SortDoneTasks()
    {
        if (_current == null) return;
        string text = _editor.Text ?? "";
        // If nothing changes order, the editor is left untouched; otherwise its whole text is
        // replaced with the sorted version.
        string sorted = TaskScanner.SortDoneLast(text);
        if (sorted == text) return;
        _editor.Text = sorted;
    }
}
