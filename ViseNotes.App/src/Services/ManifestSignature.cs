/*
 * Downloads the update list as raw bytes, then its detached signature, checks the signature over
 * exactly those bytes, and only then decodes them as UTF-8. Failures on the signature side all
 * become InvalidDataException, while errors from the first download pass through unchanged.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ViseNotes.App.Services;

/// <summary>
/// Lädt die Update-Liste mit ihrer abgetrennten Ed25519-Signatur (dieselbe Adresse mit „.sig“,
/// Base64) und gibt sie nur zurück, wenn die Signatur zum öffentlichen Schlüssel passt.
/// </summary>
public static class ManifestSignature
{
    private static readonly byte[] PublicKey = Convert.FromBase64String("AKA+Rx/kDhm2wY16J2nMeChSGCFRh+IggMlEvT+XtZ0=");

    public static async Task<string> FetchVerifiedAsync(HttpClient http, string url, CancellationToken ct)
    {
        // The bytes stay undecoded so that the check covers exactly what the server sent.
        var manifest = await http.GetByteArrayAsync(url, ct);
        byte[] signature;
        try
        {
            // Trim drops a trailing newline the .sig file may carry, which Base64 decoding would
            // reject.
            signature = Convert.FromBase64String((await http.GetStringAsync(url + ".sig", ct)).Trim());
        }
        catch (Exception ex) when (ex is HttpRequestException or FormatException)
        {
            throw new InvalidDataException("Die Update-Liste ist nicht signiert.", ex);
        }
        if (!Verify(manifest, signature))
            throw new InvalidDataException("Die Signatur der Update-Liste stimmt nicht.");
        return Encoding.UTF8.GetString(manifest);
    }

    private static bool Verify(byte[] data, byte[] signature)
    {
        var verifier = new Ed25519Signer();
        // false puts the signer into verify mode.
        verifier.Init(false, new Ed25519PublicKeyParameters(PublicKey, 0));
        verifier.BlockUpdate(data, 0, data.Length);
        return verifier.VerifySignature(signature);
    }
}
