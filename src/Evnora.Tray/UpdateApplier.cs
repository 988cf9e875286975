using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evnora.Tray;

internal enum NoticeLevel
{
    Info,
    Warning,
    Error,
}

/// <summary>A launched installer run — see the <c>Func&lt;string, IInstallerRun&gt; launch</c> param.</summary>
internal interface IInstallerRun
{
    bool HasExited { get; }
    int ExitCode { get; }
}

/// <summary>
/// Applies staged updates from the tray poll and keeps an attempt record so a cut-short install can
/// be reported on a later start. At most one installer is tracked at a time.
/// </summary>
internal sealed class UpdateApplier
{
    private readonly Func<string> _updatesDir;
    private readonly string _attemptPath;
    private readonly string _appDir;
    private readonly Action<string, string, NoticeLevel> _notify;
    private readonly Func<string, IInstallerRun> _launch;
    // (updatesDir, applyPath, installerPath) -> true when the staged update can be trusted.
    private readonly Func<string, string, string, bool> _isTrusted;
    /// <summary>
    /// Non-null from launch until a poll sees the run exit; while set, PollAndApply starts nothing
    /// new.
    /// </summary>
    private IInstallerRun? _running;

    public UpdateApplier(
        Func<string> updatesDir,
        string attemptPath,
        string appDir,
        Action<string, string, NoticeLevel> notify,
        Func<string, IInstallerRun> launch,
        Func<string, string, string, bool> isTrusted)
    {
        _updatesDir = updatesDir;
        _attemptPath = attemptPath;
        _appDir = appDir;
        _notify = notify;
        _launch = launch;
        _isTrusted = isTrusted;
    }

    /// <summary>
    /// Looks for the attempt record left by an update this tray launched. A record whose
    /// version is now installed is cleared silently; one that has aged out or can't be
    /// compared with the installed version is dropped; one that is still inconsistent
    /// after the grace window is reported and then cleared.
    /// </summary>
    public void ReportInterruptedUpdate()
    {
        AttemptRecord? record;
        try
        {
            if (!File.Exists(_attemptPath))
                return;
            record = JsonSerializer.Deserialize<AttemptRecord>(File.ReadAllText(_attemptPath));
        }
        catch
        {
            // An unreadable record is left in place and examined again on the next tray start.
            return;
        }

        var version = record?.version;
        if (string.IsNullOrEmpty(version))
        {
            TryDelete(_attemptPath);
            return;
        }

        // Milliseconds since the attempt began; record is non-null here because a null record has
        // no version.
        var elapsed = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - record!.startedAt;
        var (installed, installedBuild) = ReadInstalledVersion();

        // A record left over from an install that already completed successfully.
        if (installed is not null
            && string.Equals(installed, version, StringComparison.Ordinal)
            && (record.build is not > 0 || installedBuild is null || installedBuild >= record.build))
        {
            TryDelete(_attemptPath);
            return;
        }

        // Aged out, or no readable installed version to compare against: drop the record.
        if (elapsed > 24 * 60 * 60 * 1000 || string.IsNullOrEmpty(installed))
        {
            TryDelete(_attemptPath);
            return;
        }

        // Recent but still inconsistent: only report once the grace window has passed.
        if (elapsed > 180_000)
        {
            _notify(
                "Evnora update didn't finish",
                $"The update to {version} did not complete. You can run the installer manually from {_updatesDir()}, or download the latest version from updates.example.",
                NoticeLevel.Warning
            );
            TryDelete(_attemptPath);
        }
    }

