using EmailDesk.Imap;

namespace EmailDesk;

/// <summary>
/// File, Message Rules: the rules in the order they run, each said the way MailRule.Describe says
/// it; made, changed, removed, turned on and off and reordered here, and run at once on the
/// folder on screen if asked.
/// </summary>
public class RulesDialog : FieldDialog
{
    /// <summary>Copies of the rules given; the caller reads them back after OK.</summary>
    public List<MailRule> Rules { get; }
    /// <summary>The rules to run now on the folder on screen, or null when none was asked for.</summary>
    public List<MailRule>? ApplyNow { get; private set; }
    private readonly List<(string Code, string Shown)> _folders;
    private readonly List<string> _addresses;
    private readonly ListBox _list = new() { Height = 240, HorizontalScrollbar = true };

    public RulesDialog(List<MailRule> rules, List<(string Code, string Shown)> folders, List<string> addresses, MailRule? select)
        : base("Message Rules - Email Desk")
    {
        Rules = rules.Select(r => r.Clone()).ToList();
        _folders = folders;
        _addresses = addresses;
        AddField("&Rules, in the order they run:", _list, 760);
        AddRow(new Button { Text = "&New..." }).Click += (_, _) => Edit(-1);
        AddRow(new Button { Text = "&Change..." }).Click += (_, _) => Edit(_list.SelectedIndex);
        AddRow(new Button { Text = "Re&move" }).Click += (_, _) => Remove();
        AddRow(new Button { Text = "Turn On or &Off" }).Click += (_, _) => Toggle();
        AddRow(new Button { Text = "Move &Up" }).Click += (_, _) => Shift(-1);
        AddRow(new Button { Text = "Move Do&wn" }).Click += (_, _) => Shift(1);
        AddRow(new Button { Text = "&Apply Now to the Folder on Screen..." }).Click += (_, _) => PickApplyNow();
        AddButtons("OK", center: true);
        // Enter in the list changes the rule instead of pressing OK.
        _list.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Edit(_list.SelectedIndex); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Remove(); }
            else if (e.KeyCode == Keys.Space) { e.SuppressKeyPress = true; Toggle(); }
            else if (e.Control && e.KeyCode is Keys.Up or Keys.Down) { e.SuppressKeyPress = true; Shift(e.KeyCode == Keys.Up ? -1 : 1); }
        };
        Fill(select is null ? 0 : rules.IndexOf(select));
        Shown += (_, _) => _list.Focus();
    }

    /// <summary>A folder by the name the folder list shows for it; a folder no longer listed by its code.</summary>
    private string FolderName(string code) => _folders.FirstOrDefault(f => f.Code == code).Shown ?? code;

    private void Fill(int select)
    {
        _list.Items.Clear();
        foreach (var r in Rules) _list.Items.Add(r.Describe(FolderName));
        if (Rules.Count == 0) _list.Items.Add("(no rules yet: choose New)");
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
    }

    private void Edit(int i)
    {
        // -1, or the placeholder row, makes a new rule.
        var exists = i >= 0 && i < Rules.Count;
        using var dlg = new RuleEditor(exists ? Rules[i] : new MailRule(), _folders, _addresses, false);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (exists) Rules[i] = dlg.Rule; else { Rules.Add(dlg.Rule); i = Rules.Count - 1; }
        Fill(i);
        _list.Focus();
    }

    private void Remove()
    {
        var i = _list.SelectedIndex;
        if (i < 0 || i >= Rules.Count) return;
        Rules.RemoveAt(i);
        Fill(i);
        ScreenReader.Speak(this, "Removed.", true);
    }

    private void Toggle()
    {
        var i = _list.SelectedIndex;
        if (i < 0 || i >= Rules.Count) return;
        Rules[i].Enabled = !Rules[i].Enabled;
        Fill(i);
        ScreenReader.Speak(this, Rules[i].Enabled ? "On." : "Off.", true);
    }

    private void Shift(int by)
    {
        var i = _list.SelectedIndex;
        var to = i + by;
        if (i < 0 || i >= Rules.Count || to < 0 || to >= Rules.Count) return;
        (Rules[i], Rules[to]) = (Rules[to], Rules[i]);
        Fill(to);
        _list.Focus();
        ScreenReader.Speak(this, $"Moved to {to + 1} of {Rules.Count}.", true);
    }

    /// <summary>Asks for one rule or all that are on, then closes as OK so they are saved and run.</summary>
    private void PickApplyNow()
    {
        // The runner skips a rule that is off, so only rules that are on are offered.
        var on = Rules.Where(r => r.Enabled).ToList();
        if (on.Count == 0) { ScreenReader.Speak(this, "No rule is on.", true); return; }
        var i = ChooseDialog.Choose(this, "Apply Rules Now - Email Desk", "&Run on the messages in the folder on screen:",
            on.Select(r => r.Describe(FolderName)).Prepend("Every rule that is on, in order"));
        if (i < 0) return;
        ApplyNow = i == 0 ? on : [on[i - 1]];
        DialogResult = DialogResult.OK;
    }
}
