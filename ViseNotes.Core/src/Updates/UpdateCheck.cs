using System.Text.Json;

namespace ViseNotes.Core.Updates;

/// <summary>
/// Reine Auswertung des Update-Verzeichnisses (latest.json) – ohne Netzwerk, damit ohne Windows
/// testbar. Der Info-Dienst liefert mehrere Programme; Name und Datei-Schlüssel sind Parameter.
/// </summary>
public static class UpdateCheck
{
    public const string DefaultUrl  = "https://updates.example/download/latest.json";
    public const string ProgramName = "ViseNotes";
    public const string LegacyProgramName = "PeldevioNotes";

    /// <summary>
    /// Bietet latestJson ein neueres Programm als localInformationalVersion, liefert die Auswertung den neueren Stand;
    /// sonst (oder bei fremdem/unvollständigem Eintrag) null. Kein Programm/kein Datei-Eintrag ist null, kein gültiges JSON wirft eine Ausnahme.
    /// </summary>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion) =>
        Evaluate(latestJson, localInformationalVersion, ProgramName, "exe");

    /// <param name="programName">Programmname im Eintrag ("name").</param>
    /// <param name="fileKey">Datei-Schlüssel ("exe" oder "campaign_zip").</param>
    public static UpdateOffer? Evaluate(string latestJson, string localInformationalVersion, string programName, string fileKey)
    {
        // JsonDocument.Parse throws on malformed JSON, so a broken catalogue surfaces as an
        // exception rather than null.
        using var doc = JsonDocument.Parse(latestJson);
        // The legacy entry name is tried only when nothing is listed under the current name, e.g.
        // "ViseNotes" falls back to "PeldevioNotes".
        var entry = FindProgram(doc.RootElement, programName) ?? FindProgram(doc.RootElement, LegacyEntry(programName));
        if (entry is not { } p)
            return null;

        var version = Str(p, "version");
        var commit  = Str(p, "commit");
        if (version.Length == 0 || !p.TryGetProperty("files", out var files) ||
            !files.TryGetProperty(fileKey, out var file))
            return null;
        // Lowercased before the length check, so the offer always carries the hash in lowercase.
        var sha = Str(file, "sha256").ToLowerInvariant();
        // "archive_url" takes precedence; "url" is used only when it is missing or empty.
        var url = Str(file, "archive_url");
        if (url.Length == 0)
            url = Str(file, "url");

        // Nur wohlgeformte Angebote: SHA-256 als Hex und eine absolute HTTPS-URL – sonst
        // gibt es nichts Sicheres zum Herunterladen (offline/defekt → kein Angebot).
        if (sha.Length != 64 ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            return null;

        // Without a '+' the local commit is empty, and an equal version then never counts as
        // newer.
        var (lv, lc) = SplitInformational(localInformationalVersion);
        var cmp = CompareVersions(version, lv);
        // With equal versions, the offer is newer only if both commits are known and neither is a
        // prefix of the other, so "e532e2a" and "e532e2a9f…" count as the same build.
        var newer = cmp > 0 ||
                    (cmp == 0 && lc.Length > 0 && commit.Length > 0 &&
                     !commit.StartsWith(lc, StringComparison.OrdinalIgnoreCase) &&
                     !lc.StartsWith(commit, StringComparison.OrdinalIgnoreCase));
        if (!newer)
            return null;

        // A missing or non-integer size becomes 0.
        var size = file.TryGetProperty("size", out var s) && s.TryGetInt64(out var sv) ? sv : 0;
        // "built_at" is optional; an unparsable value yields null rather than rejecting the offer.
        var built = DateTimeOffset.TryParse(Str(p, "built_at"), out var bd) ? bd : (DateTimeOffset?)null;
        var label = Str(p, "version_label");
        if (label.Length == 0) label = version;
        // gleiche Programmrevision, anderes Artefakt (z.B. neue Icons im selben Quellstand):
        // im Label kenntlich machen, sonst ist das Angebot fuer Nutzer nicht unterscheidbar.
        if (cmp == 0 && commit.Length >= 7)
        {
            // Same source revision (the part before the first dot) on both sides means only the
            // artefact differs: local "e532e2a.a0c3008" against remote "e532e2a.b11f00d" gives
            // "0.11.0 (e532e2a, neue Icons)".
            var sc = SourceCommit(commit);
            label = sc is { Length: >= 7 } && string.Equals(sc, SourceCommit(lc), StringComparison.OrdinalIgnoreCase)
                ? version + " (" + commit.Substring(0, 7) + ", neue Icons)"
                : version + " (" + commit.Substring(0, 7) + ")";
        }
        return new UpdateOffer(version, commit, label, url, sha, size, built);
    }

    /// <summary>Früherer Eintragsname: ein mit dem Programmnamen beginnender Name wird auf den
    /// alten Programmnamen umgeschrieben (Endung bleibt erhalten).</summary>
    private static string LegacyEntry(string programName)
    {
        // A name that does not start with the program name comes back unchanged, so the fallback
        // lookup repeats the first one. "ViseNotes-Portable" becomes "PeldevioNotes-Portable".
        if (!programName.StartsWith(ProgramName, StringComparison.OrdinalIgnoreCase))
            return programName;
        return LegacyProgramName + programName[ProgramName.Length..];
    }

    private static JsonElement? FindProgram(JsonElement root, string programName)
    {
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("programs", out var prog))
            return null;

        // In the array form names match case-insensitively; in the object form TryGetProperty
        // matches the key case-sensitively.
        if (prog.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in prog.EnumerateArray())
                if (string.Equals(Str(e, "name"), programName, StringComparison.OrdinalIgnoreCase))
                    return e;
        }
        else if (prog.ValueKind == JsonValueKind.Object &&
                 prog.TryGetProperty(programName, out var byKey))
            return byKey;
        return null;
    }

    /// <summary>Quellrevision eines Informational-Commits: aus “e532e2a.a0c3008” wird
    /// “e532e2a” (der Teil vor dem ersten Punkt).</summary>
    public static string SourceCommit(string commit)
    {
        int i = commit.IndexOf('.');
        return i < 0 ? commit : commit.Substring(0, i);
    }

    /// <summary>"Version+Commit" (erstes '+' trennt, dotnets Informational-Konvention) zerlegen.</summary>
    public static (string Version, string Commit) SplitInformational(string informational)
    {
        var f = (informational ?? "").Trim();
        var i = f.IndexOf('+');
        return i < 0 ? (f, "") : (f.Substring(0, i), f.Substring(i + 1));
    }

    /// <summary>
    /// Zahlenvergleich der punktierten Versionen; "0.9.7" &lt; "0.10.0" &lt; "0.11.0-local" &lt; "0.11.0"
    /// (die Basisversion ohne Vorabtag gilt als neuer). Fehlende Stellen gelten als 0.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        static (int[] nums, string pre) Parse(string v)
        {
            var i = v.IndexOf('-');
            var core = i < 0 ? v : v.Substring(0, i);
            var pre = i < 0 ? "" : v.Substring(i + 1);
            // Non-numeric components count as 0, so "1.x" equals "1.0".
            var nums = core.Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).ToArray();
            return (nums, pre);
        }
        var (an, ap) = Parse(a.Trim());
        var (bn, bp) = Parse(b.Trim());
        // The shorter version is padded with zeros: "1.2" equals "1.2.0".
        for (int i = 0; i < Math.Max(an.Length, bn.Length); i++)
        {
            int x = i < an.Length ? an[i] : 0;
            int y = i < bn.Length ? bn[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        // A release ranks above any prerelease of the same numbers. Two prereleases compare
        // ordinally.
        if (ap.Length == 0 && bp.Length > 0) return 1;
        if (ap.Length > 0 && bp.Length == 0) return -1;
        return string.CompareOrdinal(ap, bp);
    }

    /// <summary>
    /// A non-object element or a non-string value gives "", so callers treat a wrong type the same
    /// as a missing field.
    /// </summary>
    static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
}