    /// <summary>
    /// Reads the installed version and build number from package.json in the app folder;
    /// (null, null) when the file is missing or unreadable.
    /// </summary>
    private (string? version, int? build) ReadInstalledVersion()
    {
        try
        {
            var pkgPath = Path.Combine(_appDir, "package.json");
            if (!File.Exists(pkgPath))
                return (null, null);
            using var doc = JsonDocument.Parse(File.ReadAllText(pkgPath));
            var version = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
            int? build = doc.RootElement.TryGetProperty("buildNumber", out var b) && b.TryGetInt32(out var n)
                ? n
                : null;
            return (version, build);
        }
        catch
        {
            return (null, null);
        }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    public void PollAndApply()
    {
        // Has our installer finished? Check before looking for new work.
        CheckRunningInstaller();
        if (_running is not null)
            return; // busy with an install — don't double-launch

        var dir = _updatesDir();
        var applyPath = Path.Combine(dir, "apply.json");
        if (!File.Exists(applyPath))
            return;

        ApplyMarker? marker;
        try
        {
            marker = JsonSerializer.Deserialize<ApplyMarker>(File.ReadAllText(applyPath));
        }
        catch
        {
            return; // mid-write; try again next tick
        }

        var installer = marker?.installerPath;
        var expectedSha256 = marker?.sha256;
        // The expected hash must be 64 characters, the hex length of a SHA-256 digest.
        if (string.IsNullOrEmpty(installer) || expectedSha256?.Length != 64 || !IsStagedInstaller(dir, installer))
        {
            TryDelete(applyPath); // malformed / wrong shape — don't retry forever
            return;
        }
        if (!File.Exists(installer))
        {
            TryDelete(applyPath);
            Warn($"Update installer not found:\n{installer}");
            return;
        }

        // Install only from a folder no one else could have written to.
        if (!_isTrusted(dir, applyPath, installer))
        {
            TryDelete(applyPath);
            Warn("The update was not installed: other accounts can write to "
                + dir
                + ". Run the latest installer from updates.example once to secure that folder.");
            return;
        }

        // Hashed only after the folder passed the trust check. Every rejection deletes the marker
        // so a bad update isn't retried each tick.
        if (!Sha256Matches(installer, expectedSha256))
        {
            TryDelete(applyPath);
            Warn("The downloaded update failed its integrity check and was not installed.");
            return;
        }

        // Marker removed so the next tick can't start the same installer again. The attempt record
        // is written before launch so a cut-short install still leaves a trace.
        TryDelete(applyPath);
        WriteAttemptRecord(marker!);
        LaunchInstaller(installer, marker!.version);
    }

    /// <summary>
    /// If our launched installer has exited, a failure exit code means the update failed.
    /// A clean exit is not reported here: success is confirmed later by the
    /// installed-version check.
    /// </summary>
    private void CheckRunningInstaller()
    {
        var running = _running;
        if (running is null || !running.HasExited)
            return;
        _running = null;

        // A clean exit keeps the attempt record; the next start's check clears it once the
        // installed version matches.
        if (running.ExitCode == 0)
            return;

        // Cleared because the failure is reported now; otherwise the next start would report it
        // again.
        TryDelete(_attemptPath);
        _notify("Evnora Update Failed",
            $"The installer exited with code {running.ExitCode}. Try running it manually from {_updatesDir()}.",
            NoticeLevel.Error);
    }

    /// <summary>
    /// Only accept an .exe that sits directly in the updates folder.
    /// </summary>
    private static bool IsStagedInstaller(string updatesDir, string installer)
    {
        try
        {
            // Full paths resolve relative parts and ".." so the comparison sees the real folder.
            // Only a file directly inside the updates folder matches, not one in a subfolder.
            var installerPath = Path.GetFullPath(installer);
            var directory = Path.GetDirectoryName(installerPath);
            return string.Equals(directory, Path.GetFullPath(updatesDir), StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetExtension(installerPath), ".exe", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private void LaunchInstaller(string installer, string? version)
    {
        try
        {
            _notify("Evnora", $"Installing update{(string.IsNullOrEmpty(version) ? "" : " " + version)}…", NoticeLevel.Info);
            _running = _launch(installer);
        }
        catch (Win32Exception)
        {
            // UAC declined / exe moved between our check and the launch: nothing is
            // running, so clear the attempt record since nothing was interrupted.
            TryDelete(_attemptPath);
        }
    }

    private void WriteAttemptRecord(ApplyMarker marker)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_attemptPath)!);
            File.WriteAllText(_attemptPath, JsonSerializer.Serialize(new AttemptRecord
            {
                version = marker.version,
                build = marker.build,
                startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }));
        }
        catch
        {
            // best-effort
        }
    }

    /// <summary>Streams the file to hash it rather than loading it whole.</summary>
    private static bool Sha256Matches(string path, string expectedHex)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        // BitConverter gives uppercase pairs joined by dashes ("AB-CD-…"); stripping and
        // lowercasing makes case in the expected hex irrelevant.
        var hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        return string.Equals(hash, expectedHex.Trim().ToLowerInvariant(), StringComparison.Ordinal);
    }

    private void Warn(string message)
    {
        _notify("Evnora Update", message, NoticeLevel.Warning);
    }

    /// <summary>
    /// Property names are lowercase to match the JSON keys, since System.Text.Json matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed class ApplyMarker
    {
        public string? version { get; set; }
        public int? build { get; set; }
        public string? platform { get; set; }
        public string? installerPath { get; set; }
        public string? sha256 { get; set; }
    }

    private sealed class AttemptRecord
    {
        public string? version { get; set; }
        public int? build { get; set; }
        public long startedAt { get; set; }
    }
}
