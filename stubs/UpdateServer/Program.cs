// Stand-in for the update server of ViseNotes, which can't be had here. It serves, on this machine
// and over HTTPS with a certificate it makes itself, the update catalogue for one package file
// (name, version, commit, SHA-256 and size taken from the file), the catalogue's detached Ed25519
// signature made with the private key in update-signing.key (it matches the public key in
// ManifestSignature), and the package file itself.
//
//   dotnet run --project stubs/UpdateServer -- <package file> <version> [commit] [--port 8443] [--tamper]
//
// --tamper serves package bytes that differ from the ones the catalogue's hash was made from.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ViseNotes.Stubs;

public static class UpdateServer
{
    public static async Task Main(string[] args)
    {
        // The value after --port is no positional argument, so it is never taken for the commit.
        int portAt = Array.IndexOf(args, "--port");
        var plain = args.Where((a, i) => !a.StartsWith("--") && (portAt < 0 || i != portAt + 1)).ToList();
        if (plain.Count < 2)
        {
            Console.Error.WriteLine("Aufruf: UpdateServer <Paketdatei> <Version> [Commit] [--port 8443] [--tamper]");
            Environment.Exit(2);
        }
        int port = portAt >= 0 && portAt + 1 < args.Length ? int.Parse(args[portAt + 1]) : 8443;
        var app = Start(plain[0], plain[1], plain.Count > 2 ? plain[2] : "", port, args.Contains("--tamper"));
        await app.StartAsync();
        Console.WriteLine($"Update-Liste: https://127.0.0.1:{port}/latest.json");
        Console.WriteLine($"Zertifikat:   {CertificateFile}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>The certificate's PEM file, to be trusted by the machine (see the README).</summary>
    public static string CertificateFile => Path.Combine(AppContext.BaseDirectory, "update-server.crt");

    /// <summary>Builds the server; the caller starts and stops it. <paramref name="signingKey"/>
    /// replaces the key of update-signing.key.</summary>
    public static WebApplication Start(string package, string version, string commit, int port, bool tamper = false, byte[]? signingKey = null)
    {
        var bytes = File.ReadAllBytes(package);
        var name = Path.GetFileName(package);
        var sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var url = $"https://127.0.0.1:{port}/files/{Uri.EscapeDataString(name)}";
        // One entry for each desktop head (WindowsPlatform, DesktopPlatform), both with this file.
        object Entry(string program, string fileKey) => new
        {
            name = program, version, commit, version_label = version, built_at = DateTimeOffset.Now.ToString("o"),
            files = new Dictionary<string, object> { [fileKey] = new { url, sha256, size = bytes.LongLength } },
        };
        var catalogue = JsonSerializer.SerializeToUtf8Bytes(new { programs = new[] { Entry("ViseNotes", "exe"), Entry("ViseNotes-Linux", "deb") } });
        var signature = Convert.ToBase64String(Sign(catalogue, signingKey));
        if (tamper) bytes[^1] ^= 0xFF;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(Certificate())));
        var app = builder.Build();
        app.MapGet("/latest.json", () => Results.Bytes(catalogue, "application/json"));
        app.MapGet("/latest.json.sig", () => Results.Text(signature));
        app.MapGet("/files/{file}", (string file) => file == name ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());
        return app;
    }

    private static byte[] Sign(byte[] data, byte[]? key)
    {
        key ??= Convert.FromBase64String(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing.key")).Trim());
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(key, 0));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>A self-signed certificate for 127.0.0.1 and localhost, made once and kept beside the program.</summary>
    public static X509Certificate2 Certificate()
    {
        var keyFile = Path.ChangeExtension(CertificateFile, ".key");
        if (File.Exists(CertificateFile) && File.Exists(keyFile))
            return X509Certificate2.CreateFromPemFile(CertificateFile, keyFile);
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=ViseNotes Update-Server (Stand-in)", ecdsa, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        File.WriteAllText(CertificateFile, cert.ExportCertificatePem());
        File.WriteAllText(keyFile, ecdsa.ExportPkcs8PrivateKeyPem());
        return X509Certificate2.CreateFromPemFile(CertificateFile, keyFile);
    }
}
