using System.Runtime.InteropServices;

namespace EmailDesk;

/// <summary>
/// The key that hides and shows Email Desk from any program: a Windows hot key for the main
/// window, which MainForm.WndProc answers by its id.
/// </summary>
public static class HideKey
{
    /// <summary>The id MainForm.WndProc looks for in WM_HOTKEY.</summary>
    internal const int Id = 21576;
    const uint Alt = 1, Control = 2, Shift = 4, NoRepeat = 0x4000;

    [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint key);
    [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>The key as it is said, like "Ctrl+Shift+E".</summary>
    public static string Name(Keys keys) => keys == Keys.None ? "None" : new KeysConverter().ConvertToString(keys) ?? keys.ToString();

    /// <summary>False when the key can't be had: another program has it, or there are no hot keys here.</summary>
    public static bool Register(IntPtr window, Keys keys)
    {
        Unregister(window);
        if (keys == Keys.None) return true;
        uint modifiers = NoRepeat | (keys.HasFlag(Keys.Alt) ? Alt : 0) | (keys.HasFlag(Keys.Control) ? Control : 0) | (keys.HasFlag(Keys.Shift) ? Shift : 0);
        try { return RegisterHotKey(window, Id, modifiers, (uint)(keys & Keys.KeyCode)); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Info("There are no hot keys for " + Name(keys) + " here: " + e.Message);
            return false;
        }
    }

    public static void Unregister(IntPtr window)
    {
        try { UnregisterHotKey(window, Id); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
