/*
 * Keeps a working copy of the blocked-sender list and shows it in a list box. Add and Remove, also
 * reached with the Insert and Delete keys, change only that copy and then rebuild the box through
 * Fill, which reselects a row by its index. The caller's list is never changed, so closing without
 * reading Blocked leaves it as it was.
 */
namespace EmailDesk;

/// <summary>The senders whose new mail goes straight to Deleted Items: added and taken off here.</summary>
public class BlockedSendersDialog : FieldDialog
{
    /// <summary>A copy of the list given; the caller reads it back after OK.</summary>
    public List<string> Blocked { get; }
    private readonly ListBox _list = new() { Height = 200, HorizontalScrollbar = true };

    public BlockedSendersDialog(List<string> blocked) : base("Blocked Senders - Email Desk")
    {
        Blocked = blocked.ToList();
        AddField("&Blocked senders:", _list, 440);
        AddRow(new Button { Text = "&Add..." }).Click += (_, _) => Add();
        AddRow(new Button { Text = "&Remove" }).Click += (_, _) => Remove();
        AddButtons("OK", center: true);
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Remove(); }
            else if (e.KeyCode == Keys.Insert) { e.SuppressKeyPress = true; Add(); }
        };
        Fill(0);
        Shown += (_, _) => _list.Focus();
    }

    private void Fill(int select)
    {
        _list.Items.Clear();
        foreach (var b in Blocked) _list.Items.Add(b);
        if (Blocked.Count == 0) _list.Items.Add("(nobody is blocked: choose Add)");
        // With no entries the placeholder is the only row, so Clamp(select, 0, 0) selects it;
        // removing the last of three entries calls Fill(2), which clamps to row 1, the new last
        // entry.
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
    }

    private void Add()
    {
        using var dlg = new NameDialog("Block a Sender - Email Desk", "&Address or domain to block (someone@example.com or @example.com):");
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
        // One entry is listed once, whatever its case.
        var i = Blocked.FindIndex(b => b.Equals(dlg.Value, StringComparison.OrdinalIgnoreCase));
        if (i < 0) { Blocked.Add(dlg.Value); i = Blocked.Count - 1; }
        Fill(i);
        _list.Focus();
    }

    private void Remove()
    {
        var i = _list.SelectedIndex;
        // With an empty list the placeholder is row 0 and Blocked.Count is 0, so the check stops
        // the placeholder from being removed.
        if (i < 0 || i >= Blocked.Count) return;
        Blocked.RemoveAt(i);
        Fill(i);
        ScreenReader.Speak(this, "Removed.", true);
    }
}
