namespace EmailDesk;

/// <summary>
/// Account details. Start with the address: the servers of well-known providers are filled in
/// for you, and anything else can be set by hand. The details are checked with the mail servers
/// before the account is saved.
/// </summary>
public class AddAddressDialog : FieldDialog
{
    readonly TextBox _address = new();
    readonly TextBox _password = new() { UseSystemPasswordChar = true };
    readonly TextBox _name = new();
    readonly TextBox _imap = new();
    readonly NumericUpDown _imapPort = new() { Minimum = 1, Maximum = 65535, Value = 993 };
    readonly TextBox _smtp = new();
    readonly NumericUpDown _smtpPort = new() { Minimum = 1, Maximum = 65535, Value = 465 };
    readonly TextBox _replyTo = new();
    readonly TextBox _org = new();
    readonly ComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly CheckBox _leave = new();
    readonly NumericUpDown _removeDays = new() { Minimum = 0, Maximum = 365 };
    public string Address => _address.Text.Trim().ToLowerInvariant();

    /// <summary>
    /// The one field that should decide everything else is the address itself, so it is also the one
    /// that fixes the settings: a gmail.com address gets gmail.com's servers the moment you leave
    /// the field, without waiting for OK to ask, and again if you change the address afterwards.
    /// </summary>
    string _guessedFor;

    public MailAccount Account { get; private set; }

