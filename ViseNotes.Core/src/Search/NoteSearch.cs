/*
 * Ranks notes against a query string. ParseQuery splits the query into plain terms, #tag filters
 * and -exclusions, all passed through Fold, so matching ignores case, accents and ß versus ss. Run
 * drops notes that lack a required tag, contain an excluded term, or miss any plain term in title
 * and body. It scores the remaining notes and builds a snippet around the first term. Encrypted
 * notes are matched on title and tags only, and their snippet is a fixed label.
 */
using System.Text;
using ViseNotes.Core.Markdown;
using ViseNotes.Core.Model;

namespace ViseNotes.Core.Search;

public sealed record SearchHit(Note Note, double Score, string Snippet);

/// <summary>Structured "web search for your notes": tokenized and accent-insensitive.</summary>
public static class NoteSearch
{
    public static List<SearchHit> Run(IEnumerable<Note> notes, string query)
    {
        var (terms, tagTerms, negTerms) = ParseQuery(query);
        var result = new List<SearchHit>();
        foreach (var n in notes)
        {
            var noteTags = NoteStore.TagsOf(n).Select(Fold).ToHashSet();
            // A tag term matches a note tag exactly or as a parent path: "work" matches
            // "work/projects" but not "workshop".
            bool tagOk = tagTerms.All(t => noteTags.Any(nt => nt == t || nt.StartsWith(t + "/", StringComparison.Ordinal)));
            if (!tagOk) continue;
            string title = Fold(n.Title);
            string body = n.Encrypted ? "" : Fold(n.Body);
            if (negTerms.Any(x => title.Contains(x) || body.Contains(x))) continue;
            double score = 0;
            bool all = true;
            foreach (var t in terms)
            {
                int inTitle = Count(title, t), inBody = Count(body, t);
                if (inTitle + inBody == 0) { all = false; break; }
                // Example: a term found twice in the title and 30 times in the body scores 2*10 +
                // 20 = 40, since body hits are capped at 20; a title starting with the term adds
                // 5.
                score += inTitle * 10 + Math.Min(inBody, 20);
                if (title.StartsWith(t, StringComparison.Ordinal)) score += 5;
            }
            if (!all) continue;
            // With no plain terms, all matching notes start at 1 before the pinned and recency
            // bonuses.
            if (terms.Count == 0) score = 1; // tag-only browse
            if (n.Pinned) score += 0.5;
            // The recency bonus falls linearly from 1 for a note updated now to 0 at 365 days; a
            // note 73 days old adds 0.8.
            score += Math.Max(0, 1 - (DateTime.Now - n.Updated).TotalDays / 365.0);
            result.Add(new SearchHit(n, score, Snippet(n, terms)));
        }
        // Ties in score go to the most recently updated note.
        return result.OrderByDescending(h => h.Score).ThenByDescending(h => h.Note.Updated).ToList();
    }

    /// <summary>"rezept #küche -gebraten" → positive terms, #tags, -exclusions (with quotes for phrases).</summary>
    public static (List<string> terms, List<string> tags, List<string> neg) ParseQuery(string query)
    {
        var terms = new List<string>(); var tags = new List<string>(); var neg = new List<string>();
        string s = query ?? "";
        int i = 0;
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            // A '-' marks an exclusion only when a non-space character follows it; a lone "-"
            // becomes a plain term.
            bool minus = s[i] == '-' && i + 1 < s.Length && !char.IsWhiteSpace(s[i + 1]);
            if (minus) i++;
            string tok;
            if (i < s.Length && s[i] == '"')
            {
                // A quoted phrase runs to the next quote, or to the end of the query if unclosed,
                // and may contain spaces.
                int end = s.IndexOf('"', i + 1); if (end < 0) end = s.Length;
                tok = s[(i + 1)..end]; i = Math.Min(s.Length, end + 1);
            }
            else
            {
                int j = i; while (j < s.Length && !char.IsWhiteSpace(s[j])) j++;
                tok = s[i..j]; i = j;
            }
            if (tok.Length == 0) continue;
            if (minus) neg.Add(Fold(tok));
            else if (tok.StartsWith('#') && tok.Length > 1) tags.Add(Fold(tok[1..]));
            else terms.Add(Fold(tok));
        }
        return (terms, tags, neg);
    }

    private static int Count(string hay, string needle)
    {
        if (needle.Length == 0) return 0;
        int c = 0, idx = 0;
        // Counts non-overlapping occurrences: "aa" occurs twice in "aaaa".
        while ((idx = hay.IndexOf(needle, idx, StringComparison.Ordinal)) >= 0) { c++; idx += needle.Length; }
        return c;
    }

    /// <summary>Lower-case, fold German umlauts/ß and strip diacritics.</summary>
    public static string Fold(string s)
    {
        // FormD splits letters such as ü into a base letter and a combining mark, and the loop
        // drops the mark, so "Küche" becomes "kuche".
        var d = (s ?? "").ToLowerInvariant().Replace("ß", "ss").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(d.Length);
        foreach (char c in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
        return sb.ToString();
    }

    private static string Snippet(Note n, List<string> terms)
    {
        if (n.Encrypted) return "🔒 Verschlüsselt";
        string text = Md.PlainText(n.Body, 4000);
        if (terms.Count == 0)
            return text.Length <= 160 ? text : text[..160] + "…";
        int idx = Fold(text).IndexOf(terms[0], StringComparison.Ordinal);
        if (idx < 0) return text.Length <= 160 ? text : text[..160] + "…";
        // The index comes from the folded text but is used on the original, so it is clamped into
        // range; the window spans 50 characters before it and 110 after, with ellipses where text
        // was cut.
        idx = Math.Min(idx, Math.Max(0, text.Length - 1));
        int start = Math.Max(0, idx - 50), end = Math.Min(text.Length, idx + 110);
        return (start > 0 ? "…" : "") + text[start..end].Trim() + (end < text.Length ? "…" : "");
    }
}
