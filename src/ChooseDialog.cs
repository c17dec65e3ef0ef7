using System.Windows.Forms;

// A plain list to pick from, with the list already focused so a screen reader goes straight into it.

namespace EmailDesk;

public class ChooseDialog : FieldDialog
{
    readonly ListBox _list = new() { Height = 200, HorizontalScrollbar = true };

    ChooseDialog(string title, string label, IEnumerable<string> items) : base(title)
    {
        AddField(label, _list);
        foreach (var i in items) _list.Items.Add(i);
        // The first item is preselected, so OK without moving returns 0; an empty list leaves the
        // index at -1.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        AddButtons("OK");

        // A double-click accepts the item under it, the same as OK.
        _list.DoubleClick += (_, _) => DialogResult = DialogResult.OK;
        Shown += (_, _) => _list.Focus();
    }

    // The chosen index, or -1.
    public static int Choose(IWin32Window owner, string title, string label, IEnumerable<string> items)
    {
        using var d = new ChooseDialog(title, label, items);
        return d.ShowDialog(owner) == DialogResult.OK ? d._list.SelectedIndex : -1;
    }
}
