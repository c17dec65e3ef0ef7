using System.Net.Http.Json;
using MailKit;
using MimeKit;
using NAudio.Wave;

namespace EmailDesk;

public class Snooze
{
    /// <summary>The address the message is in, so it's found again in the same mailbox.</summary>
    public string Address { get; set; } = "";

    /// <summary>The message's Message-ID: UIDs differ per folder; this doesn't.</summary>
    public string MessageId { get; set; } = "";

    /// <summary>Shown in the list, so you can tell what it is without opening it.</summary>
    public string From { get; set; } = "";
    public string Subject { get; set; } = "";
    public DateTime When { get; set; }
}

public partial class MainForm
{
    // ---- Checking ---------------------------------------------------------

    /// <summary>
    /// Looks for new mail at every address, one check at a time: POP3 accounts download into Local
    /// Folders first, then each address has its share (CheckAccountAsync). What is new is said,
    /// watched conversations first; a check the user asked for also says when nothing is new.
    /// </summary>
    private async Task CheckNewMailAsync(bool announce, bool userAsked = false)
    {
        if (_checking) return;
        _checking = true;
        var said = new List<string>();
        bool refresh = false;
        try
        {
            foreach (var account in _settings.Accounts.Where(a => a.Pop3 && _settings.Addresses.Contains(a.Email, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                // Downloaded mail is new to Local Folders even when the first look there doesn't announce it.
                try { if ((await LocalStore.Instance.DownloadPop3Async(account, _settings)).Count > 0) refresh |= CurrentAddress == LocalStore.Name; }
                catch (Exception ex)
                {
                    Log.Error(ex, "POP3 " + account.Email);
                    if (userAsked) Problem(account.Email + ": " + Friendly(ex));
                }
            }
            // POP3 mail is looked at once, in Local Folders, which joins the address box once it holds mail.
            var addresses = _settings.Addresses.Where(a => _settings.Account(a)?.Pop3 != true).ToList();
            if (_settings.Accounts.Any(a => a.Pop3) || LocalStore.HasMail)
            {
                addresses.Add("Local Folders");
                if (!_address.Items.Contains("Local Folders")) FillAddresses(CurrentAddress);
            }
            foreach (var address in addresses)
                refresh |= await CheckAccountAsync(address, said);
            if (refresh) await LoadMessagesAsync();
        }
        finally { _checking = false; }
        if (said.Count > 0 && announce)
        {
            Sounds.Play(Sound.NewMail);
            // OrderBy keeps each address's order, with every watched conversation ahead.
            Announce((said.Count == 1 ? "New mail." : $"New mail: {said.Count} messages.") + (_settings.SpeakNewMail
                ? " " + string.Join(". ", said.OrderBy(s => s.StartsWith("Watched conversation.") ? 0 : 1)) + "." : ""));
        }
        else if (userAsked && said.Count == 0)
            Announce("No new mail.");
    }

    /// <summary>
    /// One account's share of a mail check: mail from blocked senders goes to
    /// Trash, rules get a look at Inbox mail they haven't seen yet, ignored
    /// conversations are marked read, and whatever else is new since the last
    /// look is added to what gets said. True when new mail arrived for the
    /// address on show.
    /// </summary>
    private async Task<bool> CheckAccountAsync(string address, List<string> said)
    {
        // Any failure is logged and the check reports no new mail for this address.
        bool refreshCurrent = false;
        try
        {
            // This runs before the unread list is read, so mail from blocked senders is never
            // announced.
            if (_settings.BlockedSenders.Count > 0)
            {
                try
                {
                    int blocked = await ServiceFor(address).MoveBlockedAsync(_settings.BlockedSenders);
                    if (blocked > 0)
                        Log.Info($"{address}: {blocked} from blocked senders moved to Trash");
                }
                catch (Exception ex) { Log.Error(ex, "blocked senders " + address); }
            }

            var unread = await ServiceFor(address).UnreadInboxAsync();

            if (_settings.Rules.Any(r => r.Enabled))
            {
                // Each message meets the rules once; what's still unread from
                // an earlier check isn't run through them again.
                if (!_ruled.TryGetValue(address, out var ruled))
                    ruled = _ruled[address] = new HashSet<uint>();
                var unruled = unread.Where(m => !ruled.Contains(m.Uid.Id)).Select(m => m.Uid).ToList();
                if (unruled.Count > 0)
                {
                    // The UIDs are recorded before the rules run, so a message whose rule run
                    // throws is never retried on a later check.
                    foreach (var uid in unruled) ruled.Add(uid.Id);
                    try
                    {
                        var result = await RuleRunner.RunAsync(ServiceFor(address), "INBOX", unruled, _settings.Rules);
                        await FinishRulesAsync(address, result);
                        // When rules moved or deleted anything, the list is read again so those
                        // messages aren't announced from the Inbox.
                        if (result.Moved + result.Deleted + result.Elsewhere.Count(x => x.Move) > 0)
                            unread = await ServiceFor(address).UnreadInboxAsync();
                    }
                    catch (Exception ex) { Log.Error(ex, "rules " + address); }
                }
            }

            // The first look at an account only learns what's there: nothing
            // is announced as new then.
            bool firstLook = !_knownUnread.TryGetValue(address, out var known);
            known ??= _knownUnread[address] = new HashSet<uint>();
            // On the first look everything counts as known, so nothing is announced.
            var fresh = firstLook
                ? new List<MessageLine>()
                : unread.Where(m => !known.Contains(m.Uid.Id)).ToList();
            // Known becomes exactly the current unread set. A message read and later marked unread
            // again counts as new next time.
            known.Clear();
            foreach (var m in unread) known.Add(m.Uid.Id);

            var ignored = fresh
                .Where(m => _settings.IgnoredConversations.Contains(MessageText.ConversationKey(m.Subject)))
                .ToList();
            if (ignored.Count > 0)
            {
                try
                {
                    await ServiceFor(address).SetFlagsAsync("INBOX",
                        ignored.Select(m => m.Uid).ToList(), MessageFlags.Seen, true);
                }
                catch (Exception ex) { Log.Error(ex, "CheckNewMailAsync"); }
                // Ignored mail leaves the list even when marking it read failed, so it's still not
                // announced.
                fresh = fresh.Except(ignored).ToList();
            }

            // Watched conversations are said first.
            foreach (var m in fresh.OrderBy(m =>
                _settings.WatchedConversations.Contains(MessageText.ConversationKey(m.Subject)) ? 0 : 1))
            {
                // With several addresses, the part before the @ tells them apart: name@host gives
                // "(to name)".
                said.Add((_settings.WatchedConversations.Contains(MessageText.ConversationKey(m.Subject))
                        ? "Watched conversation. " : "") +
                    "From " + m.From + ": " + m.Subject +
                    (_settings.Addresses.Count > 1 ? " (to " + address.Split('@')[0] + ")" : ""));
            }

            if (fresh.Count > 0 && address == CurrentAddress)
                refreshCurrent = true;
        }
        catch (Exception ex) { Log.Error(ex, "checking " + address); }
        return refreshCurrent;
    }

    /// <summary>
    /// The tray area icon: a screen reader user has no taskbar, and sometimes
    /// not much of a window to go at, so the everyday actions are here too.
    /// </summary>
    private void InitTray(ContextMenuStrip menu)
    {
        _tray = new NotifyIcon
        {
            Icon = _settings.HighContrast ? HighContrastAppIcon() ?? AppIcon() : AppIcon(), Text = "Email Desk", Visible = true,
            ContextMenuStrip = menu
        };
        // The _hiddenToTray check stops the Resize raised while hiding from hiding the window
        // again; coming back from minimized clears it.
        Resize += (_, _) => { if (WindowState != FormWindowState.Minimized) _hiddenToTray = false; else if (_settings.MinimizeToTray && !_hiddenToTray) HideToTray(true); };
        FormClosing += (_, e) =>
        {
            // Only a user's close is turned into hiding. _exiting lets a real exit through, and a
            // close another handler already cancelled is left alone.
            if (!_exiting && _settings.CloseToTray && e.CloseReason == CloseReason.UserClosing && !e.Cancel)
            { e.Cancel = true; HideToTray(true); }
        };
        FormClosed += (_, _) =>
        {
            _calendarTimer.Stop();
            // The icon is hidden before disposal so it leaves the notification area.
            if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
        };
    }

    private async Task CheckReceiptAsync(string accountAddress, string folder, MimeMessage m)
    {
        string to = m.Headers[HeaderId.DispositionNotificationTo];
        if (string.IsNullOrWhiteSpace(to) || _settings.ReceiptResponse == ReceiptMode.Never)
            return;
        // Drafts and sent mail are one's own: no receipt for those.
        if (IsDrafts(folder) ||
            _folders.FirstOrDefault(x => x.FullName == folder)?.Attributes.HasFlag(FolderAttributes.Sent) == true)
            return;
        // The checks pass through threads and the inbox rescan, more than
        // once: the receipt goes out once, whatever shows the message again.
        // Kept where the files are, so nothing is forgotten across restarts.
        string id = m.MessageId ?? "";
        // A message without a Message-ID can't be recorded, so it never gets a receipt.
        if (id.Length == 0 || _settings.ReceiptsHandled.Contains(id)) return;
        // Recorded and saved before the question or the send, so a declined request, an
        // unparseable address or a failed send isn't raised again.
        _settings.ReceiptsHandled.Add(id);
        // Once past 2000 ids, the oldest 500 go, so 2001 becomes 1501. A message whose id was
        // dropped can prompt a receipt again.
        if (_settings.ReceiptsHandled.Count > 2000) _settings.ReceiptsHandled.RemoveRange(0, 500);
        _settings.Save();

        if (_settings.ReceiptResponse == ReceiptMode.Ask &&
            MessageBox.Show(this, "The sender of this message asked for a read receipt. Send one?",
                "Read Receipt", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        if (!InternetAddressList.TryParse(to, out var report)) return;
        var receipt = new MimeMessage();
        accountAddress = SendingAddress(accountAddress, m);
        receipt.From.Add(new MailboxAddress(DisplayName(accountAddress), accountAddress));
        receipt.To.AddRange(report);
        receipt.Subject = "Read: " + m.Subject;
        receipt.Body = new TextPart("plain") { Text =
            $"Your message\r\n\r\n  To: {(DisplayName(accountAddress) is { Length: > 0 } name ? name : accountAddress)}\r\n  Subject: {m.Subject}\r\n  Sent: {m.Date.LocalDateTime:f}\r\n\r\nwas read on {DateTime.Now:f}.\r\n" };
        try
        {
            await ServiceFor(accountAddress).SendAsync(receipt);
            ScreenReader.Speak(this, "Read receipt sent.");
        }
        catch (Exception ex) { Log.Error(ex, "CheckReceiptAsync"); }
    }

    // ---- Meetings ---------------------------------------------------------

    /// <summary>
    /// Saves the appointment; when it's an organizer's and people are or were invited,
    /// tells them: a request for a new meeting, an update for an edited one,
    /// a cancellation for those no longer invited. True when the request went out.
    /// </summary>
    private async Task<bool> SendScheduling(MailAccount? account, Appointment a,
        Appointment? before, IWin32Window? owner = null)
    {
        // An edit that takes everyone off still goes on, so they hear it is cancelled.
        if (!a.IAmOrganizer || a.Attendees.Count + (before?.Attendees.Count ?? 0) == 0)
            return false;

        // The sequence a change goes out with: attendees' calendars match on it.
        bool changed = before == null || before.Title != a.Title ||
            before.Location != a.Location || before.Start != a.Start ||
            before.End != a.End || before.AllDay != a.AllDay || before.Repeat != a.Repeat ||
            before.RepeatUntil != a.RepeatUntil || before.Notes != a.Notes ||
            !SamePeople(before.Attendees, a.Attendees);
        // Only an edit that changes something raises the sequence. A new meeting keeps the one it
        // has.
        if (before != null && changed) a.Sequence = before.Sequence + 1;
        Calendar.Save(a);

        // An edit with no visible change is saved but sends nothing to attendees.
        if (!changed) return false;

        if (account == null)
        {
            MessageBox.Show(owner, "The meeting is saved, but no invitations went " +
                "out: there's no email address to send them from.", "Email Desk");
            return false;
        }

        // Matched by email, ignoring case. A new meeting has nobody removed.
        var removed = before?.Attendees
            .Where(p => !a.Attendees.Any(x => x.Email.Equals(p.Email, StringComparison.OrdinalIgnoreCase)))
            .ToList() ?? [];
        // With nobody left invited there is no request, only the cancellation.
        bool sent = a.Attendees.Count > 0 && await SendCalendarMailAsync(account, Calendar.BuildRequest(a, account, "REQUEST"), owner);
        // The cancellation goes out whether or not the request was sent, and its result doesn't
        // change what is spoken.
        if (removed.Count > 0)
            await SendCalendarMailAsync(account, Calendar.BuildRequest(a, account, "CANCEL", removed), owner);
        // Nothing is spoken when the request failed.
        if (sent)
            ScreenReader.Speak(this, before == null
                ? $"Meeting request sent to {a.Attendees.Count} " +
                    $"{(a.Attendees.Count == 1 ? "person" : "people")} and added to your calendar."
                : "The update was sent to everyone invited.");
        return sent;
    }
}
