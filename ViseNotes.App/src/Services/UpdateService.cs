/*
 * Reports the app version from its informational version attribute and fetches a
 * signature-verified update manifest. It judges that manifest against the running version and this
 * platform's entry and file key. Downloads go to an "updates" folder under the cache directory,
 * which is emptied first, and are streamed into a .part file with progress. The file is renamed to
 * its final name only after its SHA-256 matches the offer. One shared HttpClient with a versioned
 * User-Agent serves both requests.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using ViseNotes.Core.Updates;
namespace ViseNotes.App.Services;

/// <summary>Prüft auf Aktualisierungen und lädt das Paket mit Prüfsummenkontrolle herunter.</summary>
public static class UpdateService
{
    public const string DownloadPage = "https://downloads.example/download/";
    /// <summary>
    /// Without the attribute the version falls back to "0.0.0".
    /// </summary>
    public static string InformationalVersion =>
        typeof(UpdateService).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0";

    public static string DisplayVersion
    {
        get
        {
            var (bare, sha) = UpdateCheck.SplitInformational(InformationalVersion);
            // When the split-off hash part has at least seven characters, its first seven are
            // shown in parentheses after the bare version.
            return sha.Length >= 7 ? bare + " (" + sha[..7] + ")" : bare;
        }
    }

    /// <summary>
    /// Built once, on first use of this class. The User-Agent reads Platform.Current at that
    /// moment, so the platform must already be set.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The timeout covers the whole request, including reading a large package.
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"{Platform.Current.UpdateEntry}/{UpdateCheck.SplitInformational(InformationalVersion).Version}");
        return c;
    }

    public static async Task<UpdateOffer?> CheckAsync(bool throwOnError, CancellationToken ct = default)
    {
        // With throwOnError false, any failure while fetching or evaluating yields null. With
        // true, the exception reaches the caller.
        try
        {
            var manifest = await ManifestSignature.FetchVerifiedAsync(
                Http,
                CompanyBranding.UpdateUrl ?? "https://downloads.example/download/latest.json",
                ct);
            return UpdateCheck.Evaluate(manifest, InformationalVersion, Platform.Current.UpdateEntry, Platform.Current.UpdateFileKey);
        }
        catch when (!throwOnError) { return null; }   // ohne Meldung
    }

    /// <summary>Lädt die Paketdatei, prüft die Prüfsumme und gibt ihren lokalen Pfad zurück.</summary>
    public static async Task<string> DownloadAsync(UpdateOffer offer, IProgress<double>? progress,
                                                   CancellationToken ct = default)
    {
        var dir = Path.Combine(Platform.Current.CacheDirectory, "updates");
        Directory.CreateDirectory(dir);
        // Earlier downloads are removed first; files that cannot be deleted are left.
        foreach (var old in Directory.GetFiles(dir)) { try { File.Delete(old); } catch { } }

        // Dateiname aus dem Download-Ziel, sonst ein neutraler Name mit passender Endung
        var name = Path.GetFileName(new Uri(offer.DownloadUrl).LocalPath);
        // Without a file name in the URL, the platform's file key supplies the extension, for
        // example "update.deb" on Linux.
        if (string.IsNullOrWhiteSpace(name)) name = "update." + Platform.Current.UpdateFileKey;
        var target = Path.Combine(dir, name);

        // Writing to a separate .part file means the target name only ever holds a verified file.
        var part = target + ".part";
        // Headers-only completion lets the body be streamed in chunks instead of buffered whole.
        using (var response = await Http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // Falls back to the offer's size when no Content-Length is sent. Progress is reported
            // only for a positive total and is capped at 1.
            var total = response.Content.Headers.ContentLength ?? offer.Size;
            await using var src = await response.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(part);
            var buffer = new byte[81920];
            long done = 0;
            while (true)
            {
                var n = await src.ReadAsync(buffer, ct);
                if (n == 0) break;
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                if (total > 0) progress?.Report(Math.Min(1, (double)done / total));
            }
        }
        await using (var check = File.OpenRead(part))
        {
            // The hash is compared case-insensitively with the offer's value. On mismatch the
            // partial file is deleted and the download fails.
            var sha = Convert.ToHexString(await SHA256.HashDataAsync(check, ct)).ToLowerInvariant();
            if (!string.Equals(sha, offer.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // Closed first: an open file can't be deleted on Windows.
                check.Close();
                File.Delete(part);
                throw new InvalidDataException("Die heruntergeladene Datei ist beschädigt (Prüfsumme stimmt nicht). Bitte später erneut versuchen.");
            }
        }
        // Replaces any file of the same name.
        File.Move(part, target, overwrite: true);
        return target;
    }
}
