/*
 * Turns launch-at-sign-in on or off for the current user by writing or deleting one value under
 * the Windows Run registry key; both methods swallow registry errors, so a failure reads as
 * disabled or does nothing.
 */
using System;
using Microsoft.Win32;

namespace BravoVel.Desktop.Services;

public static class AutoStart
{
    const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "BravoVel";

    public static bool IsEnabled()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts as enabled; a missing key or a value of another type
            // reads as false.
            return k?.GetValue(ValueName) is string;
        }
        catch { return false; }
    }

    public static void Set(bool enabled)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true)
                          ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            if (k is null) return;
            if (enabled)
            {
                var exe = Environment.ProcessPath ?? "";
                // The path is quoted so that spaces in the install folder still launch; nothing is
                // written when the process path is unknown.
                if (!string.IsNullOrEmpty(exe)) k.SetValue(ValueName, "\"" + exe + "\"");
            }
            else if (k.GetValue(ValueName) is not null)
                k.DeleteValue(ValueName, false);
        }
        catch { /* best-effort */ }
    }
}
