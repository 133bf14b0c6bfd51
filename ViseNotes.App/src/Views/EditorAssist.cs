using System.Text.RegularExpressions;
using Avalonia.Controls;
using Peldevio.Ui;

namespace ViseNotes.App.Views;

/// <summary>Text-editing behaviors for the note editor: markdown formatting toggles, smart list continuation/indentation,
/// snippet insertion, line navigation.</summary>
public static partial class EditorAssist
{
    /// <summary>
    /// Groups: 1 is the indent, 2 the whole marker, 3 the number, 4 its delimiter. The checkbox
    /// form comes first so "- [ ] " matches whole rather than as "- ". Capping at nine digits keeps
    /// the later +1 far inside long.
    /// </summary>
    [GeneratedRegex(@"^(\s*)([-*+]\s+\[[ xX]\]\s|[-*+]\s|(\d{1,9})([.)])\s|>\s?)")]
    private static partial Regex ListPrefix();

    /// <summary>
    /// Orders a backward selection and clamps both ends to the text length.
    /// </summary>
    private static (int Start, int End) Sel(TextBox box)
    {
        int a = box.SelectionStart, b = box.SelectionEnd;
        int s = Math.Min(a, b), e = Math.Max(a, b), len = box.Text?.Length ?? 0;
        return (Math.Clamp(s, 0, len), Math.Clamp(e, 0, len));
    }

    private static void Replace(TextBox box, int start, int end, string text, int selStart, int selEnd)
    {
        string t = box.Text ?? "";
        box.Text = t[..start] + text + t[end..];
        box.SelectionStart = selStart;
        box.SelectionEnd = selEnd;
        box.CaretIndex = selEnd;
    }

    /// <summary>Wrap the selection (or a word when there is none) in a pair of markers — or unwrap when already wrapped.</summary>
    public static void Wrap(TextBox box, string left, string? right = null, string placeholder = "Text")
    {
        right ??= left;
        string text = box.Text ?? "";
        var (start, end) = Sel(box);
        // With no selection, the word around the caret is used. Outside a word it stays empty and
        // the placeholder is inserted.
        if (start == end)
        {
            int a = start, b = start;
            while (a > 0 && char.IsLetterOrDigit(text[a - 1])) a--;
            while (b < text.Length && char.IsLetterOrDigit(text[b])) b++;
            if (b > a) { start = a; end = b; }
        }
        // Unwraps only when the markers sit right outside the range: "**bold**" with "bold"
        // selected becomes "bold", still selected.
        if (start >= left.Length && end + right.Length <= text.Length
            && text.Substring(start - left.Length, left.Length) == left
            && text.Substring(end, right.Length) == right)
        {
            Replace(box, start - left.Length, end + right.Length, text.Substring(start, end - start),
                start - left.Length, end - left.Length);
            return;
        }
        string mid = start == end ? placeholder : text.Substring(start, end - start);
        // An empty range at 0 with "**" gives "**Text**" with "Text" (2..6) selected.
        Replace(box, start, end, left + mid + right, start + left.Length, start + left.Length + mid.Length);
    }

