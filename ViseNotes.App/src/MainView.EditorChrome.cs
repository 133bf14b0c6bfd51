using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using ViseNotes.App.Views;
using ViseNotes.Core.Crypto;
using ViseNotes.Core.Model;

namespace ViseNotes.App;

/// <summary>
/// Hauptseite: Navigationsleiste | Notizliste | Editor, mit Leser/Editor-Umschalter.
/// Passt sich an die Breite an: auf schmalen Schirmen wird eine Seite gezeigt und
/// per Zurück-Knopf gewechselt.
/// </summary>
public sealed partial class MainView : UserControl
{
    private void BuildTopBar()
    {
        Note n = _current!;
        bool narrow = _layout == Layout.Narrow;
        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        if (narrow)
            left.Children.Add(UiKit.Tool(MaterialIconKind.ArrowLeft, "Zurück", CloseEditorPage, null, false));

        var notebook = new Button
        {
            Content = UiKit.IconLabel(MaterialIconKind.NotebookOutline,
                n.Notebook.Length == 0 ? "Allgemein" : n.Notebook.Replace("/", " › "), 15, false),
        };
        notebook.Classes.Add("tool");
        notebook.Bind(TemplatedControl.ForegroundProperty, notebook.GetResourceObservable("TextDim"));
        ToolTip.SetTip(notebook, "In anderes Notizbuch verschieben");
        notebook.Click += (_, _) => MoveDialogAsync(n);
        // On narrow layouts the notebook button is dropped below 420 pixels of width, leaving room
        // for the back button and actions.
        if (!narrow || !(Bounds.Width < 420))
            left.Children.Add(notebook);
        bar.Children.Add(left);

        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // A trashed note offers only restoring. Mode switches and edit actions are left out.
        if (_store.IsInTrash(n))
        {
            right.Children.Add(UiKit.Tool(MaterialIconKind.Restore, "Wiederherstellen", () => RestoreNote(n),
                narrow ? null : "Wiederherstellen", false));
        }
        else
        {
            var modes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0, Margin = new Thickness(0, 0, 6, 0) };

            void AddMode(EditMode mode, MaterialIconKind icon, string tip)
            {
                var toggle = new ToggleButton { Content = UiKit.Icon(icon, 18), IsChecked = _mode == mode };
                toggle.Classes.Add("tool");
                ToolTip.SetTip(toggle, tip);
                toggle.Click += (_, _) => SetMode(mode);
                modes.Children.Add(toggle);
            }

            AddMode(EditMode.Edit, MaterialIconKind.PencilOutline, "Bearbeiten");
            // Split view is offered only on wide layouts.
            if (!narrow)
                AddMode(EditMode.Split, MaterialIconKind.ViewSplitVertical, "Bearbeiten und Vorschau");
            AddMode(EditMode.Read, MaterialIconKind.BookOpenVariant, "Lesen");
            right.Children.Add(modes);

            var pin = new ToggleButton
            {
                Content = UiKit.Icon(n.Pinned ? MaterialIconKind.Pin : MaterialIconKind.PinOutline, 18),
                IsChecked = n.Pinned,
            };
            pin.Classes.Add("tool");
            ToolTip.SetTip(pin, n.Pinned ? "Lösen" : "Anheften");
            pin.Click += (_, _) => TogglePin(n);
            right.Children.Add(pin);

            Button reminder = UiKit.Tool(n.Reminder.HasValue ? MaterialIconKind.BellRing : MaterialIconKind.BellOutline,
                "Erinnerung", () => ReminderDialogAsync(n), null, false);
            if (n.Reminder.HasValue)
                reminder.Bind(TemplatedControl.ForegroundProperty, reminder.GetResourceObservable("Warning"));
            right.Children.Add(reminder);

            right.Children.Add(UiKit.Tool(MaterialIconKind.ExportVariant, "Exportieren und teilen", () => ExportMenuAsync(), null, false));
            right.Children.Add(MoreButton(n));
        }
        Grid.SetColumn(right, 2);
        bar.Children.Add(right);
        _topBar.Content = bar;
    }

    private Button MoreButton(Note n)
    {
        // The empty action is left in place because the button only opens its flyout.
        Button more = UiKit.Tool(MaterialIconKind.DotsVertical, "Weitere Aktionen", () => { }, null, false);

        MenuItem Item(string header, MaterialIconKind icon, Action action)
        {
            var item = new MenuItem { Header = header, Icon = UiKit.Icon(icon, 16) };
            item.Click += (_, _) => action();
            return item;
        }

        var menu = new MenuFlyout();
        menu.Items.Add(Item("Schlagwörter …", MaterialIconKind.TagOutline, () => TagsDialogAsync(n)));
        menu.Items.Add(Item("Farbe …", MaterialIconKind.Palette, () => ColorDialogAsync(n)));
        menu.Items.Add(Item("Verschieben …", MaterialIconKind.FolderMoveOutline, () => MoveDialogAsync(n)));
        menu.Items.Add(Item("Duplizieren", MaterialIconKind.ContentDuplicate, () => Duplicate(n)));
        menu.Items.Add(Item("Versionsverlauf …", MaterialIconKind.History, () => HistoryDialogAsync(n)));
        menu.Items.Add(new Separator());
        if (n.Encrypted)
            menu.Items.Add(Item("Verschlüsselung entfernen …", MaterialIconKind.LockOpenVariantOutline, () => DecryptPermanentlyAsync(n)));
        else
            menu.Items.Add(Item("Mit Kennwort verschlüsseln …", MaterialIconKind.LockOutline, () => EncryptAsync(n)));
        menu.Items.Add(Item("Erledigte Aufgaben nach unten", MaterialIconKind.SortBoolDescending, () => SortDoneTasks()));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(n.Archived ? "Aus dem Archiv holen" : "Archivieren", MaterialIconKind.ArchiveArrowDownOutline, () => ToggleArchive(n)));
        menu.Items.Add(Item("In den Papierkorb", MaterialIconKind.DeleteOutline, () => TrashNote(n)));
        more.Flyout = menu;
        return more;
    }

    private void BuildMetaRow()
    {
        Note n = _current!;
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        bool trashed = _store.IsInTrash(n);

        // The colour dot appears only when the note's colour maps to a Color.
        if (NoteColor(n.Color) is Color color)
        {
            var dot = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(6),
                Background = new SolidColorBrush(color),
                Margin = new Thickness(0, 0, 8, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            ToolTip.SetTip(dot, "Farbe ändern");
            dot.PointerPressed += (_, _) => ColorDialogAsync(n);
            row.Children.Add(dot);
        }

        if (n.Reminder is DateTime due)
        {
            // Reminders in the past are dimmed instead of shown as a warning.
            row.Children.Add(Chip(MaterialIconKind.BellRingOutline, MarkdownView.FormatDate(due.ToString("yyyy-MM-dd HH:mm")),
                due < DateTime.Now ? "TextMute" : "Warning", () => ReminderDialogAsync(n), "Erinnerung ändern", null));
        }

        foreach (string tag in n.Tags)
        {
            row.Children.Add(Chip(MaterialIconKind.Pound, tag, "Accent2", null,
                trashed ? null : "Schlagwort entfernen",
                trashed ? null : () =>
                {
                    // The row is rebuilt before saving, so the removed chip disappears at once.
                    n.Tags.Remove(tag);
                    MarkDirty();
                    BuildMetaRow();
                    SaveNow();
                }));
        }

        if (!trashed)
        {
            // The add chip carries a label only while the note has no tags.
            row.Children.Add(Chip(MaterialIconKind.TagPlusOutline, n.Tags.Count == 0 ? "Schlagwort" : "", "TextMute",
                () => TagsDialogAsync(n), "Schlagwörter bearbeiten", null));
        }

        if (n.Encrypted)
            row.Children.Add(Chip(MaterialIconKind.LockOutline, "Verschlüsselt", "Accent2", null, "Nur mit Kennwort lesbar", null));

        if (n.Archived)
            row.Children.Add(Chip(MaterialIconKind.ArchiveOutline, "Archiviert", "TextMute", () => ToggleArchive(n), "Aus dem Archiv holen", null));

        _metaRow.Content = row;
    }

    private Control? BuildToolbar()
    {
        // No formatting toolbar appears without a note or for a trashed note.
        if (_current == null || _store.IsInTrash(_current))
            return null;

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };

        Button Add(MaterialIconKind icon, string tip, Action action)
        {
            Button b = UiKit.Tool(icon, tip, action, null, false);
            // A button that took the focus would clear the editor's selection before acting on it.
            b.Focusable = false;
            bar.Children.Add(b);
            return b;
        }

        Button heading = Add(MaterialIconKind.FormatHeaderPound, "Überschrift", () => { });
        var headings = new MenuFlyout();
        foreach (var (label, prefix) in new[]
                 {
                     ("Überschrift 1", "# "), ("Überschrift 2", "## "), ("Überschrift 3", "### "), ("Normaler Text", ""),
                 })
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => SetHeading(prefix);
            headings.Items.Add(item);
        }
        heading.Flyout = headings;

        Add(MaterialIconKind.FormatBold, "Fett (Strg+B)", ToggleBold);
        Add(MaterialIconKind.FormatItalic, "Kursiv (Strg+I)", ToggleItalic);
        Add(MaterialIconKind.FormatStrikethroughVariant, "Durchgestrichen", ToggleStrike);
        Add(MaterialIconKind.Marker, "Markieren (Strg+Umschalt+H)", ToggleHighlight);
        Add(MaterialIconKind.CodeTags, "Code", ToggleInlineCode);
        bar.Children.Add(UiKit.VSep());
        Add(MaterialIconKind.FormatListBulleted, "Aufzählung", ToggleBullets);
        Add(MaterialIconKind.FormatListNumbered, "Nummerierung", ToggleNumbering);
        Add(MaterialIconKind.FormatListChecks, "Checkliste (Strg+Umschalt+C)", ToggleChecklist);
        Add(MaterialIconKind.FormatIndentIncrease, "Einrücken (Tab)", IndentLines);
        Add(MaterialIconKind.FormatIndentDecrease, "Ausrücken (Umschalt+Tab)", OutdentLines);
        Add(MaterialIconKind.FormatQuoteClose, "Zitat", ToggleQuote);
        bar.Children.Add(UiKit.VSep());
        Add(MaterialIconKind.Link, "Link (Strg+K)", () => InsertLinkAsync());
        Add(MaterialIconKind.NoteTextOutline, "Verweis auf Notiz [[…]]", () => InsertNoteLinkAsync());
        Add(MaterialIconKind.ImageOutline, "Bild einfügen", () => PickAndAttachAsync());
        Add(MaterialIconKind.Table, "Tabelle", InsertTable);
        Add(MaterialIconKind.CodeBraces, "Code-Block", InsertCodeBlock);
        Add(MaterialIconKind.Minus, "Trennlinie", InsertRule);

        Button date = Add(MaterialIconKind.CalendarPlus, "Datum / Fälligkeit einfügen", () => { });
        var dates = new MenuFlyout();
        // Inserted dates use German formats whatever the system culture is: "D" gives the long
        // date, "g" the short date with time.
        CultureInfo de = CultureInfo.GetCultureInfo("de-DE");

        void DateItem(string header, Func<string> text)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => InsertAtCaret(text());
            dates.Items.Add(item);
        }

        DateItem("Heutiges Datum", () => DateTime.Today.ToString("D", de));
        DateItem("Jetzt (Datum und Uhrzeit)", () => DateTime.Now.ToString("g", de));
        dates.Items.Add(new Separator());
        // Due markers always use yyyy-MM-dd after " @", whatever the display culture.
        DateItem("Fällig heute", () => " @" + DateTime.Today.ToString("yyyy-MM-dd"));
        DateItem("Fällig morgen", () => " @" + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));
        DateItem("Fällig nächsten Montag", () =>
        {
            // Days forward to the next Monday, where Monday is 1 in DayOfWeek. Wednesday (3) gives
            // (1 - 3 + 7) % 7 = 5 and Sunday (0) gives 1. Monday gives 0, so it is replaced by 7
            // to mean the following Monday, not today.
            int days = (1 - (int)DateTime.Today.DayOfWeek + 7) % 7;
            return " @" + DateTime.Today.AddDays(days == 0 ? 7 : days).ToString("yyyy-MM-dd");
        });
        DateItem("Fällig in einer Woche", () => " @" + DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"));
        DateItem("Wichtig (!!)", () => " !!");
        date.Flyout = dates;

        bar.Children.Add(UiKit.VSep());
        Add(MaterialIconKind.Undo, "Rückgängig (Strg+Z)", () => _editor.Undo());
        Add(MaterialIconKind.Redo, "Wiederholen (Strg+Y)", () => _editor.Redo());
        return UiKit.HScroll(bar);
    }

    private string? CurrentHeadingPrefix()
    {
        // Matches one to six '#' followed by whitespace at the start of the text before the caret.
        // The result includes the space, for example "## ".
        Match m = Regex.Match(EditorAssist.LineBeforeCaret(_editor), "^(#{1,6}\\s)");
        return m.Success ? m.Value : null;
    }

    private void BuildLockLayer()
    {
        _lockLayer.Children.Clear();
        _lockLayer.Bind(Panel.BackgroundProperty, _lockLayer.GetResourceObservable("Bg0"));
        Note? n = _current;
        // The lock screen covers the editor only for an encrypted note with no decrypted text.
        // Here n is non-null because visibility required it.
        _lockLayer.IsVisible = n != null && n.Encrypted && _plain == null;
        if (!_lockLayer.IsVisible)
            return;

        var panel = new StackPanel
        {
            Spacing = 10,
            Width = 340,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var icon = UiKit.Icon(MaterialIconKind.LockOutline, 48);
        icon.Bind(TemplatedControl.ForegroundProperty, icon.GetResourceObservable("Accent2"));
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock
        {
            Text = n!.DisplayTitle,
            Classes = { "h1" },
            HorizontalAlignment = HorizontalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Diese Notiz ist verschlüsselt. Kennwort eingeben, um sie zu lesen.",
            Classes = { "dim" },
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
        });

        var pw = new TextBox
        {
            PasswordChar = '•',
            Watermark = "Kennwort",
            MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        var err = new TextBlock { IsVisible = false, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        err.Bind(TextBlock.ForegroundProperty, err.GetResourceObservable("Danger"));
        pw.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled keeps it from reaching other key handlers once the unlock
                // is attempted.
                e.Handled = true;
                Unlock(n, pw, err);
            }
        };
        panel.Children.Add(pw);
        panel.Children.Add(err);

        Button unlock = UiKit.Primary("Entsperren", () => Unlock(n, pw, err));
        unlock.HorizontalAlignment = HorizontalAlignment.Stretch;
        unlock.HorizontalContentAlignment = HorizontalAlignment.Center;
        panel.Children.Add(unlock);

        _lockLayer.Children.Add(panel);
        // Focus is posted so it runs after the new panel is attached and laid out.
        Dispatcher.UIThread.Post(() => pw.Focus(), DispatcherPriority.Background);
    }

    private void OpenNote(Note n, bool keepPage = false, int? goToLine = null, bool startEditing = false)
    {
        // The previous note is saved before its text in the editor is overwritten. Reopening the
        // same note skips this.
        if (_current != null && _current != n)
            SaveNow();
        EnsureEditor();
        CloseDrawer();

        // This is worked out before _current is replaced, because keepPage only keeps the mode
        // when the same note is reopened.
        bool same = _current?.Id == n.Id;
        _current = n;
        _plain = null;
        // Uses a password cached from an earlier unlock. If decryption fails, the cached entry is
        // dropped and _plain stays null, so the lock layer is shown.
        if (n.Encrypted && _unlocked.TryGetValue(n.Id, out string? password))
        {
            try
            {
                _plain = NoteCrypto.Decrypt(n.Body, password);
            }
            catch
            {
                _unlocked.Remove(n.Id);
            }
        }

        if (!same || !keepPage)
        {
            if (_mobile)
            {
                // Read as startEditing || (empty body && not encrypted). On mobile only new or
                // empty plain notes open straight into editing.
                _mode = startEditing || n.Body.Trim().Length == 0 && !n.Encrypted ? EditMode.Edit : EditMode.Read;
            }
            else
            {
                // The stored strings are the same ones SetMode writes. Any other value, including
                // "Geteilt", falls back to Split.
                _mode = _settings.EditorMode switch
                {
                    "Bearbeiten" => EditMode.Edit,
                    "Lesen" => EditMode.Read,
                    _ => EditMode.Split,
                };
            }
            // Trashed notes always open in reading mode, whatever the setting says.
            if (_store.IsInTrash(n))
                _mode = EditMode.Read;
        }

        // Filling the title and editor for a newly opened note is not taken as an edit: the text
        // events arrive later and find the loaded title and _lastText unchanged. _dirty is reset
        // afterwards.
        _loading = true;
        _titleBox.Text = n.Title;
        // An encrypted note never puts its stored body into the editor. It shows the decrypted
        // text, or an empty editor while locked.
        string text = n.Encrypted ? _plain ?? "" : n.Body;
        _editor.Text = text;
        // _lastText is the baseline OnEditorChanged hands to ContinueList. It must match the
        // freshly loaded text.
        _lastText = text;
        // The editor is read-only for trashed notes and for encrypted notes whose password is not
        // yet known.
        _editor.IsReadOnly = _store.IsInTrash(n) || n.Encrypted && _plain == null;
        _loading = false;
        _dirty = false;
        _settings.LastNoteId = n.Id;
        TitleChanged?.Invoke(this, n.DisplayTitle + " – ViseNotes");

        if (_layout == Layout.Narrow && !keepPage)
            ShowPage(Page.Editor);
        else if (_page == Page.Tasks && !keepPage)
            ShowPage(Page.List);
        RebuildEditorChrome();

        _selectingInList = true;
        if (_list.ItemsSource is IEnumerable<NoteRow> rows)
            _list.SelectedItem = rows.FirstOrDefault(r => r.Note == n);
        _selectingInList = false;

        // Jumping to a line needs the editor on screen, so reading mode is left first. Narrow
        // layouts have no split view. The jump is posted so it runs after the chrome is rebuilt,
        // and the return skips the focus step below.
        if (goToLine is int line)
        {
            if (_mode == EditMode.Read)
                SetMode(_layout == Layout.Narrow ? EditMode.Edit : EditMode.Split);
            Dispatcher.UIThread.Post(() => EditorAssist.GoToLine(_editor, line), DispatcherPriority.Background);
            return;
        }

        if (startEditing)
            Dispatcher.UIThread.Post(() => (n.Title.Length == 0 ? _titleBox : _editor).Focus(), DispatcherPriority.Background);
    }

    private void SetMode(EditMode m)
    {
        // Clicking a checked ToggleButton unchecks it. Rebuilding the top bar restores the toggle
        // that matches the unchanged mode.
        if (_mode == m)
        {
            BuildTopBar();
            return;
        }
        _mode = m;
        // Only desktop persists the mode. On mobile the mode is chosen per note when it is opened.
        if (!_mobile)
        {
            _settings.EditorMode = m switch
            {
                EditMode.Edit => "Bearbeiten",
                EditMode.Read => "Lesen",
                _ => "Geteilt",
            };
            _settings.Save();
        }
        SaveNow();
        RebuildEditorChrome();
        if (m != EditMode.Read)
            Dispatcher.UIThread.Post(() => _editor.Focus(), DispatcherPriority.Background);
    }

    private void CycleMode()
    {
        if (_current == null)
            return;
        // Toggles between reading and editing. Narrow layouts use plain editing because split view
        // is not offered there.
        SetMode(_mode == EditMode.Read
            ? _layout == Layout.Narrow ? EditMode.Edit : EditMode.Split
            : EditMode.Read);
    }

    private void OnEditorChanged()
    {
        // TextChanged arrives after the text was set, so text that still equals _lastText is the
        // loaded note itself, not an edit.
        if (_loading || _current == null || (_editor.Text ?? "") == _lastText)
            return;
        // ContinueList compares against the previous text. If it inserts a list marker itself, the
        // baseline is taken again so the insertion is not treated as a fresh user edit.
        string before = _lastText;
        _lastText = _editor.Text ?? "";
        if (EditorAssist.ContinueList(_editor, before))
            _lastText = _editor.Text ?? "";
        MarkDirty();
        // Restarting the timer delays the preview refresh until typing pauses. This only happens
        // when a preview is visible.
        if (_mode != EditMode.Edit)
        {
            _previewTimer.Stop();
            _previewTimer.Start();
        }
        UpdateWikiPopup();
    }
}
