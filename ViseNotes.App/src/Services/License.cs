using System.Text.Json;

namespace ViseNotes.App.Services;

/// <summary>
/// Eine Lizenz aus den Lizenzdateien neben dem Programm (nur wo die Plattform eine verlangt).
/// Das Projekt enthält keinen Schlüssel des Herstellers, mit dem sich eine Lizenz prüfen ließe,
/// daher ist keine gültig.
/// </summary>
public sealed record License(bool Valid, string Company, string? Label, string Key, string? Expires)
{
    public static License? Current()
    {
        foreach (var text in Platform.Current.ReadSiblingLicenses())
        {
            try
            {
                using var doc = JsonDocument.Parse(text);
                string? Field(string name) => doc.RootElement.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                return new License(false, Field("company") ?? "", Field("label"), Field("key") ?? "", Field("expires"));
            }
            catch (JsonException) { }
        }
        return null;
    }
}
