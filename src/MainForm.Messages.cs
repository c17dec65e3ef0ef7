/*
 * Handles the actions on the selected message in the main window: fetching it ahead, opening,
 * replying and forwarding, marking read or unread, deleting, finding, blocking and unsubscribing.
 * Prefetch and OpenAsync share one small cache, _fetched, keyed by address, folder and UID, with
 * _fetchedOrder evicting the oldest so at most four messages are held, and opening a message that
 * was fetched ahead reuses that download. Most actions start from CurrentAddress, CurrentFolder
 * and Selected and return quietly if any is missing; after a server change, UpdateLine rewrites
 * the one row in place. SendLater keeps a single delayed message in _pendingSend with its own
 * timer until FlushPendingSendAsync sends it. Failures are logged and shown through Problem.
 */
using System.Windows.Forms;

namespace EmailDesk;

public partial class MainForm : Form
{
    /// <summary>
    /// Runs from _prefetchTimer and stops it first, then downloads the selected message ahead of
    /// opening. It skips multiple selections, anything over 2_097_152 bytes (2 × 1024 × 1024, so 2
    /// MiB), and keys already cached. The task is not awaited: it lives on in the cache, and the
    /// continuation in FetchAsync logs any failure.
    /// </summary>
    void Prefetch()
    {
        _prefetchTimer.Stop();
        if (_list.SelectedIndices.Count != 1 || CurrentAddress is not { } a || CurrentFolder is not { } f || Selected is not { } l) return;
        if (l.Size > 2_097_152 || _fetched.ContainsKey((a, f, l.Uid.Id))) return;
        FetchAsync(a, f, l);
    }

