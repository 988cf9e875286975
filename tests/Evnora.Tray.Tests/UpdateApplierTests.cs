namespace Evnora.Tray.Tests;

using System.Security.Cryptography;

/// <summary>
/// Each instance works in its own temp root, with the updates folder, apply.json and the attempt
/// file beneath it.
/// </summary>
public sealed class UpdateApplierTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "evnora-tests-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _notices = [];

    public UpdateApplierTests() => Directory.CreateDirectory(UpdatesDir);

    public void Dispose() => Directory.Delete(_root, true);

    private string UpdatesDir => Path.Combine(_root, "updates");

    private string ApplyPath => Path.Combine(UpdatesDir, "apply.json");

    private string AttemptPath => Path.Combine(_root, "update-attempt.json");

    /// <summary>
    /// The trust check is replaced by a fixed answer, and notices are collected as "title:
    /// message".
    /// </summary>
    private UpdateApplier Applier(Func<string, IInstallerRun> launch, bool trusted = true) => new(
        () => UpdatesDir,
        AttemptPath,
        _root,
        (title, message, _) => _notices.Add($"{title}: {message}"),
        launch,
        (_, _, _) => trusted);

    /// <summary>Writes an installer script and the apply.json that stages it; returns the script's SHA-256.</summary>
    private string Stage(string installer, string script, string? sha256 = null)
    {
        File.WriteAllText(installer, script);
        using var sha = SHA256.Create();
        // Uppercase hex without dashes: bytes 0xAB, 0x01 give "AB-01", then "AB01". A given sha256
        // replaces the real hash.
        sha256 ??= BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(installer))).Replace("-", "");
        // In the $$ raw string, {{...}} interpolates and single braces stay JSON; JsonString
        // quotes and escapes the path.
        File.WriteAllText(ApplyPath, $$"""{"version":"1.2.0","build":7,"installerPath":{{JsonString(installer)}},"sha256":"{{sha256}}"}""");
        return sha256;
    }

    private static string JsonString(string value) => System.Text.Json.JsonSerializer.Serialize(value);

    [Fact]
    public void A_staged_installer_is_launched_once_and_its_failed_exit_reported()
    {
        var installer = Path.Combine(UpdatesDir, "setup.exe");
        var runs = Path.Combine(_root, "runs.txt");
        // A shell script named setup.exe that appends a line per run and exits with 3.
        Stage(installer, $"#!/bin/sh\necho run >> '{runs}'\nexit 3\n");
        // On Unix the script must be executable for the launcher to run it.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            System.Diagnostics.Process.Start("chmod", $"+x \"{installer}\"")!.WaitForExit();
        var applier = Applier(InstallerProcess.Start);

        // Right after the first poll, apply.json is consumed and the attempt is recorded.
        applier.PollAndApply();
        Assert.False(File.Exists(ApplyPath));
        Assert.True(File.Exists(AttemptPath));

        var deadline = DateTime.UtcNow.AddSeconds(10);
        // Keeps polling for up to 10 s until the failure notice appears; no poll may relaunch the
        // installer.
        while (!_notices.Any(n => n.StartsWith("Evnora Update Failed")) && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
            applier.PollAndApply();
        }

        Assert.Contains(_notices, n => n.StartsWith("Evnora Update Failed") && n.Contains("code 3"));
        // One line in runs.txt proves a single launch across all polls; the attempt file is gone
        // once the exit is reported.
        Assert.Single(File.ReadAllLines(runs));
        Assert.False(File.Exists(AttemptPath));
    }

    [Theory]
    [InlineData("wrong hash")]
    [InlineData("outside the updates folder")]
    [InlineData("not an .exe")]
    [InlineData("missing installer")]
    [InlineData("untrusted folder")]
    public void A_refused_update_launches_nothing(string refusal)
    {
        // Each case breaks one condition, and everything else is staged as for a valid update.
        var folder = refusal == "outside the updates folder" ? _root : UpdatesDir;
        var installer = Path.Combine(folder, refusal == "not an .exe" ? "setup.msi" : "setup.exe");
        // For "wrong hash", a 64-character value other than the script's hash is written.
        Stage(installer, "exit 0", refusal == "wrong hash" ? new string('0', 64) : null);
        if (refusal == "missing installer")
            File.Delete(installer);
        var launched = 0;

        // The launcher only counts calls; its null result is never used, because nothing may
        // launch.
        Applier(_ => { launched++; return null!; }, trusted: refusal != "untrusted folder").PollAndApply();

        Assert.Equal(0, launched);
        // A refused update still has its apply.json removed and leaves no attempt file.
        Assert.False(File.Exists(ApplyPath));
        Assert.False(File.Exists(AttemptPath));
    }

    [Theory]
    [InlineData("1.2.0", 10, false, false)]      // installed since: cleared silently
    [InlineData("1.1.0", 4, true, false)]        // past the 3-minute grace: reported once, cleared
    [InlineData("1.1.0", 1, false, true)]        // inside the grace: kept, silent
    [InlineData("1.1.0", 25 * 60, false, false)] // older than a day: dropped, silent
    public void An_interrupted_update_is_reported_once_past_the_grace(string installed, int minutesAgo, bool reported, bool kept)
    {
        // package.json in the root gives the installed version, while the attempt is for 1.2.0.
        File.WriteAllText(Path.Combine(_root, "package.json"), $$"""{"version":"{{installed}}"}""");
        // startedAt is in Unix milliseconds; 25 * 60 minutes is 25 hours.
        var startedAt = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo).ToUnixTimeMilliseconds();
        File.WriteAllText(AttemptPath, $$"""{"version":"1.2.0","build":7,"startedAt":{{startedAt}}}""");
        var applier = Applier(_ => null!);

        // Called twice, so a report repeated on the second call would show up as two notices.
        applier.ReportInterruptedUpdate();
        applier.ReportInterruptedUpdate();

        Assert.Equal(reported ? 1 : 0, _notices.Count);
        Assert.Equal(kept, File.Exists(AttemptPath));
    }
}
