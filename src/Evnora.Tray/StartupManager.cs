/*
 * Turns launch-at-login on or off for the current user by writing or deleting a single value under
 * the Run key. It reports the setting as on whenever that value exists, whatever it holds.
 */
namespace Evnora.Tray;

using Microsoft.Win32;

/// <summary>Starts the tray at login through the value "Evnora" of the HKCU Run key.</summary>
internal static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Evnora";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);

        return key?.GetValue(ValueName) is not null;
    }

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // The quotes keep an executable path with spaces as one command. DeleteValue with false
        // does not throw when the value is already absent.
        if (enabled)
            key.SetValue(ValueName, $"\"{Application.ExecutablePath}\"");
        else
            key.DeleteValue(ValueName, false);
    }
}
