namespace ViseNotes.Core.Updates;

/// <summary>Ergebnis der Aktualisierungsprüfung: ein neuerer Stand zum Herunterladen.</summary>
public sealed record UpdateOffer(string Version, string Commit, string Label, string DownloadUrl,
                                 string Sha256, long Size, DateTimeOffset? BuiltAt);
