namespace ViseNotes.App.Services;

/// <summary>Übernahme der Daten unter dem früheren Programmnamen.</summary>
public static class LegacyData
{
    public const string OldName = "PeldevioNotes";

    /// <summary>Verschiebt den alten Ordner an den neuen Ort, solange es dort noch nichts gibt.</summary>
    public static string Adopt(string oldDir, string newDir)
    {
        try
        {
            // The move happens only while the new folder is absent, so existing data is never
            // overwritten. Failures are swallowed and newDir is still returned.
            if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
                Directory.Move(oldDir, newDir);
        }
        catch { }
        return newDir;
    }

    /// <summary>Bibliotheksordner in den Dokumenten; ein vorhandener alter Ordner bleibt in Gebrauch,
    /// solange es keinen neuen gibt.</summary>
    public static string Library(string docs)
    {
        var current = Path.Combine(docs, "ViseNotes");
        var old = Path.Combine(docs, OldName);
        // The new folder wins whenever it exists; the old one is used only if it alone exists.
        if (Directory.Exists(current) || !Directory.Exists(old)) return current;
        return old;
    }
}
