using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ViseNotes.App.Services;

namespace ViseNotes.Windows;

/// <summary>
/// Windows-specific desktop integration.
/// </summary>
internal sealed class WindowsPlatform : DesktopPlatform
{
    /// <summary>
    /// The data root is chosen once, on first use: beside the program if that folder is writable,
    /// otherwise in the roaming profile.
    /// </summary>
    private static readonly Lazy<string> Root = new(() =>
    {
        string local = LegacyData.Adopt(Path.Combine(AppContext.BaseDirectory, "PeldevioNotes-Daten"), Path.Combine(AppContext.BaseDirectory, "ViseNotes-Daten"));
        try
        {
            Directory.CreateDirectory(local);
            // CreateDirectory succeeds on an existing folder even without write access, so a real
            // test write decides. Any failure selects the profile.
            string probe = Path.Combine(local, ".schreibtest");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return local;
        }
        catch
        {
            string roaming = LegacyData.Adopt(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LegacyData.OldName), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ViseNotes"));
            Directory.CreateDirectory(roaming);
            return roaming;
        }
    });

    /// <inheritdoc />
    public override string Name => "Windows";
    /// <inheritdoc />
    public override string DataDirectory => Root.Value;
    /// <inheritdoc />
    public override string CacheDirectory => Path.Combine(Path.GetTempPath(), "ViseNotes");
    /// <inheritdoc />
    public override string DefaultLibrary => LegacyData.Library(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
    /// <inheritdoc />
    public override string UpdateEntry => "ViseNotes";
    /// <inheritdoc />
    public override string UpdateFileKey => "exe";

    /// <inheritdoc />
    public override void OpenUrl(string url)
    {
        // A document may contain hostile links.  ProcessStart with
        // UseShellExecute accepts arbitrary protocol and executable associations,
        // so allow only navigations that the recipient visibly intended.
        if (!IsSafeToOpen(url)) return;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
        }
        catch
        {
            // A failed shell association must never corrupt user content.
        }
    }

    /// <inheritdoc />
    public override void Notify(string title, string text)
    {
        // No system notification is shown on Windows.
    }


    internal static bool IsSafeToOpen(string url)
    {
        // Relative or malformed strings are rejected. Http(s) needs a host, and mailto is allowed
        // as is. Anything else opens only if it is an existing local, non-UNC directory, never a
        // file or share.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return false;
        if (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) return !string.IsNullOrEmpty(u.Host);
        if (u.Scheme == Uri.UriSchemeMailto) return true;
        return u.IsFile && !u.IsUnc && Directory.Exists(u.LocalPath);
    }

    /// <summary>
    /// Installs a downloaded .exe by replacing the running executable. Windows
    /// locks a running .exe but allows renaming it, so the running file is moved
    /// aside and the downloaded one takes its place; it is started right away.
    /// </summary>
    public override Task<string?> InstallUpdateAsync(string file)
    {
        string? exe = Environment.ProcessPath;
        if (exe is null || !File.Exists(exe)) return Task.FromResult<string?>("Die laufende Programmdatei wurde nicht gefunden. Bitte die neue Version von der Download-Seite laden.");
        // The timestamp keeps aside names unique to the second and matches the ".old-*" pattern
        // that CleanupOldVersions deletes.
        string aside = exe + ".old-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        // An install still named PeldevioNotes.exe receives the new file as ViseNotes.exe. Its old copy
        // is removed through the PeldevioNotes.exe.old-* pattern.
        string target = Path.GetFileName(exe).Equals("PeldevioNotes.exe", StringComparison.OrdinalIgnoreCase) ? Path.Combine(Path.GetDirectoryName(exe)!, "ViseNotes.exe") : exe;
        try
        {
            File.Move(exe, aside);
            // Restores the running file's name if the download cannot take its place, then
            // rethrows. Only access denial becomes a message, and other exceptions reach the
            // caller.
            try { File.Move(file, target); } catch { File.Move(aside, exe); throw; }
        }
        catch (UnauthorizedAccessException)
        {
            return Task.FromResult<string?>("ViseNotes darf seine Programmdatei hier nicht ersetzen (z. B. unter „C:\\Programme“). Bitte die neue Version von https://updates.example/download laden.");
        }
        // The new process starts and removes the replaced copy
        // in CleanupOldVersions.
        try
        {
            var psi = new ProcessStartInfo(target) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target)! };
            Process.Start(psi)?.Dispose();
            // Exits only after the new process has started. If starting fails, the new file is
            // already in place, so the message defers it to the next start.
            Environment.Exit(0);
        }
        catch
        {
            return Task.FromResult<string?>("Das Update ist installiert und gilt ab dem nächsten Start.");
        }
        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Removes executables replaced by earlier updates; called at startup.
    /// </summary>
    public static void CleanupOldVersions()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe is null) return;
            foreach (string old in Directory.EnumerateFiles(Path.GetDirectoryName(exe)!, Path.GetFileName(exe) + ".old-*").Concat(Directory.EnumerateFiles(Path.GetDirectoryName(exe)!, "PeldevioNotes.exe.old-*")))
            {
                // A copy that is still locked is skipped and retried on a later start.
                try { File.Delete(old); } catch { }
            }
        }
        catch { }
    }
}
