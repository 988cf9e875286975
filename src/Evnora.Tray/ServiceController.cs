namespace Evnora.Tray;

using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Drives the Windows service through the Service Control Manager's client sc.exe, and reads
/// where the service keeps its data and which port its web UI listens on.
/// </summary>
internal sealed class ServiceController
{
    private const int DefaultPort = 8080;
    private const int RestartWaitMs = 30_000;

    /// <summary>The service's data folder unless EVNORA_DATA_DIR names another.</summary>
    public static readonly string DefaultDataDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evnora");

    private readonly string _serviceName;

    public ServiceController(string serviceName)
    {
        _serviceName = serviceName;
    }

    /// <summary>
    /// An empty EVNORA_DATA_DIR counts as unset.
    /// </summary>
    public string GetDataDir() =>
        Environment.GetEnvironmentVariable("EVNORA_DATA_DIR") is { Length: > 0 } dir ? dir : DefaultDataDir;

    /// <summary>The "port" of config.json in the data folder; 8080 when either is missing or unreadable.</summary>
    public int GetPort()
    {
        // Any failure falls back to 8080: no file, bad JSON, no "port" property, or a non-integer
        // value.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(GetDataDir(), "config.json")));
            return doc.RootElement.GetProperty("port").GetInt32();
        }
        catch
        {
            return DefaultPort;
        }
    }

    /// <summary>
    /// Anything but RUNNING counts as not running, including a null state when sc.exe can't be run.
    /// </summary>
    public bool IsRunning() => QueryState() == "RUNNING";

    public void Start() => Sc("start");

    public void Stop() => Sc("stop");

    /// <summary>Stops the service, waits (bounded) until it reports STOPPED, then starts it.</summary>
    public void Restart()
    {
        Stop();
        var watch = Stopwatch.StartNew();
        // Polls every 250 ms for at most 30 s, about 120 queries; Start is issued even if STOPPED
        // never appears.
        while (QueryState() != "STOPPED" && watch.ElapsedMilliseconds < RestartWaitMs)
        {
            Thread.Sleep(250);
        }
        Start();
    }

    /// <summary>The SID of the service's virtual account NT SERVICE\name; null where it can't be mapped.</summary>
    public string? ServiceAccountSid()
    {
        try
        {
            // Translate throws when the account can't be mapped, for instance when no such service
            // exists; that becomes null.
            return new NTAccount("NT SERVICE", _serviceName).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The word of sc.exe's STATE line (RUNNING, STOPPED…); null when there is none.</summary>
    private string? QueryState()
    {
        // A line like "STATE : 4  RUNNING" yields RUNNING; the numeric code is skipped.
        var match = Regex.Match(Sc("query"), @"STATE\s*:\s*\d+\s+(\w+)");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>Runs sc.exe hidden and returns what it printed; empty when it can't be run.</summary>
    private string Sc(string command)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("sc.exe", $"{command} {_serviceName}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
            })!;
            // Output is read to the end before WaitForExit, because waiting first could block once
            // sc.exe fills the redirected pipe.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
        catch (Win32Exception)
        {
            // Process.Start throws this when sc.exe can't be found or started; the empty output
            // makes QueryState return null.
            return "";
        }
    }
}
