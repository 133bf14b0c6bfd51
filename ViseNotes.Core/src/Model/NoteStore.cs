using System.Text;

namespace ViseNotes.Core.Model;

/// <summary>Eine abgelegte Fassung, wieder aufgerufen über das Datum, an dem sie entstanden ist.</summary>
public sealed record NoteVersion(string File, DateTime Time, long Size);

/// <summary>
/// Ablage älterer Fassungen: die Fassung, die vor einem Speichern auf der Platte lag.
/// Höchstens eine Fassung je Intervall und Notiz; die neuesten bleiben, ältere fallen hinten weg.
/// </summary>
public sealed class NoteHistory(string libraryRoot)
{
    public const string Folder = ".verlauf";
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);
    public const int Keep = 50;

    private readonly string _root = Path.Combine(libraryRoot, Folder);

    private string Dir(string id) => Path.Combine(_root, NoteStore.SafeName(id));

    /// <summary>Ablegen, was noch auf der Platte steht, wenn eine neue Fassung gespeichert werden soll.</summary>
    public void BeforeSave(Note note, DateTime now)
    {
        if (note.FilePath == null || !File.Exists(note.FilePath)) return;
        var dir = Dir(note.Id);
        var newest = List(note.Id).FirstOrDefault();
        if (newest != null && now - newest.Time < Interval) return;
        try
        {
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, now.ToString("yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".md");
            File.Copy(note.FilePath, file, true);
            foreach (var old in List(note.Id).Skip(Keep))
                File.Delete(old.File);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public List<NoteVersion> List(string id)
    {
        var dir = Dir(id);
        if (!Directory.Exists(dir)) return [];
        return Directory.GetFiles(dir, "*.md")
            .Select(f => Path.GetFileNameWithoutExtension(f) is var name
                         && DateTime.TryParseExact(name, "yyyyMMdd'T'HHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var t)
                ? new NoteVersion(f, t, new FileInfo(f).Length) : null)
            .OfType<NoteVersion>()
            .OrderByDescending(v => v.Time)
            .ToList();
    }

    /// <summary>Die Fassung wird als eigene Notiz gelesen.</summary>
    public static Note Load(NoteVersion v) => FrontMatter.Parse(File.ReadAllText(v.File, Encoding.UTF8));

    /// <summary>Die Ablage geht mit der Notiz.</summary>
    public void Delete(string id)
    {
        try
        {
            if (NoteStore.SafeName(id).Length == 0) return;
            var dir = Dir(id);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch (IOException) { }
    }
}

/// <summary>
/// Die Bibliothek ist ein Ordner mit Textdateien, auf die jedes Programm direkt zugreifen kann.
/// Der Unterordner .papierkorb liegt direkt darin, verborgen.
/// </summary>
public sealed partial class NoteStore
{
    public const string TrashFolder = ".papierkorb";

    /// <summary>Anhänge je Notiz, in einem verborgenen Ordner.</summary>
    public const string AttachmentFolder = ".anhaenge";

    private const string TrashOrigin = "papierkorb_von";

    public string Root { get; }
    public NoteHistory History { get; }

    private readonly Dictionary<string, (Note note, DateTime stamp)> _byPath = new(StringComparer.Ordinal);

    public bool KeepHistory { get; set; } = true;

    public NoteStore(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        History = new NoteHistory(Root);
    }

    public IReadOnlyCollection<Note> Notes => _byPath.Values.Select(v => v.note).Where(n => !IsInTrash(n)).ToList();
    public IReadOnlyCollection<Note> Trash => _byPath.Values.Select(v => v.note).Where(IsInTrash).ToList();

    public bool IsInTrash(Note n) => n.FilePath != null && IsUnder(n.FilePath, Path.Combine(Root, TrashFolder));

    /// <summary>Wird ausgelöst, wenn sich die Bibliothek geändert hat.</summary>
    public event EventHandler? Changed;

    /// <summary>Liest die Dateien neu, die sich seit dem letzten Mal geändert haben. Gibt zurück, ob sich etwas geändert hat.</summary>
    public bool Refresh()
    {
        var changed = false;
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var file in EnumerateNoteFiles())
        {
            seen.Add(file);
            DateTime stamp;
            try { stamp = File.GetLastWriteTimeUtc(file); }
            catch { continue; }
            if (_byPath.TryGetValue(file, out var cached) && cached.stamp == stamp) continue;
            try
            {
                var note = FrontMatter.Parse(File.ReadAllText(file, Encoding.UTF8));
                note.FilePath = file;
                note.Notebook = NotebookOf(file);
                if (string.IsNullOrWhiteSpace(note.Title)) note.Title = Path.GetFileNameWithoutExtension(file);
                _byPath[file] = (note, stamp);
                changed = true;
            }
            catch (IOException) { }
        }
        foreach (var gone in _byPath.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            _byPath.Remove(gone);
            changed = true;
        }

        if (changed) Changed?.Invoke(this, EventArgs.Empty);
        return changed;
    }

    private IEnumerable<string> EnumerateNoteFiles()
    {
        var stack = new Stack<string>();
        stack.Push(Root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir, "*.md");
                dirs = Directory.GetDirectories(dir);
            }
            catch { continue; }
            foreach (var f in files) yield return Path.GetFullPath(f);
            foreach (var d in dirs.Where(d =>
                         Path.GetFileName(d) != AttachmentFolder
                         && (!Path.GetFileName(d).StartsWith('.') || (dir == Root && Path.GetFileName(d) == TrashFolder))))
                stack.Push(d);
        }
    }

    /// <summary>Alle Notizbücher mit ihrem Weg, verschachtelte durch „/“ getrennt; verborgene Ordner zählen nicht.</summary>
    public List<string> Notebooks()
    {
        var result = new List<string>();

        void Walk(string dir, string prefix)
        {
            string[] dirs;
            try { dirs = Directory.GetDirectories(dir); }
            catch { return; }
            foreach (var d in dirs.Where(x => !Path.GetFileName(x).StartsWith('.')).OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase))
            {
                var name = Path.GetFileName(d);
                var full = prefix.Length == 0 ? name : prefix + "/" + name;
                result.Add(full);
                Walk(d, full);
            }
        }
        Walk(Root, "");
        return result;
    }

    /// <summary>Der Ordner eines Notizbuchs; das leere steht für den obersten Ordner der Bibliothek.</summary>
    public string NotebookPath(string notebook) =>
        notebook.Length == 0 ? Root : Path.Combine([Root, .. notebook.Split('/')]);

    public string CreateNotebook(string name, string parent = "")
    {
        var clean = SafeName(name);
        if (clean.Length == 0) throw new ArgumentException("Bitte einen Namen eingeben.");
        var full = parent.Length == 0 ? clean : parent + "/" + clean;
        var dir = NotebookPath(full);
        if (Directory.Exists(dir)) throw new InvalidOperationException($"Das Notizbuch „{clean}“ gibt es schon.");
        Directory.CreateDirectory(dir);
        Changed?.Invoke(this, EventArgs.Empty);
        return full;
    }

    /// <summary>Benennt nur um — die Notizen bleiben darin und wandern mit.</summary>
    public string RenameNotebook(string notebook, string newName)
    {
        var clean = SafeName(newName);
        if (clean.Length == 0) throw new ArgumentException("Bitte einen Namen eingeben.");
        var parent = notebook.Contains('/') ? notebook[..notebook.LastIndexOf('/')] : "";
        var full = parent.Length == 0 ? clean : parent + "/" + clean;
        if (full == notebook) return full;
        var target = NotebookPath(full);
        // A change of case alone finds the notebook's own folder where names ignore case; then
        // only a folder that really carries the new name counts.
        if (Directory.Exists(target) && (!string.Equals(full, notebook, StringComparison.OrdinalIgnoreCase)
                || Directory.EnumerateDirectories(Path.GetDirectoryName(target)!).Any(d => Path.GetFileName(d) == clean)))
            throw new InvalidOperationException($"Das Notizbuch „{clean}“ gibt es schon.");
        Directory.Move(NotebookPath(notebook), target);
        Rebase(notebook, full);
        return full;
    }

    /// <summary>Was darin steht, geht in den Papierkorb, das Notizbuch ist dann weg.</summary>
    public void DeleteNotebook(string notebook)
    {
        foreach (var n in Notes.Where(n => n.Notebook == notebook || n.Notebook.StartsWith(notebook + "/", StringComparison.Ordinal))
                               .ToList())
            MoveToTrash(n);
        try { Directory.Delete(NotebookPath(notebook), true); }
        catch (IOException) { }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Vergisst die gemerkten Einträge des umbenannten Notizbuchs und liest neu ein.</summary>
    private void Rebase(string from, string to)
    {
        foreach (var k in _byPath.Keys.ToList())
        {
            var n = _byPath[k].note;
            if (n.Notebook != from && !n.Notebook.StartsWith(from + "/", StringComparison.Ordinal)) continue;
            // Der alte Eintrag zeigt auf einen Pfad, der nicht mehr stimmt: weg damit, das nächste Einlesen liest neu.
            _byPath.Remove(k);
        }
        Refresh();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Note? Find(string id) => _byPath.Values.Select(v => v.note).FirstOrDefault(n => n.Id == id);
    public Note? FindByTitle(string title) =>
        Notes.FirstOrDefault(n => string.Equals(n.Title.Trim(), title.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public Note Create(string notebook, string title = "", string body = "")
    {
        var note = new Note { Title = title, Body = body, Notebook = notebook, Created = DateTime.Now, Updated = DateTime.Now };
        Save(note);
        return note;
    }

    /// <summary>Speichert die Notiz unter ihrem Titel im Ordner ihres Notizbuchs, im Papierkorb an Ort und Stelle.
    /// Beim Speichern wird erst die bisherige Fassung abgelegt.</summary>
    public void Save(Note n, bool touch = true)
    {
        if (touch) n.Updated = DateTime.Now;
        var dir = IsInTrash(n) ? Path.GetDirectoryName(n.FilePath!)! : NotebookPath(n.Notebook);
        Directory.CreateDirectory(dir);
        var safe = SafeName(n.DisplayTitle);
        if (safe.Length == 0) safe = "Notiz";
        string path;
        if (n.FilePath != null && Path.GetDirectoryName(n.FilePath) == dir)
        {
            var current = Path.GetFileNameWithoutExtension(n.FilePath);
            path = current == safe || System.Text.RegularExpressions.Regex.IsMatch(current, "^" + System.Text.RegularExpressions.Regex.Escape(safe) + " \\(\\d+\\)$")
                ? n.FilePath : UniquePath(dir, safe, n.FilePath);
        }
        else path = UniquePath(dir, safe, n.FilePath);

        var oldPath = n.FilePath;
        if (KeepHistory && touch) History.BeforeSave(n, DateTime.Now);

        // Wandert die Datei in einen anderen Ordner, bleiben die Anhänge liegen; die Wege dorthin werden vom neuen Ort aus neu geschrieben.
        if (oldPath != null && oldPath != path && Path.GetDirectoryName(oldPath) != dir)
            n.Body = RebaseAttachmentLinks(n.Body, Path.GetDirectoryName(oldPath)!, dir);

        var tmp = path + ".tmp";
        File.WriteAllText(tmp, FrontMatter.Serialize(n), new UTF8Encoding(false));
        File.Move(tmp, path, true);
        if (oldPath != null && oldPath != path)
        {
            try { File.Delete(oldPath); } catch (IOException) { }
            _byPath.Remove(oldPath);
        }
        n.FilePath = path;
        _byPath[path] = (n, File.GetLastWriteTimeUtc(path));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Move(Note n, string notebook)
    {
        n.Notebook = notebook;
        Save(n, false);
    }

    public void MoveToTrash(Note n)
    {
        if (n.FilePath == null || IsInTrash(n)) return;
        n.Extra.RemoveAll(e => e.Key == TrashOrigin);
        n.Extra.Add(new KeyValuePair<string, string>(TrashOrigin, n.Notebook));
        var dir = Path.Combine(Root, TrashFolder);
        Directory.CreateDirectory(dir);
        var path = UniquePath(dir, Path.GetFileNameWithoutExtension(n.FilePath), null);
        // Die Anhänge bleiben, wo sie sind; nur die Wege darauf werden vom Papierkorb aus neu geschrieben.
        n.Body = RebaseAttachmentLinks(n.Body, Path.GetDirectoryName(n.FilePath)!, dir);
        File.WriteAllText(path, FrontMatter.Serialize(n), new UTF8Encoding(false));
        File.Delete(n.FilePath);
        _byPath.Remove(n.FilePath);
        n.FilePath = path;
        _byPath[path] = (n, File.GetLastWriteTimeUtc(path));
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Restore(Note n)
    {
        if (!IsInTrash(n)) return;
        var origin = n.Extra.FirstOrDefault(e => e.Key == TrashOrigin).Value ?? "";
        n.Extra.RemoveAll(e => e.Key == TrashOrigin);
        var old = n.FilePath!;
        n.Notebook = origin;
        // Vom ursprünglichen Notizbuch aus stimmen die Wege zu den Anhängen sonst nicht mehr.
        n.Body = RebaseAttachmentLinks(n.Body, Path.GetDirectoryName(old)!, NotebookPath(origin));
        n.FilePath = null;
        Save(n, false);
        try { File.Delete(old); } catch (IOException) { }
        _byPath.Remove(old);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void DeleteForever(Note n)
    {
        if (n.FilePath == null) return;
        try { File.Delete(n.FilePath); } catch (IOException) { }
        _byPath.Remove(n.FilePath);
        History.Delete(n.Id);
        try
        {
            var att = AttachmentDir(n);
            if (att != null && Directory.Exists(att)) Directory.Delete(att, true);
        }
        catch (IOException) { }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void EmptyTrash()
    {
        foreach (var n in Trash.ToList()) DeleteForever(n);
    }

    public int PurgeTrash(int days)
    {
        var count = 0;
        foreach (var n in Trash.Where(n => n.FilePath != null && File.GetLastWriteTime(n.FilePath) < DateTime.Now.AddDays(-days)).ToList())
        {
            DeleteForever(n);
            count++;
        }
        return count;
    }

    /// <summary>Legt einen Anhang zur Notiz. Rückgabe: der Weg, der in die Markdown-Zeile gehört.</summary>
    public string AddAttachment(Note n, string fileName, Stream content)
    {
        var dir = AttachmentDir(n) ?? throw new InvalidOperationException("Die Notiz hat keine gültige Kennung.");
        Directory.CreateDirectory(dir);
        var stem = SafeName(Path.GetFileNameWithoutExtension(fileName));
        if (stem.Length == 0) stem = "Anhang";
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        if (ext.Length > 10 || ext.Any(c => !char.IsLetterOrDigit(c) && c != '.')) ext = "";
        var file = Path.Combine(dir, stem + ext);
        for (var i = 2; File.Exists(file); i++) file = Path.Combine(dir, $"{stem}-{i}{ext}");
        using (var fs = File.Create(file)) content.CopyTo(fs);
        var note = n.FilePath != null ? Path.GetDirectoryName(n.FilePath)! : NotebookPath(n.Notebook);
        return Path.GetRelativePath(note, file).Replace('\\', '/').Replace(" ", "%20");
    }

    /// <summary>Löst einen Anhangs-Weg auf. Fremde Adressen und Wege außerhalb der Bibliothek gibt es nicht.</summary>
    public string? ResolveLocal(Note n, string url)
    {
        if (url.Contains("://") || url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) return null;
        var decoded = Uri.UnescapeDataString(url);
        var dir = n.FilePath != null ? Path.GetDirectoryName(n.FilePath)! : NotebookPath(n.Notebook);
        var full = Path.GetFullPath(Path.Combine(dir, decoded));
        if (!IsUnder(full, Root)) return null;
        if (File.Exists(full)) return full;
        var attDir = AttachmentDir(n);
        if (attDir == null) return null;
        var att = Path.Combine(attDir, Path.GetFileName(decoded));
        return File.Exists(att) ? att : null;
    }

    /// <summary>Der Anhänge-Ordner der Notiz; null, wenn die Kennung nicht auf einen Ordner darin führt.</summary>
    private string? AttachmentDir(Note n)
    {
        var baseDir = Path.GetFullPath(Path.Combine(Root, AttachmentFolder));
        var dir = Path.GetFullPath(Path.Combine(baseDir, n.Id));
        return IsUnder(dir, baseDir) && dir.TrimEnd(Path.DirectorySeparatorChar) != baseDir.TrimEnd(Path.DirectorySeparatorChar) ? dir : null;
    }

    /// <summary>Ein Markdown-Link in den Anhänge-Ordner, mit beliebigem relativen Weg davor.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(\]\()((?:\.\./)*(?:[^)\s]*/)?\.anhaenge/)")]
    private static partial System.Text.RegularExpressions.Regex AttachmentLink();

    /// <summary>Schreibt die Wege in den Anhänge-Ordner so um, dass sie vom neuen Ort aus stimmen; die Anhänge selbst bleiben liegen.</summary>
    private string RebaseAttachmentLinks(string body, string fromDir, string toDir)
    {
        var prefix = Path.GetRelativePath(toDir, Path.Combine(Root, AttachmentFolder)).Replace('\\', '/') + "/";
        return AttachmentLink().Replace(body, m => m.Groups[1].Value + prefix);
    }

    private string NotebookOf(string file)
    {
        var dir = Path.GetDirectoryName(file)!;
        if (IsUnder(dir, Path.Combine(Root, TrashFolder))) return "";
        var rel = Path.GetRelativePath(Root, dir).Replace('\\', '/');
        return rel == "." ? "" : rel;
    }

    private static bool IsUnder(string path, string dir)
    {
        var full = Path.GetFullPath(path);
        var parent = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(parent, StringComparison.Ordinal) || full == parent.TrimEnd(Path.DirectorySeparatorChar);
    }

    private static string UniquePath(string dir, string name, string? self)
    {
        var path = Path.Combine(dir, name + ".md");
        for (var i = 2; File.Exists(path) && path != self; i++)
            path = Path.Combine(dir, $"{name} ({i}).md");
        return path;
    }

    /// <summary>Notiz-Titel als Dateiname, ohne die Zeichen, die Windows nicht will.</summary>
    public static string SafeName(string title)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in title.Trim())
            sb.Append(c < ' ' || "<>:\"/\\|?*".Contains(c) ? c is '/' or '\\' or ':' ? '-' : ' ' : c);
        var clean = System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.').TrimStart('.');
        // Auf 80 Zeichen gekürzt; ein Leerzeichen an der Schnittstelle fällt weg.
        if (clean.Length > 80) clean = clean[..80].Trim();
        // Unter Windows reservierte Gerätenamen bekommen einen Unterstrich davor.
        var upper = clean.ToUpperInvariant();
        if (upper is "CON" or "PRN" or "AUX" or "NUL" || System.Text.RegularExpressions.Regex.IsMatch(upper, @"^(COM|LPT)\d$"))
            clean = "_" + clean;
        return clean;
    }

    /// <summary>Alle Schlagwörter nicht archivierter Notizen mit ihrer Anzahl, ohne Unterschied von Groß und Klein, in der ersten Schreibweise.</summary>
    public List<(string tag, int count)> AllTags()
    {
        return Notes.Where(n => !n.Archived)
            .SelectMany(TagsOf)
            .GroupBy(t => t, StringComparer.CurrentCultureIgnoreCase)
            .Select(g => (tag: g.First(), count: g.Count()))
            .OrderByDescending(t => t.count).ThenBy(t => t.tag, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"(?<=^|\s)#([\p{L}_][\p{L}\p{N}_/-]*)", System.Text.RegularExpressions.RegexOptions.Multiline)]
    private static partial System.Text.RegularExpressions.Regex InlineTag();

    /// <summary>Die Schlagwörter aus der Liste der Notiz plus die #Marken im Text, sofern er nicht verschlüsselt ist.</summary>
    public static IEnumerable<string> TagsOf(Note n)
    {
        var all = new HashSet<string>(n.Tags, StringComparer.CurrentCultureIgnoreCase);
        if (!n.Encrypted)
            foreach (System.Text.RegularExpressions.Match m in InlineTag().Matches(n.Body))
                all.Add(m.Groups[1].Value);
        return all;
    }
}
