/*
 * Drives the whole app through headless Avalonia windows the way a user would. Each test builds a
 * Ui on a fresh library folder, optionally seeded with Markdown files, then presses keys and
 * clicks buttons and menu entries by their visible German names. It checks the result both in the
 * files on disk and in the text the window shows. Tests whose outcome comes from timers or outside
 * changes wait, or poll with Ui.Wait, instead of asserting at once.
 */
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Raw;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.App.Views;
using ViseNotes.Core.Crypto;

namespace ViseNotes.Tests;

/// <summary>The app's jobs through MainView, as a user does them.</summary>
public sealed class AppTests
{
    /// <summary>
    /// Builds a note file with a random 12-hex-digit id (a Guid in "N" format has no dashes) and
    /// fixed created and updated stamps. Extra front-matter lines go in just before the closing ---
    /// and so must end in their own newline.
    /// </summary>
    private static string Note(string title, string body, string extra = "") =>
        $"---\nid: {Guid.NewGuid().ToString("N")[..12]}\ntitle: {title}\ncreated: 2026-01-01T10:00:00\nupdated: 2026-01-01T10:00:00\n{extra}---\n{body}";

    /// <summary>
    /// Ctrl+N starts a note. The test expects the first typed line to become the title and file
    /// name, Enter to move on to the body, and Ctrl+S to write the file.
    /// </summary>
    [AvaloniaFact]
    public void New_note_is_typed_and_saved_with_front_matter()
    {
        var ui = new Ui();
        ui.Key(PhysicalKey.N, RawInputModifiers.Control);
        ui.Type("Einkauf");
        ui.Key(PhysicalKey.Enter);
        ui.Type("- [ ] Milch");
        ui.Key(PhysicalKey.S, RawInputModifiers.Control);

        var file = ui.Read("Einkauf.md");
        // The id must come first and be 12 lowercase hex digits, followed by the title and then
        // created.
        Assert.Matches(@"^---\nid: [0-9a-f]{12}\ntitle: Einkauf\ncreated: ", file);
        // The saved body gains a trailing newline that the typed text did not have.
        Assert.EndsWith("---\n- [ ] Milch\n", file);
        // The list card shows the task count as done/total, here 0/1 for the single open task.
        Assert.Contains(ui.All<ListBoxItem>(), i => i.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "0/1"));
    }

    [AvaloniaFact]
    public void Task_is_ticked_in_the_preview_and_in_the_task_page()
    {
        // The second task's due date lies in the past, so the task page must list it under the
        // overdue heading.
        var ui = new Ui(lib => Ui.Seed(lib, "Liste.md", Note("Liste", "- [ ] Eins\n- [ ] Zwei @2020-01-01\n")));
        ui.Click(ui.Card("Liste"));
        // The preview's tick box is found by its tool tip. Clicking it rewrites only the first
        // task line in the file.
        ui.Click(ui.All<Border>().First(b => ToolTip.GetTip(b) as string == "Erledigt"));
        Assert.Contains("- [x] Eins\n- [ ] Zwei", ui.Read("Liste.md"));

        ui.Click("Aufgaben");
        Assert.True(ui.Shows("ÜBERFÄLLIG"));
        // After the first tick, only one checkbox is still unchecked, so Single picks the second
        // task.
        ui.Click(ui.All<CheckBox>().Single(c => c.IsChecked == false));
        Assert.Contains("- [x] Eins\n- [x] Zwei", ui.Read("Liste.md"));
    }

    [AvaloniaFact]
    public void Quick_task_with_a_german_date_lands_in_the_inbox_note()
    {
        var ui = new Ui();
        ui.Click("Aufgaben");
        // The quick-entry box is the only empty TextBox on the task page.
        ui.Click(ui.All<TextBox>().Single(t => t.Text is null or ""));
        ui.Type("Zahnarzt morgen um 9");
        ui.Key(PhysicalKey.Enter);

        // Computed from DateTime.Today, so "morgen um 9" is expected as tomorrow's date plus 09:00
        // on any day the test runs.
        var due = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
        // The library starts empty, so the app has to create Aufgaben-Eingang.md to hold the quick
        // task.
        Assert.Contains($"- [ ] Zahnarzt @{due} 09:00\n", ui.Read("Aufgaben-Eingang.md"));
        Assert.True(ui.Shows("MORGEN"));
    }

    [AvaloniaFact]
    public async Task Search_filters_by_words_tags_and_exclusions()
    {
        // The three seeds are built so that each search term decides one of them. a matches all
        // terms. b has the tag but is dropped by -birnen. c has the word but not the tag.
        var ui = new Ui(lib =>
        {
            Ui.Seed(lib, "a.md", Note("Grüne Äpfel", "vom Markt", "tags: [Haushalt]\n"));
            Ui.Seed(lib, "b.md", Note("Birnen", "und Äpfel", "tags: [Haushalt]\n"));
            Ui.Seed(lib, "c.md", Note("Logo", "Äpfel im Logo"));
        });
        ui.Click(ui.All<TextBox>().First(t => t.Watermark?.StartsWith("Suchen") == true));
        // "apfel" has to match "Äpfel", so umlauts fold to their base letter before comparing.
        ui.Type("apfel #haushalt -birnen");
        // The list is read only after a 500 ms wait for it to update.
        await ui.Wait(500);
        // The first TextBlock in each card is taken as the note's title.
        var titles = ui.All<ListBoxItem>().Select(i => i.GetVisualDescendants().OfType<TextBlock>().First().Text).ToList();
        Assert.Equal(new[] { "Grüne Äpfel" }, titles);
        Assert.True(ui.Shows("1 Treffer für „apfel #haushalt -birnen“"));
    }

    [AvaloniaFact]
    public void Note_goes_to_the_trash_comes_back_and_the_trash_is_emptied()
    {
        var ui = new Ui(lib => Ui.Seed(lib, "Alt.md", Note("Alt", "weg damit")));
        ui.Click(ui.Card("Alt"));
        // Pinning through the card's context menu writes pinned: true into the front matter.
        ui.CardMenu("Alt", "Anheften");
        Assert.Contains("pinned: true\n", ui.Read("Alt.md"));
        // Once the note is pinned, the toggle's tool tip reads Lösen. Unpinning removes the pinned
        // key entirely instead of writing false.
        var pin = ui.All<ToggleButton>().Single(b => ToolTip.GetTip(b) as string == "Lösen");
        Assert.True(pin.IsChecked);
        ui.Click(pin);
        Assert.DoesNotContain("pinned", ui.Read("Alt.md"));
        ui.Menu(ui.Button("Weitere Aktionen"), "In den Papierkorb");
        // A trashed note moves into the .papierkorb folder inside the library and keeps its file
        // name.
        Assert.True(File.Exists(Path.Combine(ui.Library, ".papierkorb", "Alt.md")));

        ui.Click("Papierkorb");
        ui.Click(ui.Card("Alt"));
        // Restoring moves the file back to the library root.
        ui.Click("Wiederherstellen");
        Assert.True(File.Exists(Path.Combine(ui.Library, "Alt.md")));

        ui.Click("Alle Notizen");
        ui.CardMenu("Alt", "In den Papierkorb");
        ui.Click("Papierkorb");
        // Emptying the trash asks for confirmation, and Leeren confirms it.
        ui.Click("Papierkorb leeren");
        ui.Click("Leeren");
        // No .md file may be left anywhere, the trash folder included, so the trashed file has
        // been deleted.
        Assert.Empty(Directory.GetFiles(ui.Library, "*.md", SearchOption.AllDirectories));
    }

    [AvaloniaFact]
    public void Notebook_is_created_renamed_and_deleted()
    {
        var ui = new Ui();
        ui.Click("Neues Notizbuch");
        // Creating with an empty name must show a validation message and create no folder.
        ui.Click("Anlegen");
        Assert.True(ui.Shows("Bitte einen Namen eingeben."));
        // The name box is taken to be the last visible TextBox.
        ui.Click(ui.All<TextBox>().Last());
        ui.Type("Kunden");
        ui.Click("Anlegen");
        Assert.True(Directory.Exists(Path.Combine(ui.Library, "Kunden")));

        // The notebook's own button carries the rename and delete menu. Ctrl+A selects the
        // prefilled old name so that typing replaces it.
        ui.Menu(ui.Button("Kunden"), "Umbenennen …");
        ui.Key(PhysicalKey.A, RawInputModifiers.Control);
        ui.Type("Partner");
        ui.Click("Umbenennen");
        Assert.True(Directory.Exists(Path.Combine(ui.Library, "Partner")));
        Assert.False(Directory.Exists(Path.Combine(ui.Library, "Kunden")));

        ui.Menu(ui.Button("Partner"), "Löschen …");
        // The confirmation dialog's Löschen button removes the folder.
        ui.Click("Löschen");
        Assert.False(Directory.Exists(Path.Combine(ui.Library, "Partner")));
    }

    [AvaloniaFact]
    public void Encrypted_note_is_locked_after_a_restart_and_unlocks_only_with_its_password()
    {
        var ui = new Ui(lib => Ui.Seed(lib, "Geheim.md", Note("Geheim", "Die PIN ist 1234\n")));
        ui.Click(ui.Card("Geheim"));
        ui.Menu(ui.Button("Weitere Aktionen"), "Mit Kennwort verschlüsseln …");
        // The dialog's two password boxes are told apart from other text boxes by their bullet
        // mask character. The second box is the repeat.
        var boxes = ui.All<TextBox>().Where(t => t.PasswordChar == '•').ToList();
        ui.Click(boxes[0]); ui.Type("geheim123");
        ui.Click(boxes[1]); ui.Type("geheim123");
        ui.Click("Verschlüsseln");
        var stored = ui.Read("Geheim.md");
        // The stored file must hold neither the PIN nor the body text, only the encrypted body
        // marked with NoteCrypto.Prefix.
        Assert.DoesNotContain("1234", stored);
        Assert.Contains(NoteCrypto.Prefix, stored);

        // Restart: a new view on the same library.
        var again = new Ui(lib => File.Copy(Path.Combine(ui.Library, "Geheim.md"), Path.Combine(lib, "Geheim.md")));
        // The copied file is opened in a fresh view on another library. It must show the lock
        // prompt rather than its text.
        again.Click(again.Card("Geheim"));
        Assert.True(again.Shows("Diese Notiz ist verschlüsselt. Kennwort eingeben, um sie zu lesen."));
        var pw = again.All<TextBox>().Single(t => t.PasswordChar == '•');
        again.Click(pw); again.Type("falsch");
        again.Click("Entsperren");
        // A wrong password leaves the note locked and shows an error.
        Assert.True(again.Shows("Das Kennwort stimmt nicht."));
        again.Click(pw);
        // Ctrl+A selects the wrong password still in the box, so typing replaces it.
        again.Key(PhysicalKey.A, RawInputModifiers.Control);
        again.Type("geheim123");
        again.Click("Entsperren");
        // After unlocking, the editor holds the decrypted body, trailing newline included.
        Assert.Contains(again.All<TextBox>(), t => t.Text == "Die PIN ist 1234\n");

        again.Menu(again.Button("Weitere Aktionen"), "Verschlüsselung entfernen …");
        again.Click("Entfernen");
        // Removing encryption writes the plain body back to disk after the front matter.
        Assert.EndsWith("---\nDie PIN ist 1234\n", again.Read("Geheim.md"));
    }

    [AvaloniaFact]
    public void Earlier_version_is_restored_from_the_history()
    {
        var ui = new Ui(lib => Ui.Seed(lib, "Plan.md", Note("Plan", "Fassung eins\n")));
        ui.Click(ui.Card("Plan"));
        // The editor is the only TextBox holding the seeded body.
        var editor = ui.All<TextBox>().Single(t => t.Text == "Fassung eins\n");
        ui.Click(editor);
        ui.Key(PhysicalKey.A, RawInputModifiers.Control);
        ui.Type("Fassung zwei");
        // The test expects this save to keep the earlier text in the history.
        ui.Key(PhysicalKey.S, RawInputModifiers.Control);
        Assert.EndsWith("Fassung zwei\n", ui.Read("Plan.md"));

        ui.Menu(ui.Button("Weitere Aktionen"), "Versionsverlauf …");
        // Restoring from the dialog writes the earlier text back to the file.
        ui.Click("Diese Fassung wiederherstellen");
        Assert.EndsWith("Fassung eins\n", ui.Read("Plan.md"));
    }

    [AvaloniaFact]
    public void Daily_note_carries_open_tasks_over()
    {
        // An old daily note in Tagebuch has one open task and one done task under its "Heute
        // wichtig" heading.
        var ui = new Ui(lib => Ui.Seed(lib, "Tagebuch/2020-01-01.md",
            Note("2020-01-01", "## Heute wichtig\n\n- [ ] Steuer\n- [x] Erledigt\n")));
        // Ctrl+T opens today's daily note, whose file name is today's date in yyyy-MM-dd.
        ui.Key(PhysicalKey.T, RawInputModifiers.Control);
        var today = ui.Read(Path.Combine("Tagebuch", DateTime.Today.ToString("yyyy-MM-dd") + ".md"));
        // Only the open task is carried over, followed by an empty task line for new entries.
        Assert.Contains("## Heute wichtig\n\n- [ ] Steuer\n- [ ] \n", today);
        Assert.DoesNotContain("Erledigt", today);
    }

    [AvaloniaFact]
    public async Task Due_reminder_shows_its_banner()
    {
        // The reminder is set two seconds ahead in local time with no offset, in the same form the
        // front matter uses.
        var when = DateTime.Now.AddSeconds(2).ToString("yyyy-MM-dd'T'HH:mm:ss");
        var ui = new Ui(lib => Ui.Seed(lib, "Oma.md", Note("Oma", "Oma anrufen\n", $"reminder: {when}\n")));
        // Polls up to 30 times, one second apart, until the banner text appears.
        for (int i = 0; i < 30 && !ui.Shows("Oma anrufen"); i++) await ui.Wait(1000);
        Assert.True(ui.Shows("Oma anrufen"));
        ui.Click("Öffnen");
        // Opening the note from the banner removes the banner's Öffnen button and shows the note's
        // title in an editable box.
        Assert.DoesNotContain(ui.All<Button>(), b => Avalonia.Automation.AutomationProperties.GetName(b) == "Öffnen");
        Assert.Contains(ui.All<TextBox>(), t => t.Text == "Oma");
    }

    [AvaloniaFact]
    public async Task Platform_heads_hand_in_shared_text_files_and_note_ids()
    {
        // This seed has a fixed id so that it can be opened by id further down.
        var ui = new Ui(lib => Ui.Seed(lib, "Ziel.md", "---\nid: 0123456789ab\ntitle: Ziel\n---\nHier\n"));
        // With an empty title, the first line of the shared text becomes the title and file name,
        // and the whole text becomes the body.
        await ui.View.ImportSharedTextAsync("", "Geteilter Gedanke\nmit zweiter Zeile");
        Assert.EndsWith("---\nGeteilter Gedanke\nmit zweiter Zeile\n", ui.Read("Geteilter Gedanke.md"));

        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // A shared file becomes a note named after the file without its extension, with an image
        // link in its body.
        await ui.View.ImportSharedFileAsync("Foto.png", png);
        // The import finishes after a delay, so the test waits before reading the note.
        await ui.Wait(1500);
        var note = ui.Read("Foto.md");
        // The note sits at the library root, so its link is resolved from there. The link must
        // point to a byte-for-byte copy of the shared data.
        var link = Regex.Match(note, @"!\[Foto\]\((.+)\)").Groups[1].Value;
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(ui.Library, link)));

        // The note is found by the id in its front matter, and its title appears in the editor.
        await ui.View.OpenNoteByIdAsync("0123456789ab");
        Assert.Contains(ui.All<TextBox>(), t => t.Text == "Ziel");
    }

    [AvaloniaFact]
    public async Task Pdf_export_page_count_follows_the_text_length()
    {
        // Latin1 maps each byte to one char, so the binary PDF survives as a string. The \b keeps
        // /Pages, the page-tree node, out of the count.
        static int Pages(byte[] pdf) => Regex.Matches(System.Text.Encoding.Latin1.GetString(pdf), @"/Type\s*/Page\b").Count;
        var shortPdf = await PdfExport.ExportAsync("Kurz", "Ein Satz.", _ => null);
        // 150 paragraphs separated by blank lines must flow onto several pages. The image resolver
        // returns null for every source.
        var longPdf = await PdfExport.ExportAsync("Lang", string.Join("\n\n", Enumerable.Range(1, 150).Select(i => $"Absatz {i} mit etwas Text, der eine Zeile füllt.")), _ => null);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(shortPdf, 0, 4));
        Assert.Equal(1, Pages(shortPdf));
        // Only a range of 3 to 20 pages is checked, not an exact count.
        Assert.InRange(Pages(longPdf), 3, 20);
    }

    [AvaloniaFact]
    public async Task Markdown_file_dropped_on_the_window_is_imported()
    {
        var ui = new Ui();
        // The dropped file lives outside the library, in a temp folder of its own.
        var file = Path.Combine(Directory.CreateTempSubdirectory("vn-drop-").FullName, "Rezept.md");
        File.WriteAllText(file, "# Pfannkuchen\n\n- [ ] Mehl\n");
        var item = await ui.Window.StorageProvider.TryGetFileFromPathAsync(new Uri(file));
        var data = new DataTransfer();
        data.Add(DataTransferItem.CreateFile(item!));
        // The three raw drag events are sent in the order a real drag produces them, all at one
        // point inside the window.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.DragOver, RawDragEventType.Drop })
            ui.Window.DragDrop(new Avalonia.Point(600, 400), step, data, DragDropEffects.Copy);
        await ui.Wait();
        // The note is named after the file's first heading. Its body keeps the dropped text
        // unchanged, heading included, once FrontMatterBody strips the front matter the app added.
        Assert.Equal("# Pfannkuchen\n\n- [ ] Mehl\n", FrontMatterBody(ui.Read("Pfannkuchen.md")));
    }

    [AvaloniaFact]
    public async Task Wiki_link_is_completed_from_the_suggestions_and_shows_as_backlink()
    {
        var ui = new Ui(lib => Ui.Seed(lib, "Einkauf.md", Note("Einkauf", "Liste\n")));
        ui.Key(PhysicalKey.N, RawInputModifiers.Control);
        ui.Type("Plan");
        ui.Key(PhysicalKey.Enter);
        // Types one character at a time and waits 20 ms after each, so the suggestion list follows
        // the text as it grows.
        foreach (var c in "Siehe [[Ei") { ui.Type(c.ToString()); await ui.Wait(20); }
        Assert.Contains(ui.View.GetLogicalDescendants().OfType<ListBox>(), l => l.GetVisualDescendants().OfType<ListBoxItem>().Select(i => i.Content).SequenceEqual(new[] { "Einkauf" }));
        ui.Key(PhysicalKey.Enter);
        ui.Key(PhysicalKey.S, RawInputModifiers.Control);
        Assert.EndsWith("---\nSiehe [[Einkauf]]\n", ui.Read("Plan.md"));

        ui.Click(ui.Card("Einkauf"));
        // Einkauf's page then counts one note that links to it.
        Assert.True(ui.Shows("VERWEISE HIERHER · 1"));
    }

    [AvaloniaFact]
    public void Toolbar_buttons_format_the_selected_text()
    {
        // The window is widened to 1800 so that the toolbar buttons used below count as visible to
        // Ui.All.
        var ui = new Ui(lib => Ui.Seed(lib, "Format.md", Note("Format", "x")), width: 1800);
        ui.Click(ui.Card("Format"));
        var editor = ui.All<TextBox>().Single(t => t.AcceptsReturn);
        // Each call replaces the whole editor text, selects all of it and applies one tool, so
        // every assertion starts from the same selected text.
        string Apply(string tool, string text = "zwei Worte")
        {
            ui.Click(editor);
            ui.Key(PhysicalKey.A, RawInputModifiers.Control);
            ui.Type(text);
            ui.Key(PhysicalKey.A, RawInputModifiers.Control);
            ui.Click(tool);
            return editor.Text!;
        }
        Assert.Equal("**zwei Worte**", Apply("Fett (Strg+B)"));
        Assert.Equal("*zwei Worte*", Apply("Kursiv (Strg+I)"));
        Assert.Equal("~~zwei Worte~~", Apply("Durchgestrichen"));
        Assert.Equal("==zwei Worte==", Apply("Markieren (Strg+Umschalt+H)"));
        Assert.Equal("`zwei Worte`", Apply("Code"));
        Assert.Equal("- zwei Worte", Apply("Aufzählung"));
        Assert.Equal("1. zwei Worte", Apply("Nummerierung"));
        Assert.Equal("- [ ] zwei Worte", Apply("Checkliste (Strg+Umschalt+C)"));
        Assert.Equal("> zwei Worte", Apply("Zitat"));
        // Indenting adds two spaces in front of the list marker, and outdenting removes them
        // again.
        Assert.Equal("  - Wort", Apply("Einrücken (Tab)", "- Wort"));
        Assert.Equal("- Wort", Apply("Ausrücken (Umschalt+Tab)", "  - Wort"));
        // Block tools replace the selection with a template: a two-column table with one empty
        // row, an empty fenced block, or a rule, each ending in a newline.
        Assert.Equal("| Spalte 1 | Spalte 2 |\n| --- | --- |\n|  |  |\n", Apply("Tabelle"));
        Assert.Equal("```\n\n```\n", Apply("Code-Block"));
        Assert.Equal("---\n", Apply("Trennlinie"));
        ui.Click(editor);
        ui.Key(PhysicalKey.A, RawInputModifiers.Control);
        // With the editor empty, the list tool inserts just the marker and a space.
        ui.Key(PhysicalKey.Delete);
        ui.Click("Aufzählung");
        Assert.Equal("- ", editor.Text);
        Apply("Zitat", "Titel");
        ui.Menu(ui.Button("Überschrift"), "Überschrift 2");
        // Heading 2 replaces the quote marker rather than being added to it.
        Assert.Equal("## Titel", editor.Text);
        ui.Menu(ui.Button("Überschrift"), "Überschrift 2");
        // Choosing the same heading again leaves the line as it is instead of toggling the heading
        // off.
        Assert.Equal("## Titel", editor.Text);
        ui.Menu(ui.Button("Überschrift"), "Normaler Text");
        // Normal text removes the heading marks.
        Assert.Equal("Titel", editor.Text);

        ui.Key(PhysicalKey.A, RawInputModifiers.Control);
        ui.Type("Vorne Seite");
        // Ctrl+Shift+Left selects the last word, which becomes the link's text.
        ui.Key(PhysicalKey.ArrowLeft, RawInputModifiers.Control | RawInputModifiers.Shift);
        ui.Click("Link (Strg+K)");
        ui.Click(ui.All<TextBox>().Single(t => t.Text == "https://"));
        ui.Type("example.org");
        ui.Click("Einfügen");
        Assert.Equal("Vorne [Seite](https://example.org)", editor.Text);
    }

    [AvaloniaFact]
    public async Task Theme_change_recolours_the_preview_but_no_quote_it_dropped()
    {
        var ui = new Ui(lib => Ui.Seed(lib, "Zitat.md", Note("Zitat", "> alt\n")));
        ui.Click(ui.Card("Zitat"));
        // The preview is the MarkdownView showing the seeded quote. The quote's content is a
        // second MarkdownView nested inside it.
        var preview = ui.View.GetLogicalDescendants().OfType<MarkdownView>().First(v => v.Source == "> alt\n");
        var dropped = preview.GetLogicalDescendants().OfType<MarkdownView>().Single();
        // The nested view's first child is kept so the test can later see whether it was rebuilt
        // after the quote is gone.
        var droppedText = dropped.Children[0];
        ui.Click(ui.All<TextBox>().Single(t => t.AcceptsReturn));
        ui.Key(PhysicalKey.A, RawInputModifiers.Control);
        ui.Type("neu");
        await ui.Wait(500);
        // Once the text is replaced, the quote is gone and the preview's Source is the new text.
        Assert.Equal("neu", preview.Source);
        var shown = preview.Children[0];
        var theme = Palette.Current;
        // The palette is app-wide and the tests share one app, so the finally block puts the
        // earlier palette back.
        try
        {
            Palette.Apply(Avalonia.Application.Current!, Palette.Dark);
            // Applying the dark palette must rebuild the live preview's children but leave the
            // dropped nested view as it was.
            Assert.NotSame(shown, preview.Children[0]);
            Assert.Same(droppedText, dropped.Children[0]);
        }
        finally { Palette.Apply(Avalonia.Application.Current!, theme); }
    }

    [AvaloniaFact]
    public async Task Note_edited_outside_the_program_is_shown_again()
    {
        var ui = new Ui(lib => Ui.Seed(lib, "Extern.md", "---\nid: 00000000e1e1\ntitle: Extern\n---\nalt\n"));
        ui.Click(ui.Card("Extern"));
        // The file is rewritten on disk directly, past the app, while the note is open.
        File.WriteAllText(Path.Combine(ui.Library, "Extern.md"), "---\nid: 00000000e1e1\ntitle: Extern\n---\nneu von außen\n");
        // Polls up to 20 times, 200 ms apart, for the editor to show the new body.
        for (int i = 0; i < 20 && !ui.All<TextBox>().Any(t => t.Text == "neu von außen\n"); i++) await ui.Wait(200);
        Assert.Contains(ui.All<TextBox>(), t => t.Text == "neu von außen\n");
        // The file must still hold the outside text afterwards, so the app has not written its
        // older copy back over it.
        Assert.EndsWith("neu von außen\n", ui.Read("Extern.md"));
    }

    [AvaloniaFact]
    public void Note_is_tagged_and_the_list_filtered_by_its_tag()
    {
        var ui = new Ui(lib =>
        {
            Ui.Seed(lib, "a.md", Note("Brot", "backen"));
            Ui.Seed(lib, "b.md", Note("Bericht", "schreiben"));
        });
        ui.Click(ui.Card("Brot"));
        ui.Click("Schlagwort");
        // Comma-separated input becomes two tags, written as an inline list.
        ui.Type("Haushalt, Küche");
        ui.Click("Übernehmen");
        Assert.Contains("tags: [Haushalt, Küche]\n", ui.Read("Brot.md"));

        // The sidebar button's label is the tag and its note count, separated by two spaces.
        ui.Click("#Küche  1");
        Assert.True(ui.Shows("#Küche"));
        // Only Brot carries the tag, so filtering leaves a single card.
        Assert.Equal(new[] { "Brot" }, ui.All<ListBoxItem>().Select(i => i.GetVisualDescendants().OfType<TextBlock>().First().Text));
    }

    /// <summary>
    /// Parses a saved file and returns only the body that follows the front matter.
    /// </summary>
    private static string FrontMatterBody(string text) => ViseNotes.Core.Model.FrontMatter.Parse(text).Body;
}
