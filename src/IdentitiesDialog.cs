namespace EmailDesk;

/// <summary>
/// The identities, each with its own addresses and settings: which one to work as, a new one, and
/// whether to ask at the next start. At startup it only asks which one to work as.
/// </summary>
public class IdentitiesDialog : FieldDialog
{
    readonly ListBox _list = new() { Height = 160 };
    List<string> _names = [];
    readonly bool _startup;

    /// <summary>The identity chosen ("" for the main one), or null when cancelled or none is chosen.</summary>
    public string? SwitchTo { get; private set; }

    public IdentitiesDialog(bool startup) : base(startup ? "Which Identity? - Email Desk" : "Identities - Email Desk")
    {
        _startup = startup;
        AddField("&Work as:", _list, 360);
        if (!startup) AddRow(new Button { Text = "&New Identity..." }).Click += (_, _) => New();
        var ask = AddRow(new CheckBox { Text = "&Ask which identity to work as the next time Email Desk starts", Checked = Identities.AskAtStart });
        AddButtons("OK", true);
        if (startup)
        {
            // Nothing else is on screen yet, so it shows where it can be found.
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            Speak = "Which identity do you want to work as?";
        }
        FormClosing += (_, _) =>
        {
            if (DialogResult != DialogResult.OK) return;
            if (_list.SelectedIndex >= 0) SwitchTo = _names[_list.SelectedIndex];
            Identities.AskAtStart = ask.Checked;
        };
        Fill(Settings.Identity);
        Shown += (_, _) => _list.Focus();
    }

    void Fill(string select)
    {
        _names = Identities.All();
        _list.Items.Clear();
        foreach (var n in _names)
            _list.Items.Add((n.Length == 0 ? "Main identity" : n) + (n != Settings.Identity ? "" : _startup ? " (used last time)" : " (in use now)"));
        _list.SelectedIndex = Math.Max(0, _names.IndexOf(select));
    }

    void New()
    {
        var name = "";
        while (true)
        {
            using var d = new NameDialog("New Identity - Email Desk", "&Name of the identity:", name);
            if (d.ShowDialog(this) != DialogResult.OK) return;
            name = d.Value;
            // It names a folder, so what Windows refuses in a file name is refused here.
            string? problem = name.Trim('.').Length == 0 ? "Give the identity a name."
                : name.IndexOfAny([.. Path.GetInvalidFileNameChars(), .. "\\/:*?\"<>|"]) >= 0 ? "A name can't hold any of \\ / : * ? \" < > |."
                : _names.Contains(name, StringComparer.OrdinalIgnoreCase) ? "There is already an identity called " + name + "."
                : null;
            if (problem == null) break;
            MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        Identities.Add(name);
        Fill(name);
        _list.Focus();
        ScreenReader.Speak(this, "Made " + name + ". OK works as it, starting Email Desk again.");
    }
}
