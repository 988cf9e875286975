namespace Evnora.Tray;

internal static class Program
{
    /// <summary>Starts the tray: no main window, only the icon and its menu.</summary>
    [STAThread]
    private static void Main()
    {
        // Must run before any control is created for the styles to apply.
        Application.EnableVisualStyles();
        // Runs the message loop with no form until the context exits.
        Application.Run(new TrayApplicationContext());
    }
}
