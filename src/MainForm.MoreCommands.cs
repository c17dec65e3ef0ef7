/*
 * Extra commands for the main window: a periodic memory check, actions on the selected messages
 * (mark read, next unread, flag, copy, save, forward as an attachment), a combined view of every
 * Inbox, reminders, an Outbox of messages queued for later, quick replies and a zip backup. Most
 * commands start from CurrentAddress, CurrentFolder and Selected, do their work through
 * ServiceFor(address), and turn any exception into a log entry plus a Friendly message. Reminders
 * and quick replies live in _settings, which is saved after each change. Outbox messages are pairs
 * of .eml and .json files on disk that share one id. SendDueAsync and SendOneAsync share the
 * _sendingDue flag, so only one of them sends at a time.
 */
using System.IO.Compression; using MailKit;
using MimeKit;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;

namespace EmailDesk;

/// <summary>The one main window: a folder's messages and the open one.</summary>
public partial class MainForm : Form
{
    /// <summary>Checks memory use now and then. Once it has grown large, fetched
    /// messages are forgotten and the memory tidied; if it stays very large, that
    /// is reported once.</summary>
    void WatchMemory()
    {
        // Once in a while is plenty, and keeps this off anyone else's second.
        if (DateTime.Now - _memoryChecked < TimeSpan.FromMinutes(10))
            return;
        // The timestamp is set before the work starts, so a check that throws also waits the full
        // ten minutes before the next try.
        _memoryChecked = DateTime.Now;
        try
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            // PrivateMemorySize64 is in bytes, and dividing by 1048576 gives whole megabytes. For
            // example, 524,288,000 bytes becomes 500.
            long before = process.PrivateMemorySize64 / 1048576;
            // Below 400 MB nothing is tidied and nothing is logged. The note below is written only
            // when a tidy has run.
            if (before < 400)
                return;
            // Cached messages are dropped first, so the collections that follow can reclaim them.
            ForgetFetched();
            // CompactOnce makes the next full collection also compact the large object heap, and
            // then the setting reverts by itself. The second Collect picks up objects that could
            // only be freed once their finalizers had run.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            // Process caches its figures when they are first read. Without Refresh, 'after' would
            // just repeat 'before'.
            process.Refresh();
            long after = process.PrivateMemorySize64 / 1048576;
            string note = $"Memory: {before} MB before tidying, {after} MB after; "
                + $"{Application.OpenForms.Count} windows open, {_services.Count} connections, "
                + $"{_watchers.Count} instant-mail watchers, {_undo.Count} undo entries, "
                + $"{_lines.Count} messages listed, {process.Threads.Count} threads, {process.HandleCount} handles.";
            Log.Info(note);
            // 1536 MB is 1.5 GB. Once _memoryReported is set, later checks that are still over the
            // limit only log, so a run that stays large sends a single report.
            if (after > 1536 && !_memoryReported)
            {
                _memoryReported = true;
                ErrorReports.SendAsync("error", "Email Desk is using a lot of memory.\n" + note, "");
            }
        }
        catch (Exception ex)
        {
            // The check is best effort, so a failure is only logged.
            Log.Error(ex, "memory check");
        }
    }
    /// <summary>Every selected position that still has a message there. The rest gone
    /// means something else is happening at that moment, and acting on a position
    /// that no longer holds that message would be worse than doing nothing.</summary>
    List<int> SelectedIndexes() =>
        _list.SelectedIndices.Cast<int>().Where(i => i < _lines.Count).ToList();

    async Task MarkAllReadAsync()
    {
        // If either no address or no folder is chosen, the command does nothing.
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder) return;
        try
        {
            // The server does the marking and returns how many messages it changed. That count
            // becomes the announcement, and 0 gives the "no unread" wording.
            int n = await ServiceFor(address).MarkAllReadAsync(folder);
            // The cached unread set for this address is emptied, so it no longer lists messages
            // that are now read. With no entry for the address, the null-conditional skips this.
            _knownUnread.GetValueOrDefault(address)?.Clear();
            await LoadMessagesAsync();
            Announce(n == 0 ? "There were no unread messages." : $"Marked {n} messages as read.");
        }
        catch (Exception ex) { Log.Error(ex, "MarkAllReadAsync"); Problem(Friendly(ex)); }
    }

    /// <summary>Jumps to the next unread message, wrapping to the top. Starts at the
    /// selection, so each press moves on rather than going back over what is read.</summary>
    void NextUnread()
    {
        if (_lines.Count == 0) return;
        // With nothing selected, SelectedIndex is -1, so the first step checks index 0. Math.Max
        // keeps anything below -1 at -1.
        int start = Math.Max(_list.SelectedIndex, -1);
        for (int step = 1; step <= _lines.Count; step++)
        {
            // The modulo wraps the search around the list. With 10 lines and the selection at 8,
            // the order is 9, 0, 1, …, 8, so the selected message is checked last.
            int i = (start + step) % _lines.Count;
            if (!_lines[i].Seen)
            {
                // The selection is cleared first, so only the found message stays selected rather
                // than being added to an existing multiple selection.
                _list.ClearSelected();
                _list.SelectedIndex = i;
                _list.Focus();
                // Landing at or before the start means the search wrapped. When start is -1, every
                // i is greater than it, so the top notice is never spoken.
                if (i <= start)
                    ScreenReader.Speak(this, "Back at the top. " + Line(_lines[i]), true);
                return;
            }
        }
        ScreenReader.Speak(this, "No unread messages in this folder.", true);
    }

    async Task FlagAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder ||
            Selected is not { } current) return;
        var idx = SelectedIndexes();
        // The new state comes from the focused message alone and is applied to every selected one.
        // If the focused message is flagged, the whole selection is unflagged, even the members
        // that had no flag.
        bool on = !current.Flagged;
        try
        {
            var uids = idx.Select(i => _lines[i].Uid).ToList();
            await ServiceFor(address).SetFlagsAsync(folder, uids, MessageFlags.Flagged, on);
            // Local lines are updated only after the server call succeeds. If it throws, none of
            // them change.
            foreach (var uid in uids)
                UpdateLine(address, folder, uid, x => x with { Flagged = on });
            ScreenReader.Speak(this, on
                ? idx.Count == 1 ? "Flagged." : $"Flagged {idx.Count} messages."
                : idx.Count == 1 ? "Flag removed." : $"Removed the flag from {idx.Count} messages.", true);
        }
        catch (Exception ex) { Log.Error(ex, "FlagAsync"); Problem(Friendly(ex)); }
    }

    async Task CopyToFolderAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is null) return;
        var lines = SelectedLines();
        string what = lines.Count == 1 ? "the message from " + lines[0].From : $"the {lines.Count} selected messages";
        // The current folder is left out of the choices, since copying into it is not offered.
        using var dlg = new MoveDialog(what, _folders.Where(x => x.FullName != folder)
            .Select(x => (x.FullName, MessageText.FolderName(x))));
        dlg.Text = "Copy to Folder - Email Desk";
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // When the user asks for a new folder, it is created first and the name the server
            // returns becomes the target. A null result ends the command without copying.
            string? target = dlg.NewFolder is not null
                ? await ServiceFor(address).CreateFolderAsync(dlg.NewFolder)
                : dlg.Folder;
            if (target is null) return;
            // The folder list is reloaded so the new folder appears in it.
            if (dlg.NewFolder is not null) await RefreshFolderListAsync();
            await ServiceFor(address).CopyToAsync(folder, lines.Select(l => l.Uid).ToList(), target);
            Sounds.Play(Sound.Saved);
            // The folder is named by the typed new name, then by the folder's short Name, and
            // finally by the full server name.
            Announce($"Copied {(lines.Count == 1 ? "it" : $"{lines.Count} messages")} to {dlg.NewFolder ?? _folders.FirstOrDefault(x => x.FullName == target)?.Name ?? target}.");
        }
        catch (Exception ex) { Log.Error(ex, "CopyToFolderAsync"); Problem(Friendly(ex)); }
    }

    /// <summary>Deletes everything in Deleted Items for good, after asking. Only the
    /// Deleted Items folder is offered here. Other folders hold copies and saved work
    /// too, which a person might want to keep.</summary>
    async Task EmptyTrashAsync()
    {
        if (CurrentAddress is not { } address) return;
        try
        {
            // The service looks the folder up by its special-use role, with these names to fall
            // back on. No match gives null, which is reported just below.
            string trash = await ServiceFor(address).SpecialNameAsync(SpecialFolder.Trash, ["Trash", "Deleted Items", "Deleted Messages"]);
            if (trash is null)
            {
                Problem("This address has no Deleted Items folder.");
                return;
            }
            // Button2 (No) is the default, so pressing Enter alone never empties the folder.
            if (MessageBox.Show(this,
                    "Delete everything in Deleted Items for " + address + " for good? This can't be undone.",
                    "Empty Deleted Items", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            int n = await ServiceFor(address).EmptyFolderAsync(trash);
            // Undo entries that point into the emptied folder are dropped, because the messages
            // they would restore no longer exist.
            _undo.RemoveAll(u => u.address == address && u.folder == trash);
            Sounds.Play(Sound.Deleted);
            // The list is reloaded only when the emptied folder is the one on screen.
            if (CurrentFolder == trash) await LoadMessagesAsync();
            Announce(n == 0 ? "Deleted Items was already empty."
                            : $"Deleted {n} messages for good.");
        }
        catch (Exception ex) { Log.Error(ex, "EmptyTrashAsync"); Problem(Friendly(ex)); }
    }

    async Task SaveMessageAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is not { } current) return;
        try
        {
            var message = await ServiceFor(address).GetAsync(folder, current.Uid);
            // Splitting on invalid file-name characters and joining the pieces removes those
            // characters. For example, "Re: plan?" becomes "Re plan", and a blank subject becomes
            // "message".
            string name = string.Concat((string.IsNullOrWhiteSpace(message.Subject) ? "message" : message.Subject)
                .Split(Path.GetInvalidFileNameChars())).Trim();
            using var dlg = new SaveFileDialog
            {
                Title = "Save the message",
                FileName = name.Length > 80 ? name[..80] : name,
                Filter = "Email message (*.eml)|*.eml|Text file (*.txt)|*.txt",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // FilterIndex starts at 1, so 2 is the text choice: readable text is written instead
            // of the raw MIME message.
            if (dlg.FilterIndex == 2)
                await File.WriteAllTextAsync(dlg.FileName, MessageText.ForReading(message));
            else
                await message.WriteToAsync(dlg.FileName);
            Sounds.Play(Sound.Saved);
            Announce("Saved " + Path.GetFileName(dlg.FileName) + ".");
        }
        catch (Exception ex) { Log.Error(ex, "SaveMessageAsync"); Problem(Friendly(ex)); }
    }

    async Task ForwardAsAttachmentAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is not { } current) return;
        try
        {
            var message = await ServiceFor(address).GetAsync(folder, current.Uid);
            // Each forward gets its own folder named by a GUID, so two forwards of messages with
            // the same subject never overwrite each other's file.
            string dir = Path.Combine(Path.GetTempPath(), "EmailDesk-forward", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string name = string.Concat((string.IsNullOrWhiteSpace(message.Subject) ? "message" : message.Subject)
                .Split(Path.GetInvalidFileNameChars())) + ".eml";
            // Trimmed to 80 characters before ".eml", as saving a message trims its name, without
            // cutting a character made of two halves.
            string file = Path.Combine(dir, name.Length > 84 ? name[..(char.IsHighSurrogate(name[79]) ? 79 : 80)] + ".eml" : name);
            await message.WriteToAsync(file);
            var compose = new ComposeForm(this, address, "", "", MessageText.WithPrefix("Fw:", message.Subject), "",
                forwardAsAttachment: true);
            // The temporary .eml is attached to a new compose window. The window is shown
            // modeless, and this method returns once it appears.
            compose.AddFile(file);
            compose.Show();
        }
        catch (Exception ex) { Log.Error(ex, "ForwardAsAttachmentAsync"); Problem(Friendly(ex)); }
    }

    /// <summary>One list of every address's Inbox, newest first. Reaches all of them,
    /// which the folder list alone doesn't: one account's folders say nothing about
    /// the others. POP3 has no folders at all, and its messages are already gathered
    /// into Local Folders, so it is counted once there rather than once per account.</summary>
    async Task AllInboxesAsync()
    {
        List<(string Address, MessageLine Line)> found = [];
        UseWaitCursor = true;
        Announce("Gathering every Inbox...");
        // POP3 addresses are left out here. A single "Local Folders" entry stands in for them, and
        // is also added when the local store holds mail.
        var targets = _settings.Addresses.Where(x => _settings.Account(x)?.Pop3 != true).ToList();
        if (_settings.Accounts.Any(x => x.Pop3) || LocalStore.HasMail) targets.Add("Local Folders");
        try
        {
            // All Inboxes are fetched at once, each limited to 50 messages. A failing address is
            // logged and skipped, so the others still appear.
            await Task.WhenAll(targets.Select(async address =>
            {
                try
                {
                    var (fetched, _, _) = await ServiceFor(address).ListAsync("INBOX", 50);
                    foreach (var line in fetched) found.Add((address, line));
                }
                catch (Exception ex) { Log.Error(ex, "all inboxes " + address); }
            }));
        }
        finally { UseWaitCursor = false; }
        if (found.Count == 0)
        {
            Announce("No messages in any Inbox.");
            return;
        }
        // Lines from all addresses are merged by date, newest first. The status line counts the
        // merged total and its unread part.
        var sorted = found.OrderByDescending(x => x.Line.Date).ToList();
        _status.Text = $"All Inboxes: {sorted.Count} messages, "
            + $"{sorted.Count(x => !x.Line.Seen)} unread.";
        // Each row carries its address and the folder "INBOX", so the results window can open the
        // message from the right account.
        new FoundForm(this, sorted.Select(x => (x.Address, "INBOX", x.Line)).ToList(),
            "All Inboxes", null).Show(this);
    }

    async Task RemindLaterAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is not { } current) return;
        using var dlg = new WhenDialog("Remind Me Later - Email Desk", $"Remind you about the message from {current.From}, \"{current.Subject}\":");
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.When is not { } when) return;
        // The Message-ID is kept so the reminder can find the message even after its UID changes.
        // When the list line lacks one, the full message is fetched; if that fails, the id stays
        // empty and the reminder is saved but cannot open the message.
        string id = current.MessageId;
        if (id.Length == 0)
            try { id = (await ServiceFor(address).GetAsync(folder, current.Uid)).MessageId ?? ""; }
            catch (Exception ex) { Log.Error(ex, "RemindLaterAsync"); }
        _settings.Reminders.Add(new Reminder
        {
            Address = address, Folder = folder, MessageId = id,
            From = current.From, Subject = current.Subject, When = when
        });
        _settings.Save();
        Sounds.Play(Sound.Saved);
        Announce("Email Desk will remind you " + WhenDialog.Describe(when) + ".");
    }

    /// <summary>Shows overdue reminders, one at a time, and quietly removes them so
    /// they aren't shown again. A message that has since been moved or deleted is
    /// looked for by its Message-ID, and the reminder says so if it isn't there.</summary>
    void ShowDueReminders()
    {
        // The modal MessageBox below keeps processing messages, so a timer can call this method
        // again while a reminder is showing. The flag stops a second box from stacking on top.
        if (_reminding) return;
        // Only the earliest due reminder is shown per call. Any others wait for later calls.
        var due = _settings.Reminders.Where(r => r.When <= DateTime.Now).OrderBy(r => r.When).FirstOrDefault();
        if (due is null) return;
        _reminding = true;
        try
        {
            // The reminder is removed and saved before the box appears, so it is not shown again
            // even if the program closes while the box is open.
            _settings.Reminders.Remove(due);
            _settings.Save();
            Sounds.Play(Sound.NewMail);
            ScreenReader.Speak(this, $"Reminder: the message from {due.From}, {due.Subject}.", true);
            string text = $"Reminder: the message from {due.From}, \"{due.Subject}\" ({due.Address}).\r\n\r\n"
                + "Yes opens it. No reminds you again in an hour. Cancel is done with it.";
            var answer = MessageBox.Show(this, text, "Reminder - Email Desk", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
            // No puts the same reminder back, due an hour from now. Cancel or closing the box
            // leaves it removed.
            if (answer == DialogResult.No)
            {
                due.When = DateTime.Now.AddHours(1);
                _settings.Reminders.Add(due);
                _settings.Save();
            }
            else if (answer == DialogResult.Yes)
                _ = OpenByIdAsync(due.Address, due.Folder, due.MessageId);
        }
        finally { _reminding = false; }
    }

    async Task OpenByIdAsync(string address, string folder, string messageId)
    {
        try
        {
            // An empty Message-ID skips the search and is treated the same as a message that was
            // not found.
            UniqueId? found = messageId.Length > 0
                ? await ServiceFor(address).FindByIdAsync(folder, messageId)
                : null;
            if (found is null)
            {
                Problem("That message isn't in its folder any more (it may have been moved or deleted).");
                return;
            }
            // The line is built from the UID the search found and the Message-ID, and passed to
            // the same path that opens search results.
            await OpenFoundAsync(address, folder, new MessageLine(found.Value, "", "", "", DateTimeOffset.Now,
                true, false, false, messageId, 0ul, false));
        }
        catch (Exception ex) { Log.Error(ex, "OpenByIdAsync"); Problem(Friendly(ex)); }
    }

    // ----- Outbox: messages waiting to be sent ----------------------------

    static string OutboxDir => Path.Combine(EmailDesk.Settings.Dir, "Outbox");

    public void QueueForLater(string from, MimeMessage msg, DateTime when)
    {
        Directory.CreateDirectory(OutboxDir);
        // The id is the local time to the second plus six hex characters from a GUID, so two
        // messages queued in the same second still differ and the ids sort by time.
        string id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
        // The .eml is written before the .json. OutboxItems works from the .json files and skips
        // any that has no .eml beside it.
        msg.WriteTo(Path.Combine(OutboxDir, id + ".eml"));
        File.WriteAllText(Path.Combine(OutboxDir, id + ".json"),
            JsonSerializer.Serialize(new OutboxItem { From = from, When = when }));
        Sounds.Play(Sound.Saved);
        Announce("It will be sent " + WhenDialog.Describe(when) + ". View, Outbox shows messages waiting to go.");
    }

    public static List<(string Id, OutboxItem Item, MimeMessage Message)> OutboxItems()
    {
        var result = new List<(string Id, OutboxItem Item, MimeMessage Message)>();
        if (!Directory.Exists(OutboxDir)) return result;
        foreach (string file in Directory.GetFiles(OutboxDir, "*.json"))
        {
            try
            {
                string id = Path.GetFileNameWithoutExtension(file);
                string eml = Path.Combine(OutboxDir, id + ".eml");
                if (!File.Exists(eml)) continue;
                // A file that cannot be read or parsed is logged and skipped, so one bad entry
                // does not hide the rest.
                var item = JsonSerializer.Deserialize<OutboxItem>(File.ReadAllText(file));
                result.Add((id, item!, MimeMessage.Load(eml)));
            }
            catch (Exception ex) { Log.Error(ex, "outbox " + file); }
        }
        // Ordered by send time, earliest first.
        return result.OrderBy(x => x.Item.When).ToList();
    }

    public static void RemoveFromOutbox(string id)
    {
        // Each file is deleted on its own and errors are ignored, so one half already being gone
        // does not stop the other being removed.
        foreach (string ext in (string[])[".eml", ".json"])
            try { File.Delete(Path.Combine(OutboxDir, id + ext)); } catch { }
    }

    /// <summary>Sends anything in the Outbox whose time has come, or everything in it
    /// when asked to.</summary>
    async Task SendDueAsync(bool all = false)
    {
        // The flag is shared with SendOneAsync. A run that starts while either is sending returns
        // at once.
        if (_sendingDue) return;
        _sendingDue = true;
        try
        {
            // The Outbox is read once, at the start. Messages queued during the run wait for the
            // next call. With all set, the time check is skipped.
            foreach (var (id, item, msg) in OutboxItems().Where(x => all || x.Item.When <= DateTime.Now))
            {
                try
                {
                    await ServiceFor(item.From).SendAsync(msg, default, true);
                    // The files are removed only after a successful send, and each message
                    // succeeds or fails on its own.
                    RemoveFromOutbox(id);
                    Sounds.Play(Sound.Sent);
                    Announce("Sent the message to " + MessageText.Addresses(msg.To) + " that was waiting in the Outbox.");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "sending from the outbox");
                    // Left in place, so the next attempt tries again.
                }
            }
        }
        finally { _sendingDue = false; }
    }

    void ShowOutbox()
    {
        using var dlg = new OutboxDialog(this);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// The public entry point, so other windows can send a single queued message.
    /// </summary>
    public Task SendOutboxItemNowAsync(string id) => SendOneAsync(id);

    async Task SendOneAsync(string id)
    {
        // When no id matches, FirstOrDefault returns a default tuple whose Message is null, and
        // the method ends quietly.
        var item = OutboxItems().FirstOrDefault(i => i.Id == id);
        if (item.Message is null) return;
        // The due run's guard, so the same message isn't sent by both at once.
        if (_sendingDue) { Problem("It wasn't sent: the Outbox is being sent right now. Try again in a moment."); return; }
        // The flag is cleared in finally, so a failed send does not block later Outbox runs.
        _sendingDue = true;
        try
        {
            await ServiceFor(item.Item.From).SendAsync(item.Message, default, true);
            RemoveFromOutbox(id);
            Sounds.Play(Sound.Sent);
            Announce("Sent.");
        }
        catch (Exception ex) { Log.Error(ex, "SendOneAsync"); Problem("It wasn't sent: " + Friendly(ex)); }
        finally { _sendingDue = false; }
    }

    // ----- Quick replies ---------------------------------------------------

    void QuickReplies()
    {
        using var dlg = new QuickRepliesDialog(_settings.QuickReplies);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The saved list is replaced only when the dialog returns OK.
        _settings.QuickReplies = dlg.Replies;
        _settings.Save();
        Announce($"{dlg.Replies.Count} quick replies saved.");
    }

    async Task QuickReplyAsync()
    {
        if (_settings.QuickReplies.Count == 0)
        {
            Announce("You have no quick replies yet. Make some with File, Quick Replies.");
            return;
        }
        // Pick returns null when nothing is chosen, and the command then ends.
        string? text = QuickRepliesDialog.Pick(this, _settings.QuickReplies);
        if (text is null) return;
        // The chosen text goes to Reply for the message that WithMessageAsync supplies.
        await WithMessageAsync(m => Reply(CurrentAddress!, m, false, text));
    }

    // ----- Backup ----------------------------------------------------------

    void BackUp()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "Back up Email Desk",
            FileName = $"Email Desk backup {DateTime.Now:yyyy-MM-dd}.zip",
            Filter = "Backup (*.zip)|*.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Settings are saved first, so the backup holds the current values.
            _settings.Save();
            // Opening in Create mode fails when the file already exists. SaveFileDialog has
            // already asked about replacing it, so the old file is deleted first.
            if (File.Exists(dlg.FileName)) File.Delete(dlg.FileName);
            using var zip = System.IO.Compression.ZipFile.Open(dlg.FileName, System.IO.Compression.ZipArchiveMode.Create);
            // Only these two files are taken from the settings folder, and each one that is
            // missing is skipped.
            foreach (string name in (string[])["settings.json", "contacts.json"])
                if (File.Exists(Path.Combine(EmailDesk.Settings.Dir, name)))
                    zip.CreateEntryFromFile(Path.Combine(EmailDesk.Settings.Dir, name), name);
            if (Directory.Exists(OutboxDir))
                foreach (string file in Directory.GetFiles(OutboxDir))
                    zip.CreateEntryFromFile(file, "Outbox/" + Path.GetFileName(file));
            Sounds.Play(Sound.Saved);
            Announce("Backed up your addresses, settings, signatures, rules, contacts, quick replies, reminders and Outbox. " +
                "Passwords aren't in the backup; Email Desk asks for them on a new computer.");
        }
        catch (Exception ex) { Log.Error(ex, "BackUp"); Problem("The backup wasn't made: " + ex.Message); }
    }
}
