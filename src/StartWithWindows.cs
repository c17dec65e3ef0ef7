/*
 * Turns starting with Windows on and off through a value under the current user's Run key: IsOn
 * reports whether the value exists, and Set writes the program's path or removes the value,
 * logging any failure instead of throwing.
 */
using Microsoft.Win32;

namespace EmailDesk;

/// <summary>Starting Email Desk when Windows starts: the Run entry in the current user's registry.</summary>
public static class StartWithWindows
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "Email Desk";

    public static bool IsOn
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(Name) != null;
        }
    }

    public static void Set(bool on)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a folder with spaces stays one command.
            if (on) key.SetValue(Name, "\"" + Application.ExecutablePath + "\"");
            else key.DeleteValue(Name, false);
        }
        catch (Exception e) { Log.Error(e, "StartWithWindows"); }
    }
}
