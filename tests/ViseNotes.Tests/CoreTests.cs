/*
 * Tests the core library without any UI, calling its static helpers and NoteStore directly and
 * asserting exact strings, dates and values. Store and history tests work on real files in _dir, a
 * fresh temp folder per test. A second NoteStore on the same folder shows what a later run would
 * read back.
 */
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using ViseNotes.Core.Branding;
using ViseNotes.Core.Crypto;
using ViseNotes.Core.Export;
using ViseNotes.Core.Markdown;
using ViseNotes.Core.Model;
using ViseNotes.Core.Search;
using ViseNotes.Core.Tasks;
using ViseNotes.Core.Updates;

namespace ViseNotes.Tests;

/// <summary>
/// xUnit creates one instance per test and disposes it afterwards, so every test gets its own
/// folder and never sees another test's files.
/// </summary>
public sealed class CoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("vn-core-").FullName;

    /// <summary>
    /// Deletes the folder recursively, including trash and history subfolders.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    // ---- Markdown ----

    [Fact]
    public void Markdown_parses_blocks_inline_styles_and_plain_text()
    {
        // One line per block kind, in this order. Only "# Titel" is followed by a blank line,
        // which parses as a Blank block and is filtered out.
        var blocks = Md.Parse("# Titel\n\n- Punkt\n1. Erster\n- [x] Erledigt\n> Zitat\n```cs\nvar x;\n```\n---\n| a | b |\n|---|---|\n| 1 | 2 |\n");
        var kinds = blocks.Where(b => b.Kind != BlockKind.Blank).Select(b => b.Kind).ToList();
        Assert.Equal(new[] { BlockKind.Heading, BlockKind.Bullet, BlockKind.Numbered, BlockKind.Task, BlockKind.Quote, BlockKind.Code, BlockKind.Rule, BlockKind.Table }, kinds);
        // "[x]" marks the task as done.
        Assert.True(blocks.Single(b => b.Kind == BlockKind.Task).Done);
        // The word after the opening fence becomes the code block's Info.
        Assert.Equal("cs", blocks.Single(b => b.Kind == BlockKind.Code).Info);
        // The table has two rows, header and body. The |---|---| separator is not counted.
        Assert.Equal(2, blocks.Single(b => b.Kind == BlockKind.Table).Rows.Count);
        // A colon and a # inside the heading text are kept, but closing #s at the end are
        // stripped.
        Assert.Equal("Lernen: C#", Md.Parse("## Lernen: C#")[0].Text);
        Assert.Equal("Titel", Md.Parse("## Titel ##")[0].Text);

        var spans = Md.Inline("**fett** und *kursiv* [[Andere Notiz]] #idee");
        Assert.Contains(spans, s => s.Text == "fett" && s.Style.HasFlag(InlineStyle.Bold));
        Assert.Contains(spans, s => s.Text == "kursiv" && s.Style.HasFlag(InlineStyle.Italic));
        // A [[...]] link keeps the note name as its Target.
        Assert.Contains(spans, s => s.Style.HasFlag(InlineStyle.WikiLink) && s.Target == "Andere Notiz");
        Assert.Contains(spans, s => s.Style.HasFlag(InlineStyle.Tag));

        var plain = Md.PlainText("# Titel\n\nEin **fetter** Satz.");
        Assert.DoesNotContain("*", plain);
        Assert.DoesNotContain("#", plain);
        Assert.Contains("fetter", plain);
        // With a limit of 120, a 500-character line comes back at most one character over the
        // limit.
        Assert.True(Md.PlainText(new string('a', 500), 120).Length <= 121);
    }

    // ---- Front matter ----

    [Fact]
    public void FrontMatter_round_trips_and_keeps_unknown_keys()
    {
        // Covers a quoted value containing a colon, an inline tag list with a quoted entry, and an
        // unknown key, quelle, that must survive.
        var text = "---\nid: abc123\ntitle: \"Einkauf: Wochenende\"\ncreated: 2026-01-02T10:00:00\nupdated: 2026-01-03T11:30:00\ntags: [Haushalt, \"Projekt/Alpha\"]\npinned: true\ncolor: cyan\nreminder: 2026-01-05T09:00:00\nquelle: Telefon\n---\nMilch\n";
        var n = FrontMatter.Parse(text);
        Assert.Equal("abc123", n.Id);
        Assert.Equal("Einkauf: Wochenende", n.Title);
        Assert.Equal(new[] { "Haushalt", "Projekt/Alpha" }, n.Tags);
        Assert.True(n.Pinned);
        Assert.Equal(new DateTime(2026, 1, 5, 9, 0, 0), n.Reminder);
        // Unknown keys keep their raw value text in Extra.
        Assert.Contains(n.Extra, e => e.Key == "quelle" && e.Value == "Telefon");
        Assert.Equal("Milch\n", n.Body);

        // Serializing and parsing again must give back the same fields, the unknown keys included.
        var again = FrontMatter.Parse(FrontMatter.Serialize(n));
        Assert.Equal(n.Title, again.Title);
        Assert.Equal(n.Tags, again.Tags);
        Assert.Equal(n.Updated, again.Updated);
        Assert.Equal(n.Body, again.Body);
        Assert.Equal(n.Extra, again.Extra);

        // Tags written as a YAML block list become a list. The unknown aliases key is kept in its
        // inline form [Einkauf].
        var listed = FrontMatter.Parse("---\ntags:\n  - Haushalt\n  - Küche\naliases:\n  - Einkauf\n---\nText\n");
        Assert.Equal(new[] { "Haushalt", "Küche" }, listed.Tags);
        Assert.Contains(listed.Extra, e => e.Key == "aliases" && e.Value == "[Einkauf]");
        // An empty front-matter block still splits off the body.
        Assert.Equal("Text\n", FrontMatter.Parse("---\n---\nText\n").Body);
    }

    [Fact]
    public void FrontMatter_without_block_keeps_the_text_as_body_and_gets_an_id()
    {
        // The leading byte order mark is dropped and CRLF becomes LF. Without a block, the note
        // gets a fresh 12-character id and an empty title.
        var n = FrontMatter.Parse("\uFEFF# Nur Text\r\nZeile");
        Assert.Equal("# Nur Text\nZeile", n.Body);
        Assert.Equal(12, n.Id.Length);
        Assert.Equal("", n.Title);
    }

    // ---- Note store ----

    [Fact]
    public void Store_creates_renames_by_title_moves_trashes_restores_and_deletes()
    {
        var store = new NoteStore(_dir);
        // The file name is the title plus .md at the library root, because the notebook argument
        // is empty.
        var n = store.Create("", "Erste Notiz", "Text");
        Assert.True(File.Exists(Path.Combine(_dir, "Erste Notiz.md")));

        // Saving after a title change renames the file.
        n.Title = "Umbenannt";
        store.Save(n);
        Assert.False(File.Exists(Path.Combine(_dir, "Erste Notiz.md")));
        Assert.True(File.Exists(Path.Combine(_dir, "Umbenannt.md")));

        var other = store.Create("", "Umbenannt", "gleicher Titel");
        // A clash with an existing file name gets the suffix " (2)".
        Assert.EndsWith("Umbenannt (2).md", other.FilePath);

        store.CreateNotebook("Arbeit");
        store.Move(n, "Arbeit");
        Assert.True(File.Exists(Path.Combine(_dir, "Arbeit", "Umbenannt.md")));

        // A trashed note leaves Notes and shows up in Trash.
        store.MoveToTrash(n);
        Assert.True(store.IsInTrash(n));
        Assert.DoesNotContain(n, store.Notes);
        Assert.Contains(n, store.Trash);

        store.Restore(n);
        Assert.False(store.IsInTrash(n));
        // Restore puts the note back into the notebook it came from, at the same path.
        Assert.Equal("Arbeit", n.Notebook);
        Assert.True(File.Exists(Path.Combine(_dir, "Arbeit", "Umbenannt.md")));

        store.DeleteForever(other);
        Assert.False(File.Exists(other.FilePath));
        // DeleteForever removes both the file and the note from Find.
        Assert.Null(store.Find(other.Id));

        var fresh = new NoteStore(_dir);
        // The second store on the same folder finds the note in Arbeit after Refresh.
        fresh.Refresh();
        Assert.Equal("Arbeit", fresh.Find(n.Id)!.Notebook);
    }

    [Fact]
    public void Store_purges_only_old_trash_and_empties_the_rest()
    {
        var store = new NoteStore(_dir);
        var old = store.Create("", "Alt");
        var recent = store.Create("", "Neu");
        store.MoveToTrash(old);
        store.MoveToTrash(recent);
        // Setting the trashed file's write time 40 days back makes it older than the 30-day limit.
        // PurgeTrash returns the number of notes it removed, here 1.
        File.SetLastWriteTime(old.FilePath!, DateTime.Now.AddDays(-40));

        Assert.Equal(1, store.PurgeTrash(30));
        Assert.Equal(new[] { recent }, store.Trash);
        // EmptyTrash removes what is left, whatever its age.
        store.EmptyTrash();
        Assert.Empty(store.Trash);
    }

    [Fact]
    public void Store_notebooks_create_rename_delete()
    {
        var store = new NoteStore(_dir);
        // CreateNotebook returns the notebook's path. Given a parent, it nests, so Kunden under
        // Projekte gives Projekte/Kunden.
        Assert.Equal("Projekte/Kunden", store.CreateNotebook("Kunden", store.CreateNotebook("Projekte")));
        var n = store.Create("Projekte/Kunden", "Angebot");
        // A name that already exists throws InvalidOperationException, and a blank name throws
        // ArgumentException.
        Assert.Throws<InvalidOperationException>(() => store.CreateNotebook("Projekte"));
        Assert.Throws<ArgumentException>(() => store.CreateNotebook("  "));

        // Renaming the parent carries the nested notebook and its note along.
        Assert.Equal("Aufträge", store.RenameNotebook("Projekte", "Aufträge"));
        Assert.Equal(new[] { "Aufträge", "Aufträge/Kunden" }, store.Notebooks());
        // Find returns the note with its notebook path already updated.
        var moved = store.Find(n.Id)!;
        Assert.Equal("Aufträge/Kunden", moved.Notebook);

        // Deleting a notebook sends its notes to the trash and lists no notebooks afterwards.
        store.DeleteNotebook("Aufträge");
        Assert.Empty(store.Notebooks());
        Assert.True(store.IsInTrash(moved));
        store.Restore(moved);
        // Restoring recreates the nested path the note had before.
        Assert.Equal("Aufträge/Kunden", moved.Notebook);
    }

    [Fact]
    public void Store_attachments_resolve_and_stay_inside_the_library()
    {
        var store = new NoteStore(_dir);
        store.CreateNotebook("Reise");
        var n = store.Create("Reise", "Fotos");
        var link = store.AddAttachment(n, "Strand Bild.png", new MemoryStream(new byte[] { 1, 2, 3 }));
        // The space in the file name is percent-encoded in the returned link.
        Assert.Contains("%20", link);
        var file = store.ResolveLocal(n, link);
        Assert.NotNull(file);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file!));

        // Moving the note keeps the link working from the new folder.
        n.Body = $"![Bild]({link})";
        store.Save(n);
        store.Move(n, "");
        // Moving the note to the root rewrites the link in its body. The path is cut out from
        // between the parentheses and must still resolve from the new folder.
        var rebased = n.Body[(n.Body.IndexOf('(') + 1)..^1];
        Assert.NotNull(store.ResolveLocal(n, rebased));

        Assert.Null(store.ResolveLocal(n, "https://example.org/a.png"));
        // A URL and a path that climbs out of the library both resolve to null.
        Assert.Null(store.ResolveLocal(n, "../../../etc/passwd"));
    }

    [Fact]
    public void Store_tags_count_front_matter_and_inline_tags_but_not_encrypted_text()
    {
        var store = new NoteStore(_dir);
        // The body tag #Idee and the front-matter tag idea count once for note A. Tags compare
        // case-insensitively, so A and B together give a count of 2.
        var a = store.Create("", "A", "Text #Idee und #projekt/alpha");
        a.Tags.Add("idee");
        store.Save(a);
        store.Create("", "B", "#Idee");
        var secret = store.Create("", "C", "#Geheim");
        // Marking a note encrypted keeps its inline tags out of AllTags.
        secret.Encrypted = true;
        store.Save(secret);

        var tags = store.AllTags();
        Assert.Contains(tags, t => t.tag.Equals("idee", StringComparison.OrdinalIgnoreCase) && t.count == 2);
        Assert.DoesNotContain(tags, t => t.tag == "Geheim");
        Assert.Contains("projekt/alpha", NoteStore.TagsOf(a));
        // Reserved device names such as CON get a leading _. Both / and : become -, and ? is
        // dropped.
        Assert.Equal("_CON", NoteStore.SafeName("CON"));
        Assert.Equal("a-b- c", NoteStore.SafeName("a/b: c?"));
    }

    [Fact]
    public void History_keeps_a_version_per_interval_and_loads_it()
    {
        var store = new NoteStore(_dir);
        var n = store.Create("", "Verlauf", "Fassung 1");
        n.Body = "Fassung 2";
        store.Save(n);
        // The save after Create stores the previous text as the one history version.
        var versions = store.History.List(n.Id);
        Assert.Single(versions);
        Assert.Equal("Fassung 1", NoteHistory.Load(versions[0]).Body.TrimEnd());

        // Within the interval no second version is made.
        n.Body = "Fassung 3";
        // A save right after the first one falls within the interval, so the count stays at one.
        store.Save(n);
        Assert.Single(store.History.List(n.Id));

        // Delete removes every version kept for the note id.
        store.History.Delete(n.Id);
        Assert.Empty(store.History.List(n.Id));

        // With KeepHistory off, saving stores no version at all.
        store.KeepHistory = false;
        n.Body = "Fassung 4";
        store.Save(n);
        Assert.Empty(store.History.List(n.Id));
    }

    // ---- Search ----

    [Fact]
    public void Search_combines_words_tags_exclusions_and_phrases()
    {
        // The first note matches the search word in its title, the other two only in their bodies.
        var notes = new[]
        {
            new Note { Title = "Grüne Äpfel", Body = "Einkauf beim Bauern #markt", Tags = { "Haushalt" } },
            new Note { Title = "Birnen", Body = "Äpfel und Birnen vom Markt", Tags = { "Haushalt" } },
            new Note { Title = "Projekt", Body = "Äpfel im Logo", Tags = { "Arbeit/Design" } },
        };
        // Umlauts fold to the base letter; a title hit ranks first.
        var all = NoteSearch.Run(notes, "APFEL").Select(h => h.Note.Title).ToList();
        Assert.Equal("Grüne Äpfel", all[0]);
        Assert.Equal(3, all.Count);
        // A #tag term keeps only notes carrying that tag, compared case-insensitively.
        Assert.Equal(new[] { "Grüne Äpfel", "Birnen" }, NoteSearch.Run(notes, "äpfel #haushalt").Select(h => h.Note.Title));
        // A -word term drops every note that contains the word.
        Assert.Equal(new[] { "Grüne Äpfel" }, NoteSearch.Run(notes, "äpfel -birnen #haushalt").Select(h => h.Note.Title));
        // #arbeit matches the nested tag Arbeit/Design by its first segment.
        Assert.Equal(new[] { "Projekt" }, NoteSearch.Run(notes, "#arbeit").Select(h => h.Note.Title));
        // A quoted phrase must occur as a whole, in that order.
        Assert.Equal(new[] { "Birnen" }, NoteSearch.Run(notes, "\"und birnen\"").Select(h => h.Note.Title));
        // The snippet is cut from the body text around the match.
        Assert.Contains("Äpfel", NoteSearch.Run(notes, "logo").Single().Snippet);
        Assert.Empty(NoteSearch.Run(notes, "kirschen"));
    }

    // ---- Natural dates ----

    [Fact]
    public void QuickDate_reads_german_words_dates_and_times()
    {
        // The base time is 18:00, which the time-of-day cases below depend on.
        var now = new DateTime(2026, 12, 9, 18, 0, 0); // Mittwoch
        // "morgen um 9" is the next day at 9:00, flagged as having a time. The date words are
        // removed from the text.
        Assert.Equal(("Zahnarzt", (DateTime?)new DateTime(2026, 12, 10, 9, 0, 0), true), QuickDate.Parse("Zahnarzt morgen um 9", now));
        // A weekday name means the next such day, here Monday five days on, with no time.
        Assert.Equal(("Abgabe", (DateTime?)new DateTime(2026, 12, 14), false), QuickDate.Parse("Abgabe montag", now));
        // The same weekday as today means one week ahead, not today.
        Assert.Equal(new DateTime(2026, 12, 16), QuickDate.Parse("Bericht mittwoch", now).Due);
        // A day.month date already past this year rolls over into next year.
        Assert.Equal(new DateTime(2027, 1, 5), QuickDate.Parse("Termin 5.1.", now).Due);
        // "in 2 wochen" adds 14 days.
        Assert.Equal(new DateTime(2026, 12, 23), QuickDate.Parse("Urlaub in 2 wochen", now).Due);
        // A bare time already past today, 9:30 against 18:00, falls on the next day.
        Assert.Equal(new DateTime(2026, 12, 10, 9, 30, 0), QuickDate.Parse("Anruf 9:30", now).Due);
        // A leading number on its own is not read as a date.
        Assert.Equal(("3 Äpfel kaufen", (DateTime?)null, false), QuickDate.Parse("3 Äpfel kaufen", now));
        Assert.Equal(("3 Äpfel kaufen", (DateTime?)new DateTime(2026, 12, 10, 9, 0, 0), true), QuickDate.Parse("3 Äpfel kaufen um 9", now));
        // A word that merely starts with morgen is not a date word.
        Assert.Equal(("Morgenrunde", (DateTime?)null, false), QuickDate.Parse("Morgenrunde", now));
        // An impossible day such as the 31st of February gives no due date.
        Assert.Null(QuickDate.Parse("Feier 31.2.", now).Due);
        // ToTaskText appends the due date as @yyyy-MM-dd HH:mm. Text without a date is only
        // trimmed.
        Assert.Equal("Zahnarzt @2026-12-10 09:00", QuickDate.ToTaskText("Zahnarzt morgen um 9", now));
        Assert.Equal("Milch", QuickDate.ToTaskText("  Milch ", now));
    }

    // ---- Tasks ----

    [Fact]
    public void Tasks_scan_toggle_set_due_append_and_sort_done_last()
    {
        // Five task lines, including a nested done subtask, a * bullet and an impossible date. The
        // first line is no task and is skipped.
        var body = "Einleitung\n- [ ] Offen @2026-12-01 14:30 !!\n  - [x] Unterpunkt\n* [ ] Mittel !\n- [x] Fertig\n- [ ] Falsch @2026-13-40";
        var tasks = TaskScanner.Scan(new Note { Body = body });
        Assert.Equal(5, tasks.Count);
        // "@date time" sets both Due and HasTime. !! means high priority and ! medium.
        Assert.Equal(new DateTime(2026, 12, 1, 14, 30, 0), tasks[0].Due);
        Assert.True(tasks[0].HasTime);
        Assert.Equal(TaskPriority.High, tasks[0].Priority);
        Assert.Equal(TaskPriority.Medium, tasks[2].Priority);
        // Two leading spaces give level 1.
        Assert.Equal(1, tasks[1].Level);
        Assert.True(tasks[1].Done);
        // An impossible month or day leaves Due null rather than throwing.
        Assert.Null(tasks[4].Due);
        // CleanText strips the due mark and the priority marks.
        Assert.Equal("Offen", TaskScanner.CleanText(tasks[0].Text));

        var toggled = TaskScanner.Toggle(body, 1);
        Assert.StartsWith("- [x] Offen", toggled.Split('\n')[1]);
        // Passing true sets the task done instead of flipping it, so an already done task stays
        // done.
        Assert.Equal(toggled, TaskScanner.Toggle(toggled, 1, true));
        Assert.Equal(body, TaskScanner.Toggle(body, 0));
        // CRLF line endings survive the toggle.
        Assert.Equal("a\r\n- [x] b", TaskScanner.Toggle("a\r\n- [ ] b", 1));

        // SetDue replaces the date and time and puts the new mark after the priority. Passing null
        // removes the mark.
        var due = TaskScanner.SetDue(body, 1, new DateTime(2027, 1, 2), false);
        Assert.Matches(@"^- \[ \] Offen\s+!! @2027-01-02$", due.Split('\n')[1]);
        Assert.Matches(@"^- \[ \] Offen\s+!!$", TaskScanner.SetDue(body, 1, null).Split('\n')[1]);

        // Append inserts the new task right after the last task line, and trailing blank lines at
        // the end shrink to one newline.
        Assert.Equal("Text\n- [ ] a\n- [ ] neu\n\nSchluss\n", TaskScanner.Append("Text\n- [ ] a\n\nSchluss\n\n", "neu"));
        // Without any task line, it adds a blank line and the trimmed task at the end.
        Assert.Equal("Nur Text\n\n- [ ] neu\n", TaskScanner.Append("Nur Text", " neu "));

        // Done tasks move after open ones together with their indented lines. A blank line ends
        // the group, so c stays where it is.
        Assert.Equal("- [ ] b\n  Notiz zu b\n- [x] a\n  - [ ] Kind von a\n\n- [x] c",
            TaskScanner.SortDoneLast("- [x] a\n  - [ ] Kind von a\n- [ ] b\n  Notiz zu b\n\n- [x] c"));
    }

    // ---- Encryption ----

    [Fact]
    public void Crypto_round_trips_and_refuses_a_wrong_password()
    {
        var body = NoteCrypto.Encrypt("Geheimnis ✓", "richtig1");
        Assert.True(NoteCrypto.IsEncrypted(body));
        Assert.DoesNotContain("Geheimnis", body);
        // Encrypting the same text with the same password twice gives different output.
        Assert.NotEqual(body, NoteCrypto.Encrypt("Geheimnis ✓", "richtig1"));
        Assert.Equal("Geheimnis ✓", NoteCrypto.Decrypt(body, "richtig1"));

        // A wrong password raises CryptographicException with a German message.
        var wrong = Assert.Throws<CryptographicException>(() => NoteCrypto.Decrypt(body, "falsch"));
        Assert.Equal("Das Kennwort ist falsch.", wrong.Message);
        // Text without the prefix raises FormatException, while the prefix followed by bad data
        // raises CryptographicException.
        Assert.Throws<FormatException>(() => NoteCrypto.Decrypt("Klartext", "x"));
        Assert.Throws<CryptographicException>(() => NoteCrypto.Decrypt(NoteCrypto.Prefix + "\n!!!", "x"));
        // An empty password is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => NoteCrypto.Encrypt("x", ""));
    }

    // ---- Templates ----

    [Fact]
    public void Templates_fill_placeholders()
    {
        // This is a Friday at 08:05. {datum_plus_7} is a week later, and {kw} gives the ISO week
        // with its week-based year, here week 53 of the previous year. Unknown placeholders stay
        // as they are.
        var friday = new DateTime(2027, 1, 1, 8, 5, 0);
        Assert.Equal("2027-01-01 2027-01-08 08:05 Freitag KW 53 / 2026 {unbekannt}",
            Templates.Fill("{datum} {datum_plus_7} {zeit} {wochentag} {kw} {unbekannt}", friday));
        // The tagebuch template provides the heading that the daily note's carry-over looks for.
        Assert.Contains(Templates.All, t => t.Key == "tagebuch" && t.Body.Contains("## Heute wichtig"));
    }

    // ---- Export ----

    [Fact]
    public void Html_export_escapes_and_embeds_images()
    {
        // The callback returns image bytes by source. A source with bytes is inlined as a data
        // URI, and one that gives null keeps its src.
        var html = HtmlExport.Render("A <b>", "Text & mehr\n\n- [x] erledigt\n\n![Bild](bild.png)\n\n![Fern](fern.png)",
            src => src == "bild.png" ? new byte[] { 0x89, 0x50, 0x4E, 0x47 } : null);
        // Title and body text are HTML-escaped.
        Assert.Contains("<title>A &lt;b&gt;</title>", html);
        Assert.Contains("Text &amp; mehr", html);
        Assert.Contains("data:image/png;base64,iVBORw==", html);
        Assert.Contains("src=\"fern.png\"", html);
        // A task item gets a task class in the output.
        Assert.Contains("class=\"task", html);
    }

    [Fact]
    public void Docx_export_opens_again_with_the_sdk()
    {
        using var ms = new MemoryStream();
        // The input includes bold spans around a due mark and around inline code, and a table with
        // a bold header cell.
        DocxExport.Write(ms, "Bericht", "## Abschnitt\n\nEin **fetter** Satz.\n\n**Frist @2026-05-01** mit **`Code`**\n\n- Punkt eins\n\n| **a** | b |\n|---|---|\n| 1 | 2 |\n");
        ms.Position = 0;
        // The stream is reopened read-only with the Open XML SDK, whose validator must report no
        // errors.
        using var doc = WordprocessingDocument.Open(ms, false);
        var text = doc.MainDocumentPart!.Document!.Body!.InnerText;
        Assert.Contains("Bericht", text);
        Assert.Contains("Abschnitt", text);
        // The bold markers are gone from the Word text.
        Assert.Contains("Ein fetter Satz.", text);
        Assert.Contains("Punkt eins", text);
        Assert.Single(doc.MainDocumentPart.Document.Body.Elements<DocumentFormat.OpenXml.Wordprocessing.Table>());
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc));
    }

    // ---- Company colours ----

    [Fact]
    public void CompanyTheme_parses_packs_and_feeds_and_maps_colours()
    {
        // Colour values that are not hex strings are dropped. #RRGGBB becomes 0xFFRRGGBB, fully
        // opaque.
        var pack = CompanyTheme.Parse("{\"schema\":1,\"version\":3,\"company\":{\"id\":\"acme\",\"name\":\"Acme\"},\"colors\":{\"Accent\":\"#7C4DFF\",\"Bad\":\"nope\",\"Num\":5}}");
        Assert.Equal("Acme", pack.CompanyName);
        Assert.Equal(3, pack.Version);
        Assert.Equal(new Dictionary<string, uint> { ["Accent"] = 0xFF7C4DFF }, pack.Colors);
        // An unknown schema number is rejected with FormatException.
        Assert.Throws<FormatException>(() => CompanyTheme.Parse("{\"schema\":2}"));

        var sha = new string('a', 64);
        // A feed needs an https pack URL, a 64-character hash and a positive size. An http URL or
        // a size of 0 gives null.
        Assert.NotNull(CompanyTheme.ParseFeed($"{{\"pack\":\"https://x.example/p.zip\",\"sha256\":\"{sha}\",\"size\":10}}"));
        Assert.Null(CompanyTheme.ParseFeed($"{{\"pack\":\"http://x.example/p.zip\",\"sha256\":\"{sha}\",\"size\":10}}"));
        Assert.Null(CompanyTheme.ParseFeed($"{{\"pack\":\"https://x.example/p.zip\",\"sha256\":\"{sha}\",\"size\":0}}"));

        // Default and pack colours are paired by key, without alpha. Other shares Accent's default
        // colour and adds no second pair.
        var map = CompanyTheme.BuildMap(new Dictionary<string, uint> { ["Accent"] = 0xFF00B8CC, ["Other"] = 0xFF00B8CC },
            new Dictionary<string, uint> { ["Accent"] = 0xFF7C4DFF, ["Other"] = 0xFF000000 });
        Assert.Equal(new[] { (0x0000B8CCu, 0x007C4DFFu) }, map);
        // MapColor keeps the input's alpha, 0x80, and swaps in the mapped RGB.
        Assert.Equal(0x807C4DFFu, CompanyTheme.MapColor(0x8000B8CC, map));
        // A colour near the source is off by +5, +2 and -2 per channel. It maps to the target
        // shifted by the same amounts: 7C+5=81, 4D+2=4F, FF-2=FD.
        Assert.Equal(0xFF814FFDu, CompanyTheme.MapColor(0xFF05BACA, map));
        // A colour far from every source is returned unchanged.
        Assert.Equal(0xFF102030u, CompanyTheme.MapColor(0xFF102030, map));
    }

    // ---- Update catalogue ----

    private static string Catalogue(string version, string commit = "", string url = "https://dl.example/ViseNotes.exe", string? sha = null) =>
        $"{{\"programs\":[{{\"name\":\"ViseNotes\",\"version\":\"{version}\",\"commit\":\"{commit}\",\"version_label\":\"{version} Beta\"," +
        $"\"files\":{{\"exe\":{{\"url\":\"{url}\",\"sha256\":\"{sha ?? new string('B', 64)}\",\"size\":1234}}}}}}]}}";

    [Fact]
    public void UpdateCheck_offers_only_a_newer_well_formed_entry()
    {
        // The installed value is version+commit. 1.2.0 is newer than 1.1.9, so an offer is made,
        // and its hash comes back lowercased.
        var offer = UpdateCheck.Evaluate(Catalogue("1.2.0"), "1.1.9+abc1234");
        Assert.NotNull(offer);
        Assert.Equal("1.2.0 Beta", offer!.Label);
        Assert.Equal(new string('b', 64), offer.Sha256);
        Assert.Equal(1234, offer.Size);

        // An equal or older version gives no offer, and so do an http URL and a hash that is not
        // 64 characters long.
        Assert.Null(UpdateCheck.Evaluate(Catalogue("1.1.9"), "1.1.9+abc1234"));
        Assert.Null(UpdateCheck.Evaluate(Catalogue("1.0.0"), "1.1.9"));
        Assert.Null(UpdateCheck.Evaluate(Catalogue("2.0.0", url: "http://dl.example/x.exe"), "1.0.0"));
        Assert.Null(UpdateCheck.Evaluate(Catalogue("2.0.0", sha: "abc"), "1.0.0"));
        // The last two arguments choose the program name and the file key. The catalogue has no
        // deb file, so there is no offer.
        Assert.Null(UpdateCheck.Evaluate(Catalogue("2.0.0"), "1.0.0", "ViseNotes", "deb"));
        // Malformed JSON throws instead of returning null.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => UpdateCheck.Evaluate("{kaputt", "1.0.0"));

        // Same version, another build of the same source revision.
        var rebuild = UpdateCheck.Evaluate(Catalogue("1.1.9", "e532e2a.b11f00d"), "1.1.9+e532e2a.a0c3008");
        // Same version, same first commit part, different part after the dot: an offer is made,
        // labelled with the first part.
        Assert.Equal("1.1.9 (e532e2a, neue Icons)", rebuild!.Label);
        // When the installed commit starts with the catalogue's commit, it counts as the same
        // build and no offer is made.
        Assert.Null(UpdateCheck.Evaluate(Catalogue("1.1.9", "e532e2a"), "1.1.9+e532e2a9f00"));

        // Version parts compare as numbers, so 10 beats 9. A release beats the same version with a
        // -suffix, and a missing part counts as 0.
        Assert.True(UpdateCheck.CompareVersions("0.10.0", "0.9.7") > 0);
        Assert.True(UpdateCheck.CompareVersions("0.11.0", "0.11.0-local") > 0);
        Assert.Equal(0, UpdateCheck.CompareVersions("1.2", "1.2.0"));
        // SplitInformational trims the input and splits it at +.
        Assert.Equal(("1.0.0", "abc"), UpdateCheck.SplitInformational(" 1.0.0+abc "));
    }

    [Fact]
    public void UpdateCheck_falls_back_to_the_legacy_program_name()
    {
        // An entry under the legacy program name still yields an offer.
        var legacy = Catalogue("9.0.0").Replace("\"ViseNotes\"", "\"PeldevioNotes\"");
        Assert.NotNull(UpdateCheck.Evaluate(legacy, "1.0.0"));
        // programs may also be an object keyed by program name. Its archive_url wins over url even
        // when url is present.
        var byKey = "{\"programs\":{\"ViseNotes\":{\"version\":\"9.0.0\",\"files\":{\"exe\":{\"archive_url\":\"https://a.example/x\",\"url\":\"http://b\",\"sha256\":\"" + new string('c', 64) + "\"}}}}}";
        Assert.Equal("https://a.example/x", UpdateCheck.Evaluate(byKey, "1.0.0")!.DownloadUrl);
    }
}
