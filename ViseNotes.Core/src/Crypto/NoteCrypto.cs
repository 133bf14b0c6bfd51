/*
 * Seals note text with a key derived from the password and a fresh salt, and stores it as Prefix,
 * a newline, then Base64 of salt, nonce, tag and ciphertext in that order. Decrypt reads the same
 * fixed offsets back, re-derives the key from the stored salt and opens the data. The iteration
 * count and sizes are not written into the payload, so both methods depend on the same constants.
 */
using System.Security.Cryptography;
using System.Text;

namespace ViseNotes.Core.Crypto;

/// <summary>
/// Notiz-Verschlüsselung: AES-GCM (128-Bit-Tag) mit PBKDF2-SHA256
/// (210 000 Runden). Auf der Platte landet eine Base64-Notiz mit Präfix.
/// </summary>
public static class NoteCrypto
{
    /// <summary>Kennung am Dateianfang.</summary>
    public const string Prefix = "NEONOTES-AES1:";
    /// <summary>
    /// Changing any of these values makes existing notes impossible to open, since Decrypt takes
    /// them from here, not from the payload.
    /// </summary>
    private const int Iterations = 210_000;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// 32 bytes give an AES-256 key.
    /// </summary>
    private const int KeySize = 32;

    /// <summary>Enthält die Notiz eine verschlüsselte Payload?</summary>
    public static bool IsEncrypted(string body) =>
        body.TrimStart().StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>Verschlüsselt <paramref name="plain"/> (Markdown) mit dem Kennwort.</summary>
    public static string Encrypt(string plain, string password)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("Kennwort fehlt.");
        // A new salt and nonce on each call make two encryptions of the same text differ.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, KeySize);

        byte[] plainBytes = Encoding.UTF8.GetBytes(plain);
        // GCM output matches the plaintext length; empty text yields a 44-byte payload.
        byte[] cipher = new byte[plainBytes.Length];
        byte[] tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plainBytes, cipher, tag);

        // Offsets: salt 0–15, nonce 16–27, tag 28–43, ciphertext from 44.
        byte[] payload = new byte[SaltSize + NonceSize + TagSize + cipher.Length];
        salt.CopyTo(payload, 0);
        nonce.CopyTo(payload, SaltSize);
        tag.CopyTo(payload, SaltSize + NonceSize);
        cipher.CopyTo(payload, SaltSize + NonceSize + TagSize);

        // Base64 lines wrap at 76 characters with CRLF, normalised to LF; Decrypt ignores all
        // whitespace anyway.
        return Prefix + "\n" + Convert.ToBase64String(payload, Base64FormattingOptions.InsertLineBreaks)
                                          .Replace("\r\n", "\n") + "\n";
    }

    /// <summary>Entschlüsselt; wirft <see cref="System.Security.Cryptography.CryptographicException"/> bei falschem Kennwort.</summary>
    public static string Decrypt(string body, string password)
    {
        string trimmed = body.Trim();
        if (!trimmed.StartsWith(Prefix, StringComparison.Ordinal))
            throw new FormatException("Die Notiz ist nicht verschlüsselt.");

        byte[] payload;
        try
        {
            // Removes the line breaks inserted by Encrypt before decoding.
            payload = Convert.FromBase64String(new string(
                trimmed[Prefix.Length..].Where(c => !char.IsWhiteSpace(c)).ToArray()));
        }
        catch (FormatException)
        {
            // Bad Base64 is reported as CryptographicException, so callers handle a single
            // exception type.
            throw new CryptographicException("Die verschlüsselte Notiz ist beschädigt.");
        }
        // Fewer than 44 bytes cannot hold salt, nonce and tag.
        if (payload.Length < SaltSize + NonceSize + TagSize)
            throw new CryptographicException("Die verschlüsselte Notiz ist beschädigt.");

        var key = Rfc2898DeriveBytes.Pbkdf2(password, payload.AsSpan(0, SaltSize), Iterations,
                                            HashAlgorithmName.SHA256, KeySize);
        byte[] cipher = new byte[payload.Length - SaltSize - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(payload.AsSpan(SaltSize, NonceSize),
                        payload.AsSpan(SaltSize + NonceSize + TagSize),
                        payload.AsSpan(SaltSize + NonceSize, TagSize),
                        cipher);
        }
        catch (CryptographicException)
        {
            // Any tag mismatch, including altered bytes, is reported with this message.
            throw new CryptographicException("Das Kennwort ist falsch.");
        }
        return Encoding.UTF8.GetString(cipher);
    }
}
