using System.Text.Json;
using Peldevio.Ui;
using ViseNotes.Core.Branding;

namespace ViseNotes.App.Services;

/// <summary>
/// Das im Datenordner installierte Firmen-Design (<see cref="FileName"/>, im Format von
/// <see cref="CompanyTheme.Parse"/>): Firmenname, umgefärbte Palette und eine eigene
/// Update-Adresse. Ohne Paket, oder mit einem kaputten, gibt es nichts davon.
/// </summary>
public static class CompanyBranding
{
    public const string FileName = "firmen-design.json";

    private static CompanyThemeData? _pack;
    private static Palette? _palette;

    public static string CompanyName => _pack?.CompanyName ?? "";

    /// <summary>Die Adresse der Update-Liste aus dem Feld „updateUrl“ des Pakets, sonst null.</summary>
    public static string? UpdateUrl { get; private set; }

    public static void Initialize()
    {
        _pack = null; _palette = null; UpdateUrl = null;
        var file = Path.Combine(Platform.Current.DataDirectory, FileName);
        if (!File.Exists(file)) return;
        try
        {
            var json = File.ReadAllText(file);
            _pack = CompanyTheme.Parse(json);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("updateUrl", out var u) && u.ValueKind == JsonValueKind.String)
                UpdateUrl = u.GetString();
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Firmen-Design wird nicht verwendet: " + ex.Message);
        }
    }

    /// <summary>Das Neon-Design in den Farben der Firma; null ohne Paket. Farben, die das Paket
    /// für einen Schlüssel nennt, gelten unverändert, alle anderen werden über die Farbpaare
    /// verschoben.</summary>
    public static Palette? CompanyPalette()
    {
        if (_pack is null) return null;
        if (_palette is not null) return _palette;
        var neon = Palette.Neon.Colors;
        var map = CompanyTheme.BuildMap(neon, _pack.Colors);
        var colors = new Dictionary<string, uint>();
        foreach (var (key, argb) in neon)
            colors[key] = _pack.Colors.TryGetValue(key, out var own) ? own : CompanyTheme.MapColor(argb, map);
        return _palette = new Palette(colors);
    }
}
