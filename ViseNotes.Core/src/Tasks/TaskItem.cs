using ViseNotes.Core.Model;

namespace ViseNotes.Core.Tasks;

/// <summary>Ein offenes bzw. erledigtes Element aus einer Notizdatei.</summary>
/// <param name="Line">0-basierte Zeilennummer in der Datei.</param>
public sealed record TaskItem(Note Note, int Line, bool Done, string Text, DateTime? Due, bool HasTime,
                              TaskPriority Priority, int Level)
{
    /// <summary>Überfällig: Fälligkeit (Tag bzw. Zeitpunkt) liegt in der Vergangenheit.</summary>
    public bool IsOverdue(DateTime now) => !Done && Due is { } d &&
        (HasTime ? d < now : d.Date < now.Date);

    /// <summary>
    /// Unlike IsOverdue, this ignores Done and any time of day, comparing only the date.
    /// </summary>
    public bool IsToday(DateTime now) => Due is { } d && d.Date == now.Date;
}