    /// <summary>
    /// Returns the cached task for the key unless it faulted or was canceled, so a failed download
    /// is retried on the next call, and opening during a prefetch awaits the same download rather
    /// than starting a second.
    /// </summary>
    Task<MimeKit.MimeMessage> FetchAsync(string a, string f, MessageLine l)
    {
        var key = (a, f, l.Uid.Id);
        if (_fetched.TryGetValue(key, out var task) && !task.IsFaulted && !task.IsCanceled) return task;
        // Fetched without marking it read: only opening it does that (OpenAsync).
        task = ServiceFor(a).GetAsync(f, l.Uid, markRead: false);
        // The continuation only logs. The original task is what gets cached and returned, so
        // anyone awaiting it still sees the exception.
        _ = task.ContinueWith(x => Log.Info("Fetching ahead: " + x.Exception?.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);
        _fetched[key] = task;
        _fetchedOrder.Enqueue(key);
        while (_fetchedOrder.Count > 4) _fetched.Remove(_fetchedOrder.Dequeue());
        return task;
    }

    /// <summary>
    /// Both collections are cleared together so the queue never names keys that are gone from the
    /// dictionary.
    /// </summary>
    void ForgetFetched() { _fetched.Clear(); _fetchedOrder.Clear(); }

    /// <summary>
    /// Called without await from OpenAsync, so a server failure is only logged and never interrupts
    /// the reader.
    /// </summary>
    async Task MarkReadQuietlyAsync(string a, string f, MailKit.UniqueId uid)
    {
        try { await ServiceFor(a).SetFlagAsync(f, uid, MailKit.MessageFlags.Seen, true); }
        catch (Exception e) { Log.Error(e, "marking read"); }
    }

    /// <summary>
    /// Awaits FetchAsync, which may hand back the prefetched task. Drafts open in the compose form
    /// instead and are not marked read.
    /// </summary>
    async Task OpenAsync()
    {
        if (CurrentAddress is not { } a || CurrentFolder is not { } f || Selected is not { } l) return;
        try
        {
            UseWaitCursor = true;
            var m = await FetchAsync(a, f, l);
            Sounds.Play(Sound.Opened);
            if (IsDrafts(f)) { ComposeForm.FromDraft(this, a, f, l.Uid, m).Show(); return; }
            // Fire-and-forget: the local row below is marked read whether or not the server call
            // succeeds.
            if (!l.Seen) MarkReadQuietlyAsync(a, f, l.Uid);
            CheckReceiptAsync(a, f, m);
            if (!l.Seen) UpdateLine(a, f, l.Uid, x => x with { Seen = true });
            _knownUnread.GetValueOrDefault(a)?.Remove(l.Uid.Id);
            // Worked out once here, so the delete callback keeps the folder's state from when the
            // message was opened.
            var inTrash = IsTrash(f);
            var read = new ReadForm(this, a, m, async () => await DeleteLineAsync(a, f, l, inTrash), _settings.ReadAsWebPage, _settings.Classic10);
            // When the reader closes, focus goes back to the list so keyboard users land where
            // they were, unless the main form is already disposed.
            read.FormClosed += (_, _) =>
            {
                if (!IsDisposed) { Activate(); _list.Focus(); }
            };
            read.Show(this);
        }
        catch (Exception e) { Log.Error(e, "OpenAsync"); Problem(Friendly(e)); }
        finally { UseWaitCursor = false; }
    }

    /// <summary>
    /// Same as the four-argument overload with no quick reply text.
    /// </summary>
    public void Reply(string address, MimeKit.MimeMessage m, bool all) => Reply(address, m, all, null);

    /// <summary>Whose address to send with: the box it came into if that is one of yours, else the one of yours it was
    /// addressed to, else your first POP3 account.</summary>
    public string SendingAddress(string address, MimeKit.MimeMessage? m)
    {
        // "Local Folders" never counts as a sending address, even if it appears in Addresses.
        if (address != "Local Folders" && _settings.Addresses.Contains(address, StringComparer.OrdinalIgnoreCase)) return address;
        // To and Cc recipients only; with no message the list is empty and the fallbacks below
        // decide.
        var to = m == null ? [] : m.To.Mailboxes.Concat(m.Cc.Mailboxes).Select(x => x.Address).ToList();
        // For example, a message in Local Folders sent to one of your addresses returns that
        // address; if none match, the first POP3 account's email, then your first address, then
        // the given address unchanged.
        return _settings.Addresses.FirstOrDefault(a => to.Contains(a, StringComparer.OrdinalIgnoreCase))
            ?? _settings.Accounts.FirstOrDefault(a => a.Pop3)?.Email
            ?? _settings.Addresses.FirstOrDefault() ?? address;
    }

    public void Reply(string address, MimeKit.MimeMessage m, bool all, string? quick)
    {
        address = SendingAddress(address, m);
        // Reply-To wins over From whenever it has any entries.
        var to = m.ReplyTo.Count > 0 ? m.ReplyTo : m.From;
        var cc = new List<string>();
        // Reply-all copies each To and Cc recipient except the sending address, anyone already in
        // the reply's To, and repeats. Repeats are checked against both the bare address and the
        // "Name <address>" form, since Friendly can produce either.
        if (all)
            foreach (var x in m.To.Mailboxes.Concat(m.Cc.Mailboxes))
                if (!x.Address.Equals(address, StringComparison.OrdinalIgnoreCase) &&
                    !to.Mailboxes.Any(t => t.Address.Equals(x.Address, StringComparison.OrdinalIgnoreCase)) &&
                    !cc.Any(c => c.Equals(x.Address, StringComparison.OrdinalIgnoreCase) || c.EndsWith("<" + x.Address + ">", StringComparison.OrdinalIgnoreCase)))
                    cc.Add(Friendly(x));
        new ComposeForm(this, address, string.Join("; ", to.Mailboxes.Select(Friendly)), string.Join("; ", cc),
            MessageText.WithPrefix("Re:", m.Subject), MessageText.Quote(m), inReplyTo: m, references: true, quick: quick).Show();
    }

    // How the form wraps each name. A name that is long or holds quotes, brackets or separators is left out
    // and the bare address used.
    static string Friendly(MimeKit.MailboxAddress x)
    {
        var n = (x.Name ?? "").Trim();
        // For example "Ann" becomes "Ann <address>", while "Smith, Ann" holds a comma and gives
        // the bare address.
        return n.Length > 0 && n.Length <= 40 && n.IndexOfAny([',', ';', ':', '"', '<', '>', '@']) < 0
            ? n + " <" + x.Address + ">" : x.Address;
    }

    /// <summary>
    /// Forwards with empty To and Cc and an "Fw:" subject, sending from the address chosen by
    /// SendingAddress.
    /// </summary>
    public void Forward(string address, MimeKit.MimeMessage m) =>
        new ComposeForm(this, SendingAddress(address, m), "", "", MessageText.WithPrefix("Fw:", m.Subject), MessageText.Quote(m), forward: m, references: true).Show();

    /// <summary>
    /// The server flag is set first, so if that call throws the row and _knownUnread stay as they
    /// were. Marking unread does not put the UID back into _knownUnread.
    /// </summary>
    async Task MarkAsync(bool read)
    {
        if (CurrentAddress is not { } a || CurrentFolder is not { } f || Selected is not { } l) return;
        try
        {
            await ServiceFor(a).SetFlagAsync(f, l.Uid, MailKit.MessageFlags.Seen, read);
            UpdateLine(a, f, l.Uid, x => x with { Seen = read });
            if (read) _knownUnread.GetValueOrDefault(a)?.Remove(l.Uid.Id);
            ScreenReader.Speak(this, read ? "Marked as read." : "Marked as unread.");
        }
        catch (Exception e) { Log.Error(e, "MarkAsync"); Problem(Friendly(e)); }
    }

    void UpdateLine(string a, string f, MailKit.UniqueId uid, Func<MessageLine, MessageLine> change)
    {
        if (CurrentAddress != a || CurrentFolder != f) return;    // moved on while the server was answering
        // The index must fall inside both _lines and the list box; otherwise nothing is changed.
        var i = _lines.FindIndex(x => x.Uid == uid);
        if (i < 0 || i >= _list.Items.Count) return;
        _lines[i] = change(_lines[i]);
        // Replacing an item can lose the selection, so the selected indices are saved and put back
        // afterwards, skipping any past the end, with _selecting held true meanwhile.
        var sel = _list.SelectedIndices.Cast<int>().ToList();
        _selecting = true; _list.Items[i] = Line(_lines[i]);
        foreach (var s in sel) if (s < _list.Items.Count) _list.SetSelected(s, true);
        _selecting = false;
    }

    async Task DeleteAsync()
    {
        if (CurrentAddress is not { } a || CurrentFolder is not { } f || Selected is not { } l) return;
        var sel = SelectedLines();
        // With more than one line selected, or the whole folder chosen, all go through
        // DeleteManyAsync; otherwise only the single selected line is deleted.
        if (sel.Count > 1 || _wholeFolder) await DeleteManyAsync(a, f, sel, _wholeFolder);
        else await DeleteLineAsync(a, f, l);
    }

    bool IsDrafts(string f)
    {
        // A folder counts as Drafts by its server attribute or by the name "Drafts" in any case; a
        // name not in _folders gives false.
        var info = _folders.FirstOrDefault(x => x.FullName == f);
        return info != null && (info.Attributes.HasFlag(MailKit.FolderAttributes.Drafts) || info.Name.Equals("Drafts", StringComparison.OrdinalIgnoreCase));
    }

    // A message found by Find, opened from whichever folder holds it.
    public async Task OpenFoundAsync(string a, string f, MessageLine l)
    {
        try
        {
            // Fetched straight from the server without the cache, and neither marked read nor
            // updated in the list, since the folder may not be the one showing.
            var m = await ServiceFor(a).GetAsync(f, l.Uid, markRead: false);
            Sounds.Play(Sound.Opened);
            if (IsDrafts(f)) { ComposeForm.FromDraft(this, a, f, l.Uid, m).Show(); return; }
            // The trash check runs only when the message belongs to the current address; for any
            // other account it counts as not in trash.
            var inTrash = CurrentAddress == a && IsTrash(f);
            new ReadForm(this, a, m, async () => await DeleteLineAsync(a, f, l, inTrash), _settings.ReadAsWebPage, _settings.Classic10).Show(this);
            CheckReceiptAsync(a, f, m);
        }
        catch (Exception e) { Log.Error(e, "OpenFoundAsync"); Problem(Friendly(e)); }
    }

    public async Task RefreshIfShowingAsync(string address, string folder)
    {
        // Reloads only when that exact address and folder are on screen; otherwise it does
        // nothing.
        if (CurrentAddress == address && CurrentFolder == folder) await LoadMessagesAsync();
    }

    // The message waits the given number of seconds before it goes.
    public void SendLater(ComposeForm form, string from, MimeKit.MimeMessage msg, int seconds)
    {
        if (_pendingSend != null) _ = FlushPendingSendAsync();   // one at a time; the earlier one goes now
        // Seconds become milliseconds: 10 seconds gives an Interval of 10000.
        var t = new System.Windows.Forms.Timer { Interval = seconds * 1000 };
        t.Tick += async (_, _) => await FlushPendingSendAsync();
        _pendingSend = (form, from, msg, t);
        t.Start();
        Activate(); _list.Focus();
        Announce($"Sending in {seconds} seconds. Ctrl+Z brings it back.");
    }

    // With nothing queued it says so.
    async Task SendWaitingNowAsync()
    {
        // Speaks a notice when nothing is waiting; otherwise sends the waiting message at once.
        if (_pendingSend == null) { ScreenReader.Speak(this, "No message is waiting to be sent."); return; }
        await FlushPendingSendAsync();
    }

    async Task<bool> FlushPendingSendAsync()
    {
        // Returns true when nothing is pending.
        if (_pendingSend is not (var form, var from, var msg, var t)) return true;
        // Cleared and the timer stopped before the send is awaited, so a tick during the send
        // cannot start a second one.
        _pendingSend = null;
        t.Stop(); t.Dispose();
        // On failure the compose form stays open and the message is not queued again; the result
        // is false.
        if (await form.SendNowAsync(from, msg)) { form.Close(); return true; }
        return false;
    }

    async Task FindAsync()
    {
        if (CurrentAddress is not { } a || CurrentFolder is not { } f) return;
        using var dlg = new FindDialog(_folder.Text);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Words.Length == 0) return;
        // Searching every folder leaves out folders marked All or Trash, so a message is not found
        // again in those views; otherwise only the current folder is searched.
        var folders = dlg.EveryFolder
            ? _folders.Where(x => !x.Attributes.HasFlag(MailKit.FolderAttributes.All) &&
                !x.Attributes.HasFlag(MailKit.FolderAttributes.Trash)).Select(x => x.FullName).ToList()
            : [f];
        try
        {
            UseWaitCursor = true;
            Announce("Looking for " + dlg.Words + "...");
            var results = await ServiceFor(a).SearchAsync(dlg.Words, folders);
            // Maps full folder names to display names; FoundForm falls back to the full name when
            // one is missing.
            var names = _folders.ToDictionary(x => x.FullName, MessageText.FolderName);
            Sounds.Play(results.Count > 0 ? Sound.SearchDone : Sound.SearchEmpty);
            _status.Text = results.Count == 0
                ? "Nothing found for " + dlg.Words + "."
                : $"Found {results.Count} messages for {dlg.Words}.";
            if (results.Count == 0) { ScreenReader.Speak(this, _status.Text); return; }
            new FoundForm(this, a, dlg.Words, results, x => names.GetValueOrDefault(x, x)).Show(this);
        }
        catch (Exception e) { Log.Error(e, "FindAsync"); Problem(Friendly(e)); }
        finally { UseWaitCursor = false; }
    }

