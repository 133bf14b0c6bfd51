/*
 * Stores the program's settings as a JSON file in the platform data folder. Load deserializes the
 * file, clamps the editor font size, replaces a null notebook list and falls back to defaults on
 * any exception. Save creates the folder and writes indented JSON. Property initializers supply
 * the values for settings that the file does not contain.
 */
using System.Text.Json;

namespace ViseNotes.App.Services;

/// <summary>Die Einstellungen des Programms, als JSON-Datei im Datenordner der Plattform.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Indented output keeps the settings file readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Theme { get; set; } = "Neon";
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 800;
    public bool WindowMaximized { get; set; }
    public int SidebarWidth { get; set; } = 250;
    public double ListWidth { get; set; } = 340;
    /// <summary>12 bis 22 Punkt.</summary>
    public double EditorFontSize { get; set; } = 15;
    public bool EditorMonospace { get; set; }
    /// <summary>„Bearbeiten“, „Geteilt“ oder „Lesen“.</summary>
    public string EditorMode { get; set; } = "Geteilt";
    public bool KeepHistory { get; set; } = true;
    /// <summary>7, 30 oder 90 Tage; 0 = nie leeren.</summary>
    public int TrashDays { get; set; } = 30;
    public bool CheckUpdatesOnStartup { get; set; } = true;
    /// <summary>Leer = der Standardordner der Plattform.</summary>
    public string Library { get; set; } = "";
    public string LastNoteId { get; set; } = "";
    public string SkippedUpdate { get; set; } = "";
    public List<string> CollapsedNotebooks { get; set; } = new();
    public bool CompactList { get; set; }
    /// <summary>„geaendert“, „erstellt“ oder „titel“.</summary>
    public string Sort { get; set; } = "geaendert";

    private static string FilePath => Path.Combine(Platform.Current.DataDirectory, "einstellungen.json");

    /// <summary>Eine fehlende oder unlesbare Datei ergibt die Voreinstellungen.</summary>
    public static AppSettings Load()
    {
        try
        {
            // A file whose content is JSON null deserializes to null, which also yields the
            // defaults.
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
            // Values outside the range are moved to its nearest end; for example, 30 becomes 22
            // and 8 becomes 12.
            s.EditorFontSize = Math.Clamp(s.EditorFontSize, 12, 22);
            // An explicit null in the file would otherwise replace the empty list from the
            // initializer.
            s.CollapsedNotebooks ??= new();
            return s;
        }
        catch (Exception) { return new AppSettings(); }
    }

    /// <summary>
    /// Exceptions are not caught here, so a failed write reaches the caller.
    /// </summary>
    public void Save()
    {
        // Creates the data folder before the first write; CreateDirectory does nothing if the
        // folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
