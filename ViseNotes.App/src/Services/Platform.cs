/*
 * Declares the platform abstraction the app calls for data, cache and library folders, update
 * installation, licensing, reminders, notifications and sharing. Default members cover store
 * updates and account sign-in, so implementations may leave them out. DesktopPlatform is the Linux
 * implementation, with virtual members that subclasses can override. Platform.Current holds the
 * active instance; it starts as the desktop one and can be replaced.
 */
using System.Diagnostics;
using Avalonia.Platform.Storage;
namespace ViseNotes.App.Services;

/// <summary>Plattformdienste.</summary>
public interface IPlatform
{
    bool IsMobile { get; }
    string Name { get; }
    string DataDirectory { get; }
    string CacheDirectory { get; }
    string DefaultLibrary { get; }
    bool CanChooseLibrary { get; }
    string UpdateEntry { get; }
    string UpdateFileKey { get; }

    Task<string?> InstallUpdateAsync(string file);
    void OpenUrl(string url);
    Task WriteStorageFileAsync(IStorageFile target, string localFile);

    bool RequiresLicense { get; }
    string DeviceId { get; }
    string DeviceName { get; }
    IEnumerable<string> ReadSiblingLicenses();

    void ScheduleReminders(IReadOnlyList<ReminderInfo> reminders);
    void Notify(string title, string text);
    bool ShareText(string subject, string text);
    bool ShareFile(string path, string mime, string subject);

    /// <summary>
    /// Unless overridden, store updates are reported as unavailable and sign-in throws an
    /// AccountSignInException with code "unsupported".
    /// </summary>
    bool UpdatesViaStore => false;
    void OpenStore() { }

    bool AccountSignInAvailable => false;
    Task<AccountTokens> SignInWithAccountAsync(string clientId, string nonce)
        => throw new AccountSignInException("unsupported", "Die Anmeldung mit GalvoVel ist hier nicht verfügbar.");
}

/// <summary>One alarm.</summary>
public sealed record ReminderInfo(string Key, string NoteId, string Title, string Text, DateTime When);

/// <summary>Desktop-Standard (Linux).</summary>
public class DesktopPlatform : IPlatform
{
    public virtual bool IsMobile => false;
    public virtual string Name => "Linux";
    public virtual string DataDirectory
    {
        get
        {
            // Follows XDG_CONFIG_HOME and falls back to ~/.config when it is unset or empty.
            // Reading the property may move a legacy-named folder into place, but only while the
            // new folder does not exist.
            var cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var root = !string.IsNullOrEmpty(cfg) ? cfg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return LegacyData.Adopt(Path.Combine(root, LegacyData.OldName), Path.Combine(root, "ViseNotes"));
        }
    }
    public virtual string CacheDirectory
    {
        get
        {
            // Cache uses XDG_CACHE_HOME or ~/.cache. Unlike the data directory, no legacy folder
            // is adopted here.
            var c = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            return Path.Combine(!string.IsNullOrEmpty(c) ? c : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache"), "ViseNotes");
        }
    }
    public virtual string DefaultLibrary
    {
        get
        {
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // When no documents folder is reported, or it is just the home folder, a German
            // "Dokumente" folder is preferred if present, otherwise "Documents".
            if (string.IsNullOrEmpty(docs) || docs == Environment.GetFolderPath(Environment.SpecialFolder.UserProfile))
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Dokumente");
                docs = Directory.Exists(d) ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            }
            return LegacyData.Library(docs);
        }
    }

    public virtual bool CanChooseLibrary => true;
    public virtual string UpdateEntry => "ViseNotes-Linux";
    public virtual string UpdateFileKey => "deb";

    /// <summary>
    /// Returns a completed null result without doing anything.
    /// </summary>
    public virtual Task<string?> InstallUpdateAsync(string file) => Task.FromResult<string?>(null);

    public virtual void OpenUrl(string url)
    {
        // xdg-open is started directly, with the URL as one argument even where it holds spaces
        // or quotes; a missing binary or other failure is ignored.
        try { Process.Start(new ProcessStartInfo("xdg-open") { UseShellExecute = false, ArgumentList = { url } })?.Dispose(); }
        catch { }
    }

    public virtual bool RequiresLicense => false;
    public virtual string DeviceId => Environment.MachineName;
    public virtual string DeviceName => Environment.MachineName;

    public virtual IEnumerable<string> ReadSiblingLicenses()
        => Array.Empty<string>();

    public virtual async Task WriteStorageFileAsync(IStorageFile target, string localFile)
    {
        // Ziel mit lokalem Pfad: direkt per Datei-APIs; sonst über den Stream schreiben.
        var path = target.TryGetLocalPath();
        if (path is not null)
        {
            // A local target path is overwritten in place by a plain file copy.
            File.Copy(localFile, path, overwrite: true);
            return;
        }
        await using var src = File.OpenRead(localFile);
        await using var dst = await target.OpenWriteAsync();
        // Truncating first keeps bytes of a longer previous file from remaining after the new
        // content. A non-seekable stream is written as opened.
        if (dst.CanSeek) dst.SetLength(0);
        await src.CopyToAsync(dst);
    }

    public virtual void ScheduleReminders(IReadOnlyList<ReminderInfo> reminders) { }

    public virtual void Notify(string title, string text)
    {
        try
        {
            // Arguments are passed separately without a shell, so title and text reach notify-send
            // unchanged. A missing binary or any failure is swallowed.
            Process.Start(new ProcessStartInfo("notify-send")
            {
                UseShellExecute = false,
                ArgumentList = { "--app-name=ViseNotes", "--icon=visenotes", title, text },
            })?.Dispose();
        }
        catch { }
    }

    public virtual bool ShareText(string subject, string text) => false;

    public virtual bool ShareFile(string path, string mime, string subject) => false;
}

public static class Platform
{
    /// <summary>
    /// Settable so startup code can install a different implementation before services use it.
    /// </summary>
    public static IPlatform Current { get; set; } = new DesktopPlatform();
}

public sealed record AccountTokens(string IdToken, string AccessToken);

public sealed class AccountSignInException : Exception
{
    public AccountSignInException(string code, string message) : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Short machine-readable reason, kept apart from the user-facing message.
    /// </summary>
    public string Code { get; }
}
