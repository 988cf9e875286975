/*
 * Runs ServiceController against sc.exe and a throwaway data folder. Each test instance creates a
 * unique temp folder and points EVNORA_DATA_DIR at it. Dispose stops the service if it is running,
 * clears the variable and deletes the folder. The shared collection keeps these tests from
 * overlapping TrayTests, which sets the same process-wide variable. Eventually polls a check such
 * as Answers, which asks whether the root page on a port contains "Evnora".
 */
namespace Evnora.Tray.Tests;

using System.Net;
using System.Net.Sockets;

/// <summary>Drives the service through sc.exe: on PATH, stubs/sc.exe off Windows (see the README).</summary>
[Collection("EVNORA_DATA_DIR")]
public sealed class ServiceControllerTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so every instance gets its own folder
    /// name.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "evnora-tests-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceController _service = new("Evnora");

    public ServiceControllerTests()
    {
        Directory.CreateDirectory(_dataDir);
        Environment.SetEnvironmentVariable("EVNORA_DATA_DIR", _dataDir);
    }

    public void Dispose()
    {
        // A test that fails midway would otherwise leave the service running for the next test.
        if (_service.IsRunning())
            _service.Stop();
        Environment.SetEnvironmentVariable("EVNORA_DATA_DIR", null);
        Directory.Delete(_dataDir, true);
    }

    private static bool Eventually(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline)
            Thread.Sleep(100);
        // The condition is checked once more after the deadline, so one that turns true just past
        // the ten seconds still returns true.
        return condition();
    }

    private static bool Answers(int port)
    {
        try
        {
            using var client = new WebClient();
            return client.DownloadString($"http://localhost:{port}/").Contains("Evnora");
        }
        catch (WebException)
        {
            // A refused or failed request surfaces as WebException and counts as no answer. Other
            // exceptions propagate.
            return false;
        }
    }

    [Fact]
    public void Start_restart_and_stop_drive_the_service_on_its_configured_port()
    {
        // Binding to port 0 makes the OS pick a free loopback port. Stopping the listener releases
        // that port for the service to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // With $$, single braces stay literal and {{port}} interpolates, so port 51234 writes
        // {"port": 51234}.
        File.WriteAllText(Path.Combine(_dataDir, "config.json"), $$"""{"port": {{port}}}""");

        Assert.Equal(_dataDir, _service.GetDataDir());
        Assert.Equal(port, _service.GetPort());

        _service.Start();
        Assert.True(_service.IsRunning());
        Assert.True(Eventually(() => Answers(port)));

        _service.Restart();
        Assert.True(_service.IsRunning());
        Assert.True(Eventually(() => Answers(port)));

        _service.Stop();
        Assert.True(Eventually(() => !_service.IsRunning()));
        // This is checked once, without polling, because IsRunning has already gone false.
        Assert.False(Answers(port));
    }

    [Fact]
    public void The_port_is_8080_without_a_readable_config()
    {
        Assert.Equal(8080, _service.GetPort());
        // A missing file and malformed JSON both land in GetPort's catch-all and fall back to
        // 8080.
        File.WriteAllText(Path.Combine(_dataDir, "config.json"), "{ not json");
        Assert.Equal(8080, _service.GetPort());
    }

    [Fact]
    public void The_service_counts_as_stopped_when_sc_exe_cannot_be_run()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With PATH holding only the empty data folder, the test expects sc.exe not to start. Sc
        // then returns empty output, QueryState finds no STATE and IsRunning is false. PATH is
        // restored in finally for the tests that follow.
        Environment.SetEnvironmentVariable("PATH", _dataDir);
        try
        {
            Assert.False(_service.IsRunning());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
