/*
 * Edits a copy of a mail rule in one of two layouts: the full form with every condition and
 * action, or a filing form with only the name, the sender and the destination folder. Both folder
 * boxes list "(none)" and then the folders given, and _codes turns a box index less one back into
 * a folder code. Rule calls Read, which builds a new rule from the controls each time it is read,
 * and OK runs Check to refuse a rule that is unnamed, has no condition or does nothing.
 */
namespace EmailDesk.Imap;

/// <summary>
/// One message rule: when a message meets the conditions, what to do with it. With filing, the
/// short form for filing mail like the message on screen into a folder.
/// </summary>
public class RuleEditor : FieldDialog
{
    private readonly MailRule _rule;
    private readonly bool _filing;
    /// <summary>Folder codes in the order of the folder lists' items after their first, "(none)".</summary>
    private readonly List<string> _codes;
    private readonly TextBox _name = new();
    private readonly TextBox _from = new(), _to = new(), _cc = new(), _subject = new(), _body = new(), _forward = new();
    private readonly CheckBox _all = new() { Text = "For all message&s" }, _attachment = new() { Text = "Has an &attachment" }, _high = new() { Text = "&High priority" };
    private readonly NumericUpDown _larger = new() { Maximum = 10_000_000 };
    private readonly ComboBox _any = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _account = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _move = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _copy = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _delete = new() { Text = "D&elete it" }, _read = new() { Text = "Mar&k as read" }, _flag = new() { Text = "Fla&g it" },
        _watch = new() { Text = "&Watch the conversation" }, _ignore = new() { Text = "&Ignore the conversation" },
        _server = new() { Text = "Delete it from the se&rver" }, _stop = new() { Text = "Sto&p processing more rules" };
    private readonly List<string> _addresses;

    /// <summary>A copy of the rule given, with what was chosen here.</summary>
    public MailRule Rule => Read();

    public RuleEditor(MailRule rule, List<(string Code, string Shown)> folders, List<string> addresses, bool filing)
        : base(filing ? "Automatically File Messages Like This - Email Desk" : "Message Rule - Email Desk")
    {
        _rule = rule;
        _filing = filing;
        // A copy, so folders added below never change the caller's list.
        var shown = folders.ToList();
        // A folder that isn't listed now (its account didn't answer) is kept, shown by its code.
        foreach (var code in new[] { rule.MoveTo, rule.CopyTo })
            if (code.Length > 0 && !shown.Any(f => f.Code == code)) shown.Add((code, code));
        _codes = shown.Select(f => f.Code).ToList();
        foreach (var box in new[] { _move, _copy })
        {
            box.Items.Add("(none)");
            foreach (var f in shown) box.Items.Add(f.Shown);
        }
        // An empty or missing code gives IndexOf -1, and +1 selects "(none)"; a code at position 1
        // in _codes selects item 2.
        _move.SelectedIndex = _codes.IndexOf(rule.MoveTo) + 1;
        _copy.SelectedIndex = _codes.IndexOf(rule.CopyTo) + 1;
        _addresses = addresses.ToList();
        // An account not among the given addresses is appended so the rule's own choice can still
        // be shown and kept.
        if (rule.AccountId.Length > 0 && !_addresses.Contains(rule.AccountId)) _addresses.Add(rule.AccountId);

        // AddField returns the control it adds, so its text is set on the same line.
        AddField("Rule &name:", _name, 420).Text = rule.Name;
        _from.Text = rule.FromContains;
        if (filing)
        {
            AddField("Mail &from (the sender's address or name contains):", _from, 420);
            AddField("File it &in:", _move, 420);
            AddNote("The messages like it in the folder on screen are filed now, and new ones as they arrive.");
        }
        else
        {
            // No groups: Mono sizes a group by its caption rather than its fields. Each line holds
            // its label beside its field, or several check boxes, so the whole rule fits on screen.
            AddNote("When a message arrives. A box may hold several words, separated by ; or , and any one of them matches.");
            AddField("&From contains:", _from, 420, Line());
            AddField("&To contains:", _to, 420, Line()).Text = rule.ToContains;
            AddField("&Cc contains:", _cc, 420, Line()).Text = rule.CcContains;
            AddField("S&ubject contains:", _subject, 420, Line()).Text = rule.SubjectContains;
            AddField("&Message contains:", _body, 420, Line()).Text = rule.BodyContains;
            // The stored size is set straight into the box, so it must lie within the box's 0 to
            // 10,000,000 range.
            AddField("&Larger than, in KB (0 for any size):", _larger, 100, Line()).Value = rule.LargerThanKB;
            Line().Controls.AddRange([_attachment, _high, _all]);
            var how = Line();
            // Item 1 means any one condition is enough, which is what MatchAny stores.
            AddField("Com&bine the conditions:", _any, 200, how).Items.AddRange(["every one must be met", "any one is enough"]);
            _any.SelectedIndex = rule.MatchAny ? 1 : 0;
            AddField("Onl&y mail to:", _account, 200, how).Items.Add("any of my addresses");
            foreach (var a in _addresses) _account.Items.Add(a);
            // Item 0 stands for any address, an empty AccountId; an address at position 0 in
            // _addresses is item 1.
            _account.SelectedIndex = _addresses.IndexOf(rule.AccountId) + 1;
            (_attachment.Checked, _high.Checked, _all.Checked) = (rule.HasAttachment, rule.HighPriority, rule.AllMessages);

            AddNote("Do this:");
            AddField("Mo&ve to folder:", _move, 420, Line());
            AddField("C&opy to folder:", _copy, 420, Line());
            AddField("Forwar&d to (addresses):", _forward, 420, Line()).Text = rule.ForwardTo;
            Line().Controls.AddRange([_delete, _read, _flag, _watch]);
            Line().Controls.AddRange([_ignore, _server, _stop]);
            (_delete.Checked, _read.Checked, _flag.Checked, _watch.Checked) = (rule.Delete, rule.MarkRead, rule.Flag, rule.Watch);
            (_ignore.Checked, _server.Checked, _stop.Checked) = (rule.Ignore, rule.DeleteFromServer, rule.StopProcessing);
            foreach (var c in new[] { _attachment, _high, _all, _delete, _read, _flag, _watch, _ignore, _server, _stop }) c.AutoSize = true;
        }
        AddButtons("OK", center: true).Click += (_, _) => Check();
        // The filing form opens on its folder box, the full form on the rule's name.
        Shown += (_, _) => { var first = filing ? (Control)_move : _name; first.Focus(); };
    }

