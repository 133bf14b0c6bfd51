/*
 * Defines eight section values, from All through Trash, Notebook, Tag and Tasks.
 */
using System.Text.Json;

namespace ViseNotes.App;

public enum Section { All, Pinned, Reminders, Archive, Trash, Notebook, Tag, Tasks }
