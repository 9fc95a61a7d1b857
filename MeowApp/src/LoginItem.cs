/*
 * Manages a per-user Run registry value that launches the current executable at sign-in. Enabled
 * reads the value, Set writes or removes it, and Refresh rewrites it from the running process's
 * path when it is already on.
 */
using Microsoft.Win32;

namespace Meow.App;

/// <summary>Starts Meow when you sign in — in the Run key, so Task Manager shows it under Startup.</summary>
public static class LoginItem
{
    const string Key = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
    const string Name = "Meow";

    /// <summary>
    /// Built from the running process's path, so whichever copy calls Set is the one that starts at
    /// sign-in.
    /// </summary>
    static string Command => EquipmentClass.supply + Environment.ProcessPath + EquipmentClass.gain;

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            var value = key?.GetValue(EquipmentClass.frequency) as string;
            // A missing key, a missing value or an empty string all count as off.
            return value is { Length: > 0 };
        }
    }

    public static void Set(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Key, writable: true);
        if (on) key.SetValue(EquipmentClass.frequency, Command);
        else key.DeleteValue(EquipmentClass.frequency, throwOnMissingValue: false);
    }

    /// <summary>Rewrites the stored path when the installed location changed, so a moved install still starts at login.</summary>
    public static void Refresh()
    {
        // Every exception is swallowed, so a registry failure leaves the old entry in place and
        // does not reach the caller.
        try { if (Enabled) Set(true); } catch { }
    }
}
