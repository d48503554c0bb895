using System.Runtime.Versioning;
using Microsoft.Win32;

namespace NVR.App.Services;

/// <summary>
/// Windows autostart via the per-user Run registry key. A value left under the legacy
/// name is removed whenever the setting is written.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "NvrBlink";
    private const string LegacyValueName = "NVR";

    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true) ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // The legacy value is removed on both enable and disable, so only the current name can
        // remain.
        key.DeleteValue(LegacyValueName, throwOnMissingValue: false);

        if (enabled)
        {
            var path = Environment.ProcessPath;
            // If the process path is unknown, enabling only removes the legacy value and writes
            // nothing.
            if (!string.IsNullOrEmpty(path))
            {
                // The path is quoted so spaces in it survive, and --tray starts the app minimised
                // to the tray.
                key.SetValue(ValueName, $"\"{path}\" --tray");
            }
        }
        else
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        // Only the presence of the value is checked, not whether its path still matches this
        // executable.
        return key?.GetValue(ValueName) is not null;
    }
}
