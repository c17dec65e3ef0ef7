/*
 * Handles deleting, junking, snoozing and undoing for the main window, and finishes the filing
 * that message rules ask for. Deletes and junk moves hand Remember an undo record of (address,
 * destination folder, UIDs, source folder, label, Message-ID). UndoAsync takes the last record
 * from _undo and moves its UIDs from the destination folder back to the source folder. Server
 * failures are logged and passed through Friendly to Problem, while Announce shows success text in
 * the status bar and speaks it. Push-mail watchers and the clock timer decide when new mail, due
 * snoozes and other timed work get checked.
 */
using System.Net.Sockets;
using MailKit;
using MailKit.Security;
using MimeKit;

namespace EmailDesk;

public partial class MainForm : Form
{
    /// <summary>
    /// When wholeFolder is true, the count comes from _total and a null UID list is passed, so the
    /// service acts on the whole folder and not just the loaded lines. The label says "all"
    /// whenever the selection covers every loaded line: 3 selected of 3 shown gives "all 3 messages
    /// in Inbox", while 2 of 3 gives "the 2 selected messages". Deleting from trash always asks
    /// first, because that delete is permanent. Anywhere else it asks only when AskBeforeDelete is
    /// set.
    /// </summary>
    private async Task DeleteManyAsync(string address, string folder, List<MessageLine> lines, bool wholeFolder)
    {
        int count = wholeFolder ? _total : lines.Count;
        string label = wholeFolder || count == _lines.Count ? $"all {count} messages in {_folder.Text}" : $"the {count} selected messages";
        bool inTrash = IsTrash(folder);
        if (inTrash || _settings.AskBeforeDelete)
        {
            using (DeleteDialog dialog = new(label, inTrash))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
            }
        }
        try
        {
            UseWaitCursor = true;
            ScreenReader.Speak(this, $"Deleting {count} messages.", true);
            (string trash, IList<UniqueId> moved) = await ServiceFor(address).DeleteManyAsync(folder, wholeFolder ? null : lines.Select(l => l.Uid).ToList(), default);
            // An empty trash name means the messages were deleted for good, so nothing is recorded
            // for undo. A batch keeps an empty Message-ID, so undo cannot select a single message
            // afterwards.
            if (trash.Length > 0 && moved.Count > 0)
            {
                Remember((address, trash, moved, folder, label, ""));
            }
            Sounds.Play(Sound.Deleted);
            await LoadMessagesAsync(null, false);
            // The wording depends on whether the messages went to a trash folder. When they did,
            // it also depends on the ask-first setting.
            Announce(trash.Length == 0
                ? $"Deleted {count} messages for good."
                : _settings.AskBeforeDelete
                    ? $"Moved {count} messages to Deleted Items. Ctrl+Z puts them all back."
                    : $"Deleted {count} messages. Press Control plus Z to put them back.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DeleteManyAsync");
            Problem(Friendly(ex));
        }
        finally
        {
            // Runs even if the delete or the reload throws, so the wait cursor never sticks.
            UseWaitCursor = false;
        }
    }

    /// <summary>
    /// Returns true only when the delete went through. A cancelled confirmation or any error gives
    /// false. Callers that already know whether the folder is the trash can pass inTrashKnown so
    /// IsTrash is not consulted.
    /// </summary>
    private async Task<bool> DeleteLineAsync(string address, string folder, MessageLine line, bool? inTrashKnown = null)
    {
        string label = $"the message from {line.From}, \"{line.Subject}\"";
        bool inTrash = inTrashKnown ?? IsTrash(folder);
        if (inTrash || _settings.AskBeforeDelete)
        {
            using (DeleteDialog dialog = new(label, inTrash))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return false;
                }
            }
        }
        try
        {
            string messageId = line.MessageId;
            // A Message-ID is needed later to find the moved copy in trash. It is fetched only
            // when the line lacks one and the delete is not permanent. A failed fetch is ignored,
            // so the delete still proceeds, just without a way to locate the copy.
            if (!inTrash && messageId.Length == 0)
            {
                try
                {
                    messageId = (await ServiceFor(address).GetAsync(folder, line.Uid, false, default)).MessageId ?? "";
                }
                catch (Exception)
                {
                }
            }
            (string trash, UniqueId? moved) = await ServiceFor(address).DeleteAsync(folder, line.Uid, default);
            // If the server reports no new UID for the moved copy, the copy is looked up in the
            // trash folder by Message-ID instead.
            if (trash.Length > 0 && !moved.HasValue && messageId.Length > 0)
            {
                moved = await ServiceFor(address).FindByIdAsync(trash, messageId, default);
            }
            // An undo record is kept only when a trash folder exists and the copy's UID is known.
            if (trash.Length > 0 && moved is UniqueId uid)
            {
                Remember((address, trash, new List<UniqueId> { uid }, folder, label, messageId));
            }
            Sounds.Play(Sound.Deleted);
            // The index is read before the reload so the selection can stay at the same position.
            // After the reload it is clamped: index 5 with 5 items left selects item 4, and -1
            // selects item 0.
            int index = _list.SelectedIndex;
            await LoadMessagesAsync(null, false);
            if (_list.Items.Count > 0)
            {
                // Clearing first leaves just the one line selected after the reload.
                _list.ClearSelected();
                _list.SelectedIndex = Math.Min(Math.Max(index, 0), _list.Items.Count - 1);
            }
            Announce(trash.Length == 0
                ? "Deleted for good."
                : _settings.AskBeforeDelete
                    ? "Moved to Deleted Items. Ctrl+Z puts it back."
                    : "Deleted. Press Control plus Z to put it back.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DeleteLineAsync");
            Problem(Friendly(ex));
            return false;
        }
    }

    private async Task UndoAsync()
    {
        // A message still waiting to be sent comes back to its window first.
        if (_pendingSend is { } pending)
        {
            // The pending send is cleared and its timer stopped and disposed before the window
            // comes back, so the timer cannot tick again.
            _pendingSend = null;
            pending.timer.Stop();
            pending.timer.Dispose();
            Sounds.Play(Sound.Restored);
            pending.form.BringBack();
            return;
        }
        if (_undo.Count == 0)
        {
            ScreenReader.Speak(this, "There is nothing to undo.", true);
            return;
        }
        // Records come off the end, so the most recent action is undone first. The record is
        // removed before the move, and the catch block adds it back so Ctrl+Z can retry.
        var undo = _undo[_undo.Count - 1];
        _undo.RemoveAt(_undo.Count - 1);
        try
        {
            await ServiceFor(undo.address).MoveManyAsync(undo.folder, undo.uids, undo.undoFolder, default);
            Sounds.Play(Sound.Restored);
            // Only single-message records carry a Message-ID. It locates the restored message's
            // new UID in the original folder so the reload can select it.
            UniqueId? select = undo.messageId.Length > 0
                ? await ServiceFor(undo.address).FindByIdAsync(undo.undoFolder, undo.messageId, default)
                : null;
            // The list is reloaded only when the user is looking at the folder the messages went
            // back to.
            if (CurrentAddress == undo.address && CurrentFolder == undo.undoFolder)
            {
                await LoadMessagesAsync(select, false);
            }
            // "the 3 selected messages" is announced as "the 3 messages", followed by how many
            // older records are still left to undo.
            Announce("Put back " + undo.label.Replace("the selected", "the") + "." + (_undo.Count > 0 ? $" Ctrl+Z again puts back {_undo.Count} more." : ""));
        }
        catch (Exception ex)
        {
            _undo.Add(undo);
            Log.Error(ex, "UndoAsync");
            Problem("Couldn't put it back: " + Friendly(ex) + " It is still in Deleted Items, and Ctrl+Z can try again.");
        }
    }

    /// <summary>
    /// Each forward wraps the original as an attached message under a short note. A forward whose
    /// address list fails to parse, or parses to nothing, is skipped. A failure in one forward is
    /// logged and does not stop the rest.
    /// </summary>
    private async Task FinishRulesAsync(string address, RuleResult result, string folder = "INBOX")
    {
        foreach ((MimeMessage original, string to) in result.Forwards)
        {
            try
            {
                MimeMessage forward = new();
                // Mail in Local Folders goes out from the address a reply to it would use.
                string from = SendingAddress(address, original);
                forward.From.Add(new MailboxAddress(DisplayName(from), from));
                if (!ComposeForm.ParseList(to, forward.To) || forward.To.Count == 0)
                {
                    continue;
                }
                forward.Subject = MessageText.WithPrefix("Fw:", original.Subject);
                Multipart body = new("mixed");
                body.Add(new TextPart("plain") { Text = "Forwarded by a message rule in Email Desk." });
                body.Add(new MessagePart { Message = original });
                forward.Body = body;
                // The forward goes out through the service for the sending address, which can
                // differ from the address the rules ran on.
                await ServiceFor(from).SendAsync(forward, default, false);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "rule forward");
            }
        }
        // This holds the UIDs already deleted from the folder. When several rules file the same
        // message elsewhere with a move, it is copied to every target but deleted only once.
        List<UniqueId> removed = [];
        // A target starting with "local:" names a Local Folders folder once that six-character
        // prefix is stripped. Any other target is decoded by RuleRunner.ParseCode and skipped
        // unless its account is one of the configured addresses, compared without regard to case.
        foreach ((MimeMessage message, string target, bool move, UniqueId uid) in result.Elsewhere)
        {
            try
            {
                if (target.StartsWith("local:", StringComparison.Ordinal))
                {
                    LocalStore.Instance.Append(target.Substring(6), message, MessageFlags.None);
                }
                else
                {
                    if (RuleRunner.ParseCode(target) is not { } code
                        || !_settings.Addresses.Contains(code.Account, StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    await ServiceFor(code.Account).AppendAsync(code.Folder, message, false, default);
                }
                // The delete comes after the copy. If the copy throws, the message stays in its
                // folder.
                if (move && !removed.Contains(uid))
                {
                    await ServiceFor(address).DeleteDraftAsync(folder, uid, default);
                    removed.Add(uid);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "rule filing to another address");
            }
        }
        // Conversations are watched or ignored as Message, Watch Conversation leaves them, and each
        // POP3 address looks for the mail deleted from the server at its next download.
        foreach ((string key, bool ignore) in result.Conversations.Where(c => c.Key.Length > 0))
        {
            (List<string> list, List<string> other) = ignore
                ? (_settings.IgnoredConversations, _settings.WatchedConversations)
                : (_settings.WatchedConversations, _settings.IgnoredConversations);
            // Adding the key to one list and removing it from the other keeps a conversation in at
            // most one of them.
            if (!list.Contains(key)) list.Add(key);
            other.Remove(key);
        }
        // Every POP3 account receives the whole FromServer list, whichever address the rules ran
        // on.
        foreach (MailAccount account in _settings.Accounts.Where(a => a.Pop3)) account.PopRemove.AddRange(result.FromServer);
        // Settings are written only when the conversation lists or the POP3 removal lists may have
        // changed.
        if (result.Conversations.Count + result.FromServer.Count > 0) _settings.Save();
        // A log line is written only when the rules actually did something.
        if (result.Moved + result.Copied + result.Deleted + result.Elsewhere.Count > 0)
        {
            Log.Info($"{address}: rules moved {result.Moved}, copied {result.Copied}, deleted {result.Deleted}, filed elsewhere {result.Elsewhere.Count}");
        }
    }

    /// <summary>
    /// Offers the rules dialog every server folder of each non-POP3 address, followed by the Local
    /// Folders, as (code, shown name) pairs. An address whose folders cannot be listed is logged
    /// and left out while the others are still offered.
    /// </summary>
    private async Task MessageRulesAsync()
    {
        List<(string, string)> folders = [];
        foreach (string address in _settings.Addresses.Where(x => _settings.Account(x)?.Pop3 != true))
        {
            try
            {
                foreach (FolderInfo folder in await ServiceFor(address).FoldersAsync(default))
                {
                    folders.Add((RuleRunner.Code(address, folder.FullName), address + ": " + MessageText.FolderName(folder)));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "folders for rules " + address);
            }
        }
        foreach (FolderInfo folder in LocalStore.Instance.Folders())
        {
            // Local folders get the "local:" prefix that FinishRulesAsync strips when it files
            // messages.
            folders.Add(("local:" + folder.FullName, "Local Folders: " + folder.Shown));
        }
        using RulesDialog dialog = new(_settings.Rules, folders, _settings.Addresses, null);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The rules are saved before any are applied, so a failure while applying does not lose
        // the edits.
        _settings.Rules = dialog.Rules;
        _settings.Save();
        Sounds.Play(Sound.Saved);
        List<MailRule>? applyNow = dialog.ApplyNow;
        // Rules are applied right away only when the dialog chose some and an address and folder
        // are open. Otherwise saving is the whole result.
        if (applyNow == null || applyNow.Count == 0 || CurrentAddress is not string current || CurrentFolder is not string currentFolder)
        {
            Announce("Message rules saved.");
            return;
        }
        try
        {
            UseWaitCursor = true;
            // The rules run over the UIDs of the lines currently loaded, not over every message in
            // the folder.
            RuleResult result = await RuleRunner.RunAsync(ServiceFor(current), currentFolder, _lines.Select(l => l.Uid).ToList(), applyNow, default);
            await FinishRulesAsync(current, result, currentFolder);
            await LoadMessagesAsync(null, false);
            Announce($"Rules applied to {_folder.Text}: {result.Moved} moved, {result.Copied} copied, {result.Deleted} deleted"
                + (result.Elsewhere.Count > 0 ? $", {result.Elsewhere.Count} filed to other addresses" : "") + ".");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "MessageRulesAsync");
            Problem(Friendly(ex));
        }
        finally
        {
            UseWaitCursor = false;
        }
    }

    public void Announce(string text)
    {
        _status.Text = text;
        ScreenReader.Speak(this, text, true);
    }

    /// <summary>
    /// Once the form is closing or closed, the text is only logged, with no sound, status text or
    /// message box.
    /// </summary>
    private void Problem(string text)
    {
        if (IsDisposed || Disposing)
        {
            Log.Info("After closing: " + text);
            return;
        }
        Sounds.Play(Sound.Problem);
        _status.Text = text;
        MessageBox.Show(this, text, "Email Desk", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Known MailKit and network exception types get advice on what to press next. Any other
    /// exception shows its own message. The first matching case wins.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        MessageNotFoundException => "That message isn't on the server any more (it may have been deleted or moved from another device). Press Ctrl+F5 to reload the folder.",
        FolderNotFoundException => "That folder isn't on the server any more (it may have been renamed or deleted from another device). Press Ctrl+I to go to the Inbox.",
        AuthenticationException => "The mail server didn't accept the saved password. If it was changed, choose File, Add an Address and type the address and new password again.",
        SocketException or IOException or TimeoutException => "Couldn't reach the mail server. Check the internet connection and press F5 to try again.",
        _ => ex.Message,
    };

    /// <summary>
    /// Every old watcher is disposed before any new ones start, so turning push mail off leaves
    /// none running. One watcher starts per configured address that has an account and is not POP3.
    /// Its callback uses BeginInvoke so PushArrived runs on the UI thread.
    /// </summary>
    private void RestartWatchers()
    {
        foreach (InboxWatcher watcher in _watchers)
        {
            watcher.Dispose();
        }
        _watchers.Clear();
        if (!_settings.PushMail)
        {
            return;
        }
        foreach (string address in _settings.Addresses)
        {
            MailAccount? account = _settings.Account(address);
            if (account != null && !account.Pop3)
            {
                InboxWatcher watcher = new(account, () => BeginInvoke(new Action(PushArrived)));
                _watchers.Add(watcher);
                watcher.Start();
            }
        }
    }

    /// <summary>Waits a moment after a push so that several arrivals are checked at once.</summary>
    private void PushArrived()
    {
        if (IsDisposed)
        {
            return;
        }
        // The timer is created once and restarted on each push. A burst of arrivals therefore
        // leads to one check 1.5 seconds after the last of them. Removing PushTick before adding
        // it keeps exactly one handler attached.
        _pushDelay ??= new System.Windows.Forms.Timer { Interval = 1500 };
        _pushDelay.Stop();
        _pushDelay.Tick -= PushTick;
        _pushDelay.Tick += PushTick;
        _pushDelay.Start();
    }

    private async void PushTick(object? sender, EventArgs e)
    {
        // Stopping first makes each burst produce one check. Being an async void event handler, it
        // catches every exception itself.
        _pushDelay?.Stop();
        try
        {
            await CheckNewMailAsync(true, false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "PushTick");
        }
    }

    /// <summary>
    /// Toggles the selected line's conversation on the ignored or watched list. Turning it on also
    /// takes it off the other list, while turning it off only removes it. A subject that yields an
    /// empty key does nothing.
    /// </summary>
    private async Task WatchConversationAsync(bool ignore)
    {
        MessageLine? line = Selected;
        if (line == null)
        {
            return;
        }
        string key = MessageText.ConversationKey(line.Subject);
        if (key.Length == 0)
        {
            return;
        }
        (List<string> list, List<string> other) = ignore
            ? (_settings.IgnoredConversations, _settings.WatchedConversations)
            : (_settings.WatchedConversations, _settings.IgnoredConversations);
        bool on = !list.Contains(key);
        if (on)
        {
            list.Add(key);
            other.Remove(key);
        }
        else
        {
            list.Remove(key);
        }
        _settings.Save();
        // Every loaded line in the same conversation is redrawn so its shown text reflects the new
        // setting.
        for (int i = 0; i < _lines.Count; i++)
        {
            if (MessageText.ConversationKey(_lines[i].Subject) == key)
            {
                _list.Items[i] = Line(_lines[i]);
            }
        }
        // Only when ignoring is switched on are the unread loaded messages of that conversation
        // marked read on the server. A failure here is only logged, and the announcement still
        // follows.
        if (on && ignore && CurrentAddress is string address && CurrentFolder is string folder)
        {
            List<UniqueId> unread = _lines.Where(x => !x.Seen && MessageText.ConversationKey(x.Subject) == key).Select(x => x.Uid).ToList();
            if (unread.Count > 0)
            {
                try
                {
                    await ServiceFor(address).SetFlagsAsync(folder, unread, MessageFlags.Seen, true, default);
                    await LoadMessagesAsync(null, false);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "WatchConversationAsync");
                }
            }
        }
        Announce(ignore
            ? on ? "Ignoring \"" + line.Subject + "\": new messages in it are marked read and not announced." : "No longer ignoring that conversation."
            : on ? "Watching \"" + line.Subject + "\": new messages in it are announced first." : "No longer watching that conversation.");
    }

    /// <summary>
    /// A key on both lists reads as watched, because the watched list is checked first.
    /// </summary>
    private string ConversationNote(string subject)
    {
        string key = MessageText.ConversationKey(subject);
        if (_settings.WatchedConversations.Contains(key))
        {
            return ", watched";
        }
        return _settings.IgnoredConversations.Contains(key) ? ", ignored" : "";
    }

    private async Task JunkAsync()
    {
        if (CurrentAddress is not string address || CurrentFolder is not string folder || Selected == null)
        {
            return;
        }
        List<MessageLine> lines = SelectedLines();
        try
        {
            // The junk folder is found by its special-use flag or by one of these common names.
            // When none exists, null comes back and a "Junk" folder is created.
            string? junk = await ServiceFor(address).SpecialNameAsync(SpecialFolder.Junk, ["Junk", "Spam", "Junk E-mail", "Junk Email", "Junk Mail", "Bulk Mail"], default);
            // Junking from the junk folder itself means "not junk": back to the Inbox.
            bool notJunk = junk != null && folder == junk;
            // Junking from the junk folder sends messages to INBOX. notJunk is true only when a
            // junk folder was found, so a freshly created one never counts.
            string target = notJunk ? "INBOX" : junk ?? await ServiceFor(address).CreateFolderAsync("Junk", default);
            IList<UniqueId> moved = await ServiceFor(address).MoveToAsync(folder, lines.Select(l => l.Uid).ToList(), target, default);
            string label = lines.Count == 1 ? "the message from " + lines[0].From : $"the {lines.Count} selected messages";
            if (moved.Count > 0)
            {
                // Only a single junked message carries its Message-ID into the undo record.
                Remember((address, target, moved, folder, label, lines.Count == 1 ? lines[0].MessageId : ""));
            }
            Sounds.Play(Sound.Deleted);
            // The folder list is refreshed only when no junk folder was found beforehand, the case
            // in which one was created.
            if (junk == null)
            {
                await RefreshFolderListAsync();
            }
            await LoadMessagesAsync(null, false);
            Announce(notJunk ? "Not junk: moved " + label + " to the Inbox." : "Moved " + label + " to Junk. Ctrl+Z moves it back.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "JunkAsync");
            Problem(Friendly(ex));
        }
    }

    /// <summary>
    /// A Message-ID is taken from the line or fetched from the server, because the snooze record
    /// must find the message again in the Snoozed folder, where it gets a new UID. The Snoozed
    /// folder is matched by name without regard to case and created when missing.
    /// </summary>
    private async Task SnoozeAsync()
    {
        if (CurrentAddress is not string address || CurrentFolder is not string folder || Selected is not MessageLine line)
        {
            return;
        }
        using WhenDialog dialog = new("Snooze - Email Desk", $"Bring back the message from {line.From}, \"{line.Subject}\", to the Inbox:");
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.When is not DateTime when)
        {
            return;
        }
        try
        {
            string id = line.MessageId.Length > 0
                ? line.MessageId
                : (await ServiceFor(address).GetAsync(folder, line.Uid, false, default)).MessageId ?? "";
            string snoozed = _folders.FirstOrDefault(x => x.Name.Equals("Snoozed", StringComparison.OrdinalIgnoreCase))?.FullName
                ?? await ServiceFor(address).CreateFolderAsync("Snoozed", default);
            await ServiceFor(address).MoveToAsync(folder, new List<UniqueId> { line.Uid }, snoozed, default);
            // The snooze is recorded only after the move succeeds, so a failed move leaves no
            // record.
            _settings.Snoozes.Add(new Snooze { Address = address, MessageId = id, From = line.From, Subject = line.Subject, When = when });
            _settings.Save();
            Sounds.Play(Sound.Saved);
            await RefreshFolderListAsync();
            await LoadMessagesAsync(null, false);
            Announce("Snoozed until " + WhenDialog.Describe(when) + ". It's in the Snoozed folder until then.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SnoozeAsync");
            Problem(Friendly(ex));
        }
    }

    private async Task WakeSnoozesAsync()
    {
        // The due snoozes are copied to a list first so records can be removed from Snoozes during
        // the loop.
        foreach (Snooze snooze in _settings.Snoozes.Where(x => x.When <= DateTime.Now).ToList())
        {
            try
            {
                List<FolderInfo> folders = await ServiceFor(snooze.Address).FoldersAsync(default);
                string? snoozed = folders.FirstOrDefault(x => x.Name.Equals("Snoozed", StringComparison.OrdinalIgnoreCase))?.FullName;
                // With no Snoozed folder or an empty Message-ID there is nothing to search, and
                // uid stays null.
                UniqueId? uid = snoozed != null && snooze.MessageId.Length > 0
                    ? await ServiceFor(snooze.Address).FindByIdAsync(snoozed, snooze.MessageId, default)
                    : null;
                if (uid.HasValue)
                {
                    // The message is marked unread before it moves to INBOX, so it comes back as
                    // new mail.
                    await ServiceFor(snooze.Address).SetFlagsAsync(snoozed!, new List<UniqueId> { uid.Value }, MessageFlags.Seen, false, default);
                    await ServiceFor(snooze.Address).MoveToAsync(snoozed!, new List<UniqueId> { uid.Value }, "INBOX", default);
                    Sounds.Play(Sound.NewMail);
                    Announce($"Back from snooze: the message from {snooze.From}, {snooze.Subject}.");
                    // The reload happens only when the snoozed address is open with the first
                    // folder in the list selected.
                    if (CurrentAddress == snooze.Address && _folder.SelectedIndex == 0)
                    {
                        await LoadMessagesAsync(null, false);
                    }
                }
                // A record is dropped once its time has passed, whether or not the message was
                // found. Only an exception keeps it for the next tick.
                _settings.Snoozes.Remove(snooze);
                _settings.Save();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "snooze");
            }
        }
    }

    /// <summary>
    /// Marks the rules as checked and saves even when nothing is found. quiet only silences the "no
    /// problems" announcement, and the dialog still opens when problems exist. Each problem the
    /// user ticks is fixed, then the settings are saved again.
    /// </summary>
    private void CheckRules(bool quiet)
    {
        List<RuleDoctor.Problem> problems = RuleDoctor.Find(_settings);
        _settings.RulesChecked = true;
        _settings.Save();
        if (problems.Count == 0)
        {
            if (!quiet)
            {
                Announce("No problems found in your message rules or blocked senders.");
            }
            return;
        }
        using RuleDoctorDialog dialog = new(problems);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        foreach (RuleDoctor.Problem problem in dialog.ToFix)
        {
            problem.Fix();
        }
        _settings.Save();
        Announce(dialog.ToFix.Count != 0
            ? $"Fixed {dialog.ToFix.Count} problem{(dialog.ToFix.Count == 1 ? "" : "s")}."
            : "Nothing was changed.");
    }

    private void StartClock()
    {
        // Each call adds another handler to _clock. On each tick the steps run in this order, each
        // awaited before the next.
        _clock.Tick += async (_, _) =>
        {
            await SendDueAsync(false);
            ShowDueReminders();
            await WakeSnoozesAsync();
            WatchMemory();
        };
        _clock.Start();
    }
}
