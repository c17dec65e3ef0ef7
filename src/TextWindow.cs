using System.Windows.Forms;

namespace EmailDesk;

/// <summary>A window of plain, accessible text, read with the arrow keys like any textbox.</summary>
public class TextWindow : FieldDialog
{
    public TextWindow(string title, string text) : base(title + " - Email Desk")
    {
        TextBox box = AddText(title, text, 260);
        AddButtons("&Close", false);
        // Focus waits for Shown, once the window is visible. Select(0, 0) puts the caret at the
        // start with nothing selected.
        Shown += (_, _) => { box.Focus(); box.Select(0, 0); };   // start at the first line
    }
}