    void AddressBook()
    {
        using var dlg = new ContactsDialog(choosing: false);
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.WriteTo.Count == 0) return;
        // The chosen contacts fill the To line; with no current address the sending address is
        // empty.
        new ComposeForm(this, CurrentAddress ?? "", string.Join("; ", dlg.WriteTo.Select(Contacts.Format)), "",
            "", "").Show();
    }

    void BlockedSendersList()
    {
        using var dlg = new BlockedSendersDialog(_settings.BlockedSenders);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The dialog's list replaces the old one whole and is saved straight away.
        _settings.BlockedSenders = dlg.Blocked;
        _settings.Save();
        Announce(dlg.Blocked.Count == 0 ? "Nobody is blocked."
            : $"{dlg.Blocked.Count} blocked. Their new mail goes straight to Deleted Items.");
    }

    async Task AddSenderToContactsAsync()
    {
        if (Selected is not { } l || l.FromAddress.Length == 0) return;
        if (Contacts.Contains(l.FromAddress)) { ScreenReader.Speak(this, l.From + " is already in the address book."); return; }
        // The name is left empty when From equals the bare address, so no duplicate is stored as a
        // name.
        Contacts.Add(l.From == l.FromAddress ? "" : l.From, l.FromAddress);
        Sounds.Play(Sound.Saved);
        Announce("Added " + l.From + " to the address book.");
        await Task.CompletedTask;
    }

    bool IsTrash(string f)
    {
        var info = _folders.FirstOrDefault(x => x.FullName == f);
        return info != null && (info.Attributes.HasFlag(MailKit.FolderAttributes.Trash) || info.Name.Equals("Trash", StringComparison.OrdinalIgnoreCase));
    }

    async Task BlockSenderAsync()
    {
        if (CurrentAddress is not { } a || CurrentFolder is not { } f || Selected is not { } l || l.FromAddress.Length == 0) return;
        // Button2 makes No the default, so pressing Enter does not block anyone.
        if (System.Windows.Forms.MessageBox.Show(this,
            $"Block {l.FromAddress}? This message and any new mail from them go straight to Deleted Items. " +
            "File, Blocked Senders takes them off the list.",
            "Block Sender", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // Added only once, compared without case.
        if (!_settings.BlockedSenders.Contains(l.FromAddress, StringComparer.OrdinalIgnoreCase))
        {
            _settings.BlockedSenders.Add(l.FromAddress);
            _settings.Save();
        }
        try
        {
            // A message already in the trash is not deleted again; the sender is only blocked.
            if (!IsTrash(f))
            {
                var (trash, newUid) = await ServiceFor(a).DeleteAsync(f, l.Uid);
                // The move is remembered, with the new UID it got in the trash, only when the
                // server reports both the trash folder and that UID.
                if (trash.Length > 0 && newUid != null)
                    Remember((a, trash, [newUid.Value], f, "the message from " + l.From, l.MessageId));
                await LoadMessagesAsync();
            }
            Sounds.Play(Sound.Deleted);
            Announce("Blocked " + l.FromAddress + ".");
        }
        catch (Exception e) { Log.Error(e, "BlockSenderAsync"); Problem(Friendly(e)); }
    }

    // Goes by the List-Unsubscribe header (RFC 2369): a one-click post if offered, else an unsubscribe email,
    // else the sender's unsubscribe page in the browser.
    async Task UnsubscribeAsync()
    {
        if (CurrentAddress is not { } a || CurrentFolder is not { } f || Selected is not { } l) return;
        MimeKit.MimeMessage m;
        try { m = await ServiceFor(a).GetAsync(f, l.Uid); }
        catch (Exception e) { Log.Error(e, "UnsubscribeAsync"); Problem(Friendly(e)); return; }

        var links = System.Text.RegularExpressions.Regex.Matches(m.Headers["List-Unsubscribe"] ?? "", "<([^>]+)>")
            .Cast<System.Text.RegularExpressions.Match>().Select(x => x.Groups[1].Value.Trim()).ToList();
        // An https link is preferred over an http one.
        var web = links.FirstOrDefault(x => x.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
               ?? links.FirstOrDefault(x => x.StartsWith("http://", StringComparison.OrdinalIgnoreCase));
        var mail = links.FirstOrDefault(x => x.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase));
        // One-click needs an https link and a List-Unsubscribe-Post header containing "One-Click".
        var oneClick = web != null && web.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
            (m.Headers["List-Unsubscribe-Post"] ?? "").Contains("One-Click", StringComparison.OrdinalIgnoreCase);

        var sender = m.From.Mailboxes.FirstOrDefault();
        var who = sender == null ? "this sender" : string.IsNullOrWhiteSpace(sender.Name) ? sender.Address
            : sender.Name + " (" + sender.Address + ")";

        if (web == null && mail == null)
        {
            ScreenReader.Speak(this, "This message doesn't say how to unsubscribe. Look for an unsubscribe link at the end of the message, or block the sender with Ctrl+Shift+K.");
            return;
        }
        // The prompt names the first method that will be tried; the later ones are fallbacks.
        var how = oneClick ? "Email Desk will tell them straight away."
            : mail != null ? "Email Desk will send them an unsubscribe email from " + a + "."
            : "Their unsubscribe page will open in your web browser.";
        if (System.Windows.Forms.MessageBox.Show(this,
            "Unsubscribe from mail sent by " + who + "?\r\n\r\n" + how,
            "Unsubscribe", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        // Each method below runs only if the ones before it did not succeed, in the order
        // one-click post, email, browser.
        var done = false;
        if (oneClick)
        {
            try
            {
                using var content = new FormUrlEncodedContent([new("List-Unsubscribe", "One-Click")]);
                using var response = await UnsubscribeHttp.PostAsync(web, content);
                // A non-success status leaves done false, so the email or the browser is tried
                // next.
                done = response.IsSuccessStatusCode;
                if (done) Announce("Unsubscribed from " + who + ".");
            }
            catch (Exception e) { Log.Error(e, "UnsubscribeAsync"); }
        }
        if (!done && mail != null)
        {
            // For "mailto:X?subject=stop%20now" the address is X, q is "subject=stop%20now", and
            // queryValue("subject") gives "stop now".
            var addr = mail["mailto:".Length..];
            var q = addr.Contains('?') ? addr[(addr.IndexOf('?') + 1)..] : "";
            string? queryValue(string n) => q.Split('&').Select(x => x.Split('=', 2))
                .FirstOrDefault(p => p.Length == 2 && p[0].Equals(n, StringComparison.OrdinalIgnoreCase)) is { } kv
                ? System.Uri.UnescapeDataString(kv[1]) : null;
            try
            {
                var reply = new MimeKit.MimeMessage();
                reply.From.Add(new MimeKit.MailboxAddress(DisplayName(a), a));
                reply.To.Add(MimeKit.MailboxAddress.Parse(System.Uri.UnescapeDataString(addr.Split('?')[0])));
                // The subject and body fall back to "unsubscribe" when the link gives none or an
                // empty one.
                reply.Subject = queryValue("subject")?.Length > 0 ? queryValue("subject")! : "unsubscribe";
                reply.Body = new MimeKit.TextPart("plain") { Text = queryValue("body")?.Length > 0 ? queryValue("body")! : "unsubscribe" };
                await ServiceFor(a).SendAsync(reply, default, false);
                done = true;
                Announce("Unsubscribe email sent to " + who + ".");
            }
            catch (Exception e) { Log.Error(e, "UnsubscribeAsync"); }
        }
        if (!done && web != null)
        {
            // UseShellExecute is needed for a URL to open in the default browser rather than being
            // run as a program.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(web) { UseShellExecute = true }); done = true; Announce("Opened their unsubscribe page in your web browser."); }
            catch (Exception e) { Log.Error(e, "UnsubscribeAsync"); }
        }

        if (!done) { Problem("Email Desk couldn't unsubscribe you. Look for an unsubscribe link at the end of the message."); return; }
        // Blocking is offered only after an unsubscribe succeeded and only for a sender not yet
        // blocked, with No as the default.
        if (sender != null && !_settings.BlockedSenders.Contains(sender.Address, StringComparer.OrdinalIgnoreCase) &&
            System.Windows.Forms.MessageBox.Show(this,
            "Do you also want to block " + sender.Address + ", so any more mail from them goes straight to Deleted Items?",
            "Unsubscribe", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
            _settings.BlockedSenders.Add(sender.Address);
            _settings.Save();
            Announce("Blocked " + sender.Address + ".");
        }
    }
}
