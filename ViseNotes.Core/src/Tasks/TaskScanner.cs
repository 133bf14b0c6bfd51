/*
 * Finds and edits Markdown checkbox tasks in a note body. Scan walks the lines, skipping encrypted
 * notes and fenced code. It turns each task line into a TaskItem with its line index, done state,
 * optional due date and time, "!" priority and nesting level. Toggle and SetDue take that line
 * index and rewrite only that line, while Append and SortDoneLast restructure the body. Each
 * method splits on '\n' after normalizing line endings, so Scan's indexes line up; only Toggle
 * keeps "\r\n" endings on output.
 */
using System.Text.RegularExpressions;
using ViseNotes.Core.Model;

namespace ViseNotes.Core.Tasks;

public static partial class TaskScanner
{
    /// <summary>
    /// Group 1 is the indentation, group 2 the box character (space, x or X), and group 3 the text
    /// after the box.
    /// </summary>
    [GeneratedRegex(@"^(\s*)[-*+]\s+\[([ xX])\]\s?(.*)$")]
    private static partial Regex TaskLine();
    /// <summary>
    /// A due tag is "@" at the start or after whitespace, a yyyy-MM-dd date, and an optional time
    /// joined by 'T' or a space.
    /// </summary>
    [GeneratedRegex(@"(?<=^|\s)@(\d{4}-\d{2}-\d{2})(?:[T ](\d{1,2}:\d{2}))?")]
    private static partial Regex DueRe();
    /// <summary>
    /// One to three '!' standing alone as a word; one gives Medium and two or three give High.
    /// </summary>
    [GeneratedRegex(@"(?<=^|\s)(!{1,3})(?=\s|$)")]
    private static partial Regex PrioRe();

    public static List<TaskItem> Scan(Note note)
    {
        var list = new List<TaskItem>();
        if (note.Encrypted) return list;
        var lines = note.Body.Replace("\r\n", "\n").Split('\n');
        bool inFence = false;
        for (int i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimStart();
            // Any line starting with ``` or ~~~ flips the fence state, so the two fence styles
            // pair with each other; fence lines are never tasks.
            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~")) { inFence = !inFence; continue; }
            if (inFence) continue;
            var m = TaskLine().Match(lines[i]);
            if (!m.Success) continue;
            string raw = m.Groups[3].Value;
            DateTime? due = null; bool hasTime = false;
            var md = DueRe().Match(raw);
            if (md.Success && DateTime.TryParseExact(md.Groups[1].Value, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dd))
            {
                // An unparsable time is ignored, leaving the due value at midnight with hasTime
                // false.
                if (md.Groups[2].Success && TimeSpan.TryParse(md.Groups[2].Value,
                    System.Globalization.CultureInfo.InvariantCulture, out var ts)) { dd = dd.Add(ts); hasTime = true; }
                due = dd;
            }
            var mp = PrioRe().Match(raw);
            var prio = mp.Success ? (mp.Groups[1].Length >= 2 ? TaskPriority.High : TaskPriority.Medium) : TaskPriority.None;
            // Tabs count as four spaces and every two spaces is one level, so a single tab gives
            // level 2.
            int indent = m.Groups[1].Value.Replace("\t", "    ").Length / 2;
            list.Add(new TaskItem(note, i, m.Groups[2].Value != " ", raw, due, hasTime, prio, indent));
        }
        return list;
    }

    /// <summary>
    /// Strips due tags and priority marks, then collapses whitespace runs to one space.
    /// </summary>
    public static string CleanText(string text)
        => Regex.Replace(PrioRe().Replace(DueRe().Replace(text, ""), ""), @"\s{2,}", " ").Trim();

    public static string Toggle(string body, int line, bool? done = null)
    {
        var nl = body.Contains("\r\n") ? "\r\n" : "\n";
        var lines = body.Replace("\r\n", "\n").Split('\n');
        if (line < 0 || line >= lines.Length) return body;
        var m = TaskLine().Match(lines[line]);
        if (!m.Success) return body;
        // With done null the box flips; otherwise it is set to the given value.
        var check = done ?? (m.Groups[2].Value == " ");
        // On a matched line the first '[' opens the checkbox, so the character after it is
        // replaced.
        int idx = lines[line].IndexOf('[');
        lines[line] = lines[line][..(idx + 1)] + (check ? "x" : " ") + lines[line][(idx + 2)..];
        return string.Join(nl, lines);
    }

    public static string SetDue(string body, int line, DateTime? due, bool withTime = false)
    {
        var lines = body.Replace("\r\n", "\n").Split('\n');
        if (line < 0 || line >= lines.Length || !TaskLine().IsMatch(lines[line])) return body;
        // Existing due tags are removed and the new one is appended at the end of the line;
        // passing null only removes them.
        string text = DueRe().Replace(lines[line], "").TrimEnd();
        if (due != null) text += " @" + due.Value.ToString(withTime ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        lines[line] = text;
        return string.Join("\n", lines);
    }

    /// <summary>Append a new open task after the last task line in the note.</summary>
    public static string Append(string body, string text)
    {
        // The new task goes right after the last task line in the note. If there is none, it goes
        // at the end, after a blank line when the last line has text; the result ends with one
        // newline.
        var lines = body.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        int last = -1;
        for (int i = 0; i < lines.Count; i++) if (TaskLine().IsMatch(lines[i])) last = i;
        string newLine = "- [ ] " + text.Trim();
        if (last >= 0) lines.Insert(last + 1, newLine);
        else
        {
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
            lines.Add(newLine);
        }
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>Move completed top-level tasks to the end of their list group.</summary>
    public static string SortDoneLast(string body)
    {
        var lines = body.Replace("\r\n", "\n").Split('\n').ToList();
        int i = 0;
        while (i < lines.Count)
        {
            // A group starts only at an unindented task line.
            if (!TaskLine().IsMatch(lines[i]) || lines[i].StartsWith(' ') || lines[i].StartsWith('\t')) { i++; continue; }
            int start = i;
            var blocks = new List<List<string>>();
            // A group continues over unindented task lines and, once a block exists, over
            // non-blank lines indented by two spaces or a tab, which stay with the task above
            // them; any other line ends the group.
            while (i < lines.Count &&
                   ((TaskLine().IsMatch(lines[i]) && !lines[i].StartsWith(' ') && !lines[i].StartsWith('\t'))
                    || (blocks.Count > 0 && (lines[i].StartsWith("  ") || lines[i].StartsWith('\t')) && lines[i].Trim().Length > 0)))
            {
                if (!lines[i].StartsWith(' ') && !lines[i].StartsWith('\t')) blocks.Add(new List<string>());
                blocks[^1].Add(lines[i]);
                i++;
            }
            // Open blocks come first, then done blocks, each in its original order, with indented
            // children moving along. Removing and reinserting the same number of lines leaves the
            // rest of the body in place.
            var ordered = blocks.Where(b => TaskLine().Match(b[0]).Groups[2].Value == " ")
                .Concat(blocks.Where(b => TaskLine().Match(b[0]).Groups[2].Value != " "))
                .SelectMany(b => b).ToList();
            lines.RemoveRange(start, ordered.Count);
            lines.InsertRange(start, ordered);
        }
        return string.Join("\n", lines);
    }
}
