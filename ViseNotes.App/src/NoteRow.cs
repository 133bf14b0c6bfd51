/*
 * One list row: a note, its snippet, and counts of done and total tasks.
 */
using ViseNotes.Core.Model;

namespace ViseNotes.App;

public sealed record NoteRow(Note Note, string Snippet, int TasksDone, int TasksTotal);