    /// <summary>Toggle a line prefix ("# ", "- ", "1. ", "> ") on every line the selection touches.</summary>
    public static void TogglePrefix(TextBox box, string prefix)
    {
        string text = box.Text ?? "";
        var (start, end) = Sel(box);
        // Searching from start-1 keeps a caret just after a newline on its own line.
        int lineStart = text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        // Needed because at start 0 a '\n' at index 0 would push lineStart to 1.
        if (start == 0) lineStart = 0;
        int lineEnd = text.IndexOf('\n', end);
        if (lineEnd < 0) lineEnd = text.Length;
        string[] lines = text[lineStart..lineEnd].Split('\n');
        bool numbered = prefix == "1. ";
        bool isHeading = prefix.StartsWith('#');
        // Blank lines are ignored. With no non-blank lines, allHas is false, so the prefix is added.
        bool allHas = lines.Any(l => l.Trim().Length > 0) && lines.Where(l => l.Trim().Length > 0).All(l =>
            numbered ? Regex.IsMatch(l.TrimStart(), @"^\d+[.)]\s") : l.TrimStart().StartsWith(prefix));
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // A blank line is left alone only inside a multi-line range; on its own it gets the
            // prefix.
            if (line.Trim().Length == 0 && lines.Length > 1) continue;
            string indent = line[..(line.Length - line.TrimStart().Length)];
            string rest = line.TrimStart();
            var m = ListPrefix().Match(rest);
            // An existing list, quote or heading marker is stripped first, so "- item" toggled
            // with "# " becomes "# item" rather than stacking.
            if (m.Success) rest = rest[m.Length..];
            else if (isHeading || rest.StartsWith('#')) rest = Regex.Replace(rest, @"^#{1,6}\s+", "");
            if (isHeading) rest = Regex.Replace(rest, @"^#{1,6}\s+", "");
            if (allHas) lines[i] = indent + rest;
            else lines[i] = indent + (numbered ? $"{i + 1}. " : prefix) + rest;
        }
        string replaced = string.Join("\n", lines);
        Replace(box, lineStart, lineEnd, replaced, lineStart + replaced.Length, lineStart + replaced.Length);
    }

    // ── Smart editing ──────────────────────────────────────────────────────────
    /// <summary>After a newline was typed (text == <paramref name="before"/> + "\n"), continue the current list item or
    /// collapse an empty one. True when handled.</summary>
    public static bool ContinueList(TextBox box, string before)
    {
        string text = box.Text ?? "";
        int caret = box.CaretIndex;
        // Acts only when the edit was exactly one '\n' inserted just before the caret. A paste,
        // delete or multi-character change returns false.
        if (text.Length != before.Length + 1 || caret <= 0 || caret > text.Length || text[caret - 1] != '\n') return false;
        if (text.Remove(caret - 1, 1) != before) return false;
        int lineStart = text.LastIndexOf('\n', Math.Max(0, caret - 2)) + 1;
        // When caret is 1 the new newline sits at index 0, so the typed line is empty.
        if (caret - 2 < 0) lineStart = 0;
        string prev = text.Substring(lineStart, caret - 1 - lineStart);
        var m = ListPrefix().Match(prev);
        if (!m.Success) return false;
        // Enter on an empty item removes its marker, so "- " plus Enter leaves just "\n" with the
        // caret after it.
        if (prev[m.Length..].Trim().Length == 0)
        {
            // empty item → end the list with a plain line
            Replace(box, lineStart, caret, "\n", lineStart + 1, lineStart + 1);
            return true;
        }
        string indent = m.Groups[1].Value;
        string marker = m.Groups[2].Value;
        // The number goes up and the delimiter is kept ("9) a" gives "10) "). A checked box
        // continues as unchecked ("- [x] a" gives "- [ ] ").
        if (m.Groups[3].Success) marker = indent + (long.Parse(m.Groups[3].Value) + 1) + m.Groups[4].Value + " ";
        else if (marker.Contains('[')) marker = indent + marker[0] + " [ ] ";
        else marker = indent + marker;
        Replace(box, caret, caret, marker, caret + marker.Length, caret + marker.Length);
        return true;
    }

    /// <summary>Tab / Shift+Tab — indent (or outdent) the lines of the selection by two spaces. Returns false when the selection
    /// has nothing to do with lists (so Tab behaves normally there).</summary>
    public static bool Indent(TextBox box, bool outdent)
    {
        string text = box.Text ?? "";
        var (start, end) = Sel(box);
        int first = start == 0 ? 0 : text.LastIndexOf('\n', start - 1) + 1;
        int last = text.IndexOf('\n', end);
        if (last < 0) last = text.Length;
        string[] lines = text[first..last].Split('\n');
        // False lets Tab behave normally when no line is a list item.
        if (!lines.Any(l => ListPrefix().IsMatch(l))) return false;
        int delta = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (!ListPrefix().IsMatch(lines[i])) continue;
            if (outdent)
            {
                // Outdent removes two spaces, else one space or tab, else nothing.
                int strip = lines[i].StartsWith("  ") ? 2 : (lines[i].StartsWith(' ') || lines[i].StartsWith('\t')) ? 1 : 0;
                lines[i] = lines[i][strip..];
                if (i == 0) delta = -strip;
            }
            else
            {
                lines[i] = "  " + lines[i];
                if (i == 0) delta = 2;
            }
        }
        string replaced = string.Join("\n", lines);
        // Only the first line's shift moves the start. A non-empty selection grows to cover every
        // changed line.
        int ns = Math.Max(first, start + delta), ne = start == end ? ns : first + replaced.Length;
        Replace(box, first, last, replaced, ns, ne);
        return true;
    }

    /// <summary>Insert <paramref name="text"/> at the caret (replacing the selection), caret before the snippet's placeholder
    /// offset or after it.</summary>
    public static void Insert(TextBox box, string text, int caretOffset = -1)
    {
        var (start, end) = Sel(box);
        int caret = start + (caretOffset < 0 ? text.Length : caretOffset);
        Replace(box, start, end, text, caret, caret);
    }

    /// <summary>Insert a block-level snippet on its own lines (ensures a newline before/after when needed).</summary>
    public static void InsertBlock(TextBox box, string block, int caretOffset = -1)
    {
        string text = box.Text ?? "";
        var (start, end) = Sel(box);
        // After "abc" this adds "\n\n" so the block is set off by a blank line. After a single
        // newline it adds one more.
        string pre = start > 0 && text[start - 1] != '\n' ? "\n\n" : (start > 1 && text[start - 2] != '\n' ? "\n" : "");
        string post = end < text.Length && text[end] != '\n' ? "\n" : "";
        string ins = pre + block + post;
        // caretOffset counts from the block's start, past any leading newlines.
        int caret = start + pre.Length + (caretOffset < 0 ? block.Length : caretOffset);
        Replace(box, start, end, ins, caret, caret);
    }

    // ── Navigation ─────────────────────────────────────────────────────────────
    /// <summary>Zero-based line number of the caret.</summary>
    public static int CaretLine(TextBox box)
    {
        string text = box.Text ?? "";
        int ci = Math.Clamp(box.CaretIndex, 0, text.Length), line = 0;
        for (int i = 0; i < ci; i++) if (text[i] == '\n') line++;
        return line;
    }

    public static void GoToLine(TextBox box, int line)
    {
        string text = box.Text ?? "";
        int pos = 0;
        // Zero-based. A line past the end puts the caret at the text's end.
        for (int i = 0; i < line && pos >= 0; i++) { pos = text.IndexOf('\n', pos); if (pos >= 0) pos++; }
        if (pos < 0) pos = text.Length;
        int eol = text.IndexOf('\n', pos);
        box.Focus();
        box.SelectionStart = pos;
        box.SelectionEnd = eol < 0 ? text.Length : eol;
        box.CaretIndex = box.SelectionEnd;
    }

    /// <summary>Text of the current line up to the caret (for popups triggered by typed characters).</summary>
    public static string LineBeforeCaret(TextBox box)
    {
        string text = box.Text ?? "";
        int ci = Math.Clamp(box.CaretIndex, 0, text.Length);
        int lineStart = ci == 0 ? 0 : text.LastIndexOf('\n', ci - 1) + 1;
        return text.Substring(lineStart, ci - lineStart);
    }

    /// <summary>Word count of a markdown fragment.</summary>
    public static int WordCount(string text) => Regex.Matches(text, @"[\p{L}\p{N}]+").Count;
}
