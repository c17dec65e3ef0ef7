/*
 * Asks for one line of text and returns it trimmed through Value; any starting text comes up fully
 * selected so typing replaces it.
 */
namespace EmailDesk;

/// <summary>
/// One field with a label.
/// </summary>
public class NameDialog : FieldDialog
{
    readonly TextBox _box;
    public string Value => _box.Text.Trim();

    public NameDialog(string title, string label, string text = "")
        : base(title)
    {
        _box = AddField(label, new TextBox { Text = text }, 320);
        AddButtons("OK", true);
        Shown += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }
}