    public AddAddressDialog(MailAccount existing = null, string signatureName = null)
        : base(existing == null ? "Add an Account - Email Desk" : "Edit " + existing.Email + " - Email Desk")
    {
        var common = AddGroup("Account &details");
        AddField("Your name &as the message is signed:", _name, 320, common);
        AddField("&Email address:", _address, 320, common);
        AddField("&Password:", _password, 320, common);
        var guess =
            "Gmail, iCloud and Outlook addresses are filled in for you, with the right kind of password. Created accounts, or any other server, set the servers the other ways. Nothing for ordinary accounts: they use the account password as it is. The hints say when a server is for the sending of mail only: it is accepted for sending, and mail comes in by IMAP instead.";
        Speak = guess;
        AddNote(guess, common);

        var network = AddGroup("Or &set the servers yourself");
        AddField("Incoming, normally &IMAP:", _imap, 220, network);
        var row1 = AddRow(network);
        AddField("IMAP p&ort:", _imapPort, 90, row1);
        AddField("Outgoing, normally SMTP &over TLS:", _smtp, 220, row1);
        AddField("SMTP port:", _smtpPort, 90, row1);
        AddField("&Reply address (leave empty):", _replyTo, 320, row1);
        AddField("Or&ganization:", _org, 320, row1);

        var pop = AddGroup("POP");
        var box = AddRow(pop);
        var where = new LinkLabel
        {
            Text = "This account is POP",
            AutoSize = true,
            Margin = new Padding(0, 6, 0, 0),
            AccessibleDescription =
                "Open the POP settings for this server: which mailbox protocol it uses and which port, and what to do with mail after it is downloaded."
        };
        box.Controls.Add(where);
        // Enter or Space on the focused link opens POP Settings, as a click does, instead of pressing Next:
        // Enter, kept from the dialog, reaches the link, which raises LinkClicked for it.
        where.PreviewKeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) e.IsInputKey = true; };
        where.KeyDown += (_, e) => { if (e.KeyCode == Keys.Space) { e.SuppressKeyPress = true; OpenPop(); } };
        where.LinkClicked += (_, _) => OpenPop();
        void OpenPop()
        {
            // Index 1 of the type list is POP throughout this dialog: the saved Pop3 flag reads
            // the same index.
            _type.SelectedIndex = 1;
            // Only the IMAP default moves to POP's 995; a port typed by hand is kept.
            if (_imapPort.Value == 993) _imapPort.Value = 995;
            using var dialog = new PopDialog(_type, _leave, _removeDays,
                    "&The incoming server is:",
                    "This server accepts POP3 connections instead of (or as well as) IMAP. " +
                    "Email Desk copies the mail down and leaves the account alone, which is what POP is for: " +
                    "use it when the server has nothing else, or when it doesn't have your folders and you only 'send and receive' to one place.\r\n\r\n" +
                    "Choose SMTP Only to set up a server that is only for sending, such as Microsoft 365's smtp.office365.com, where IMAP is the way to read at all.");
            dialog.ShowDialog(this);
        }

        _type.SelectedIndexChanged += (_, _) => SetType();
        _address.Leave += (_, _) => FillServers();
        // Index 1 is POP, as the link above and the saved Pop3 flag read it.
        _type.Items.AddRange(new object[] { "IMAP", "POP3", "SMTP Only" });
        if (existing != null)
        {
            // Editing shows what is saved; the address counts as filled in for, so its servers stay.
            _guessedFor = existing.Email;
            _address.Text = existing.Email;
            _password.Text = CredentialStore.Read(MailService.CredentialName(existing.Email)) ?? "";
            _name.Text = existing.DisplayName;
            _imap.Text = existing.ImapHost;
            _imapPort.Value = existing.ImapPort;
            _smtp.Text = existing.SmtpHost;
            _smtpPort.Value = existing.SmtpPort;
            _replyTo.Text = existing.ReplyTo;
            _org.Text = existing.Organization;
            _removeDays.Value = Math.Min(existing.RemoveAfterDays, 365);
        }
        _leave.Checked = existing?.LeaveOnServer ?? true;
        _type.SelectedIndex = existing?.Pop3 == true ? 1 : 0;

        VerticalMargins(401);
        var ok = AddButtons("&Next", true);
        ok.Click += async (_, _) =>
        {
            // Run again so an address confirmed without leaving its box still gets servers; it
            // changes nothing when the address is the one already filled in for.
            FillServers();
            if (!MailService.LooksLikeAddress(_address.Text))
            {
                Fail(_address, "Type a whole email address, like name@example.com.");
                return;
            }
            if (MailAccount.IsMicrosoftAddress(Address))
            {
                Fail(_address,
                    "Outlook, Hotmail and Live addresses need Microsoft's own sign-in, which Email Desk doesn't have yet. It's coming when the rest of TalkMail moves in.");
                return;
            }
            if (_password.Text.Length == 0) { Fail(_password, "Type the password."); return; }
            if (_imap.Text.Trim().Length == 0) { Fail(_imap, "Type the incoming mail server."); return; }
            if (_smtp.Text.Trim().Length == 0) { Fail(_smtp, "Type the outgoing mail server."); return; }
            var account = new MailAccount
            {
                Email = Address,
                UserName = (existing?.UserName is { Length: > 0 } remembered ? remembered : Address),
                DisplayName = _name.Text.Trim(),
                Signature = existing?.Signature,
                ImapHost = _imap.Text.Trim(),
                ImapPort = (int)_imapPort.Value,
                SmtpHost = _smtp.Text.Trim(),
                SmtpPort = (int)_smtpPort.Value,
                ReplyTo = _replyTo.Text.Trim(),
                Organization = _org.Text.Trim(),
                Pop3 = _type.SelectedIndex == 1,
                LeaveOnServer = _leave.Checked,
                RemoveAfterDays = (int)_removeDays.Value,
                // What is already here stays marked as downloaded.
                PopDownloaded = existing?.PopDownloaded ?? [],
            };
            // Before anything is saved, the servers have to accept the details, so a typo is caught
            // here rather than the next time the account is used.
            ok.Enabled = false;
            // The Next button is disabled while the check awaits, so a second check can't start
            // alongside it.
            UseWaitCursor = true;
            ScreenReader.Speak(this, "Checking with the mail servers.", true);
            try
            {
                await MailService.TestAsync(account, _password.Text);
                // The password is stored only after the servers accept it, so a failed check
                // leaves any stored password as it was. Account stays null unless this succeeds.
                CredentialStore.Save(MailService.CredentialName(Address), Address, _password.Text);
                Account = account;
                DialogResult = DialogResult.OK;
            }
            catch (Exception failure)
            {
                Sounds.Play(Sound.Problem);
                // Only a refused sign-in points at the password; any other error, such as a wrong
                // host or port, is shown with its own message on the incoming server.
                bool login = failure is MailKit.Security.AuthenticationException;
                Fail(login ? _password : _imap, login ? "The mail server didn't accept that address and password. For Gmail and iCloud, use an app password." : failure.Message);
            }
            finally
            {
                // The dialog can be closed while the check is awaited, and its controls must not
                // be touched after that.
                if (IsDisposed == false) { ok.Enabled = true; UseWaitCursor = false; }
            }
        };

        void SetType()
        {
            bool pop = _type.SelectedIndex == 1;
            // Leaving mail on the server and removing it after some days only apply to POP.
            _leave.Enabled = _removeDays.Enabled = pop;
            // Only the default ports swap, so a custom port survives changing the type.
            if (pop && _imapPort.Value == 993) _imapPort.Value = 995;
            if (!pop && _imapPort.Value == 995) _imapPort.Value = 993;
        }
    }

    // The servers follow the address: filled in when the address box is left, and again before
    // the details are checked, but only when the address has changed.
    void FillServers()
    {
        // A partial address, or the one already filled in for, leaves the servers alone, so hand
        // edits survive leaving the box again. A changed address replaces them.
        if (!MailService.LooksLikeAddress(_address.Text) || Address == _guessedFor) return;
        _guessedFor = Address;
        var fill = MailAccount.Guess(Address);
        _imap.Text = fill.ImapHost;
        // POP keeps 995 whatever the guess gives for IMAP.
        _imapPort.Value = _type.SelectedIndex == 1 ? 995 : fill.ImapPort;
        _smtp.Text = fill.SmtpHost;
        _smtpPort.Value = fill.SmtpPort;
    }
}
