/*
 * Reads company theme packs and update feeds from JSON, and recolours ARGB values from a base
 * palette toward company colours. Parse accepts only schema 1 and keeps each colour entry whose
 * string is valid hex. ParseFeed returns null unless the pack URL is absolute HTTPS, the hash has
 * 64 characters and the size is within 1..MaxPackSize. BuildMap pairs base and company colours
 * that share a token. MapColor then shifts a colour by the offset of its nearest pair and keeps
 * its alpha.
 */
using System.Globalization;
using System.Text.Json;

namespace ViseNotes.Core.Branding;

/// <summary>
/// Farbpaket, UI-neutral: Farbtabelle + Firmenmetadaten.
/// </summary>
public sealed class CompanyThemeData
{
    /// <summary>
    /// Read from the root "version" key; 0 when it is missing or not an Int32.
    /// </summary>
    public int Version { get; init; }
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    /// <summary>
    /// Values are ARGB with alpha in the top byte, as produced by TryParseColor.
    /// </summary>
    public IReadOnlyDictionary<string, uint> Colors { get; init; } = new Dictionary<string, uint>();
}

/// <summary>Update-Manifest (Paket-URL per HTTPS, SHA-256, Größe).</summary>
public sealed record CompanyThemeFeed(int Version, string PackUrl, string Sha256, long Size);

/// <summary>Parsen/Prüfen der Farbpakete und das deterministische Umfärben.</summary>
public static class CompanyTheme
{
    /// <summary>Größenlimit für das Paket.</summary>
    public const long MaxPackSize = 40L * 1024 * 1024;

    public static CompanyThemeData Parse(string json)
    {
        // Malformed JSON throws from JsonDocument.Parse; all needed values are read out before the
        // document is disposed.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or non-numeric "schema" yields 0 and is rejected like any other version.
        if (root.ValueKind != JsonValueKind.Object || Int(root, "schema", 0) != 1)
            throw new FormatException("Unbekanntes Theme-Format.");

        // Token keys are case-sensitive; a token that repeats in the JSON keeps its last parsable
        // value.
        var colors = new Dictionary<string, uint>(StringComparer.Ordinal);
        if (root.TryGetProperty("colors", out var c) && c.ValueKind == JsonValueKind.Object)
            foreach (var p in c.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String && TryParseColor(p.Value.GetString(), out var a))
                    colors[p.Name] = a;

        // Without a "company" object this is a default element, which Str treats as non-object, so
        // id and name become empty.
        var meta = root.TryGetProperty("company", out var m) ? m : default;
        return new CompanyThemeData
        {
            Version = Int(root, "version", 0),
            CompanyId = Str(meta, "id"),
            CompanyName = Str(meta, "name"),
            Colors = colors,
        };
    }

    public static CompanyThemeFeed? ParseFeed(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;
        string url = Str(root, "pack");
        // Lowercased so hashes compare without regard to case; only the length is checked here.
        string sha = Str(root, "sha256").ToLowerInvariant();
        // A missing, non-numeric or non-integer size becomes 0, which fails the size > 0 check
        // below.
        long size = root.TryGetProperty("size", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out var n) ? n : 0;
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
               && sha.Length == 64 && size > 0 && size <= MaxPackSize
            ? new CompanyThemeFeed(Int(root, "version", 0), url, sha, size) : null;
    }

    public static bool TryParseColor(string? value, out uint argb)
    {
        argb = 0;
        // All leading '#' are removed, so "#1a2b3c" becomes "1a2b3c".
        string hex = (value ?? "").Trim().TrimStart('#');
        // Six digits get opaque alpha: "1a2b3c" becomes "FF1a2b3c", parsed as 0xFF1A2B3C.
        if (hex.Length == 6) hex = "FF" + hex;
        // Only 6 or 8 digits pass, so short forms such as "abc" are rejected.
        return hex.Length == 8
            && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb);
    }

    /// <summary>Firmenfarbe → eigene Farbe über den Tonwert gleichstellen (Rauschen/Verlauf bleiben).</summary>
    public static uint MapColor(uint argb, IReadOnlyList<(uint from, uint to)> map, int maxDistance = 48)
    {
        if (map.Count == 0) return argb;
        uint a = argb & 0xFF000000;
        uint rgb = argb & 0x00FFFFFF;
        int Ch(uint g, int shift) => (int)((g >> shift) & 0xFF);
        (uint from, uint to) best = default;
        int bestDistance = int.MaxValue;
        // Strict < keeps the earlier entry when two pairs are equally near.
        foreach (var e in map)
        {
            int d = Distance(rgb, e.from);
            if (d < bestDistance) { bestDistance = d; best = e; }
        }
        // An exact match takes the target colour outright and keeps the original alpha.
        if (bestDistance == 0) return a | best.to;
        if (bestDistance > maxDistance) return argb;
        // Adds the per-channel offset to.from; e.g. pair 0x3366CC to 0xCC3300, input 0x3A6ACC
        // (distance 8): R 58+204-51=211, G 106+51-102=55, B 204+0-204=0, giving 0xD33700.
        uint Shift(int shift) => (uint)(Math.Clamp(Ch(rgb, shift) + Ch(best.to, shift) - Ch(best.from, shift), 0, 255) << shift);
        return a | Shift(16) | Shift(8) | Shift(0);
    }

    /// <summary>Firmenfarb-Paare der Basis-Palette, dedupliziert auf den RGB-Wert.</summary>
    public static IReadOnlyList<(uint from, uint to)> BuildMap(
        IReadOnlyDictionary<string, uint> basePalette, IReadOnlyDictionary<string, uint> company)
    {
        var map = new List<(uint, uint)>();
        // Tokens absent from the company palette are skipped; if several tokens share one RGB,
        // only the first pair is kept, and alpha is stripped from both sides.
        foreach (var (token, from) in basePalette)
            if (company.TryGetValue(token, out var to)
                && !map.Exists(m => (m.Item1 & 0xFFFFFF) == (from & 0xFFFFFF)))
                map.Add((from & 0xFFFFFF, to & 0xFFFFFF));
        return map;
    }

    private static int Distance(uint a, uint b)
    {
        int dr = (int)((a >> 16) & 0xFF) - (int)((b >> 16) & 0xFF);
        int dg = (int)((a >> 8) & 0xFF) - (int)((b >> 8) & 0xFF);
        int db = (int)(a & 0xFF) - (int)(b & 0xFF);
        // Euclidean RGB distance truncated to an int, from 0 up to 441 for black against white.
        return (int)Math.Sqrt(dr * dr + dg * dg + db * db);
    }

    /// <summary>
    /// Returns "" for a non-object element, a missing property or a non-string value.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
    /// <summary>
    /// Values that are missing, not numbers or do not fit an Int32 give the fallback.
    /// </summary>
    private static int Int(JsonElement e, string name, int fallback) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var n) ? n : fallback;
}
