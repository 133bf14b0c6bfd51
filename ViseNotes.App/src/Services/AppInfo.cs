/*
 * Holds constant application strings: the name, its lower-case form and a German tagline.
 */
namespace ViseNotes.App.Services;

public static class AppInfo
{
    public const string Name  = "ViseNotes";
    public const string LowerCaseName = "visenotes";
    public const string Tagline = "Notizen, Checklisten und Aufgaben";
}
