using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EmailDesk;

/// <summary>
/// Keeps a main window right for an assistive technology client. Windows hides focus rectangles
/// and access-key underlines until a key is pressed; while a screen reader runs (Narrator and the
/// others set the screen reader flag) the window shows them from the start, which the partly
/// sighted who use one also follow. A screen reader that starts while the window is open is
/// noticed when Windows tells of the changed flag.
/// </summary>
public static class A11y
{
    public static void Watch(Form form)
    {
        ShowCuesIfReading(form);
        // Windows reports the screen reader flag changing as an accessibility preference change.
        UserPreferenceChangedEventHandler changed = (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.Accessibility) ShowCuesIfReading(form);
        };
        SystemEvents.UserPreferenceChanged += changed;
        // SystemEvents holds its handlers for good, so the closed window lets go of it.
        form.FormClosed += (_, _) => SystemEvents.UserPreferenceChanged -= changed;
    }

    static void ShowCuesIfReading(Form form)
    {
        if (!ScreenReader.Running || form.IsDisposed) return;
        // UIS_CLEAR of UISF_HIDEFOCUS | UISF_HIDEACCEL, passed on by Windows to every child.
        SendMessage(form.Handle, WM_CHANGEUISTATE, (IntPtr)(UIS_CLEAR | (UISF_HIDEFOCUS | UISF_HIDEACCEL) << 16), IntPtr.Zero);
    }

    const int WM_CHANGEUISTATE = 0x0127, UIS_CLEAR = 2, UISF_HIDEFOCUS = 1, UISF_HIDEACCEL = 2;
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
}
