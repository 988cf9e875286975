/*
 * Tests the Run-key toggle, the first-run balloon flag and the log window against the real
 * current-user registry and a temporary data folder. KeepingValue records a registry value before
 * a test and restores or deletes it afterwards, even when an assertion throws. The log test points
 * EVNORA_DATA_DIR at its own folder, which is why it shares a collection with
 * ServiceControllerTests.
 */
namespace Evnora.Tray.Tests;

using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>StartupManager, FirstRunFlag and the log window; tests that touch HKCU leave it as they found it.</summary>
[Collection("EVNORA_DATA_DIR")] // the variable is the process's: ServiceControllerTests set it too
public sealed class TrayTests
{
    /// <summary>Runs <paramref name="test"/>, then puts the HKCU value back as it was.</summary>
    private static void KeepingValue(string keyPath, string name, Action test)
    {
        // before is null both when the key is missing and when the value is absent. In either case
        // the finally deletes the value.
        object? before;
        using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
            before = key?.GetValue(name);
        try
        {
            test();
        }
        finally
        {
            // CreateSubKey opens the key or creates it, so the restore also works when the key did
            // not exist before.
            using var key = Registry.CurrentUser.CreateSubKey(keyPath);
            if (before is null)
                key.DeleteValue(name, false);
            else
                key.SetValue(name, before);
        }
    }

    [Fact]
    public void Start_at_login_writes_and_deletes_the_Run_value()
    {
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        KeepingValue(runKey, "Evnora", () =>
        {
            // The value must be exactly the quoted executable path, which here is the test host's.
            StartupManager.SetEnabled(true);
            Assert.True(StartupManager.IsEnabled());
            using (var key = Registry.CurrentUser.OpenSubKey(runKey))
                Assert.Equal($"\"{Application.ExecutablePath}\"", key!.GetValue("Evnora"));

            StartupManager.SetEnabled(false);
            Assert.False(StartupManager.IsEnabled());
        });
    }

    [Fact]
    public void The_first_run_balloon_once_shown_stays_shown()
    {
        KeepingValue(@"Software\Evnora", "TrayBalloonShown", () =>
        {
            // Afterwards KeepingValue puts back whatever flag the user already had.
            FirstRunFlag.MarkShown();
            Assert.True(FirstRunFlag.AlreadyShown());
        });
    }

    [Fact]
    public void The_log_window_shows_the_newest_log_or_says_there_is_none()
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "evnora-tests-" + Guid.NewGuid().ToString("N"));
        // The temp path is absolute, so FullName equals the Path.Combine string the form puts in
        // its "No log found" line.
        var logs = Directory.CreateDirectory(Path.Combine(dataDir, "logs")).FullName;
        Environment.SetEnvironmentVariable("EVNORA_DATA_DIR", dataDir);
        try
        {
            using (var form = new LogViewerForm(new ServiceController("Evnora")))
                Assert.Equal([$"No log found in {logs}."], form.Controls.OfType<TextBox>().Single().Lines);

            File.WriteAllText(Path.Combine(logs, "old.log"), "old line");
            // old.log is backdated an hour, so evnora.log is the newest no matter how close
            // together the writes land.
            File.SetLastWriteTimeUtc(Path.Combine(logs, "old.log"), DateTime.UtcNow.AddHours(-1));
            // With mixed \r\n and \n endings plus a trailing newline, the form must still show
            // exactly two lines.
            File.WriteAllText(Path.Combine(logs, "evnora.log"), "first line\r\nsecond line\n");

            using (var form = new LogViewerForm(new ServiceController("Evnora")))
                Assert.Equal(["first line", "second line"], form.Controls.OfType<TextBox>().Single().Lines);
        }
        finally
        {
            // The variable is cleared before the folder is deleted, so later tests fall back to
            // the default data folder.
            Environment.SetEnvironmentVariable("EVNORA_DATA_DIR", null);
            Directory.Delete(dataDir, true);
        }
    }
}
