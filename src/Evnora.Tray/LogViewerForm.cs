/*
 * Fills a read-only, non-wrapping monospace text box once, at construction, with the lines of the
 * most recently written *.log file under the logs folder of the service's data folder. If there is
 * no such file, it shows a single line naming the folder it looked in.
 */
namespace Evnora.Tray;

/// <summary>Shows the newest log file of the service's logs folder.</summary>
internal sealed class LogViewerForm : Form
{
    public LogViewerForm(ServiceController service)
    {
        Text = "Evnora Logs";
        Size = new Size(900, 600);
        Controls.Add(new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Dock = DockStyle.Fill,
            Font = new Font(FontFamily.GenericMonospace, 9f),
            Lines = ReadNewestLog(Path.Combine(service.GetDataDir(), "logs")),
        });
    }

    /// <summary>The lines of the newest *.log file, read while the service keeps writing it.</summary>
    private static string[] ReadNewestLog(string logsDir)
    {
        // A missing folder and a folder without any *.log file both leave newest null. Otherwise
        // the file with the latest LastWriteTimeUtc wins.
        var newest = Directory.Exists(logsDir)
            ? new DirectoryInfo(logsDir).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()
            : null;
        if (newest is null)
            return [$"No log found in {logsDir}."];

        var lines = new List<string>();
        // FileShare.ReadWrite lets the open succeed while the service still holds the file open
        // for writing. ReadLine splits on both \r\n and \n, so "a\r\nb\n" yields two lines and no
        // trailing empty one.
        using var reader = new StreamReader(new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        while (reader.ReadLine() is { } line)
            lines.Add(line);
        return lines.ToArray();
    }
}
