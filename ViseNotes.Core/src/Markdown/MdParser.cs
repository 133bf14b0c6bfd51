/*
 * Turns Markdown text into a list of block records, turns a block's text into styled spans, and
 * projects both into plain text. Parse walks the lines once, trying fenced code, heading, rule,
 * image, task, bullet, numbered item, quote and table in that order before falling back to a
 * paragraph. A paragraph stops gathering lines where StartsBlock sees another block begin. Inline
 * runs the recursive ParseInline, which adds style flags as it descends into emphasis and link
 * text, then joins neighbouring spans of equal style. PlainText feeds Parse's blocks through
 * Inline to build one single-line string that can be truncated.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ViseNotes.Core.Markdown;

public static partial class Md
{
    /// <summary>
    /// Closing hashes are stripped: "## Title ##" gives level 2 and "Title"; they need whitespace
    /// before them, so "## C#" keeps its hash. Hashes need whitespace after them, so "#tag" is not
    /// a heading.
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})\s+(.*?)(?:\s+#+)?\s*$")] private static partial Regex HeadingRe();
    /// <summary>
    /// Group 1 is the leading whitespace that becomes the nesting level and group 2 is the box
    /// mark. At most one space after the box is dropped from the text.
    /// </summary>
    [GeneratedRegex(@"^(\s*)[-*+]\s+\[([ xX])\]\s?(.*)$")] private static partial Regex TaskRe();
    [GeneratedRegex(@"^(\s*)[-*+]\s+(.*)$")] private static partial Regex BulletRe();
    /// <summary>
    /// Capping the number at nine digits keeps int.Parse in range, and either '.' or ')' may end
    /// it.
    /// </summary>
    [GeneratedRegex(@"^(\s*)(\d{1,9})[.)]\s+(.*)$")] private static partial Regex NumberRe();
    /// <summary>
    /// Matches three or more of one char among '-', '*' and '_', with optional spaces between and
    /// up to three leading spaces; the backreference makes '-*-' fail.
    /// </summary>
    [GeneratedRegex(@"^\s{0,3}([-*_])(\s*\1){2,}\s*$")] private static partial Regex RuleRe();
    /// <summary>
    /// Matches a line holding only an image: group 1 is the alt text and group 2 a URL without
    /// spaces, and an optional quoted title is matched but not captured.
    /// </summary>
    [GeneratedRegex(@"^\s*!\[([^\]]*)\]\(([^)\s]+)(?:\s+""[^""]*"")?\)\s*$")] private static partial Regex ImageRe();
    /// <summary>
    /// Matches a table separator row: cells of two or more dashes, optionally edged with colons,
    /// with the outer pipes optional.
    /// </summary>
    [GeneratedRegex(@"^\s*\|?\s*:?-{2,}:?\s*(\|\s*:?-{2,}:?\s*)*\|?\s*$")] private static partial Regex TableSepRe();

    /// <summary>Parse Markdown into block-level elements, line by line.</summary>
    public static List<MdBlock> Parse(string source)
    {
        // CRLF is replaced before lone CR so each break becomes one '\n' and Line indexes count
        // source lines; null or empty input yields one Blank block.
        string[] lines = (source ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var blocks = new List<MdBlock>();
        // Maps a list level to the last number given at that level, so numbering runs on across
        // the items of one list.
        var numbering = new Dictionary<int, int>();
        int i = 0;
        while (i < lines.Length)
        {
            var line = lines[i];
            // A whitespace-only line ends any numbered run, so the next numbered item starts again
            // from its written number.
            if (string.IsNullOrWhiteSpace(line)) { blocks.Add(new MdBlock { Kind = BlockKind.Blank, Line = i }); numbering.Clear(); i++; continue; }
            var trimmed = line.TrimStart();

            // fenced code
            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
            {
                // The fence is only the first three chars, so "````" closes at the first line
                // starting with "```", and a tilde fence closes only on tildes; the rest of the
                // opening line is the info string.
                string fence = trimmed[..3]; string info = trimmed[3..].Trim();
                int start = i; var buf = new StringBuilder(); i++;
                // Inner lines keep their indentation, are joined with '\n' and get no block or
                // inline parsing.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith(fence)) { if (buf.Length > 0) buf.Append('\n'); buf.Append(lines[i]); i++; }
                // Consumes the closing fence if there is one, so LineCount covers both fence
                // lines; an unclosed fence runs to the end of input.
                if (i < lines.Length) i++;
                blocks.Add(new MdBlock { Kind = BlockKind.Code, Line = start, LineCount = i - start, Text = buf.ToString(), Info = info });
                continue;
            }

            // Matched against the untrimmed line, so an indented '#' line is not a heading.
            var m = HeadingRe().Match(line);
            if (m.Success) { blocks.Add(new MdBlock { Kind = BlockKind.Heading, Line = i, Level = m.Groups[1].Length, Text = m.Groups[2].Value }); i++; continue; }

            // Rules are tested before bullets, so "- - -" or "* * *" is a rule rather than a
            // bullet.
            if (RuleRe().IsMatch(line) && !TaskRe().IsMatch(line))
            { blocks.Add(new MdBlock { Kind = BlockKind.Rule, Line = i }); i++; continue; }

            m = ImageRe().Match(line);
            if (m.Success) { blocks.Add(new MdBlock { Kind = BlockKind.Image, Line = i, Text = m.Groups[1].Value, Url = m.Groups[2].Value }); i++; continue; }

            m = TaskRe().Match(line);
            // A mark of 'x' or 'X' sets Done; a space leaves it false.
            if (m.Success) { blocks.Add(new MdBlock { Kind = BlockKind.Task, Line = i, Level = Indent(m.Groups[1].Value), Done = m.Groups[2].Value != " ", Text = m.Groups[3].Value }); i++; continue; }
            m = BulletRe().Match(line);
            if (m.Success) { blocks.Add(new MdBlock { Kind = BlockKind.Bullet, Line = i, Level = Indent(m.Groups[1].Value), Text = m.Groups[2].Value }); i++; continue; }
            m = NumberRe().Match(line);
            if (m.Success)
            {
                int level = Indent(m.Groups[1].Value);
                // Counters for deeper levels are discarded when a shallower item appears, so a
                // later sublist starts from its own written number.
                foreach (int k in numbering.Keys.Where(k => k > level).ToList()) numbering.Remove(k);
                // Only the first item of a run uses its written number, and later items count on
                // from the previous one: "3.", "1.", "7." give 3, 4, 5.
                int n = numbering.TryGetValue(level, out var prev) ? prev + 1 : int.Parse(m.Groups[2].Value);
                numbering[level] = n;
                blocks.Add(new MdBlock { Kind = BlockKind.Numbered, Line = i, Level = level, Number = n, Text = m.Groups[3].Value }); i++; continue;
            }

            // blockquote
            if (trimmed.StartsWith('>'))
            {
                int start = i; var buf = new StringBuilder();
                while (i < lines.Length && lines[i].TrimStart().StartsWith('>'))
                {
                    // Drops the '>' and at most one following space; a nested '>' stays in Text.
                    string t = lines[i].TrimStart()[1..]; if (t.StartsWith(' ')) t = t[1..];
                    if (buf.Length > 0) buf.Append('\n'); buf.Append(t); i++;
                }
                blocks.Add(new MdBlock { Kind = BlockKind.Quote, Line = start, LineCount = i - start, Text = buf.ToString() });
                continue;
            }

            // table
            if (trimmed.StartsWith('|') && i + 1 < lines.Length && TableSepRe().IsMatch(lines[i + 1]))
            {
                // A table needs a pipe-led line followed by a separator row, and that first line
                // becomes rows[0].
                int start = i; var rows = new List<List<string>> { Cells(line) };
                var sep = Cells(lines[i + 1]);
                // ":--:" gives 0, "--:" gives 1, and anything else, including ":--", gives -1.
                var align = sep.Select(c => c.StartsWith(':') && c.EndsWith(':') ? 0 : c.EndsWith(':') ? 1 : -1).ToList();
                i += 2;
                // Body rows continue only while lines start with '|'.
                while (i < lines.Length && lines[i].TrimStart().StartsWith('|')) { rows.Add(Cells(lines[i])); i++; }
                // Short rows are padded with empty cells and Align with -1, so every row and Align
                // hold cols entries.
                int cols = rows.Max(r => r.Count);
                foreach (var r in rows) while (r.Count < cols) r.Add("");
                while (align.Count < cols) align.Add(-1);
                blocks.Add(new MdBlock { Kind = BlockKind.Table, Line = start, LineCount = i - start, Rows = rows, Align = align });
                continue;
            }

            // paragraph — gather until blank or another block starts
            int ps = i; var para = new StringBuilder(line.Trim()); i++;
            // Continuation lines are trimmed and joined with '\n'; a line that would start a block
            // ends the paragraph even without a blank line between.
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]) && !StartsBlock(lines, i))
            { para.Append('\n').Append(lines[i].Trim()); i++; }
            blocks.Add(new MdBlock { Kind = BlockKind.Paragraph, Line = ps, LineCount = i - ps, Text = para.ToString() });
        }
        return blocks;
    }

    /// <summary>
    /// Repeats Parse's block-start tests so paragraph gathering stops at exactly the lines Parse
    /// would treat as new blocks; a block kind added to Parse needs a matching test here.
    /// </summary>
    private static bool StartsBlock(string[] lines, int i)
    {
        var l = lines[i]; var t = l.TrimStart();
        return HeadingRe().IsMatch(l) || TaskRe().IsMatch(l) || BulletRe().IsMatch(l) || NumberRe().IsMatch(l) ||
               t.StartsWith('>') || t.StartsWith("```") || t.StartsWith("~~~") || RuleRe().IsMatch(l) || ImageRe().IsMatch(l) ||
               (t.StartsWith('|') && i + 1 < lines.Length && TableSepRe().IsMatch(lines[i + 1]));
    }

    /// <summary>
    /// A tab counts 4 columns and any other whitespace 1, and two columns make one level, so four
    /// spaces or one tab give level 2 and a single space gives level 0.
    /// </summary>
    private static int Indent(string ws) { int n = 0; foreach (var c in ws) n += c == '\t' ? 4 : 1; return n / 2; }

    /// <summary>
    /// Splits a row on unescaped pipes after dropping one leading and one trailing pipe; "\|"
    /// becomes a literal pipe and each cell is trimmed.
    /// </summary>
    private static List<string> Cells(string line)
    {
        string s = line.Trim();
        if (s.StartsWith('|')) s = s[1..];
        // A trailing "\|" is an escaped pipe inside the last cell, not the row edge, so it is
        // kept.
        if (s.EndsWith('|') && !s.EndsWith("\\|")) s = s[..^1];
        var cells = new List<string>();
        var buf = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length && s[i + 1] == '|') { buf.Append('|'); i++; }
            else if (s[i] == '|') { cells.Add(buf.ToString().Trim()); buf.Clear(); }
            else buf.Append(s[i]);
        }
        // The last cell is added after the loop, so a row with no inner pipes gives one cell.
        cells.Add(buf.ToString().Trim());
        return cells;
    }

    // ---------- inline ----------

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}(?:[T ]\d{1,2}:\d{2})?")] private static partial Regex DateAt();

    /// <summary>Parse inline syntax into a flat list of styled spans.</summary>
    public static List<MdSpan> Inline(string text)
    {
        var output = new List<MdSpan>();
        ParseInline(text ?? "", InlineStyle.None, output);
        var merged = new List<MdSpan>();
        foreach (var span in output)
        {
            if (span.Text.Length == 0) continue;
            // Spans merge only when style and target match and the span is not a link, wiki link,
            // tag or date, so each of those stays one span; "**a**__b__" becomes one bold "ab".
            if (merged.Count > 0 && merged[^1].Style == span.Style && merged[^1].Target == span.Target &&
                (span.Style & (InlineStyle.Link | InlineStyle.WikiLink | InlineStyle.Tag | InlineStyle.Date)) == 0)
                merged[^1] = merged[^1] with { Text = merged[^1].Text + span.Text };
            else merged.Add(span);
        }
        return merged;
    }

    /// <summary>
    /// Plain chars collect in a buffer that Flush emits with the current style before any special
    /// span; nested content recurses with flags OR'd in, so "**_x_**" yields one Bold|Italic span.
    /// </summary>
    static void ParseInline(string t, InlineStyle style, List<MdSpan> output)
    {
        var plain = new StringBuilder();
        void Flush() { if (plain.Length > 0) output.Add(new MdSpan(plain.ToString(), style)); plain.Clear(); }
        int i = 0;
        while (i < t.Length)
        {
            char c = t[i];
            // escapes
            if (c == '\\' && i + 1 < t.Length && "\\`*_~=[]()#!@|<>".Contains(t[i + 1])) { plain.Append(t[i + 1]); i += 2; continue; }

            // inline code
            if (c == '`')
            {
                // Code content is not parsed further; an unmatched backtick falls through and ends
                // up as plain text.
                int close = t.IndexOf('`', i + 1);
                if (close > i) { Flush(); output.Add(new MdSpan(t[(i + 1)..close], style | InlineStyle.Code)); i = close + 1; continue; }
            }
            // [[wiki]]
            if (c == '[' && i + 1 < t.Length && t[i + 1] == '[')
            {
                int close = t.IndexOf("]]", i + 2, StringComparison.Ordinal);
                // Requires non-empty inner text, so "[[]]" is not a wiki link and falls through to
                // the later rules.
                if (close > i + 2)
                {
                    Flush();
                    var inner = t[(i + 2)..close];
                    string target = inner, shown = inner;
                    // "[[Page|label]]" shows "label" and targets "Page"; the target is trimmed,
                    // the shown text is not.
                    int bar = inner.IndexOf('|'); if (bar >= 0) { shown = inner[(bar + 1)..]; target = inner[..bar]; }
                    output.Add(new MdSpan(shown, style | InlineStyle.WikiLink, target.Trim()));
                    i = close + 2; continue;
                }
            }
            // [text](url)
            if (c == '[')
            {
                // FindClose lets brackets nest, so "[a [b] c](u)" shows "a [b] c"; the URL runs to
                // the first ')' after the '('.
                int close = FindClose(t, i + 1, '[', ']');
                if (close > i && close + 1 < t.Length && t[close + 1] == '(')
                {
                    int end = t.IndexOf(')', close + 2);
                    if (end > close)
                    {
                        Flush();
                        var shown = t[(i + 1)..close];
                        var url = t[(close + 2)..end].Trim();
                        // Link text is parsed again with Link added and every resulting span gets
                        // the URL, so emphasis inside link text still works.
                        var inner = new List<MdSpan>(); ParseInline(shown, style | InlineStyle.Link, inner);
                        foreach (var s in inner) output.Add(s with { Target = url });
                        i = end + 1; continue;
                    }
                }
            }
            // <https://…>
            if (c == '<')
            {
                int end = t.IndexOf('>', i + 1);
                // Only http, https and mailto autolinks are taken; the text between the angle
                // brackets is both the shown text and the target.
                if (end > i && (t.AsSpan(i + 1).StartsWith("http://") || t.AsSpan(i + 1).StartsWith("https://") || t.AsSpan(i + 1).StartsWith("mailto:")))
                { Flush(); var url = t[(i + 1)..end]; output.Add(new MdSpan(url, style | InlineStyle.Link, url)); i = end + 1; continue; }
            }
            // bare URL
            if (c == 'h' && (t.AsSpan(i).StartsWith("https://") || t.AsSpan(i).StartsWith("http://")) && (i == 0 || char.IsWhiteSpace(t[i - 1]) || t[i - 1] == '('))
            {
                int end = i;
                while (end < t.Length && !char.IsWhiteSpace(t[end])) end++;
                while (end > i && ".,;:!?)".Contains(t[end - 1])) end--;
                Flush(); var u = t[i..end]; output.Add(new MdSpan(u, style | InlineStyle.Link, u)); i = end; continue;
            }
            // #tag
            if (c == '#' && (i == 0 || char.IsWhiteSpace(t[i - 1])) && i + 1 < t.Length && IsTagChar(t[i + 1]) && !char.IsDigit(t[i + 1]))
            {
                // A tag must start at the beginning or after whitespace and cannot begin with a
                // digit, so "#1" stays plain; Text keeps the '#' and Target drops it.
                int end = i + 1; while (end < t.Length && IsTagChar(t[end])) end++;
                Flush(); output.Add(new MdSpan(t[i..end], style | InlineStyle.Tag, t[(i + 1)..end])); i = end; continue;
            }
            // @date / @datetime
            if (c == '@' && (i == 0 || char.IsWhiteSpace(t[i - 1])))
            {
                // The date must follow '@' directly; Text includes the '@' while Target holds only
                // the matched date and optional time.
                var m = DateAt().Match(t[(i + 1)..]);
                if (m.Success) { Flush(); output.Add(new MdSpan(t.Substring(i, m.Length + 1), style | InlineStyle.Date, m.Value)); i += m.Length + 1; continue; }
            }
            // emphasis: **b** __b__ *i* _i_ ~~s~~ ==h==
            if (TryDelim(t, i, "**", out var inner1, out var next) || TryDelim(t, i, "__", out inner1, out next))
            { Flush(); ParseInline(inner1, style | InlineStyle.Bold, output); i = next; continue; }
            if (TryDelim(t, i, "~~", out inner1, out next))
            { Flush(); ParseInline(inner1, style | InlineStyle.Strike, output); i = next; continue; }
            if (TryDelim(t, i, "==", out inner1, out next))
            { Flush(); ParseInline(inner1, style | InlineStyle.Highlight, output); i = next; continue; }
            // A single '_' opens only after a non-alphanumeric char, so words like snake_case stay
            // plain; '*' has no such limit.
            if ((c == '*' || (c == '_' && (i == 0 || !char.IsLetterOrDigit(t[i - 1])))))
                if (TryDelim(t, i, c.ToString(), out inner1, out next))
                { Flush(); ParseInline(inner1, style | InlineStyle.Italic, output); i = next; continue; }

            plain.Append(c);
            i++;
        }
        // Emits any plain text still buffered at the end of the input.
        Flush();
    }

    static bool IsTagChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '/';

    /// <summary>
    /// Returns the index of the close char at depth zero, skipping the char after any backslash, or
    /// -1 if none balances.
    /// </summary>
    static int FindClose(string t, int from, char open, char close)
    {
        int depth = 0;
        for (int i = from; i < t.Length; i++)
        {
            if (t[i] == '\\') { i++; continue; }
            if (t[i] == open) depth++;
            else if (t[i] == close) { if (depth == 0) return i; depth--; }
        }
        return -1;
    }

    /// <summary>Match a symmetric delimiter and its content.</summary>
    static bool TryDelim(string t, int i, string d, out string inner, out int next)
    {
        inner = ""; next = i;
        if (!t.AsSpan(i).StartsWith(d)) return false;
        int start = i + d.Length;
        // The opening delimiter must be followed by non-whitespace, so "* a*" is not italic.
        if (start >= t.Length || char.IsWhiteSpace(t[start])) return false;
        int j = start;
        while (true)
        {
            int close = t.IndexOf(d, j, StringComparison.Ordinal);
            if (close < 0) return false;
            // expand to the longest run of the closing char (e.g. ***)
            if (d.Length > 1) { for (; close + d.Length < t.Length && t[close + d.Length] == d[0]; close++) ; }
            // A close counts when the content is non-empty and does not end in whitespace; a
            // single delimiter may not be doubled at the close, and '_' may not be followed by a
            // letter or digit. With "***x***" and "**", the close at 4 extends to 5, giving inner
            // "*x*", which recurses to italic.
            if (close > start && !char.IsWhiteSpace(t[close - 1]) && !(d.Length == 1 && close + 1 < t.Length && t[close + 1] == d[0]) &&
                !(d == "_" && close + 1 < t.Length && char.IsLetterOrDigit(t[close + 1])))
            { inner = t[start..close]; next = close + d.Length; return true; }
            // After a rejected close the search restarts one char further on.
            j = close + 1;
            if (j >= t.Length) return false;
        }
    }

    /// <summary>Plain-text projection of the source.</summary>
    public static string PlainText(string source, int maxLength = int.MaxValue)
    {
        var sb = new StringBuilder();
        foreach (var block in Parse(source))
        {
            // The cap is checked between blocks, after Parse has run over the whole source, so a
            // block that crosses the limit is appended in full before the final cut.
            if (sb.Length >= maxLength) break;
            // Code and image alt text are taken without inline parsing, table cells are joined
            // with spaces, and tasks get a box mark chosen from Done.
            string piece = block.Kind switch
            {
                BlockKind.Rule or BlockKind.Blank => "",
                BlockKind.Code => block.Text,
                BlockKind.Table => string.Join(" ", block.Rows.SelectMany(r => r)),
                BlockKind.Image => block.Text,
                BlockKind.Task => (block.Done ? "☑ " : "☐ ") + string.Concat(Inline(block.Text).Select(s => s.Text)),
                _ => string.Concat(Inline(block.Text).Select(s => s.Text)),
            };
            if (piece.Length == 0) continue;
            if (sb.Length > 0) sb.Append(' ');
            // Newlines inside code, quotes and paragraphs become spaces, so the result is one
            // line.
            sb.Append(piece.Replace('\n', ' '));
        }
        var result = sb.ToString();
        // Cuts at maxLength, trims trailing whitespace and appends an ellipsis: maxLength 5 on "ab
        // cd ef" gives "ab cd…".
        return result.Length <= maxLength ? result : result[..maxLength].TrimEnd() + "…";
    }
}
