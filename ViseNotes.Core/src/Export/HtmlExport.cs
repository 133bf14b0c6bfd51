/*
 * Turns a Markdown note into a standalone HTML page with fixed CSS, the title as a heading and the
 * body. AppendBody walks the blocks from Md.Parse and keeps a stack of open list tags, so lists
 * open and close by each block's Level. Quote blocks recurse into AppendBody with the same image
 * loader. Inline turns the runs from Md.Inline into nested tags. Text is HTML-encoded before it is
 * wrapped.
 */
using System.Net;
using System.Text;
using ViseNotes.Core.Markdown;

namespace ViseNotes.Core.Export;

/// <summary>
/// Markdown-Notiz als eigenständige HTML-Seite – offline nutzbar, mit Bildern als
/// Data-URLs eingebettet. Die Block-Zerlegung teilt sich der Editor (Md.Parse).
/// </summary>
public static class HtmlExport
{
    /// <summary>
    /// loadImage gets the image URL as written; if it is absent or returns null, the URL is kept as
    /// the src.
    /// </summary>
    public static string Render(string title, string markdown, Func<string, byte[]?>? loadImage = null)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html>\n<html lang=\"de\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
        sb.Append("<title>").Append(E(title)).Append("</title><style>");
        sb.Append("body{font-family:Inter,'Segoe UI',Roboto,Arial,sans-serif;max-width:780px;margin:40px auto;padding:0 20px;color:#1b2333;line-height:1.6}");
        sb.Append("h1,h2,h3{line-height:1.25}h1{font-size:1.9em;border-bottom:3px solid #00b8cc;padding-bottom:.2em}");
        sb.Append("code{background:#eef2f7;padding:.1em .35em;border-radius:4px;font-family:'Cascadia Code',Consolas,monospace}");
        sb.Append("pre{background:#0f1a2d;color:#e6edf7;padding:14px;border-radius:8px;overflow:auto}pre code{background:none;padding:0}");
        sb.Append("blockquote{border-left:4px solid #7c4dff;margin:0;padding:.2em 1em;color:#4a5670;background:#f5f3ff}");
        sb.Append("table{border-collapse:collapse}td,th{border:1px solid #cfd7e3;padding:6px 10px}th{background:#eef2f7}");
        sb.Append("mark{background:#fff3a6}.task{list-style:none;margin-left:-1.3em}.done{color:#8a94a6;text-decoration:line-through}");
        sb.Append(".tag{color:#7c4dff}.date{color:#00838f;font-weight:600}img{max-width:100%;border-radius:6px}");
        sb.Append("@media print{body{margin:0}}</style></head><body>\n");
        sb.Append("<h1>").Append(E(title)).Append("</h1>\n");

        AppendBody(sb, markdown, loadImage);

