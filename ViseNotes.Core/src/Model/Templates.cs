/*
 * Supplies the built-in starting texts for new notes and expands date placeholders in them. Each
 * NoteTemplate holds a key, display name, description, a title and a body that may contain
 * placeholders, and default tags. Fill takes one such string and a point in time and returns the
 * string with every known placeholder replaced. Title and body are separate strings, so each needs
 * its own Fill call, with the same time if both should show the same date. Unknown placeholders
 * stay as they are.
 */
using System.Globalization;

namespace ViseNotes.Core.Model;

/// <summary>Ein Vorlagentext für neue Notizen.</summary>
public sealed record NoteTemplate(string Key, string Name, string Description, string Title, string Body, string[] Tags);

/// <summary>Vordefinierte Vorlagen und die Platzhalter darin.</summary>
public static class Templates
{
    /// <summary>
    /// Seven templates, with the empty one first. Bodies are raw string literals: the position of
    /// the closing quotes sets how much indentation is stripped, and the blank line before them
    /// leaves each body ending in a newline. The two trailing spaces after {zeit} form a Markdown
    /// hard line break.
    /// </summary>
    public static readonly NoteTemplate[] All =
    [
        new("leer", "Leere Notiz", "Ohne Inhalt beginnen", "", "", []),

        new("checkliste", "Checkliste",
            "Abhaken, was erledigt ist",
            Title: "Checkliste",
            Body: """
                - [ ] 
                - [ ] 
                - [ ] 

                """,
            Tags: []),

        new("besprechung", "Besprechungsprotokoll",
            "Teilnehmer, Themen, Beschlüsse, Aufgaben",
            Title: "Besprechung {datum}",
            Body: """
                **Datum:** {wochentag}, {datum} · {zeit}  
                **Teilnehmer:** 
                **Ort:** 

                ## Themen

                1. 

                ## Beschlüsse

                - 

                ## Aufgaben

                - [ ] Wer · Was @{datum_plus_7}

                ## Nächster Termin


                """,
            Tags: ["Besprechung"]),

        new("tagebuch", "Tagesnotiz",
            "Plan und Rückblick für heute",
            Title: "{datum}",
            Body: """
                ## Heute wichtig

                - [ ] 
                - [ ] 
                - [ ] 

                ## Notizen


                ## Rückblick

                Was lief gut? 
                Was nehme ich mit? 

                """,
            Tags: ["Tagesnotiz"]),

        new("projekt", "Projektplan",
            "Ziel, Meilensteine, Risiken",
            Title: "Projekt",
            Body: """
                ## Ziel


                ## Meilensteine

                | Meilenstein | Termin | Status |
                |---|---|---|
                |  |  | offen |

                ## Aufgaben

                - [ ] !! 
                - [ ] 

                ## Risiken

                - 

                ## Links


                """,
            Tags: ["Projekt"]),

        new("idee", "Idee",
            "Problem, Lösung, nächste Schritte",
            Title: "Idee",
            Body: """
                > Kurz gesagt: 

                ## Problem


                ## Lösungsidee


                ## Nächste Schritte

                - [ ] 

                """,
            Tags: ["Idee"]),

        new("woche", "Wochenplan",
            "Montag bis Sonntag",
            Title: "Woche {kw}",
            Body: """
                ## Montag

                - [ ] 

                ## Dienstag

                - [ ] 

                ## Mittwoch

                - [ ] 

                ## Donnerstag

                - [ ] 

                ## Freitag

                - [ ] 

                ## Wochenende

                - [ ] 

                """,
            Tags: ["Wochenplan"])
    ];

    /// <summary>
    /// Ersetzt die Platzhalter: {datum}, {datum_plus_7}, {zeit}, {wochentag}, {kw}.
    /// </summary>
    public static string Fill(string text, DateTime now)
    {
        // Only the weekday name is localized, through de-DE, for example "Montag". Date and time
        // use the invariant culture, so their digits and separators do not depend on the machine's
        // culture.
        var culture = CultureInfo.GetCultureInfo("de-DE");
        // Replace matches whole tokens, so {datum} does not hit inside {datum_plus_7}, where an
        // underscore follows instead of the closing brace. The week label uses ISOWeek.GetYear
        // rather than now.Year, because days at the turn of the year can belong to a week of the
        // neighbouring year. AddDays(7) rolls over month and year ends.
        return text
            .Replace("{datum}", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Replace("{datum_plus_7}", now.AddDays(7).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Replace("{zeit}", now.ToString("HH:mm", CultureInfo.InvariantCulture))
            .Replace("{wochentag}", culture.DateTimeFormat.GetDayName(now.DayOfWeek))
            .Replace("{kw}", $"KW {ISOWeek.GetWeekOfYear(now)} / {ISOWeek.GetYear(now)}");
    }
}
