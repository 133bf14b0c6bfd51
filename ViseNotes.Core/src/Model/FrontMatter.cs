/*
 * Converts between a note file's text and a Note. Parse normalizes line endings and a leading
 * byte-order mark, splits an opening "---" block from the body, and reads each "key: value" line,
 * turning an indented "- item" list into "[a, b]". It hands each pair to Apply, which maps known
 * keys (including German aliases) onto Note properties and keeps the rest in Extra. Serialize
 * writes the block back in a fixed key order, then the body. Unquote and Quote are the reading and
 * writing halves of one quoting scheme, and ParseList splits the inline list form.
 */
using System.Globalization;
using System.Text;

namespace ViseNotes.Core.Model;

/// <summary>
/// Minimal YAML-front-matter support (the Obsidian/Jekyll convention) — just the keys ViseNotes uses,
/// plus arbitrary extra keys that are preserved verbatim so nothing the user wrote is lost.
/// </summary>
public static class FrontMatter
{
    private const string Fence = "---";

    public static Note Parse(string content)
    {
        // Id is cleared so the check after parsing can tell whether the front matter supplied one;
        // a new ID is generated only when it did not.
        var note = new Note { Id = "" };
        content = content.Replace("\r\n", "\n");
        if (content.StartsWith('\uFEFF')) content = content[1..];
        string body = content;
        // Front matter is recognized only when the text begins exactly with "---" and a newline;
        // otherwise the whole text becomes the body.
        if (content.StartsWith(Fence + "\n"))
        {
            // The search starts at the newline that ends the opening fence, so end is the index of
            // the newline in front of the closing fence.
            int end = content.IndexOf("\n" + Fence, Fence.Length, StringComparison.Ordinal);
            // When no closing fence is found, end is -1 and the whole text, opening fence
            // included, stays as body.
            if (end > 0)
            {
                // An empty block ("---" right after the opening line) finds its "\n---" at 3.
                var block = content[(Fence.Length + 1)..Math.Max(end, Fence.Length + 1)];
                // Example: for "---\na: 1\n---\nText", end is 8 and after is 12; content[12] is
                // '\n', so after becomes 13 and the body is "Text".
                int after = end + Fence.Length + 1; // skip newline + closing fence
                if (after < content.Length && content[after] == '\n') after++;
                // If the closing fence is the last text, with no newline after it, after equals
                // the length and the body is empty.
                body = after <= content.Length ? content[after..] : "";
                var lines = block.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    var raw = lines[i];
                    int colon = raw.IndexOf(':');
                    // Lines without a colon, or starting with one, are skipped; only the first
                    // colon splits, so a value such as "12:30" keeps its own colon.
                    if (colon <= 0) continue;
                    string key = raw[..colon].Trim();
                    string value = Unquote(raw[(colon + 1)..].Trim());
                    // A key without a value may be followed by a block list ("  - a" lines),
                    // which is read as the inline list "[a, b]".
                    var items = new List<string>();
                    // Items are collected only after an empty value; advancing i consumes each "-
                    // " line so it is not parsed again as a key.
                    while (value.Length == 0 && i + 1 < lines.Length && lines[i + 1].TrimStart().StartsWith("- "))
                        items.Add(lines[++i].TrimStart()[2..].Trim());
                    // Example: "tags:" followed by "  - a" and "  - b" gives the value "[a, b]",
                    // which ParseList later splits.
                    if (items.Count > 0) value = "[" + string.Join(", ", items) + "]";
                    Apply(note, key, value);
                }
            }
        }
        note.Body = body;
        if (string.IsNullOrEmpty(note.Id)) note.Id = Note.NewId();
        return note;
    }

    /// <summary>
    /// Keys match case-insensitively. Unknown keys keep their original spelling and are appended in
    /// order, so repeated unknown keys stay as separate entries.
    /// </summary>
    private static void Apply(Note n, string key, string value)
    {
        switch (key.ToLowerInvariant())
        {
            case "id": n.Id = value; break;
            case "title" or "titel": n.Title = value; break;
            // An unparsable created or updated date leaves the Note's existing value, whereas an
            // unparsable reminder becomes null.
            case "created" or "erstellt": if (TryDate(value, out var c)) n.Created = c; break;
            case "updated" or "geaendert": if (TryDate(value, out var u)) n.Updated = u; break;
            case "tags": n.Tags = ParseList(value); break;
            case "pinned": n.Pinned = IsTrue(value); break;
            case "color": n.Color = value; break;
            case "reminder": n.Reminder = TryDate(value, out var r) ? r : null; break;
            case "encrypted": n.Encrypted = IsTrue(value); break;
            case "archived": n.Archived = IsTrue(value); break;
            default: n.Extra.Add(new KeyValuePair<string, string>(key, value)); break;
        }
    }

    /// <summary>
    /// id, title, created and updated are always written; tags, flags, color and reminder only when
    /// set. Extra pairs come last, re-quoted because Parse stored them unquoted.
    /// </summary>
    public static string Serialize(Note n)
    {
        var sb = new StringBuilder();
        sb.Append(Fence).Append('\n');
        sb.Append("id: ").Append(n.Id).Append('\n');
        sb.Append("title: ").Append(Quote(n.Title)).Append('\n');
        sb.Append("created: ").Append(FormatDate(n.Created)).Append('\n');
        sb.Append("updated: ").Append(FormatDate(n.Updated)).Append('\n');
        if (n.Tags.Count > 0) sb.Append("tags: [").Append(string.Join(", ", n.Tags.Select(Quote))).Append("]\n");
        if (n.Pinned) sb.Append("pinned: true\n");
        if (n.Color.Length > 0) sb.Append("color: ").Append(n.Color).Append('\n');
        if (n.Reminder is { } rd) sb.Append("reminder: ").Append(FormatDate(rd)).Append('\n');
        if (n.Encrypted) sb.Append("encrypted: true\n");
        if (n.Archived) sb.Append("archived: true\n");
        foreach (var (k, v) in n.Extra) sb.Append(k).Append(": ").Append(Quote(v)).Append('\n');
        sb.Append(Fence).Append('\n');
        sb.Append(n.Body.Replace("\r\n", "\n"));
        // The output always ends with a newline, whether or not the body had one.
        if (!n.Body.EndsWith('\n')) sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Seconds precision with no offset, matching the first exact format TryDate tries.
    /// </summary>
    public static string FormatDate(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// The exact formats are tried first; a general invariant-culture parse is the fallback.
    /// </summary>
    public static bool TryDate(string s, out DateTime d) =>
        DateTime.TryParseExact(s.Trim(), new[] { "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd HH:mm", "yyyy-MM-dd" },
            CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d)
        || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out d);

    /// <summary>
    /// Only "true" ignores case; "ja", "1" and "yes" must match exactly, and anything else is
    /// false.
    /// </summary>
    private static bool IsTrue(string v) => v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "ja" || v == "1" || v == "yes";

    public static List<string> ParseList(string v)
    {
        v = v.Trim();
        // Brackets are stripped only when both are present, so a bare "a, b" is also accepted.
        if (v.StartsWith('[') && v.EndsWith(']')) v = v[1..^1];
        // Split on commas, respecting quotes.
        var parts = new List<string>();
        var cur = new StringBuilder();
        char quote = '\0';
        for (int i = 0; i < v.Length; i++)
        {
            char ch = v[i];
            if (quote != 0)
            {
                // Inside double quotes, a backslash and the following character are kept together,
                // so an escaped quote does not end the quoted run.
                if (ch == '\\' && quote == '"' && i + 1 < v.Length) { cur.Append(ch).Append(v[++i]); continue; }
                if (ch == quote) quote = '\0';
                cur.Append(ch);
            }
            else if (ch == '"' || ch == '\'') { quote = ch; cur.Append(ch); }
            else if (ch == ',') { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        parts.Add(cur.ToString());
        // Example: '[#Work, "a, b", work]' gives "Work" and "a, b". The '#' is dropped, the quoted
        // comma is kept, and "work" is removed as a case-insensitive duplicate.
        return parts.Select(s => Unquote(s.Trim()).TrimStart('#')).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string Unquote(string v)
    {
        // Quotes are removed only when the same quote character is at both ends. Double quotes
        // undo \" and \\ escapes, and single quotes undo doubled ''.
        if (v.Length >= 2 && ((v[0] == '"' && v[^1] == '"') || (v[0] == '\'' && v[^1] == '\'')))
        {
            var inner = v[1..^1];
            return v[0] == '"' ? inner.Replace("\\\"", "\"").Replace("\\\\", "\\") : inner.Replace("''", "'");
        }
        return v;
    }

    private static string Quote(string v)
    {
        if (v.Length == 0) return "\"\"";
        // Values are quoted when they contain YAML-significant characters, leading or trailing
        // whitespace, or a newline; newlines become spaces, so the value stays on one line.
        bool needs = v.IndexOfAny(new[] { ':', '#', '[', ']', ',', '"', '\'', '{', '}', '&', '*', '!', '|', '>', '%', '@', '`' }) >= 0
                     || v != v.Trim() || v.Contains('\n');
        return needs ? "\"" + v.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ") + "\"" : v;
    }
}
