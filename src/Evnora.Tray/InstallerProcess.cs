/*
 * Launches an installer elevated through the shell with silent, no-restart switches and wraps the
 * process so callers can poll whether it has exited and read its exit code.
 */
namespace Evnora.Tray;

using System.Diagnostics;

/// <summary>Starts the downloaded installer elevated and silently, and exposes its exit state.</summary>
internal sealed class InstallerProcess : IInstallerRun
{
    private readonly Process _process;

    private InstallerProcess(Process process)
    {
        _process = process;
    }

    public bool HasExited => _process.HasExited;

    public int ExitCode => _process.ExitCode;

    public static IInstallerRun Start(string installer)
    {
        var process = Process.Start(
            new ProcessStartInfo(installer)
            {
                Arguments = "/VERYSILENT /NORESTART /SUPPRESSMSGBOXES",
                UseShellExecute = true,
                Verb = "runas",
            });

        // Process.Start can return null when no new process is started; callers then get null
        // rather than a wrapper.
        return process is not null ? new InstallerProcess(process) : null;
    }
}
