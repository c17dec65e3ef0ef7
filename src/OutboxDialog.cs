/*
 * Three dialogs share this file. The Outbox dialog reads the waiting messages from MainForm, lets
 * the selected one be sent at once or removed after a Yes/No question, and rebuilds its list after
 * each action. The quick replies dialog edits its own copy of the replies in Replies, using
 * ReplyTextDialog to write each one. Pick shows the replies on single lines and returns the chosen
 * one with its line breaks intact.
 */
using MimeKit;

namespace EmailDesk;

/// <summary>The Outbox: messages waiting to be sent, and letting one be sent or taken out.</summary>
public class OutboxDialog : FieldDialog
{
    private readonly MainForm _main;
    private readonly ListBox _list = new() { Height = 220, HorizontalScrollbar = true };
    /// <summary>
    /// Row i of _list is _items[i]. When nothing is waiting, the list has one placeholder row that
    /// has no entry here.
    /// </summary>
    private List<(string Id, MainForm.OutboxItem Item, MimeMessage Msg)> _items = [];

    public OutboxDialog(MainForm main) : base("Outbox - Email Desk")
    {
        _main = main;
        AddField("&Messages waiting to be sent:", _list, 560);
        AddRow(new Button { Text = "&Send Now" }).Click += async (_, _) => await SendNow();
        AddRow(new Button { Text = "&Take Out (don't send)" }).Click += (_, _) => TakeOut();
        AddButtons("Close", center: false);
        // Enter is the list's own key here, not the dialog's OK.
        _list.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
        _list.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SendNow(); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; TakeOut(); }
        };
        // Fill always leaves at least one row, either an item or the placeholder, so it can select
        // index 0.
        Fill();
        Shown += (_, _) => _list.Focus();
    }

    private void Fill()
    {
        // This re-reads the Outbox on every call, so after a send or removal the list matches what
        // remains and the selection goes back to the top.
        _items = MainForm.OutboxItems();
        _list.Items.Clear();
        foreach (var (_, item, msg) in _items)
            _list.Items.Add($"To {MessageText.Addresses(msg.To)}: {msg.Subject}, goes {WhenDialog.Describe(item.When)} from {item.From}");
        if (_items.Count == 0) _list.Items.Add("(nothing is waiting)");
        _list.SelectedIndex = 0;
    }

    private async Task SendNow()
    {
        // This rejects the placeholder row: index 0 fails against a count of 0.
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _items.Count) return;
        await _main.SendOutboxItemNowAsync(_items[_list.SelectedIndex].Id);
        Fill();
    }

    private void TakeOut()
    {
        if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _items.Count) return;
        var (id, _, msg) = _items[_list.SelectedIndex];
        // The default button is the second one, No, so pressing Enter keeps the message.
        if (MessageBox.Show(this, "Take the message to " + MessageText.Addresses(msg.To) + " out of the Outbox? It won't be sent.", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        MainForm.RemoveFromOutbox(id);
        Fill();
        ScreenReader.Speak(this, "Taken out.", true);
    }
}

/// <summary>
/// The saved quick replies, added, edited and removed here.
/// </summary>
public class QuickRepliesDialog : FieldDialog
{
    public List<string> Replies { get; }
    private readonly ListBox _list = new() { Height = 200, HorizontalScrollbar = true };

    public QuickRepliesDialog(IEnumerable<string> replies) : base("Quick Replies - Email Desk")
    {
        // ToList copies the replies, so adding, changing and removing here only touch Replies.
        Replies = replies.ToList();
        AddField("&Quick replies:", _list, 520);
        // Index -1 is never an existing reply, so Edit adds a new one.
        AddRow(new Button { Text = "&Add..." }).Click += (_, _) => Edit(-1);
        AddRow(new Button { Text = "&Change..." }).Click += (_, _) => Edit(_list.SelectedIndex);
        AddRow(new Button { Text = "&Remove" }).Click += (_, _) => Remove();
        AddButtons("OK", center: true);
        // Enter is the list's own key here, not the dialog's OK.
        _list.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Remove(); }
            else if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Edit(_list.SelectedIndex); }
        };
        Fill(0);
    }

    private void Fill(int select)
    {
        _list.Items.Clear();
        // Each reply is shown on one row, with every CRLF shown as " / ".
        foreach (var r in Replies) _list.Items.Add(r.Replace("\r\n", " / "));
        if (Replies.Count == 0) _list.Items.Add("(none yet: choose Add)");
        // This keeps the selection in range. With 3 replies, removing index 2 calls Fill(2); 2
        // rows remain, so the clamp selects index 1. With no replies, the placeholder row at 0 is
        // selected.
        _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
    }

    private void Edit(int i)
    {
        // The placeholder row, or any index out of range, counts as not existing, so Change on it
        // adds a new reply instead.
        var exists = i >= 0 && i < Replies.Count;
        using var dlg = new ReplyTextDialog(exists ? Replies[i] : "");
        // Cancel, or a reply that is empty after trimming, leaves Replies unchanged. It never
        // blanks an existing reply.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
        if (exists) Replies[i] = dlg.Value; else { Replies.Add(dlg.Value); i = Replies.Count - 1; }
        Fill(i);
        _list.Focus();
    }

    private void Remove()
    {
        var i = _list.SelectedIndex;
        if (i < 0 || i >= Replies.Count) return;
        Replies.RemoveAt(i);
        Fill(i);
        ScreenReader.Speak(this, "Removed.", true);
    }

    public static string? Pick(IWin32Window owner, List<string> replies)
    {
        var i = ChooseDialog.Choose(owner, "Quick Reply - Email Desk", "&Reply with:", replies.Select(r => r.Replace("\r\n", " / ")));
        // A negative index from Choose means nothing was picked, so the result is null.
        return i >= 0 ? replies[i] : null;
    }
}

/// <summary>Writing one quick reply. Enter starts a new line in the reply.</summary>
public class ReplyTextDialog : FieldDialog
{
    public string Value => _box.Text.Trim();
    private readonly TextBox _box;

    public ReplyTextDialog(string text) : base("Quick Reply - Email Desk")
    {
        _box = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 120 };
        // AddField returns the box itself, which lets the starting text be set here.
        AddField("The &reply:", _box, 460).Text = text;
        AddButtons("OK", center: true);
        Shown += (_, _) => { _box.Focus(); _box.SelectAll(); };
    }
}
