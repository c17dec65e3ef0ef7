/*
 * Lets the user pick a destination folder from a list, or name a new folder instead. The list
 * shows display names, and a separate list keeps each path at the same index.
 */
namespace EmailDesk;

public class MoveDialog : FieldDialog
{
    readonly ListBox _list = new() { Height = 260, IntegralHeight = false, HorizontalScrollbar = true };
    /// <summary>
    /// Paths in the same order as the list items, so the selected index maps straight to a path.
    /// </summary>
    readonly List<string> _names;

    /// <summary>The full name of the chosen folder, or null when none is chosen.</summary>
    public string Folder => _list.SelectedIndex < 0 || _list.SelectedIndex >= _names.Count ? null : _names[_list.SelectedIndex];

    /// <summary>Set when a new folder is asked for.</summary>
    public string NewFolder { get; private set; }

    public MoveDialog(string what, IEnumerable<(string Path, string Display)> folders)
        : base("Move to Folder - Email Desk")
    {
        // Taken once, so both lists come from the same pass over the folders and stay aligned.
        var pairs = folders.ToList();
        _names = pairs.Select(f => f.Path).ToList();
        AddField("Move " + what + " to:", _list, 440);
        foreach (var (_, display) in pairs) _list.Items.Add(display);
        // With no folders, nothing is selected and Folder returns null.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        var made = AddRow(new Button { Text = "&New Folder..." });
        made.Click += (_, _) =>
        {
            using var dialog = new NameDialog("New Folder - Email Desk", "Name of the new &folder:");
            // A cancelled or blank name keeps this dialog open.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Value.Length == 0) return;
            NewFolder = dialog.Value;
            DialogResult = DialogResult.OK;
        };
        AddButtons("&Move", true);
        // A double-click accepts the selected folder, as Move does.
        _list.DoubleClick += (_, _) => DialogResult = DialogResult.OK;
        Shown += (_, _) => _list.Focus();
    }
}
