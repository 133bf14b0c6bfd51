namespace ViseNotes.Core.Model;

/// <summary>One note in the vault. Body is plain Markdown; metadata lives in the YAML front matter.</summary>
public sealed class Note
{
    public string Id { get; set; } = NewId();
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    /// <summary>
    /// Local time. Run's recency bonus compares Updated with DateTime.Now.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;
    public List<string> Tags { get; set; } = new();
    public bool Pinned { get; set; }
    public string Color { get; set; } = "";
    public DateTime? Reminder { get; set; }
    public bool Encrypted { get; set; }
    public bool Archived { get; set; }

    /// <summary>Sub-folder inside the vault ("" = root).</summary>
    public string Notebook { get; set; } = "";

    /// <summary>Front matter keys we do not know — preserved on save.</summary>
    public List<KeyValuePair<string, string>> Extra { get; set; } = new();

    public string? FilePath { get; set; }

    /// <summary>
    /// 12 of the 32 hex digits of a GUID, that is 48 random-looking bits.
    /// </summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..12];
    public string DisplayTitle => !string.IsNullOrWhiteSpace(Title) ? Title.Trim() : "Ohne Titel";

    /// <summary>
    /// Tags and Extra are copied so editing the clone leaves the original's lists untouched. The
    /// other members are strings or values.
    /// </summary>
    public Note Clone()
    {
        var n = (Note)MemberwiseClone();
        n.Tags = new List<string>(Tags);
        n.Extra = new List<KeyValuePair<string, string>>(Extra);
        return n;
    }
}
