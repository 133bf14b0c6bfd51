/*
 * Exports the open note to a file the user picks, as PDF, Word, HTML or Markdown. It stops early
 * if there is no open note or no storage provider, and refuses an encrypted note whose `_plain` is
 * null. Otherwise it saves pending edits and asks for a target with a save picker. The export is
 * rendered into a temporary file in the cache directory and then copied to the picked file through
 * the platform layer. A failure is shown as an error dialog, and the temporary file is deleted in
 * every case.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ViseNotes.App.Services;
using ViseNotes.Core.Export;
using ViseNotes.Core.Model;
using Avalonia.Platform.Storage;

namespace ViseNotes.App;

public sealed partial class MainView
{
    private enum EditMode { Edit, Split, Read }

    private enum Layout { Wide, Medium, Narrow }

    /// <summary>Der aktuell gezeigte Bereich — relevant auf schmalen Fenstern.</summary>
    private enum Page { List, Editor, Tasks }

    /// <summary>Exportiert die offene Notiz als PDF, Word-Dokument, Webseite oder Markdown.</summary>
    private async Task ExportAsync(string kind)
    {
        if (_current == null || Storage is not { } storage) return;
        if (_current.Encrypted && _plain == null)
        {
            await ShowError("Bitte die Notiz zuerst entsperren.");
            return;
        }
        // Pending edits are saved first. The body is then taken from the editor text, and null
        // text becomes an empty string.
        SaveNow();
        var note = _current;
        var title = note.DisplayTitle;
        var body = _editor.Text ?? "";

        // Any kind other than pdf, docx or html falls through to Markdown.
        var (label, ext, mime) = kind switch
        {
            "pdf" => ("PDF", "pdf", "application/pdf"),
            "docx" => ("Word-Dokument", "docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document"),
            "html" => ("Webseite", "html", "text/html"),
            _ => ("Markdown", "md", "text/markdown"),
        };

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = $"Als {label} speichern",
            SuggestedFileName = $"{NoteStore.SafeName(title)}.{ext}",
            DefaultExtension = ext,
            ShowOverwritePrompt = true,
            FileTypeChoices = new[]
            {
                new FilePickerFileType(label) { Patterns = new[] { "*." + ext }, MimeTypes = new[] { mime } },
            },
        });
        // A null result means the picker was cancelled, so nothing is written.
        if (file == null) return;

        // The temp name uses the first 8 characters of a hyphen-free GUID, for example
        // "export-3f2a9c1b.pdf".
        var tmp = Path.Combine(Platform.Current.CacheDirectory, $"export-{Guid.NewGuid().ToString("N")[..8]}.{ext}");
        try
        {
            Directory.CreateDirectory(Platform.Current.CacheDirectory);
            switch (kind)
            {
                case "pdf":
                    // Each format gets its own image callback. PDF resolves sources through the
                    // store, Word loads images with their size, and HTML receives image bytes.
                    await File.WriteAllBytesAsync(tmp, await PdfExport.ExportAsync(title, body, src => _store.ResolveLocal(note, src)));
                    break;
                case "docx":
                    // `await using` closes the stream before the copy below reads the file.
                    await using (var stream = File.Create(tmp))
                        DocxExport.Write(stream, title, body, src => LoadImageWithSize(note, src));
                    break;
                case "html":
                    // `UTF8Encoding(false)` writes the text without a byte order mark.
                    await File.WriteAllTextAsync(tmp, HtmlExport.Render(title, body, src => ExportImageBytes(note, src)), new UTF8Encoding(false));
                    break;
                default:
                    // Markdown output is the title as a level-one heading, then a blank line, then
                    // the body.
                    await File.WriteAllTextAsync(tmp, $"# {title}\n\n{body}", new UTF8Encoding(false));
                    break;
            }
            await Platform.Current.WriteStorageFileAsync(file, tmp);
            Dialogs.Toast($"Gespeichert: {file.Name}", 3.2);
        }
        catch (Exception ex)
        {
            await ShowError("Export fehlgeschlagen.\n\n" + ex.Message);
        }
        finally
        {
            // Runs on success and on failure, and any error while deleting is ignored.
            try { File.Delete(tmp); } catch { }
        }
    }
}
