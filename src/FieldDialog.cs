namespace EmailDesk;

/// <summary>
/// The plain dialog most of Email Desk's questions use: one column of labelled fields, rows and
/// groups, read top to bottom with Tab, and OK and Cancel at the bottom. Each field takes its
/// label as its accessible name, so a screen reader says what it is for.
/// </summary>
public class FieldDialog : Form
{
    readonly FlowLayoutPanel _column = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10) };
    readonly Label _problem = new() { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 4, 10, 4), ForeColor = Color.DarkRed };
    int _tab;
    int _minHeight;
    string _speak = "";
    /// <summary>Set by Fail during an OK click, so that click leaves the dialog open.</summary>
    bool _failed;

    public FieldDialog(string title)
    {
        Text = title;
        Font = SystemFonts.MessageBoxFont ?? Font;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Controls.Add(_column);
        Controls.Add(_problem);
        Load += (_, _) => FitToFields();
        // Said once the dialog is on screen, after the screen reader has read its title.
        Shown += (_, _) => { if (_speak.Length > 0) ScreenReader.Speak(this, _speak); };
    }

    /// <summary>Text for the screen reader to say when the dialog opens.</summary>
    protected string Speak { set => _speak = value; }

    /// <summary>A label and the control it names, one under the other; in a row they sit side by side.</summary>
    protected T AddField<T>(string label, T control, int width = 320, Control? container = null) where T : Control
    {
        var into = Inner(container);
        var caption = new Label { Text = label, AutoSize = true, Margin = new Padding(3, 6, 3, 0), TabIndex = _tab++ };
        control.Width = width;
        control.AccessibleName = label.Replace("&", "").Trim().TrimEnd(':');
        control.TabIndex = _tab++;
        // In a row, each label sits beside its field.
        if (into.Tag == Row)
        {
            var pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, TabIndex = caption.TabIndex };
            into.Controls.Add(pair);
            into = pair;
        }
        into.Controls.Add(caption);
        into.Controls.Add(control);
        return control;
    }

    /// <summary>A check box or button on a line of its own.</summary>
    protected T AddRow<T>(T control) where T : Control
    {
        control.AutoSize = true;
        control.TabIndex = _tab++;
        control.Margin = new Padding(3, 4, 3, 4);
        _column.Controls.Add(control);
        return control;
    }

    /// <summary>Marks the panels AddRow(group) makes.</summary>
    static readonly object Row = new();

    /// <summary>A part of a group whose fields each have their label beside them.</summary>
    protected FlowLayoutPanel AddRow(GroupBox group)
    {
        var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Tag = Row, TabIndex = _tab++ };
        Inner(group).Controls.Add(row);
        return row;
    }

    /// <summary>A captioned group; its mnemonic moves to the first field in it.</summary>
    protected GroupBox AddGroup(string caption)
    {
        var group = new GroupBox { Text = caption, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, TabIndex = _tab++ };
        group.Controls.Add(new FlowLayoutPanel { Location = new Point(6, 20), FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink });
        _column.Controls.Add(group);
        return group;
    }

    /// <summary>A few words of explanation, wrapped to the dialog's width.</summary>
    protected void AddNote(string text, Control? container = null) =>
        Inner(container).Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(640, 0), Margin = new Padding(3, 6, 3, 6) });

    /// <summary>Read-only text to read with the arrow keys, labelled like a field.</summary>
    protected TextBox AddText(string label, string text, int height) =>
        AddField(label, new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window, Height = height, Text = text }, 560);

    /// <summary>
    /// OK (with the given text) and Cancel. The dialog closes with OK once the click's own handlers
    /// have run, unless one of them failed a field or left the OK button disabled: that one is still
    /// at work (a check with the mail servers) and sets DialogResult itself.
    /// </summary>
    protected Button AddButtons(string okText, bool center = false)
    {
        var ok = new Button { Text = okText, AutoSize = true };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(10, 6, 10, 10), FlowDirection = center ? FlowDirection.LeftToRight : FlowDirection.RightToLeft };
        ok.TabIndex = 1000;
        cancel.TabIndex = 1001;
        bar.Controls.AddRange(center ? new Control[] { ok, cancel } : new Control[] { cancel, ok });
        bar.Layout += (_, _) => { if (center) bar.Padding = new Padding(Math.Max(10, (bar.Width - ok.Width - cancel.Width - 12) / 2), 6, 10, 10); };
        Controls.Add(bar);
        AcceptButton = ok;
        CancelButton = cancel;
        ok.Click += (_, _) =>
        {
            _failed = false;
            _problem.Text = "";
            BeginInvoke(new Action(() => { if (!_failed && ok.Enabled && !IsDisposed && DialogResult == DialogResult.None) DialogResult = DialogResult.OK; }));
        };
        return ok;
    }

    /// <summary>Keeps the fields' column at least this tall, the space shared above and below.</summary>
    protected void VerticalMargins(int height) => _minHeight = height;

    /// <summary>Keeps the dialog open, puts the focus on the field that needs changing, and says why.</summary>
    protected void Fail(Control control, string message)
    {
        _failed = true;
        DialogResult = DialogResult.None;
        _problem.Text = message;
        control.Focus();
        if (control is TextBox box) box.SelectAll();
        ScreenReader.Speak(this, message, interrupt: true);
    }

    /// <summary>Where a field goes: the column, the panel inside a group, or a row.</summary>
    Control Inner(Control? container) => container switch { null => _column, GroupBox g => g.Controls[0], _ => container };

    /// <summary>Sizes the dialog to its fields, no bigger than most of the screen (the column scrolls past that).</summary>
    void FitToFields()
    {
        var want = _column.PreferredSize;
        if (want.Height < _minHeight)
        {
            int extra = (_minHeight - want.Height) / 2;
            _column.Padding = new Padding(10, 10 + extra, 10, 10 + extra);
            want = _column.PreferredSize;
        }
        var screen = Screen.FromControl(this).WorkingArea;
        int below = Controls.OfType<Control>().Where(c => c != _column && c.Dock == DockStyle.Bottom).Sum(c => c.PreferredSize.Height);
        ClientSize = new Size(Math.Min(want.Width + SystemInformation.VerticalScrollBarWidth + 20, screen.Width * 9 / 10),
            Math.Min(want.Height + below + 8, screen.Height * 9 / 10));
        // A problem said by Fail wraps to the dialog's width.
        _problem.MaximumSize = new Size(ClientSize.Width, 0);
    }
}
