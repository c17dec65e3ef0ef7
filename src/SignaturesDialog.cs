namespace EmailDesk;

/// <summary>
/// A signature for all the addresses at once, with the odd address of its own, and a choice about
/// whether it goes on the bottom of a new message and of a reply. Held in
/// <see cref="Settings.Signature"/> and on each account.
/// </summary>
public class SignaturesDialog : FieldDialog
{
    public SignaturesDialog(Settings s) : base("Signatures - Email Desk")
    {
        // Key "" holds the shared signature; an address key holds its own text, or null when it
        // uses the shared one.
        var texts = new Dictionary<string, string?>();
        var own = new Dictionary<string, bool>();
        texts[""] = s.Signature;
        foreach (string a in s.Addresses)
        {
            MailAccount m = s.Account(a);
            texts[a] = m?.Signature;
            // Own exactly when the account stores a signature; a missing account counts as using
            // the shared one.
            own[a] = m?.Signature != null;
        }
        var which = AddField("Signature &for:",
            new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 380);
        which.Items.Add("Every address (unless it has its own)");
        foreach (string a in s.Addresses) which.Items.Add(a);
        var useOwn = AddRow(new CheckBox { Text = "This address has its &own signature" });
        TextBox box = AddField("&Signature:", new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 140 }, 440);
        var onNew = AddRow(new CheckBox { Text = "Add the signature to &new messages", Checked = s.SignatureOnNew });
        var onReplies = AddRow(new CheckBox { Text = "Add the signature to &replies and forwards", Checked = s.SignatureOnReplies });

        // "" is every address; a name is that address, and the checkbox says whether its text
        // is its own or the same one as everywhere else.
        var current = "";
        // Item 0 is the shared entry, so item n is s.Addresses[n - 1].
        string ChosenEntry() => which.SelectedIndex <= 0 ? "" : s.Addresses[which.SelectedIndex - 1];
        void SaveEntry()
        {
            if (current == "") texts[""] = box.Text;
            else
            {
                own[current] = useOwn.Checked;
                texts[current] = useOwn.Checked ? box.Text : null;
            }
        }
        void Show()
        {
            current = ChosenEntry();
            useOwn.Visible = current != "";
            if (current == "")
            {
                box.Enabled = true;
                box.Text = texts[""] ?? "";
            }
            else
            {
                useOwn.Checked = own[current];
                box.Enabled = useOwn.Checked;
                box.Text = texts[current] ?? texts[""] ?? "";
            }
        }
        // Chosen before the handler is attached, so the empty box isn't first saved over the shared text.
        which.SelectedIndex = 0; Show();
        // Saving first files the typed text under the entry being left, before current moves to
        // the new one.
        which.SelectedIndexChanged += (_, _) => { SaveEntry(); Show(); };
        useOwn.CheckedChanged += (_, _) =>
        {
            box.Enabled = useOwn.Checked;
            // Unchecking shows the shared text, disabled; the address's own text is dropped when
            // it is next saved.
            if (!useOwn.Checked) box.Text = texts[""] ?? "";
        };
        AddButtons("OK", true);
        FormClosing += (_, _) =>
        {
            if (DialogResult != DialogResult.OK) return;
            // The entry on screen is only saved when switching, so it is saved once more here.
            // Cancel changes nothing.
            SaveEntry();
            // For example, "Regards\r\n\r\n" is stored as "Regards".
            s.Signature = (texts[""] ?? "").TrimEnd();
            foreach (string a in s.Addresses)
            {
                MailAccount m = s.Account(a);
                // Addresses without their own get null, so they follow the shared signature.
                if (m != null) m.Signature = own[a] ? (texts[a] ?? "").TrimEnd() : null;
            }
            s.SignatureOnNew = onNew.Checked;
            s.SignatureOnReplies = onReplies.Checked;
        };
    }
}