        sb.Append("</body></html>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Appends to the caller's builder without page wrapping, which lets quotes nest their content
    /// inside a blockquote.
    /// </summary>
    public static void AppendBody(StringBuilder sb, string markdown, Func<string, byte[]?>? loadImage)
    {
        var blocks = Md.Parse(markdown);
        // Stack depth equals the number of open lists, so depth Level+1 means the item's list is
        // innermost.
        var stack = new Stack<string>();                     // offene Listen je Level (ul/ol)
        // Pops until depth ≤ toLevel+1; -1 closes every list.
        void CloseLists(int toLevel)
        {
            while (stack.Count > 0 && stack.Count - 1 > toLevel) sb.Append("</").Append(stack.Pop()).Append(">\n");
        }

        foreach (var b in blocks)
        {
            if (b.Kind is BlockKind.Bullet or BlockKind.Numbered or BlockKind.Task)
            {
                string tag = b.Kind == BlockKind.Numbered ? "ol" : "ul";
                // E.g. stack [ul, ul] and a level-0 bullet: one ul is closed, leaving depth 1.
                CloseLists(b.Level);
                // Same depth but another kind, such as a bullet after a numbered item, closes that
                // list so a new one opens.
                if (stack.Count == b.Level + 1 && stack.Peek() != tag)
                    sb.Append("</").Append(stack.Pop()).Append(">\n");
                // A jump from level 0 to 2 opens two lists of the current kind at once.
                while (stack.Count < b.Level + 1)
                {
                    // Only the innermost new list gets start, and only when numbered; Number 5
                    // gives <ol start="5">.
                    sb.Append('<').Append(tag)
                      .Append(b.Kind == BlockKind.Numbered && stack.Count == b.Level ? $" start=\"{b.Number}\"" : "")
                      .Append(">\n");
                    stack.Push(tag);
                }
                if (b.Kind == BlockKind.Task)
                    sb.Append("<li class=\"task").Append(b.Done ? " done" : "").Append("\">")
                      .Append(b.Done ? "☑ " : "☐ ").Append(Inline(b.Text)).Append("</li>\n");
                else sb.Append("<li>").Append(Inline(b.Text)).Append("</li>\n");
                continue;
            }
            // Blank blocks leave lists open, so items separated by blank lines stay in one list.
            if (b.Kind == BlockKind.Blank) continue;
            CloseLists(-1);
            switch (b.Kind)
            {
                case BlockKind.Heading:
                    // Level+1 capped at 6: Level 1 gives h2, Level 9 gives h6.
                    int h = Math.Min(6, b.Level + 1);
                    sb.Append($"<h{h}>").Append(Inline(b.Text)).Append($"</h{h}>\n");
                    break;
                case BlockKind.Paragraph:
                    // Two spaces before a newline become a line break and other newlines a space;
                    // encoding leaves both untouched.
                    sb.Append("<p>").Append(Inline(b.Text).Replace("  \n", "<br>").Replace("\n", " ")).Append("</p>\n");
                    break;
                case BlockKind.Quote:
                    sb.Append("<blockquote>");
                    // Quote text is parsed again as full Markdown, so quotes can hold lists, code
                    // or further quotes.
                    AppendBody(sb, b.Text, loadImage);
                    sb.Append("</blockquote>\n");
                    break;
                case BlockKind.Code:
                    // Code content is only encoded and gets no inline formatting.
                    sb.Append("<pre><code>").Append(E(b.Text)).Append("</code></pre>\n");
                    break;
                case BlockKind.Rule:
                    sb.Append("<hr>\n");
                    break;
                case BlockKind.Image:
                    var bytes = loadImage?.Invoke(b.Url);
                    // Embedded bytes are labelled with a MIME type guessed from the URL's
                    // extension.
                    string src = bytes != null ? "data:" + Mime(b.Url) + ";base64," + Convert.ToBase64String(bytes) : b.Url;
                    sb.Append("<p><img src=\"").Append(E(src)).Append("\" alt=\"").Append(E(b.Text)).Append("\"></p>\n");
                    break;
                case BlockKind.Table:
                    sb.Append("<table>\n");
                    for (int r = 0; r < b.Rows.Count; r++)
                    {
                        sb.Append("<tr>");
                        for (int c = 0; c < b.Rows[r].Count; c++)
                        {
                            // The first row is rendered as header cells.
                            string cell = r == 0 ? "th" : "td";
                            // Alignment code 0 centres, 1 right-aligns, any other value adds no
                            // style.
                            string al = b.Align[c] switch { 0 => " style=\"text-align:center\"", 1 => " style=\"text-align:right\"", _ => "" };
                            sb.Append('<').Append(cell).Append(al).Append('>').Append(Inline(b.Rows[r][c])).Append("</").Append(cell).Append('>');
                        }
                        sb.Append("</tr>\n");
                    }
                    sb.Append("</table>\n");
                    break;
            }
        }
        CloseLists(-1);
    }

    public static string Inline(string text)
    {
        var sb = new StringBuilder();
        // Wrapping goes from inside out, so Bold|Italic gives <em><strong>t</strong></em>.
        foreach (var run in Md.Inline(text))
        {
            string t = E(run.Text);
            if (run.Style.HasFlag(InlineStyle.Code)) t = "<code>" + t + "</code>";
            if (run.Style.HasFlag(InlineStyle.Bold)) t = "<strong>" + t + "</strong>";
            if (run.Style.HasFlag(InlineStyle.Italic)) t = "<em>" + t + "</em>";
            if (run.Style.HasFlag(InlineStyle.Strike)) t = "<del>" + t + "</del>";
            if (run.Style.HasFlag(InlineStyle.Highlight)) t = "<mark>" + t + "</mark>";
            if (run.Style.HasFlag(InlineStyle.Tag)) t = "<span class=\"tag\">" + t + "</span>";
            if (run.Style.HasFlag(InlineStyle.Date)) t = "<span class=\"date\">" + t + "</span>";
            if (run.Style.HasFlag(InlineStyle.WikiLink)) t = "<u>" + t + "</u>";
            // Only targets starting with "http" (which covers https) or "mailto:" become anchors;
            // other links remain plain styled text.
            if (run.Style.HasFlag(InlineStyle.Link) && run.Target != null && (run.Target.StartsWith("http") || run.Target.StartsWith("mailto:")))
                t = "<a href=\"" + E(run.Target) + "\">" + t + "</a>";
            sb.Append(t);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The query string is cut off first, so "a.PNG?x=1" gives image/png; unknown or missing
    /// extensions fall back to image/jpeg.
    /// </summary>
    private static string Mime(string url) => Path.GetExtension(url.Split('?')[0]).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        _ => "image/jpeg",
    };

    /// <summary>
    /// Encodes &lt;, &gt;, &amp; and quotes, which keeps double-quoted attribute values intact.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
}