    /// <summary>
    /// Each Line is a non-wrapping row, filled by the caller with a label and field or with several
    /// check boxes.
    /// </summary>
    private FlowLayoutPanel Line() => AddRow(new FlowLayoutPanel { WrapContents = false });

    /// <summary>A rule that can't match or does nothing is not saved.</summary>
    private void Check()
    {
        // Read builds the same rule that Rule returns, so the checks see exactly what the caller
        // will get; only the first failure is reported.
        var r = Read();
        if (r.Name.Length == 0) Fail(_name, "Give the rule a name.");
        else if (_filing && r.FromContains.Length == 0) Fail(_from, "Say whose mail to file.");
        else if (_filing && r.MoveTo.Length == 0) Fail(_move, "Choose the folder to file it in.");
        else if (!r.HasConditions && !r.AllMessages && r.AccountId.Length == 0) Fail(_from, "Choose at least one condition, or For all messages.");
        else if (r.MoveTo.Length + r.CopyTo.Length + r.ForwardTo.Length == 0 && !(r.Delete || r.MarkRead || r.Flag || r.Watch || r.Ignore || r.DeleteFromServer))
            Fail(_move, "Choose at least one thing for the rule to do.");
    }

    private MailRule Read()
    {
        // Cloned so the rule given is never changed; every read of Rule returns a new object.
        var r = _rule.Clone();
        r.Name = _name.Text.Trim();
        r.FromContains = _from.Text.Trim();
        // Index 0, "(none)", gives an empty code; index n gives _codes[n - 1].
        string Folder(ComboBox box) => box.SelectedIndex > 0 ? _codes[box.SelectedIndex - 1] : "";
        r.MoveTo = Folder(_move);
        // The short form shows only the sender and the folder; the rest stays as it was given.
        if (_filing) return r;
        r.ToContains = _to.Text.Trim();
        r.CcContains = _cc.Text.Trim();
        r.SubjectContains = _subject.Text.Trim();
        r.BodyContains = _body.Text.Trim();
        r.LargerThanKB = (int)_larger.Value;
        (r.HasAttachment, r.HighPriority, r.AllMessages, r.MatchAny) = (_attachment.Checked, _high.Checked, _all.Checked, _any.SelectedIndex == 1);
        r.AccountId = _account.SelectedIndex > 0 ? _addresses[_account.SelectedIndex - 1] : "";
        r.CopyTo = Folder(_copy);
        r.ForwardTo = _forward.Text.Trim();
        (r.Delete, r.MarkRead, r.Flag, r.Watch) = (_delete.Checked, _read.Checked, _flag.Checked, _watch.Checked);
        (r.Ignore, r.DeleteFromServer, r.StopProcessing) = (_ignore.Checked, _server.Checked, _stop.Checked);
        return r;
    }
}
