/*
 * Encrypts and decrypts note bodies, imports notes from files or shared content, attaches images,
 * exports and shares the current note, and builds the list pane with its search box. Encrypting
 * checks the password inside the dialog, replaces the body with ciphertext, keeps the password in
 * _unlocked by note id and deletes the stored versions. Decrypting permanently works only with a
 * password already held in _unlocked. Imports parse front matter, assign a new id when the id is
 * already in _store, clear FilePath and save. EnsureListPane builds the list pane once and ties
 * the search box to RefreshList through a restartable timer.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.App.Views;
using ViseNotes.Core.Model;

namespace ViseNotes.App;

public sealed partial class MainView : UserControl
{
    // ---------------- Verschlüsselung ----------------

    private async Task EncryptAsync(Note n)
    {
        // Flushes pending edits before the dialog opens, so the stored note matches the editor.
        SaveNow();
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(new TextBlock
        {
            Text = "Der Inhalt wird mit AES-256 verschlüsselt. Ohne Kennwort ist er nicht mehr lesbar – auch nicht für GalvoVel. Titel und Schlagwörter bleiben sichtbar.",
            TextWrapping = TextWrapping.Wrap,
            Classes = { "dim" },
        });
        var password = new TextBox { PasswordChar = '•', Watermark = "Kennwort (mindestens 6 Zeichen)" };
        var repeat = new TextBox { PasswordChar = '•', Watermark = "Kennwort wiederholen" };
        var err = new TextBlock { IsVisible = false, FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        // The foreground is bound to the "Danger" resource rather than set once, so it follows
        // theme changes.
        err.Bind(TextBlock.ForegroundProperty, err.GetResourceObservable("Danger"));
        body.Children.Add(password);
        body.Children.Add(repeat);
        body.Children.Add(err);
        // The callback checks only button 0; any other button returns true at once, while for
        // button 0 it shows err and returns false until the password passes.
        var result = await Dialogs.ShowAsync("Notiz verschlüsseln", body, new[] { "Verschlüsseln", "Abbrechen" }, 0, 1,
            i =>
            {
                if (i != 0) return true;
                // Example: "abc" has length 3 and is too short; "geheim1" against "geheim2" gives
                // the mismatch text; two equal passwords of six or more characters give null. A
                // null Text counts as empty for the length check.
                var problem = (password.Text ?? "").Length < 6 ? "Das Kennwort ist zu kurz."
                    : password.Text != repeat.Text ? "Die Kennwörter stimmen nicht überein." : null;
                err.Text = problem ?? "";
                err.IsVisible = problem != null;
                return problem == null;
            }, MaterialIconKind.Lock);
        // Any result other than 0 counts as a cancel and leaves the note unchanged.
        if (result != 0) return;

        Try("Verschlüsseln", () =>
        {
            // For the open note, the editor text is used because it can be newer than n.Body.
            string body = n == _current ? (_editor.Text ?? "") : n.Body;
            n.Body = ViseNotes.Core.Crypto.NoteCrypto.Encrypt(body, password.Text!);
            n.Encrypted = true;
            // Keeping the password for this note lets it stay readable in this session, and lets
            // DecryptPermanentlyAsync run without asking again.
            _unlocked[n.Id] = password.Text!;
            _store.Save(n, true);
            // Versionen enthalten Klartext – beim Verschlüsseln verwerfen, sonst bleibt er sichtbar.
            _store.History.Delete(n.Id);
            // Reopens the note so the editor shows its encrypted state.
            if (n == _current) OpenNote(n, true);
            Dialogs.Toast("Notiz ist verschlüsselt. Kennwort gut merken!", 3.2);
        });
    }

    private async Task DecryptPermanentlyAsync(Note n)
    {
        if (n == _current) SaveNow();
        // The password must come from an earlier unlock or encryption; without it nothing changes.
        if (!_unlocked.TryGetValue(n.Id, out var pwd))
        {
            await ShowError("Bitte die Notiz zuerst mit dem Kennwort entsperren.");
            return;
        }
        if (!await Dialogs.ConfirmAsync("Verschlüsselung entfernen",
                "Der Inhalt wird wieder als lesbarer Text gespeichert.", "Entfernen", "Abbrechen")) return;
        Try("Entschlüsseln", () =>
        {
            // If Decrypt throws, the lines after it do not run, so the flag, the stored password
            // and the stored body stay as they were.
            n.Body = ViseNotes.Core.Crypto.NoteCrypto.Decrypt(n.Body, pwd);
            n.Encrypted = false;
            // The cached password is dropped because the body is now plain text.
            _unlocked.Remove(n.Id);
            _store.Save(n, true);
            if (n == _current) OpenNote(n, true);
        });
    }

    /// <summary>
    /// Null while the control is not attached to a top level; the import and attach methods then
    /// return without doing anything.
    /// </summary>
    private IStorageProvider? Storage => TopLevel.GetTopLevel(this)?.StorageProvider;

    private async Task ImportAsync()
    {
        if (Storage is not { } store) return;
        var files = await store.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Markdown- oder Textdateien importieren",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Markdown und Text") { Patterns = new[] { "*.md", "*.markdown", "*.txt" }, MimeTypes = new[] { "text/markdown", "text/plain" } },
                FilePickerFileTypes.All,
            },
        });
        // A cancelled picker returns an empty list, and then nothing is imported.
        if (files.Count > 0) await ImportFilesAsync(files);
    }

    private async Task ImportFilesAsync(IEnumerable<IStorageItem> items)
    {
        // Imports go into the open notebook only while the notebook section is shown; otherwise
        // the notebook is left empty.
        string notebook = _section == Section.Notebook ? _notebook : "";
        int count = 0;
        Note? last = null;
        // OfType skips items that are not files, such as folders. Each file is handled on its own,
        // so one failure shows an error and the loop moves on.
        foreach (var file in items.OfType<IStorageFile>())
        {
            try
            {
                string text;
                // The reader honours a byte order mark if there is one and otherwise reads UTF-8.
                await using (var s = await file.OpenReadAsync())
                using (var reader = new StreamReader(s, System.Text.Encoding.UTF8, true))
                    text = await reader.ReadToEndAsync();

                var n = FrontMatter.Parse(text);
                // Eine bereits bekannte Id kann einem anderen Gerät gehören – lieber neu vergeben.
                if (_store.Find(n.Id) != null) n.Id = Note.NewId();
                if (n.Title.Length == 0)
                {
                    // Takes the first line that starts with "# ": "# Einkauf " gives "Einkauf",
                    // while "## Teil" and "#Teil" do not match. With no such line, "liste.md"
                    // gives "liste".
                    var heading = text.Replace("\r\n", "\n").Split('\n').FirstOrDefault(l => l.StartsWith("# "));
                    n.Title = heading != null ? heading[2..].Trim() : Path.GetFileNameWithoutExtension(file.Name);
                }
                n.Notebook = notebook;
                n.FilePath = null;    // der Speicherpfad des anderen Geräts gilt hier nicht
                _store.Save(n);
                last = n;
                count++;
            }
            catch (Exception ex)
            {
                await ShowError($"„{file.Name}“ konnte nicht importiert werden.\n\n{ex.Message}");
            }
        }
        // The toast appears only if at least one file was imported, and the note is opened only
        // when exactly one was.
        if (count == 0) return;
        Dialogs.Toast(count == 1 ? $"„{last!.DisplayTitle}“ importiert." : $"{count} Notizen importiert.");
        if (count == 1 && last != null) OpenNote(last);
    }

    /// <summary>Nimmt über „Teilen“ gesendeten Text als neue Notiz an.</summary>
    public async Task ImportSharedTextAsync(string subject, string text)
    {
        while (!_started) await System.Threading.Tasks.Task.Delay(100);
        // Without a subject, the first line of the text becomes the title. A 75-character line
        // keeps its first 60 characters followed by "…".
        var title = subject.Trim();
        if (title.Length == 0)
        {
            var first = text.Trim().Split('\n')[0].Trim();
            title = first.Length > 60 ? first[..60] + "…" : first;
        }
        // The body is trimmed and ends with one newline.
        await NewNoteAsync(title, text.Trim() + "\n", null);
        Dialogs.Toast("Als neue Notiz gespeichert.");
    }

    /// <summary>Nimmt eine empfangene Datei an: Bilder landen als Anhang in einer neuen Notiz, alles andere wird als Notiz eingelesen.</summary>
    public async Task ImportSharedFileAsync(string name, byte[] data)
    {
        while (!_started) await System.Threading.Tasks.Task.Delay(100);
        if (!IsImage(name))
        {
            // GetString keeps a leading byte order mark as U+FEFF, so it is removed before
            // parsing. Unlike file import, the note gets no notebook and no title from a heading.
            var note = FrontMatter.Parse(System.Text.Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
            if (_store.Find(note.Id) != null) note.Id = Note.NewId();
            if (note.Title.Length == 0) note.Title = Path.GetFileNameWithoutExtension(name);
            note.FilePath = null;
            _store.Save(note);
            OpenNote(note);
            Dialogs.Toast($"„{note.DisplayTitle}“ importiert.");
            return;
        }
        await NewNoteAsync(Path.GetFileNameWithoutExtension(name), "", null);
        // Guards against NewNoteAsync leaving no current note.
        if (_current is null) return;
        using var ms = new MemoryStream(data);
        var link = _store.AddAttachment(_current, name, ms);
        // The new note is empty, so its editor text is replaced outright by the image link.
        _editor.Text = $"![{Path.GetFileNameWithoutExtension(name)}]({link})\n\n";
        SaveNow();
    }

    private async Task PickAndAttachAsync()
    {
        if (_current is null || Storage is not { } store) return;
        var files = await store.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Bild einfügen",
            AllowMultiple = true,
            FileTypeFilter = new[] { FilePickerFileTypes.ImageAll },
        });
        // Files are attached one after another; AttachAsync reports its own errors.
        foreach (var f in files) await AttachAsync(f);
    }

    private async Task AttachAsync(IStorageItem item)
    {
        if (_current is null || item is not IStorageFile file) return;
        // Attachments are stored apart from the encrypted body, so encrypted notes refuse them.
        if (_current.Encrypted)
        {
            await ShowError("Bilder werden nicht verschlüsselt – in verschlüsselte Notizen bitte keine Bilder einfügen.");
            return;
        }
        try
        {
            await using var s = await file.OpenReadAsync();
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            // Without rewinding, the copied stream would sit at its end when handed to
            // AddAttachment.
            ms.Position = 0;
            var link = _store.AddAttachment(_current, file.Name, ms);
            // Read mode is left for Edit on narrow layouts and Split otherwise, so the inserted
            // link is visible.
            if (_mode == EditMode.Read) SetMode(_layout == Layout.Narrow ? EditMode.Edit : EditMode.Split);
            EditorAssist.InsertBlock(_editor, $"![{Path.GetFileNameWithoutExtension(file.Name)}]({link})\n");
            SaveNow();
            // Refreshes the rendered view so the new image appears.
            UpdatePreview();
        }
        catch (Exception ex)
        {
            await ShowError($"„{file.Name}“ konnte nicht eingefügt werden.\n\n{ex.Message}");
        }
    }

    private async Task ExportMenuAsync()
    {
        if (_current is null) return;
        var items = new List<(MaterialIconKind icon, string text, string sub)>
        {
            (MaterialIconKind.FilePdfBox, "Als PDF", "Zum Weitergeben oder Drucken"),
            (MaterialIconKind.FileWordBox, "Als Word-Dokument (.docx)", "In WriteCore oder Word weiterbearbeiten"),
            (MaterialIconKind.LanguageHtml5, "Als Webseite (.html)", "Mit eingebetteten Bildern"),
            (MaterialIconKind.LanguageMarkdown, "Als Markdown (.md)", "Reiner Text mit Formatierung"),
            (MaterialIconKind.ContentCopy, "Text kopieren", "In die Zwischenablage"),
        };
        // The share entry is added only on mobile, so choice 5 can only come from there. Any index
        // outside 0 to 5, such as a cancel, matches no case.
        if (_mobile) items.Add((MaterialIconKind.ShareVariant, "Teilen …", "Mit einer anderen App"));
        int choice = await Dialogs.ChooseAsync("Exportieren", items);
        switch (choice)
        {
            case 0: await ExportAsync("pdf"); break;
            case 1: await ExportAsync("docx"); break;
            case 2: await ExportAsync("html"); break;
            case 3: await ExportAsync("md"); break;
            case 4:
                var clip = TopLevel.GetTopLevel(this)?.Clipboard;
                // Copies the editor text, which can be newer than the saved body.
                if (clip != null) await clip.SetTextAsync(_editor.Text ?? "");
                Dialogs.Toast("Text kopiert.");
                break;
            case 5: await ShareAsync(); break;
        }
    }

    private async Task ShareAsync()
    {
        if (_current is null) return;
        SaveNow();
        int how = await Dialogs.ChooseAsync("Teilen als", new List<(MaterialIconKind icon, string text, string sub)>
        {
            (MaterialIconKind.Text, "Text", "z. B. in Messenger oder E-Mail"),
            (MaterialIconKind.FilePdfBox, "PDF-Datei", null!),
        });
        // The error appears when text sharing returns false. The PDF branch runs only for choice
        // 1.
        if (how == 0 && !Platform.Current.ShareText(_current.DisplayTitle, _current.DisplayTitle + "\n\n" + _editor.Text))
            await ShowError("Teilen ist auf diesem Gerät nicht möglich.");
        else if (how == 1)
        {
            // The PDF is written to a "teilen" folder in the cache, named after the sanitised
            // title. A file of the same name is overwritten.
            string file = Path.Combine(Platform.Current.CacheDirectory, "teilen", NoteStore.SafeName(_current.DisplayTitle) + ".pdf");
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Image URLs in the text are resolved to local files through _store.ResolveLocal.
            await File.WriteAllBytesAsync(file, await PdfExport.ExportAsync(_current.DisplayTitle, _editor.Text ?? "", u => _store.ResolveLocal(_current, u)));
            if (!Platform.Current.ShareFile(file, "application/pdf", _current.DisplayTitle)) await ShowError("Teilen ist auf diesem Gerät nicht möglich.");
        }
    }

    /// <summary>Lädt ein Bild zusammen mit seiner Pixelgröße.</summary>
    private (byte[] Data, int Width, int Height)? LoadImageWithSize(Note n, string url)
    {
        // Returns null when the URL does not resolve to a local file or its bytes cannot be
        // decoded. The bitmap is decoded only to read its pixel size, and the raw bytes are
        // returned.
        var file = _store.ResolveLocal(n, url);
        if (file is null) return null;
        try
        {
            byte[] data = File.ReadAllBytes(file);
            using var ms = new MemoryStream(data);
            using var bmp = new Bitmap(ms);
            return (data, bmp.PixelSize.Width, bmp.PixelSize.Height);
        }
        catch { return null; }
    }

    private void EnsureListPane()
    {
        if (_listBuilt) return;    // Der Inhaltsbereich wird erst bei Bedarf aufgebaut.
        // The flag is set before building, so the event handlers below are attached only once.
        _listBuilt = true;

        var dock = new DockPanel();
        DockPanel.SetDock(_listHeader, Dock.Top);
        dock.Children.Add(_listHeader);

        // Suchfeld mit Lupe und Löschen-Schaltfläche.
        var searchHost = new Panel { Margin = new Thickness(12, 0, 12, 8) };
        searchHost.Children.Add(_searchBox);
        // The magnifier lies over the text box and ignores hit tests, so clicks reach the box.
        var search = Peldevio.Ui.UiKit.Icon(MaterialIconKind.Magnify, 18);
        search.HorizontalAlignment = HorizontalAlignment.Left;
        search.Margin = new Thickness(10, 0, 0, 0);
        search.IsHitTestVisible = false;
        search.Bind(TemplatedControl.ForegroundProperty, search.GetResourceObservable("TextMute"));
        searchHost.Children.Add(search);
        var clear = Peldevio.Ui.UiKit.Tool(MaterialIconKind.Close, "Suche leeren", () =>
        {
            _searchBox.Text = "";
            _searchBox.Focus();
        });
        clear.HorizontalAlignment = HorizontalAlignment.Right;
        clear.MinHeight = 28;
        clear.MinWidth = 28;
        clear.Padding = new Thickness(3);
        clear.Margin = new Thickness(0, 0, 4, 0);
        // The clear button is visible only while the search text is not empty.
        clear.Bind(Visual.IsVisibleProperty,
            _searchBox.GetObservable(TextBox.TextProperty).Select(t => !string.IsNullOrEmpty(t)));
        searchHost.Children.Add(clear);
        DockPanel.SetDock(searchHost, Dock.Top);
        dock.Children.Add(searchHost);

        // Each keystroke restarts the timer, so RefreshList runs once after typing pauses.
        // Stopping in Tick makes each start fire only once.
        _searchTimer.Tick += (_, _) => { _searchTimer.Stop(); RefreshList(); };
        _searchBox.TextChanged += (_, _) =>
        {
            _searchTimer.Stop();
            _searchTimer.Start();
        };
        _searchBox.KeyDown += (_, e) =>
        {
            // Pfeil abwärts springt in die Liste; Enter wählt den ersten Treffer; Escape leert die Suche.
            if (e.Key == Key.Down && _list.ItemCount > 0)
            {
                _list.SelectedIndex = 0;
                // Focusing the first row lets further arrow keys move through the list.
                _list.ContainerFromIndex(0)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && _list.ItemCount > 0)
            {
                _list.SelectedIndex = 0;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _searchBox.Text = "";
                e.Handled = true;
            }
        };

        // A null row gets an empty panel instead of a card.
        _list.ItemTemplate = new FuncDataTemplate<NoteRow>((row, _) => row is null ? new Panel() : BuildCard(row));
        _list.SelectionChanged += (_, _) =>
        {
            // _selectingInList suppresses this handler while the selection is set in code. Rows in
            // the trash open their actions instead of the note.
            if (_selectingInList || _list.SelectedItem is not NoteRow row) return;
            if (_section == Section.Trash) TrashActionsAsync(row.Note);
            else OpenNote(row.Note);
        };
        // List items get no padding, spacing between them and rounded corners.
        _list.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(PaddingProperty, new Thickness(0)),
                new Setter(MarginProperty, new Thickness(8, 0, 8, 4)),
                new Setter(CornerRadiusProperty, new CornerRadius(10)),
            },
        });
        // _listEmpty shares the list's cell and is drawn over it.
        var stack = new Panel();
        stack.Children.Add(_list);
        stack.Children.Add(_listEmpty);
        dock.Children.Add(stack);
        _listPane.Child = dock;
    }

    private void FocusSearch()
    {
        // On a narrow layout the list page must be shown before the search box can take focus. The
        // Tasks page is left for the list on any layout.
        if (_layout == Layout.Narrow && _page != Page.List) ShowPage(Page.List);
        if (_page == Page.Tasks) ShowPage(Page.List);
        _searchBox.Focus();
        // Selecting all lets typing replace the previous query.
        _searchBox.SelectAll();
    }
}
