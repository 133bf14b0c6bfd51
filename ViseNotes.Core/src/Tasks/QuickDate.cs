using System.Text.RegularExpressions;

namespace ViseNotes.Core.Tasks;

/// <summary>
/// Natürlich-sprachlicher Termin-Erfasser („Schnelleingabe“ im Task-Dialog): erkennt einen
/// Datum- und/oder Zeit-Ausdruck im Text und liefert den bereinigten Text samt Fälligkeit.
/// Erkannt: heute / morgen / übermorgen·uebermorgen / in N Tag(en)·Woche(n) / nächste[n] Woche /
/// (nächst[en])? Wochentag (frühester folgender, inkl. nächste-Wochentag) /
/// D.M.[.YYYY] (Datum; Jahr optional, ohne Jahr nächstes Vorkommen) und Uhrzeit
/// um [H]H[:MM] / [H]H:MM / [H]H Uhr / um [H]H.
/// </summary>
public static partial class QuickDate
{
    // Wort-Alternative zum Datum, dazu numerisch. Anker mit Lookaround, damit am Anfang
    // genauso wie am Ende stehende Ausdrücke greifen, aber gewöhnliche Wörter nicht
    // (z.B. morgen in „Morgenrunde“ nicht).
    [GeneratedRegex(@"(?<=^|\s)(?:am\s+|bis\s+)?(heute|morgen|übermorgen|uebermorgen|(?:nächsten?\s+|naechsten?\s+)?(?:montag|dienstag|mittwoch|donnerstag|freitag|samstag|sonntag)|in\s+(\d{1,3})\s+(tag(?:en)?|woche(?:n)?)|nächste\s+woche|naechste\s+woche|(\d{1,2})\.(\d{1,2})\.(\d{2,4})?)(?=\s|$|[,.!])",
        RegexOptions.IgnoreCase)]
    private static partial Regex DateRe();

    /// <summary>
    /// A bare number also matches here; the caller accepts it as a time only with minutes, "uhr" or
    /// a leading "um".
    /// </summary>
    [GeneratedRegex(@"(?<=^|\s)(?:um\s+)?(\d{1,2})(?::(\d{2}))?\s*(?:uhr)?(?=\s|$|[,.!])", RegexOptions.IgnoreCase)]
    private static partial Regex TimeRe();

    private static readonly string[] Days =
        { "sonntag", "montag", "dienstag", "mittwoch", "donnerstag", "freitag", "samstag" };

    /// <summary>
    /// Extrahiert Termin-Ausdrücke. Rückgabe: bereinigter Text, Fälligkeit (null wenn nichts
    /// erkannt), hasTime. Ist eine Uhrzeit ohne Datum genannt, die schon vorbei ist, gilt
    /// morgen; Uhrzeit ohne Datum wird mit Datum heute bzw. morgen gebündelt.
    /// </summary>
    public static (string Text, DateTime? Due, bool HasTime) Parse(string input, DateTime now)
    {
        string text = input.Trim();
        DateTime? due = null;

        var mDate = DateRe().Match(text);
        if (mDate.Success)
        {
            // Lowercasing with the German culture lets "Übermorgen" or "MONTAG" match the literal
            // comparisons below.
            var word = mDate.Groups[1].Value.ToLower(System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
            var today = now.Date;
            if (word == "heute") due = today;
            else if (word == "morgen") due = today.AddDays(1);
            else if (word is "übermorgen" or "uebermorgen") due = today.AddDays(2);
            else if (word.Contains("woche") && !mDate.Groups[2].Success)
                due = today.AddDays(((1 - (int)today.DayOfWeek + 7) % 7) is 0 ? 7 : (1 - (int)today.DayOfWeek + 7) % 7);
            else if (mDate.Groups[2].Success)
            {
                int n = int.Parse(mDate.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                due = mDate.Groups[3].Value.StartsWith("woche", StringComparison.OrdinalIgnoreCase)
                    ? today.AddDays(7 * n) : today.AddDays(n);
            }
            else if (mDate.Groups[4].Success)
            {
                int day = int.Parse(mDate.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
                int month = int.Parse(mDate.Groups[5].Value, System.Globalization.CultureInfo.InvariantCulture);
                int year = today.Year;
                if (mDate.Groups[6].Success && mDate.Groups[6].Value.Length > 0)
                {
                    year = int.Parse(mDate.Groups[6].Value, System.Globalization.CultureInfo.InvariantCulture);
                    // Two-digit years are taken as 20xx: "5.3.26" means 2026.
                    if (year < 100) year += 2000;
                }
                // Impossible dates such as 31.2. leave due null, and the text stays as typed.
                if (month is >= 1 and <= 12 && day is >= 1 && day <= DateTime.DaysInMonth(year, month))
                {
                    var d = new DateTime(year, month, day);
                    if (!mDate.Groups[6].Success || mDate.Groups[6].Value.Length == 0)
                        if (d < today) d = d.AddYears(1);
                    due = d;
                }
            }
            else
            {
                // EndsWith also covers "nächsten montag". The Days index equals DayOfWeek, with
                // Sunday as 0.
                int wd = Array.FindIndex(Days, d => word.EndsWith(d, StringComparison.Ordinal));
                if (wd >= 0)
                {
                    int diff = (wd - (int)today.DayOfWeek + 7) % 7;
                    // Ein genannter Wochentag zielt immer auf den folgenden; ist er heute,
                    // ist derselbe Tag der nächsten Woche gemeint.
                    if (diff == 0) diff = 7;
                    due = today.AddDays(diff);
                }
            }
            // The matched phrase is removed only when it produced a due date.
            if (due is not null)
                text = (text[..mDate.Index] + text[(mDate.Index + mDate.Length)..]).Trim();
        }

        bool hasTime = false;
        // A bare number such as "3 Äpfel" is not read as a time, but a later time phrase still is.
        var mTime = TimeRe().Matches(text).FirstOrDefault(t => t.Groups[2].Success || t.Value.Contains("uhr", StringComparison.OrdinalIgnoreCase)
                              || t.Value.StartsWith("um", StringComparison.OrdinalIgnoreCase));
        if (mTime is not null)
        {
            int h = int.Parse(mTime.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            int m = mTime.Groups[2].Success ? int.Parse(mTime.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
            if (h < 24 && m < 60)
            {
                var d = (due ?? now.Date).Date.AddHours(h).AddMinutes(m);
                // A time without a date that has already passed means tomorrow: at 18:00, "um 9"
                // gives tomorrow 09:00.
                if (!mDate.Success && d < now) d = d.AddDays(1);
                due = d;
                hasTime = true;
                text = (text[..mTime.Index] + text[(mTime.Index + mTime.Length)..]).Trim();
            }
        }

        // Removing phrases can leave double spaces or a trailing comma.
        text = Regex.Replace(text, @"\s{2,}", " ").Trim().TrimEnd(',');
        return (text, due, hasTime);
    }

    /// <summary>
    /// Komfort für die Eingabezeile: Text mit erkanntem Termin als Task-Zeile („… @yyyy-MM-dd[ HH:mm]“);
    /// ohne erkannten Termin der unveränderte (getrimmte) Text.
    /// </summary>
    public static string ToTaskText(string input, DateTime now)
    {
        var (text, due, hasTime) = Parse(input, now);
        if (due is null) return text;
        return text + " @" + due.Value.ToString(hasTime ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd",
                                                 System.Globalization.CultureInfo.InvariantCulture);
    }
}
