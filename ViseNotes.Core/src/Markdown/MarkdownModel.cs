namespace ViseNotes.Core.Markdown;

/// <summary>
/// Ein Block im Inhalt.
/// </summary>
public sealed class MdBlock
{
    /// <summary>
    /// Kind decides which of the members below carry meaning. Unused ones keep their defaults:
    /// empty strings and lists, 0 and false. LineCount defaults to 1, so single-line blocks need
    /// not set it.
    /// </summary>
    public BlockKind Kind { get; init; }

    /// <summary>Zeile dieses Blocks.</summary>
    public int Line { get; init; }

    /// <summary>Gesamt, wie viele Zeilen dieser Block einnimmt.</summary>
    public int LineCount { get; init; } = 1;

    //Von der Art her bestimmte Inhalte

    /// <summary>Überschriftengrad.</summary>
    public int Level { get; init; }

    /// <summary>Erledigt-Zeichen einer Checkbox.</summary>
    public bool Done { get; init; }

    /// <summary>Nummer eines Eintrags der numerischen Liste.</summary>
    public int Number { get; init; }

    /// <summary>Rohinhalt. Absatz, Überschrift, Zitat.</summary>
    public string Text { get; init; } = "";

    /// <summary>Sprachbezeichnung eines Quellcodeblocks.</summary>
    public string Info { get; init; } = "";

    /// <summary>Zellen einer Tabelle.</summary>
    public List<List<string>> Rows { get; init; } = [];

    /// <summary>Ausrichtung der Tabellenzelle je Spalte.</summary>
    public List<int> Align { get; init; } = [];

    /// <summary>Ziel eines Bildes.</summary>
    public string Url { get; init; } = "";
}

/// <summary>Ein eingefärbter oder anderweitig formatierter Textabschnitt.</summary>
public readonly record struct MdSpan(string Text, InlineStyle Style, string? Target = null);
