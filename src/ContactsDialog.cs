using MimeKit;

namespace EmailDesk;

/// <summary>
/// The address book: people and groups in one list, ticked with Space. From the main window the
/// ticked ones (or the one selected, when none is ticked) are written to; when choosing from a new
/// message they go into To, Cc or Bcc. Adding, changing and removing are saved at once.
/// </summary>
public class ContactsDialog : FieldDialog
{
    readonly CheckedListBox _list = new() { Height = 240, HorizontalScrollbar = true, IntegralHeight = false };
    /// <summary>List rows follow this order, so an index picks the contact.</summary>
    List<Contact> _shown = [];
    readonly ComboBox? _field;

    /// <summary>Read after OK when choosing: the ones to put in the message.</summary>
    public List<Contact> Chosen { get; private set; } = [];
    /// <summary>"To", "Cc" or "Bcc".</summary>
    public string ChosenField => _field?.Text ?? "To";
    /// <summary>Read after OK from the main window: the ones to write to.</summary>
    public List<Contact> WriteTo => Chosen;

    public ContactsDialog(bool choosing) : base(choosing ? "Choose from the Address Book - Email Desk" : "Address Book - Email Desk")
    {
        AddField("&People and groups (Space ticks):", _list, 480);
        _list.AccessibleDescription = "Space ticks someone. Enter takes the ticked ones, or the selected one when none is ticked. Delete removes.";
        AddRow(new Button { Text = "&New Contact..." }).Click += (_, _) => Edit(null);
        AddRow(new Button { Text = "&Change..." }).Click += (_, _) => { if (Selected is { } c) Edit(c); };
        AddRow(new Button { Text = "&Remove" }).Click += (_, _) => Remove();
        AddRow(new Button { Text = "New &Group from the Ticked..." }).Click += (_, _) => EditGroup(null);
        if (choosing)
        {
            _field = AddField("Put them &in:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 120);
            _field.Items.AddRange(["To", "Cc", "Bcc"]);
            _field.SelectedIndex = 0;
        }
        AddButtons(choosing ? "Add" : "&Write to Them");
        // Changes are saved as they are made, so leaving only closes.
        if (!choosing) ((Button)CancelButton).Text = "Close";
        _list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Remove(); } };
        FormClosing += (_, _) =>
        {
            if (DialogResult != DialogResult.OK) return;
            Chosen = [.. _list.CheckedIndices.Cast<int>().Select(i => _shown[i])];
            if (Chosen.Count == 0 && Selected is { } one) Chosen.Add(one);
        };
        Fill(null);
        if (_shown.Count == 0) Speak = "The address book is empty. Alt+N adds someone.";
        Shown += (_, _) => _list.Focus();
    }

    Contact? Selected => _list.SelectedIndex >= 0 ? _shown[_list.SelectedIndex] : null;

    /// <summary>How a row reads: "Mary Smith, mary@example.com", or "Family, group: Mary Smith, Bob".</summary>
    internal static string Describe(Contact c) => c.IsGroup
        ? c.Name + ", group: " + string.Join(", ", (c.Members ?? []).Select(m =>
            Contacts.All.FirstOrDefault(p => !p.IsGroup && p.Email.Equals(m, StringComparison.OrdinalIgnoreCase)) is { Name.Length: > 0 } p ? p.Name : m))
        : c.Name.Length > 0 ? c.Name + ", " + c.Email : c.Email;

    /// <summary>Lists the book by name, keeping what was ticked, and selects <paramref name="select"/>.</summary>
    void Fill(Contact? select)
    {
        var ticked = _list.CheckedIndices.Cast<int>().Select(i => _shown[i]).ToList();
        _shown = [.. Contacts.All.OrderBy(Describe, StringComparer.CurrentCultureIgnoreCase)];
        _list.Items.Clear();
        foreach (var c in _shown) _list.Items.Add(Describe(c), ticked.Contains(c));
        if (_shown.Count > 0) _list.SelectedIndex = select != null && _shown.Contains(select) ? _shown.IndexOf(select) : 0;
        _list.Focus();
    }

    void Edit(Contact? c)
    {
        if (c is { IsGroup: true }) { EditGroup(c); return; }
        using var d = new ContactDialog(c);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        if (c == null) Contacts.All.Add(c = new Contact());
        // Groups hold their members by address, so a changed address is changed in them too.
        foreach (var g in Contacts.All.Where(x => x.IsGroup && c.Email.Length > 0))
            g.Members = [.. (g.Members ?? []).Select(m => m.Equals(c.Email, StringComparison.OrdinalIgnoreCase) ? d.Email : m)];
        c.Name = d.NameText; c.Email = d.Email;
        Contacts.Save();
        Fill(c);
        ScreenReader.Speak(this, "Saved " + Describe(c) + ".");
    }

    void EditGroup(Contact? g)
    {
        // A new group starts with the ticked people in it.
        var members = g?.Members ?? [.. _list.CheckedIndices.Cast<int>().Select(i => _shown[i]).Where(x => !x.IsGroup).Select(x => x.Email)];
        using var d = new GroupDialog(g, members);
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The people ticked for a new group have gone into it, so their ticks are taken off.
        if (g == null)
        {
            Contacts.All.Add(g = new Contact { IsGroup = true });
            for (int i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, false);
        }
        g.Name = d.NameText; g.Members = d.Members;
        Contacts.Save();
        Fill(g);
        ScreenReader.Speak(this, "Saved " + Describe(g) + ".");
    }

    void Remove()
    {
        if (Selected is not { } c) return;
        if (MessageBox.Show(this, "Remove " + Describe(c) + " from the address book?", Text,
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        int at = _list.SelectedIndex;
        Contacts.All.Remove(c);
        Contacts.Save();
        Fill(null);
        if (_shown.Count > 0) _list.SelectedIndex = Math.Min(at, _shown.Count - 1);
        ScreenReader.Speak(this, "Removed.", true);
    }

    /// <summary>A person's name and address.</summary>
    sealed class ContactDialog : FieldDialog
    {
        readonly TextBox _name, _email;
        public string NameText => _name.Text.Trim();
        public string Email => _email.Text.Trim();

        public ContactDialog(Contact? c) : base((c == null ? "New Contact" : "Change Contact") + " - Email Desk")
        {
            _name = AddField("&Name:", new TextBox { Text = c?.Name ?? "" });
            _email = AddField("&Email address:", new TextBox { Text = c?.Email ?? "" });
            AddButtons("OK", true).Click += (_, _) =>
            {
                if (!MailboxAddress.TryParse(Email, out var m) || m.Address != Email || !Email.Contains('@'))
                    Fail(_email, "That isn't an email address. It looks like name@example.com.");
                else if (Contacts.All.Any(x => x != c && !x.IsGroup && x.Email.Equals(Email, StringComparison.OrdinalIgnoreCase)))
                    Fail(_email, Email + " is already in the address book.");
            };
        }
    }

    /// <summary>A group's name and the people in it, ticked.</summary>
    sealed class GroupDialog : FieldDialog
    {
        readonly TextBox _name;
        readonly CheckedListBox _people = new() { Height = 200, HorizontalScrollbar = true, IntegralHeight = false };
        readonly List<string> _emails;
        public string NameText => _name.Text.Trim();
        public List<string> Members => [.. _people.CheckedIndices.Cast<int>().Select(i => _emails[i])];

        public GroupDialog(Contact? g, List<string> members) : base((g == null ? "New Group" : "Change Group") + " - Email Desk")
        {
            _name = AddField("Group &name:", new TextBox { Text = g?.Name ?? "" });
            AddField("&Members (Space ticks):", _people, 400);
            var people = Contacts.All.Where(x => !x.IsGroup).OrderBy(Describe, StringComparer.CurrentCultureIgnoreCase).ToList();
            // A member no longer in the book stays listed, so changing the group doesn't lose them.
            _emails = [.. people.Select(p => p.Email).Concat(members.Where(m => !people.Any(p => p.Email.Equals(m, StringComparison.OrdinalIgnoreCase))))];
            foreach (var e in _emails)
                _people.Items.Add(people.FirstOrDefault(p => p.Email == e) is { } p ? Describe(p) : e,
                    members.Contains(e, StringComparer.OrdinalIgnoreCase));
            if (_emails.Count > 0) _people.SelectedIndex = 0;
            AddButtons("OK", true).Click += (_, _) =>
            {
                if (NameText.Length == 0) Fail(_name, "Give the group a name.");
                else if (Contacts.All.Any(x => x != g && x.IsGroup && x.Name.Equals(NameText, StringComparison.CurrentCultureIgnoreCase)))
                    Fail(_name, "There is already a group called " + NameText + ".");
                else if (Members.Count == 0) Fail(_people, "Tick at least one person to be in the group.");
            };
        }
    }
}
