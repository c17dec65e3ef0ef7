using System.Text.RegularExpressions;
using MailKit;
using MimeKit;

namespace EmailDesk
{
    /// <summary>Composes, replies and forwards: a plain text message, one screen, everything reachable from the keyboard.</summary>
    public class ComposeForm : Form
    {
        readonly MainForm _main;
        readonly ComboBox _from = new() { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox _to = new(), _cc = new(), _bcc = new(), _subject = new();
        readonly TextBox _body = new() { Multiline = true, AcceptsReturn = true, AcceptsTab = false, ScrollBars = ScrollBars.Vertical, WordWrap = true };
        readonly ListBox _files = new() { Height = 60, IntegralHeight = false };
        readonly List<string> _paths = [];
        readonly Button _send = new() { Text = "&Send", AutoSize = true };
        MimeMessage? _replyTo, _thread;
        /// <summary>Where the signature sits right now, so it can be swapped when the sending address changes.</summary>
        string _sigBlock = "";
        bool _isReply, _sent;
        (string address, string folder, UniqueId uid)? _draft;
        /// <summary>What the message looked like as opened. Anything beyond this when the window closes counts as unsent work.</summary>
        string _startBody = "", _startSubject = "";

        /// <param name="to">The address the composer opens with, for Reply and Forward.</param>
        /// <param name="cc">The addresses Cc opens with, for Reply all.</param>
        /// <param name="quick">A canned reply, opened ahead of the signature.</param>
        public ComposeForm(MainForm main, string from, string to = "", string cc = "", string subject = "", string body = "",
            MimeMessage? inReplyTo = null, MimeMessage? forward = null, bool addSignature = true, string bcc = "", string? quick = null,
            bool references = false, bool forwardAsAttachment = false)
        {
            _main = main;
            _replyTo = inReplyTo;
            // The threading headers go on when the caller asks, from the message answered or forwarded.
            _thread = references ? inReplyTo ?? forward : null;
            Text = (subject.Length > 0 ? subject : "New Message") + " - Email Desk";
            Font = SystemFonts.MessageBoxFont ?? Font; Size = new(820, 660); StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;

            foreach (var address in main.Addresses) _from.Items.Add(address);
            // From is matched without regard to case; when it isn't one of the addresses, the first
            // one is used, and its signature goes in. With no addresses at all nothing is selected,
            // and BuildMessage then refuses.
            _from.SelectedItem = main.Addresses.FirstOrDefault(a => a.Equals(from, StringComparison.OrdinalIgnoreCase)) ?? main.Addresses.FirstOrDefault();
            _isReply = inReplyTo != null || forward != null || forwardAsAttachment;
            // SignatureBlock reads _isReply, so it has to be set on the line above first.
            _sigBlock = addSignature ? SignatureBlock(_from.SelectedItem as string) : "";
            if (_sigBlock.Length > 0)
                // On a reply or a forward the signature goes above the quoted text; a new message gets it at the end.
                body = _isReply ? "\r\n\r\n" + _sigBlock + body : body + "\r\n\r\n" + _sigBlock;
            if (!string.IsNullOrEmpty(quick))
                // A stock reply right at the top, above the signature and above the quoted text it answers.
                body = quick + body;
            _to.Text = to; _cc.Text = cc; _bcc.Text = bcc; _subject.Text = subject; _body.Text = body;
            // Captured after the signature and quick reply are in, so a body left as it opened
            // isn't counted as unsent work.
            _startBody = body;
            _startSubject = subject;
            // Subscribed after the initial selection, so setting SelectedItem in the constructor
            // doesn't set off a swap.
            _from.SelectedIndexChanged += (_, _) => SwapSignature();
            if (forward != null) AddAttachmentsOf(forward);

            // Autofill from the saved contacts, so the whole address doesn't have to be typed.
            var recipients = new AutoCompleteStringCollection();
            // The one collection is shared by To, Cc and Bcc.
            recipients.AddRange(Contacts.All.Select(Contacts.Format).ToArray());
            foreach (var box in new[] { _to, _cc, _bcc })
            { box.AutoCompleteMode = AutoCompleteMode.Suggest; box.AutoCompleteSource = AutoCompleteSource.CustomSource; box.AutoCompleteCustomSource = recipients; }

            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(8) };
            grid.ColumnStyles.Add(new(SizeType.AutoSize)); grid.ColumnStyles.Add(new(SizeType.Percent, 100));
            bool classic = main.Settings.ClassicLayout;            // the older, shorter layout: no Bcc field and fewer buttons
            void Row(string label, Control c, SizeType h = SizeType.AutoSize, float hv = 0)
            {
                grid.RowStyles.Add(new(h, hv));
                grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
                // "F&rom:" becomes the accessible name "From".
                c.AccessibleName = label.Replace("&", "").TrimEnd(':'); c.Dock = DockStyle.Fill; grid.Controls.Add(c);
            }
            if (classic)
            {
                // Without a Bcc row, B is free for Subject. The full layout gives B to Bcc and
                // moves Subject to U.
                Row("F&rom:", _from); Row("&To:", _to); Row("&Cc:", _cc); Row("Su&bject:", _subject);
            }
            else
            {
                Row("F&rom:", _from); Row("&To:", _to); Row("&Cc:", _cc); Row("&Bcc:", _bcc); Row("S&ubject:", _subject);
            }
            Row("&Message:", _body, SizeType.Percent, 100);
            Row("Attac&hments:", _files);
            _files.AccessibleDescription = "Delete removes the selected file from the message.";

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, Padding = new(6) };
            var attach = new Button { Text = "&Attach a File...", AutoSize = true };
            var book = new Button { Text = "Address B&ook...", AutoSize = true };
            var spell = new Button { Text = "Spe&lling", AutoSize = true };
            var draft = new Button { Text = "Save &Draft", AutoSize = true };
            var voice = new Button { Text = "&Voice Message...", AutoSize = true };
            voice.Click += (_, _) => RecordVoice();
            var cancel = new Button { Text = "Cancel", AutoSize = true };
            if (classic)
                // Send, Attach and Cancel only.
                buttons.Controls.AddRange(new Control[] { _send, attach, cancel });
            else
                buttons.Controls.AddRange(new Control[] { _send, attach, book, spell, voice, draft, cancel });
            // The buttons are added after the grid so that they claim the bottom edge first, and
            // the grid fills what's left.
            Controls.Add(grid); Controls.Add(buttons); CancelButton = cancel;

