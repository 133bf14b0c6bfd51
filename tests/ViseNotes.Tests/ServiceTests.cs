/*
 * Tests app settings, company branding, manifest signature checks and the update check and
 * download. Each test runs with XDG_CONFIG_HOME pointed at its own temp folder, and branding is
 * re-initialised on dispose. Branding is driven by a JSON pack file written into the data
 * directory and then read by CompanyBranding.Initialize. Manifest checks go through an in-memory
 * HTTP handler. Update tests start an HTTPS UpdateServer on a free loopback port and aim the
 * pack's updateUrl at it.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Peldevio.Ui;
using ViseNotes.App.Services;
using ViseNotes.Stubs;

namespace ViseNotes.Tests;

/// <summary>The app's services, each in a data folder of the test's own.</summary>
public sealed class ServiceTests : IDisposable
{
    /// <summary>
    /// The variable's previous value (null if unset), put back in Dispose.
    /// </summary>
    private readonly string? _savedConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _config = Directory.CreateTempSubdirectory("vn-config-").FullName;

    public ServiceTests()
    {
        // Set before DesktopPlatform is constructed, so a data directory read from the variable
        // lands in this test's temp folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Platform.Current = new DesktopPlatform();
        Directory.CreateDirectory(Platform.Current.DataDirectory);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _savedConfig);
        // Re-reads branding after the variable is restored, so a pack written by one test does not
        // stay loaded for the next.
        CompanyBranding.Initialize();
    }

    /// <summary>
    /// Writes a branding pack; CompanyBranding.Initialize must be called afterwards for it to take
    /// effect.
    /// </summary>
    private static void Pack(string json) => File.WriteAllText(Path.Combine(Platform.Current.DataDirectory, CompanyBranding.FileName), json);

    /// <summary>
    /// The key file holds base64 text; Trim drops a trailing newline before decoding.
    /// </summary>
    private static byte[] SigningKey() => Convert.FromBase64String(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing.key")).Trim());

    [Fact]
    public void Settings_survive_save_and_load_and_a_broken_file_gives_defaults()
    {
        var s = AppSettings.Load();
        Assert.Equal("Neon", s.Theme);
        s.Theme = "Dark"; s.WindowWidth = 999; s.EditorFontSize = 18; s.Sort = "titel"; s.Library = "/tmp/notizen";
        s.CollapsedNotebooks.Add("Arbeit");
        s.Save();

        var again = AppSettings.Load();
        Assert.Equal(("Dark", 999d, 18d, "titel", "/tmp/notizen"), (again.Theme, again.WindowWidth, again.EditorFontSize, again.Sort, again.Library));
        Assert.Equal(new[] { "Arbeit" }, again.CollapsedNotebooks);

        // Single requires exactly one JSON file in the data directory, the one written by Save,
        // and throws otherwise.
        File.WriteAllText(Directory.GetFiles(Platform.Current.DataDirectory, "*.json").Single(), "{ kaputt");
        var fallback = AppSettings.Load();
        // A file that cannot be parsed yields the defaults rather than an exception: Neon, 30
        // trash days, update check on.
        Assert.Equal(("Neon", 30, true), (fallback.Theme, fallback.TrashDays, fallback.CheckUpdatesOnStartup));
    }

    [Fact]
    public void Company_palette_recolours_neon_and_is_absent_without_a_valid_pack()
    {
        CompanyBranding.Initialize();
        Assert.Null(CompanyBranding.CompanyPalette());
        Assert.Equal("", CompanyBranding.CompanyName);
        Assert.Null(CompanyBranding.UpdateUrl);

        Pack("{\"schema\":1,\"company\":{\"name\":\"Acme\"},\"colors\":{\"Accent\":\"#FF8800\"},\"updateUrl\":\"https://127.0.0.1:1/latest.json\"}");
        CompanyBranding.Initialize();
        var p = CompanyBranding.CompanyPalette()!;
        Assert.Equal("Acme", CompanyBranding.CompanyName);
        Assert.Equal("https://127.0.0.1:1/latest.json", CompanyBranding.UpdateUrl);
        // "#FF8800" with no alpha given comes back as fully opaque ARGB 0xFFFF8800.
        Assert.Equal(0xFFFF8800u, p.Colors["Accent"]);
        // Same RGB as Neon's accent, own alpha: shifted onto the company colour.
        Assert.Equal(0x40FF8800u, p.Colors["AccentSoft"]);
        // Far from every mapped colour: kept.
        Assert.Equal(Palette.Neon.Colors["Bg0"], p.Colors["Bg0"]);

        // Truncated JSON: the pack is treated as absent, so no palette.
        Pack("{\"schema\":1,\"colors\":");
        CompanyBranding.Initialize();
        Assert.Null(CompanyBranding.CompanyPalette());
    }

    /// <summary>Answers from a table of addresses, 404 for the rest.</summary>
    private sealed class Table(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        /// <summary>
        /// Matches on the full absolute URI string, so the ".sig" address must be listed
        /// separately.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.ToString(), out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task Manifest_is_returned_only_with_a_matching_signature()
    {
        var manifest = "{\"programs\":[]}"u8.ToArray();
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(SigningKey(), 0));
        signer.BlockUpdate(manifest, 0, manifest.Length);
        // The signature is served as base64 ASCII text, not raw bytes.
        var sig = System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(signer.GenerateSignature()));
        const string url = "https://updates.test/latest.json";

        var good = new HttpClient(new Table(new() { [url] = manifest, [url + ".sig"] = sig }));
        Assert.Equal("{\"programs\":[]}", await ManifestSignature.FetchVerifiedAsync(good, url, default));

        var changed = (byte[])manifest.Clone();
        // Byte 2 is 'p' (0x70); XOR 1 makes it 'q', so the body no longer matches the signature.
        changed[2] ^= 1;
        var tampered = new HttpClient(new Table(new() { [url] = changed, [url + ".sig"] = sig }));
        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestSignature.FetchVerifiedAsync(tampered, url, default));

        // No ".sig" entry, so the signature request gets a 404 and verification must fail too.
        var unsigned = new HttpClient(new Table(new() { [url] = manifest }));
        await Assert.ThrowsAsync<InvalidDataException>(() => ManifestSignature.FetchVerifiedAsync(unsigned, url, default));
    }

    /// <summary>
    /// On Unix, Environment.SetEnvironmentVariable changes only .NET's managed copy of the
    /// environment, while OpenSSL reads the native one, so setenv is called directly; 1 overwrites
    /// an existing value.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static readonly string Trusted = Path.Combine(AppContext.BaseDirectory, "trusted.pem");

    /// <summary>Runs the update stand-in on a free port, trusted by this process, and points the company pack at it.</summary>
    private static async Task<Microsoft.AspNetCore.Builder.WebApplication> StandIn(string package, string version, byte[]? key = null)
    {
        // The HttpClient trusts the roots in SSL_CERT_FILE (the process's own environment, which
        // OpenSSL reads when the first certificate is checked).
        UpdateServer.Certificate();
        File.WriteAllText(Trusted, File.ReadAllText(UpdateServer.CertificateFile));
        setenv("SSL_CERT_FILE", Trusted, 1);
        // Port 0 lets the OS choose a free loopback port; the listener is stopped to release it
        // for the server.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = UpdateServer.Start(package, version, "", port, signingKey: key);
        await server.StartAsync();
        // Doubled braces are literal braces in the interpolated string.
        Pack($"{{\"schema\":1,\"updateUrl\":\"https://127.0.0.1:{port}/latest.json\"}}");
        CompanyBranding.Initialize();
        return server;
    }

    [Fact]
    public async Task Update_from_the_stand_in_is_offered_and_downloaded_only_with_the_right_hash()
    {
        var package = Path.Combine(_config, "ViseNotes.exe");
        // 300,000 bytes cycling 0–255, which is the size the offer must report.
        File.WriteAllBytes(package, Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray());
        await using var server = await StandIn(package, "99.0.0");

        var offer = await UpdateService.CheckAsync(true);
        Assert.NotNull(offer);
        Assert.Equal(("99.0.0", 300_000L), (offer!.Version, offer.Size));

        var reports = new ConcurrentBag<double>();
        // ConcurrentBag because Progress<T> may invoke its callback on thread-pool threads.
        var file = await UpdateService.DownloadAsync(offer, new Progress<double>(reports.Add));
        Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(file));

        // 64 characters, the length of a SHA-256 hex string, but not the package's hash.
        var wrong = offer with { Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(wrong, null));
        // Requires that the folder which held the first download has no files left after the
        // rejected one.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }

    [Fact]
    public async Task Catalogue_with_a_bad_signature_gives_no_offer()
    {
        var package = Path.Combine(_config, "ViseNotes.exe");
        File.WriteAllBytes(package, new byte[] { 1, 2, 3 });
        // The catalogue is signed with a different 32-byte key, so its signature does not verify.
        await using var server = await StandIn(package, "99.0.0", key: new byte[32]);

        // With false the failed check yields null; with true the same failure surfaces as
        // InvalidDataException.
        Assert.Null(await UpdateService.CheckAsync(false));
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.CheckAsync(true));
    }
}
