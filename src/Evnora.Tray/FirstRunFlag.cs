namespace Evnora.Tray;

using Microsoft.Win32;

/// <summary>An HKCU marker: once the first-run balloon has been shown, never show it again.</summary>
internal static class FirstRunFlag
{
    private const string KeyPath = @"Software\Evnora";
    private const string ValueName = "TrayBalloonShown";

    public static bool AlreadyShown()
    {
        // A missing key gives null here, which reads as not yet shown.
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);

        // Only the value's presence counts; its data is never read.
        return key?.GetValue(ValueName) is not null;
    }

    public static void MarkShown()
    {
        // Opens the key if it exists, otherwise creates it.
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key?.SetValue(ValueName, 1);
    }
}
