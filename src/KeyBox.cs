namespace EmailDesk;

/// <summary>
/// A box that takes the next key pressed in it, with its Ctrl, Shift and Alt, as its value:
/// Options uses it for the key that hides and shows Email Desk. Backspace or Delete on its own
/// clears it; Tab, Enter and Escape keep their usual jobs in the dialog.
/// </summary>
public class KeyBox : TextBox
{
    Keys _keys;

    public KeyBox()
    {
        ReadOnly = true;
        BackColor = SystemColors.Window;
        ShortcutsEnabled = false;
    }

    public Keys Keys
    {
        get => _keys;
        set { _keys = value; Text = HideKey.Name(value); }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        e.SuppressKeyPress = true;
        // A modifier on its own is only the start of the key.
        if (e.KeyCode is Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin) return;
        Keys = e.Modifiers == Keys.None && e.KeyCode is Keys.Back or Keys.Delete ? Keys.None : e.KeyData;
        ScreenReader.Speak(this, Text, interrupt: true);
    }
}