            _send.Click += async (_, _) => await SendAsync();
            attach.Click += (_, _) => Attach();
            book.Click += (_, _) => PickFromAddressBook();
            spell.Click += (_, _) => CheckSpelling();
            draft.Click += async (_, _) => { if (await SaveDraftAsync()) { _sent = true; Close(); } };
            cancel.Click += (_, _) => Close();

            _files.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Delete && _files.SelectedIndex >= 0)
                {
                    var i = _files.SelectedIndex;
                    // _paths and the list items are kept index-aligned. AddFile adds to both, so
                    // removing at the same index drops the right file.
                    _paths.RemoveAt(i); _files.Items.RemoveAt(i);
                    ScreenReader.Speak(this, "Removed from the message.");
                }
            };

            KeyDown += async (_, e) =>
            {
                // Ctrl+Alt+Enter must be tested before Ctrl+Enter, because the Ctrl+Enter test
                // doesn't exclude Alt and would catch it first. Ctrl+Shift+Enter gets past that
                // test only because it checks !Shift.
                if (e.Control && e.Alt && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SendAsync(now: true); }
                else if (e.Control && !e.Shift && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await SendAsync(); }
                else if (e.Control && !e.Shift && !e.Alt && e.KeyCode == Keys.S)
                { e.SuppressKeyPress = true; if (await SaveDraftAsync()) { _sent = true; Close(); } }
                else if (e.KeyCode == Keys.F7) { e.SuppressKeyPress = true; CheckSpelling(); }
                else if (e.Control && e.Shift && e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SendLater(); }
                else if (e.Alt && e.KeyCode == Keys.Q) { e.SuppressKeyPress = true; InsertQuickReply(); }
                else if (e.Control && e.Shift && e.KeyCode == Keys.V) { e.SuppressKeyPress = true; RecordVoice(); }
                else if (classic && e.Alt && e.KeyCode == Keys.O) { e.SuppressKeyPress = true; PickFromAddressBook(); }
            };
            FormClosing += (_, e) =>
            {
                // A close that isn't the user's own, such as the application exiting, never
                // prompts.
                if (_sent || e.CloseReason != CloseReason.UserClosing) return;
                // && binds tighter than ||. A body of only whitespace doesn't count as edited, and
                // neither does a subject that has been cleared to empty.
                bool edited = _body.Text.Trim().Length > 0 && _body.Text != _startBody
                    || _subject.Text != _startSubject && _subject.Text.Length > 0;
                if (!edited) return;
                if (classic)
                {
                    if (MessageBox.Show(this, "Throw away this message?", "Email Desk", MessageBoxButtons.YesNo,
                            MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) e.Cancel = true;
                    return;
                }
                var choice = MessageBox.Show(this, "Save this message in Drafts?\r\n\r\nYes saves it to finish later. No throws it away. Cancel goes back to writing.",
                    "Email Desk", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                if (choice == DialogResult.No) return;
                // Every choice but No keeps the window open. Cancel simply returns to writing. Yes
                // starts the save after this handler has finished, and a successful save sets
                // _sent before closing again, so this prompt doesn't come back.
                e.Cancel = true;                                    // the save is a round trip to the server, so it waits
                if (choice == DialogResult.Yes) BeginInvoke(new Action(async () => { if (await SaveDraftAsync()) { _sent = true; Close(); } }));
            };

            // With a screen reader running, moving onto an empty line of the body says "blank".
            _body.KeyUp += (_, e) =>
            {
                if (e.Control || e.Alt || !ScreenReader.Running) return;
                if (e.KeyCode is not (Keys.Up or Keys.Down or Keys.PageUp or Keys.PageDown or Keys.Enter)) return;
                var text = _body.Text; int caret = _body.SelectionStart;
                // A line is blank when the caret sits at its start (position 0 or just after a
                // '\n') and the next character ends the line or the text. In "a\r\n\r\nb" with the
                // caret at 3, text[2] is '\n' and text[3] is '\r', so it speaks "blank".
                bool onBlank = (caret == 0 || text[caret - 1] == '\n') && (caret >= text.Length || text[caret] == '\r' || text[caret] == '\n');
                if (onBlank) ScreenReader.Speak(_body, "blank");
            };
            Load += (_, _) => A11y.Watch(this);

            // Focus starts in To when it's empty, otherwise at the top of the message.
            Shown += (_, _) =>
            {
                Activate();
                // The caret goes to the very start, which on a reply is above the signature and
                // the quoted text.
                if (_to.Text.Length == 0) _to.Focus(); else { _body.Focus(); _body.Select(0, 0); }
            };
        }

        /// <summary>Opens a message that was left unsent, still a draft, to finish and send.</summary>
        public static ComposeForm FromDraft(MainForm main, string address, string folder, UniqueId uid, MimeMessage m)
        {
            var from = m.From.Mailboxes.FirstOrDefault()?.Address;
            // The draft's From is matched without regard to case. If it isn't one of the
            // addresses, the draft's account address is used.
            var win = new ComposeForm(main, from != null && main.Addresses.Contains(from, StringComparer.OrdinalIgnoreCase) ? from : address,
                MessageText.Addresses(m.To), MessageText.Addresses(m.Cc), m.Subject ?? "", MessageText.Body(m), addSignature: false, bcc: MessageText.Addresses(m.Bcc))
            { _draft = (address, folder, uid) };
            win.AddAttachmentsOf(m);
            return win;
        }

        /// <summary>Picks people out of the contacts list and adds them to the field the dialog names: To, Cc or Bcc.</summary>
        void PickFromAddressBook()
        {
            using var dlg = new ContactsDialog(choosing: true);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Chosen.Count == 0) return;
            // Any field name other than Cc or Bcc goes to To.
            var box = dlg.ChosenField == "Cc" ? _cc : dlg.ChosenField == "Bcc" ? _bcc : _to;
            var added = string.Join("; ", dlg.Chosen.Select(Contacts.Format));
            // Contacts from the list, semicolon-separated, appended after whatever is already in the field.
            box.Text = box.Text.Trim().TrimEnd(';').Length == 0 ? added : box.Text.Trim().TrimEnd(';') + "; " + added;
            box.Focus(); box.Select(box.Text.Length, 0);
            ScreenReader.Speak(this, "Added to " + dlg.ChosenField + ": " + added);
        }

        /// <summary>Queues the message to go at a time the writer chooses.</summary>
        void SendLater()
        {
            var msg = BuildMessage(sending: true, out var from);
            if (msg == null) return;
            using var dlg = new WhenDialog("Send Later - Email Desk", "Send this message to " + _to.Text.Trim() + " later. When should it go?");
            // A dialog that returns OK with no time set is treated as a cancel.
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.When is not DateTime when) return;
            _main.QueueForLater(from, msg, when);
            if (_draft is var (a, folder, uid)) _main.ServiceFor(a).DeleteDraftAsync(folder, uid);
            _sent = true;
            Close();
        }

        /// <summary>Puts the text of one of the saved quick replies (File, Quick Replies) in the body, at the cursor.</summary>
        void InsertQuickReply()
        {
            var replies = _main.Settings.QuickReplies;
            if (replies.Count == 0)
            {
                ScreenReader.Speak(this, "You have no quick replies yet. Make some with File, Quick Replies in the main window.");
                return;
            }
            var text = QuickRepliesDialog.Pick(this, replies);
            if (text == null) return;
            _body.Focus();
            // A selection, if there is one, is replaced by the quick reply.
            _body.SelectedText = text;                              // into where the cursor is, keeping what's already there
        }

        /// <summary>Records a message on the microphone and puts it on as an attachment.</summary>
        void RecordVoice()
        {
            using var dlg = new VoiceRecorderDialog(_main.Settings);
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.FilePath == null) return;
            AddFile(dlg.FilePath);
            ScreenReader.Speak(this, "Voice message attached.");
        }

        void CheckSpelling()
        {
            Spelling.CheckBox(this, _body, _main.Settings, offerIgnoreAll: false);
            _body.Focus();
        }

        /// <summary>The signature block for the sending address, ready to put in the body.</summary>
        string SignatureBlock(string? address)
        {
            // The standard separator line, then the signature with its line endings made CRLF.
            if (address == null) return "";
            var settings = _main.Settings;
            // Whether a signature goes in at all depends on whether this is a reply or forward or
            // a new message.
            if (!(_isReply ? settings.SignatureOnReplies : settings.SignatureOnNew)) return "";
            var signature = settings.SignatureFor(address).Trim();
            if (signature.Length == 0) return "";
            // CRLF is reduced to LF first, so lines already ending in CRLF don't become "\r\r\n".
            return "-- \r\n" + signature.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\r\n";
        }

        /// <summary>Changing the sending address while writing changes the person who's signing it.</summary>
        void SwapSignature()
        {
            var swap = SignatureBlock(_from.SelectedItem as string);
            // Same block for the new address, or none for either, so the body is left alone.
            if (swap == _sigBlock) return;
            var body = _body.Text;
            if (_sigBlock.Length > 0)
            {
                // The signature block left untouched, wherever the writer has been typing in the body since.
                int i = body.IndexOf(_sigBlock, StringComparison.Ordinal);
                // _sigBlock is left as it was, so any later swap still looks for the old text.
                if (i < 0) return;      // it was edited: not this program's to replace any more
                body = body.Remove(i, _sigBlock.Length).Insert(i, swap);
            }
            else if (swap.Length > 0)
            {
                // On a reply it goes above the quoted original; anything else it goes at the end.
                int q = body.IndexOf("\r\n----- Original Message -----", StringComparison.Ordinal);
                // Inserted just before the "\r\n----- Original Message -----" line, so the quoted
                // text stays below the signature.
                body = q < 0 ? body.TrimEnd() + "\r\n\r\n" + swap : body.Insert(q, "\r\n" + swap);
            }
            _body.Text = body;
            _sigBlock = swap;
        }

        public void AddFile(string p)
        {
            _paths.Add(p);
            // Bytes / 1024 + 1, so an empty file shows 1 KB and 2048 bytes shows 3 KB. The file
            // must exist here, because its length is read.
            _files.Items.Add($"{Path.GetFileName(p)} ({new FileInfo(p).Length / 1024 + 1} KB)");
        }
        void Attach()
        {
            using var d = new OpenFileDialog { Title = "Attach files", Multiselect = true };
            if (d.ShowDialog(this) != DialogResult.OK) return;
            foreach (var p in d.FileNames) AddFile(p);
            ScreenReader.Speak(this, d.FileNames.Length == 1 ? "Attached " + Path.GetFileName(d.FileNames[0]) : $"Attached {d.FileNames.Length} files.");
        }

        /// <summary>Each forwarded attachment, whatever it is. A message inside a message is written out whole.</summary>
        void AddAttachmentsOf(MimeMessage m)
        {
            foreach (var (entity, i) in MessageText.AttachmentsOf(m).Select((e, i) => (e, i)))
            {
                // Each attachment gets its own folder, so two attachments with the same name don't
                // overwrite each other.
                var dir = Path.Combine(Path.GetTempPath(), "EmailDesk-forward", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                // Characters not allowed in file names are dropped: "a:b.txt" becomes "ab.txt".
                var path = Path.Combine(dir, string.Concat(MessageText.AttachmentName(entity, i).Split(Path.GetInvalidFileNameChars())));
                using (var s = File.Create(path))
                {
                    // The decoded content is written, not the transfer-encoded form.
                    if (entity is MimePart part) part.Content?.DecodeTo(s);
                    else if (entity is MessagePart mp) mp.Message?.WriteTo(s);
                }
                AddFile(path);
            }
        }

        /// <summary>Parses "Mary <mary@example.com>; John <john@example.com>" (or commas) into a list of mailboxes. False if any part isn't an address.</summary>
        public static bool ParseList(string text, InternetAddressList into)
        {
            // Addresses as people write them, a display name and an angle-bracketed address each, with semicolons between
            // them (MailKit itself wants commas, RFC 5322). Trailing separators are trimmed off first.
            text = text.Trim().Trim(';', ',').Trim();
            // An empty field returns true and adds nothing. For To, an empty field is refused
            // separately when sending.
            if (text.Length == 0) return true;                      // no Cc or Bcc at all: nothing to do
            InternetAddressList? parsed = null;
            // The text as typed is tried first, so a semicolon that MimeKit accepts there isn't
            // rewritten.
            foreach (var candidate in new[] { text, SemicolonsToCommas(text) })
            {
                // What MimeKit accepts on its own first; the semicolons rewritten only for the second go at it.
                if (!InternetAddressList.TryParse(candidate, out var parsedOne) || !parsedOne.Mailboxes.Any()) continue;
                // An entry with no "@" in it can be swallowed whole as a display name of the entry before it, so don't accept that.
                if (!parsedOne.Mailboxes.All(m => m.Address.Contains('@'))) continue;
                parsed = parsedOne; break;
            }
            if (parsed == null)
            {
                // Nothing parsed: give each bare "name@domain" in the line one turn of its own, rather than refusing all of it over one.
                // A part with no "@" at all isn't an address, and refuses the line.
                var bare = Regex.Matches(text, @"[^\s<>""',;()]+@[^\s<>""',;()]+\.[^\s<>""',;()]+");
                if (bare.Count == 0 || SemicolonsToCommas(text).Split(',').Any(p => p.Trim().Length > 0 && !p.Contains('@'))) return false;
                foreach (Match m in bare) into.Add(new MailboxAddress("", m.Value));
                return true;
            }
            foreach (var m in parsed.Mailboxes) into.Add(m);
            return true;
        }

        /// <summary>Each semicolon outside the double quotes, as a comma.</summary>
        static string SemicolonsToCommas(string s)
        {
            var b = new System.Text.StringBuilder(s.Length);
            bool quote = false;
            foreach (char c in s)
            {
                // Semicolons inside a quoted display name stay as they are, so "Smith; J" is not
                // split.
                if (c == '"') quote = !quote;
                b.Append(c == ';' && !quote ? ',' : c);
            }
            return b.ToString();
        }

        MimeMessage? BuildMessage(bool sending, out string from)
        {
            from = _from.SelectedItem as string ?? "";
            if (from.Length == 0) { MessageBox.Show(this, "Add an email address first (File, Add an Address).", Text); return null; }

            var msg = new MimeMessage();
            msg.From.Add(new MailboxAddress(_main.DisplayName(from), from));
            if (sending)
            {
                if (_to.Text.Trim().Length == 0 || !ParseList(_to.Text, msg.To))
                { MessageBox.Show(this, "Type who it's to: one or more email addresses, with a semicolon between them.", Text); _to.Focus(); return null; }
            }
            else ParseList(_to.Text, msg.To);                       // a draft is saved with whatever's there, however incomplete
            // For a draft a bad Cc or Bcc isn't an error, and it goes on to the next field.
            if (!ParseList(_cc.Text, msg.Cc) && sending) { MessageBox.Show(this, "One of the Cc addresses doesn't look right.", Text); _cc.Focus(); return null; }
            if (!ParseList(_bcc.Text, msg.Bcc) && sending) { MessageBox.Show(this, "One of the Bcc addresses doesn't look right.", Text); _bcc.Focus(); return null; }
            msg.Subject = _subject.Text.Trim();
            // Only on a real send. A saved draft never asks for a read receipt.
            if (sending && _main.Settings.RequestReadReceipt) msg.Headers[HeaderId.DispositionNotificationTo] = from;
            // A replied-to message with no Message-Id gets no threading headers.
            if (_thread != null && !string.IsNullOrEmpty(_thread.MessageId))
            {
                // The chain is the original's References followed by its own Message-Id.
                msg.InReplyTo = _thread.MessageId; msg.References.AddRange(_thread.References); msg.References.Add(_thread.MessageId);
            }
            var body = new BodyBuilder { TextBody = _body.Text };
            // The files are read from disk when the message is built, so they must still exist
            // then.
            foreach (var p in _paths) body.Attachments.Add(p);
            msg.Body = body.ToMessageBody();
            return msg;
        }
        /// <returns>True if the draft was saved, false if it wasn't: a save can't fail quietly and leave the writer thinking the message is safe.</returns>
        async Task<bool> SaveDraftAsync()
        {
            var msg = BuildMessage(sending: false, out var from);
            if (msg == null) return false;
            UseWaitCursor = true;
            try
            {
                // The old copy is replaced in place only when it is in the account the draft is saved under.
                (string, UniqueId)? old = _draft is var (a, folder, uid) && a.Equals(from, StringComparison.OrdinalIgnoreCase)
                    ? (folder, uid) : null;
                var folderName = await _main.ServiceFor(from).SaveDraftAsync(msg, old);
                if (_draft is var (oldAddress, oldFolder, oldUid) && old == null)
                    try { await _main.ServiceFor(oldAddress).DeleteDraftAsync(oldFolder, oldUid); }
                    catch (Exception ex) { Log.Error(ex, nameof(SaveDraftAsync)); }
                // The server's copy is now the only draft. Every caller in this window closes it
                // after a successful save.
                _draft = null;
                Sounds.Play(Sound.Saved);                           // the save's been confirmed by the server just now
                _main.Announce("Saved in Drafts. Open it from the Drafts folder to finish it.");
                await _main.RefreshIfShowingAsync(from, folderName);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(SaveDraftAsync));
                Sounds.Play(Sound.Problem);
                MessageBox.Show(this, "The draft wasn't saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally { UseWaitCursor = false; }
        }
        async Task SendAsync(bool now = false)
        {
            // SendNowAsync disables Send for the whole send and re-enables it in finally.
            if (!_send.Enabled) return;                             // a second Send while one is still going is ignored, not started
            var settings = _main.Settings;
            // The spelling check first, before anything asynchronous starts; a false answer stops the send.
            if (settings.CheckSpellingBeforeSend && !Spelling.CheckBox(this, _body, settings, offerIgnoreAll: true)) return;
            var msg = BuildMessage(sending: true, out var from);
            if (msg == null) return;
            if (_subject.Text.Trim().Length == 0 && MessageBox.Show(this, "Send it with no subject?", Text, MessageBoxButtons.YesNo) != DialogResult.Yes)
            { _subject.Focus(); return; }
            // A zero wait, or Ctrl+Alt+Enter, sends straight away.
            if (settings.SendWait > 0 && !now)
            {
                // The window belongs to the timing from here: it comes back from _main if the timing is Cancelled first.
                _sent = true; Hide();
                _main.SendLater(this, from, msg, settings.SendWait);
                return;
            }
            // On failure the window stays open with the message as written.
            if (await SendNowAsync(from, msg)) Close();
        }

        /// <summary>Sends the message for real. Also the back end of a delayed send, after its wait.</summary>
        public async Task<bool> SendNowAsync(string from, MimeMessage msg)
        {
            _send.Enabled = false; UseWaitCursor = true;
            // A delayed send runs with the window hidden, so it only speaks when it's on screen.
            if (Visible) ScreenReader.Speak(this, "Sending.");
            try
            {
                await _main.ServiceFor(from).SendAsync(msg, default, true);
                // Set before the draft cleanup, so a failure there doesn't count the message as
                // unsent.
                _sent = true;
                Sounds.Play(Sound.Sent);
                // The message has already gone, so failing to delete its draft is only logged.
                if (_draft is var (a, folder, uid)) try { await _main.ServiceFor(a).DeleteDraftAsync(folder, uid); _draft = null; } catch (Exception ex) { Log.Error(ex, nameof(SendNowAsync)); }
                // The people a reply goes to are added to the contacts, when the settings ask for it.
                if (_replyTo != null && _main.Settings.AddRepliedToContacts)
                    foreach (var to in msg.To.Mailboxes)
                        if (!Contacts.Contains(to.Address)) Contacts.Add(to.Name ?? "", to.Address);
                _main.Announce("Message sent to " + MessageText.Addresses(msg.To) + ".");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, nameof(SendNowAsync));
                _sent = false;                                      // the message is still here: let it react to closing normally
                Sounds.Play(Sound.Problem);
                if (!Visible) Show();                               // a delayed send is back after the wait, and can't fail silently
                Activate();
                MessageBox.Show(this, "The message wasn't sent: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            finally { _send.Enabled = true; UseWaitCursor = false; }
        }

        public void BringBack()
        {
            _sent = false;                                          // taken back: the message is unsent again, and closing it from now on asks same as any other unsent one
            Show(); Activate(); _body.Focus();
            ScreenReader.Speak(this, "The message wasn't sent. It's back to change.");
        }
    }
}
