/*
 * Runs the main window's tray icon, its system-wide hide and show key, the forcing of the window
 * to the front, calendar reminders, and the mail that meetings send. SetUpTrayAndCalendar builds
 * the tray menu, starts the reminder timer and registers the hide key. WndProc then receives that
 * key and switches between HideToTray and ShowFromTray. Saving, deleting and answering
 * appointments builds iCalendar mail and sends it through SendCalendarMailAsync, which can put a
 * failed send in the Outbox. ServiceFor keeps one MailService per address in _services, and the
 * fields below hold state that the window's other methods share.
 */
using MailKit;
using System.Runtime.InteropServices;
using MimeKit;

namespace EmailDesk;

/// <summary>Email Desk's own window: a folder of mail that a screen reader can move around, nothing fancy.</summary>
public partial class MainForm : Form
{
    /// <summary>
    /// Help text for the keyboard commands, with paragraphs separated by CRLF so a multi-line text
    /// box or message box shows each group on its own line.
    /// </summary>
    private const string KeysText =
        "Tab moves between Address, Folder and the message list. Arrow up and down the messages; the newest is at the top.\r\n" +
        "Enter: read the message. Ctrl+N: new message. Ctrl+R: reply. Ctrl+Shift+R: reply to all. Ctrl+F: forward.\r\n" +
        "Ctrl+Shift+V: move it to another folder (or make a new folder); Ctrl+Z moves it back. Delete: move it to Deleted Items (Trash). Ctrl+A selects every message in the folder, and Delete then deletes them all. Shift with the arrows selects several. Ctrl+Z: undo a delete; press it again to put back the one before, and so on. To delete without being asked each time, turn off Ask before deleting in File, Options (deleting from Trash, which is for good, always asks).\r\n" +
        "Ctrl+Q: mark as read. Ctrl+U: mark as unread. F5: check for new mail now. Ctrl+I: go to the Inbox. Ctrl+Tab: next address. F6: say the status.\r\n" +
        "In a message: Ctrl+R reply, Ctrl+Shift+R reply all, Ctrl+F forward, Alt+A save attachments, Delete, Escape closes. Messages show as web pages with their own formatting (read them in the screen reader's browse mode; Enter on a link opens it). Alt+T switches to plain text, Alt+P back to the web page; File, Options sets which one opens first.\r\n" +
        "Writing: Ctrl+Enter or Alt+S sends; if Wait before sending mail is on in File, Options, Ctrl+Z in the main window brings it back during the wait you chose there. Ctrl+Alt+Enter sends straight away with no wait. Ctrl+S saves it in Drafts (Enter on a message in Drafts opens it to finish). F7 checks the spelling. Alt+O opens the address book, and names from it complete in To, Cc and Bcc. Alt+A attaches a file. Escape asks whether to save it in Drafts.\r\n" +
        "Ctrl+E: find messages by words in the subject, sender or text, in this folder or every folder. Ctrl+Shift+B: address book. Ctrl+Shift+C: add the sender to the address book. Ctrl+Shift+K: block the sender. Ctrl+Shift+L: unsubscribe from a mailing.\r\n" +
        "New mail plays a sound and says who it's from (File, Options to change that or how often it checks). File, Signatures sets your signature, for every address or one address at a time. File, Add an Address works with any email address; File, Import from TalkMail brings in TalkMail's accounts.\r\n" +
        "More keys: Ctrl+1 mail, Ctrl+2 calendar, Ctrl+3 address book. Ctrl+Shift+Y, T or D accepts, tentatively accepts or declines a meeting request (in the list or an open message). Ctrl+Shift+1 to 5 sort by date, sender, subject, unread first or size; Ctrl+Shift+6 reverses; Ctrl+Shift+U shows only unread. Ctrl+Shift+A marks all read, Ctrl+T marks the conversation read, Ctrl+Shift+N goes to the next unread, Ctrl+Shift+G flags, Ctrl+J junk, Ctrl+Shift+Z snooze, Ctrl+Shift+M remind me later, Ctrl+Shift+W watches and Ctrl+Shift+X ignores a conversation. Ctrl+Shift+I all Inboxes, Ctrl+Y go to a folder, F2 renames the folder, Ctrl+F5 reloads it, Shift+F6 says every address's unread count. Ctrl+P prints, Alt+Enter shows message details, Ctrl+S saves a message to a file. In a message you write: Ctrl+Shift+V records a voice message, Ctrl+Shift+Enter sends later, Alt+Q a quick reply. Ctrl+Shift+E (File, Options) hides and shows Email Desk from any program.";

    /// <summary>
    /// Declared non-null with null!, so it has to be assigned before SetUpTrayAndCalendar
    /// subscribes to its MouseClick event.
    /// </summary>
    private NotifyIcon _tray = null!;
    /// <summary>
    /// Created on first use by ShowCalendar, and created again if the user has closed and so
    /// disposed it.
    /// </summary>
    private CalendarForm? _calendar;
    /// <summary>
    /// Created when a reminder first comes due, and replaced once disposed, so there is only one
    /// reminder window at a time.
    /// </summary>
    private ReminderForm? _reminderWindow;
    /// <summary>
    /// True only while ExitEmailDesk is closing the form; it goes back to false if the close is
    /// refused.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set by HideToTray and cleared by ShowFromTray.
    /// </summary>
    private bool _hiddenToTray;

    private void SetUpTrayAndCalendar()
    {
        // Menu items are added in order through the local Item function, which attaches each click
        // action.
        var menu = new ContextMenuStrip();
        Item("&Show Email Desk", () => ShowFromTray());
        Item("&Check for New Mail", () => CheckNow());
        Item("&New Message", () => NewMessage());
        Item("C&alendar", () => ShowCalendar());
        menu.Items.Add(new ToolStripSeparator());
        Item("E&xit", ExitEmailDesk);

        InitTray(menu);
        // Both left and right clicks bring the window back.
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left || e.Button == MouseButtons.Right) ShowFromTray(); };

        // Closes over menu, so each item is appended to this strip in call order; the returned
        // item is not used by the callers here.
        ToolStripItem Item(string text, Action run)
        {
            var i = new ToolStripMenuItem(text);
            i.Click += (_, _) => run();
            menu.Items.Add(i);
            return i;
        }

        // Closing this form ends the whole process, so any other open windows and unfinished sends
        // stop with it.
        FormClosed += (_, _) => Environment.Exit(0);

        // The timer checks reminders on each tick, and BeginInvoke runs one check as soon as the
        // message loop is running, without waiting for the first tick.
        _calendarTimer.Tick += (_, _) => CheckCalendarReminders();
        _calendarTimer.Start();
        BeginInvoke(new Action(CheckCalendarReminders));

        // Does nothing if the handle doesn't exist yet.
        ApplyHideKey();
        // Deferred with BeginInvoke so the hide happens after the form has been shown, and it
        // stays silent because nobody asked for it.
        if (_settings.StartInTray) BeginInvoke(new Action(() => HideToTray(false)));
    }

    /// <summary>
    /// Brings the window forward first so the result of the check is heard in context; the task is
    /// not awaited.
    /// </summary>
    private void CheckNow() { ShowFromTray(); _ = CheckNewMailAsync(true, true); }

    /// <summary>
    /// With no address selected, the compose window gets an empty address.
    /// </summary>
    private void NewMessage() { ShowFromTray(); new ComposeForm(this, CurrentAddress ?? "").Show(); }

    /// <summary>The program's icon; there is no art of its own yet, so the system's application icon.</summary>
    private Icon AppIcon() => SystemIcons.Application;

    /// <summary>No high-contrast art exists, so the usual icon stands in.</summary>
    private Icon? HighContrastAppIcon() => null;

    /// <summary>Puts Email Desk away in the tray. The screen reader says where to find it again.</summary>
    private void HideToTray(bool speak = true)
    {
        _hiddenToTray = true;
        Hide();
        if (!speak) return;
        // Say after the window has gone, so the announcement isn't asked for a window that's hidden.
        string how = _settings.HideKey != Keys.None
            ? "Email Desk is in the tray. Press " + HideKey.Name(_settings.HideKey) + " to bring it back."
            : "Email Desk is in the tray. To bring it back, start Email Desk again, or press Windows+B and choose Email Desk.";
        // A one-shot delay: the timer disposes itself on its first tick, so the message is spoken
        // once, about 700 ms after hiding.
        var t = new System.Windows.Forms.Timer { Interval = 700 };
        t.Tick += (_, _) => { t.Dispose(); ScreenReader.Speak(this, how); };
        t.Start();
    }

    private void ApplyHideKey()
    {
        // Registering needs Handle, so before the handle exists this returns without registering
        // anything.
        if (!IsHandleCreated) return;
        // On failure the key is left unregistered, and the conflict is logged and shown in the
        // status bar.
        if (HideKey.Register(Handle, _settings.HideKey)) return;
        Log.Info("Hide and show key " + HideKey.Name(_settings.HideKey) + " is used by another program");
        _status.Text = HideKey.Name(_settings.HideKey) + " is used by another program, so it can't hide and show Email Desk. Choose another in File, Options.";
    }

    protected override void WndProc(ref Message m)
    {
        // 0x0312 is WM_HOTKEY, and the Id check limits this to Email Desk's own key. The key hides
        // the window only when it is showing, not minimised and in front; in any other state it
        // brings it back.
        if (m.Msg == 0x0312 && (int)m.WParam == HideKey.Id)
        {
            if (Visible && WindowState != FormWindowState.Minimized && ScreenReader.AppInFront())
                HideToTray();
            else
                ShowFromTray();
            // Returns without calling base.WndProc, so the hotkey message goes no further.
            return;
        }
        base.WndProc(ref m);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Releases the key when the handle goes away; if the handle is ever recreated,
        // ApplyHideKey has to register it again.
        HideKey.Unregister(Handle);
        base.OnHandleDestroyed(e);
    }

    internal void ShowFromTray()
    {
        // Order matters: show it, restore it from minimised, activate it, then force it to the
        // foreground.
        _hiddenToTray = false;
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        ForceForeground();
        // Focus goes to the list only if it isn't already somewhere inside the window, so a
        // focused control keeps its place.
        if (!ContainsFocus) _list.Focus();
    }

    // Activate doesn't always bring the form forward: issued from the hotkey's message or the tray menu,
    // Windows often keeps it behind whatever is in front. Attaching to that window's input thread lets the
    // activation through.
    private void ForceForeground()
    {
        try
        {
            // Nothing to do if the window is already in the foreground.
            IntPtr current = GetForegroundWindow();
            if (current == Handle) return;
            uint theirThread = GetWindowThreadProcessId(current, IntPtr.Zero), ourThread = GetCurrentThreadId();
            // Threads are attached only when they differ, and detached afterwards only if the
            // attach succeeded.
            bool attached = theirThread != ourThread && AttachThreadInput(ourThread, theirThread, true);
            BringWindowToTop(Handle);
            SetForegroundWindow(Handle);
            if (attached) AttachThreadInput(ourThread, theirThread, false);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Shows a hidden window first so the close runs on a visible form. After Close, IsDisposed
    /// tells whether the close actually happened.
    /// </summary>
    private void ExitEmailDesk()
    {
        _exiting = true;
        if (!Visible) Show();
        Close();
        // If it refused to close (say, the mail it's busy with), don't leave Exit doing nothing.
        if (!IsDisposed) _exiting = false;
    }

    /// <summary>Brings Email Desk to the front and puts the cursor on its list.</summary>
    internal void ShowMail()
    {
        ShowFromTray();
        // Selects the first folder, which triggers whatever loading that selection does.
        if (_folder.Items.Count > 0) _folder.SelectedIndex = 0;
        _list.Focus();
    }

    internal void OpenContacts()
    {
        ShowFromTray();
        AddressBook();
    }

    /// <summary>Opens Email Desk's calendar. On <paramref name="day"/> if one comes with it.</summary>
    internal void ShowCalendar(DateTime? day = null)
    {
        // Reuses one calendar window for as long as it is alive.
        if (_calendar == null || _calendar.IsDisposed) _calendar = new CalendarForm(this, _settings);
        if (day != null) _calendar.GoToDay(day.Value);
        if (!_calendar.Visible) _calendar.Show();
        if (_calendar.WindowState == FormWindowState.Minimized) _calendar.WindowState = FormWindowState.Normal;
        _calendar.Activate();
        _calendar.FocusList();
    }

    /// <summary>
    /// Passes an empty string when no address is selected, and no message.
    /// </summary>
    internal string DefaultAccountEmail() => SendingAddress(_address.SelectedItem as string ?? "", null);

    private void NewAppointment(bool meeting)
    {
        // The dialog is disposed when the method leaves; null means a new appointment, starting on
        // today's date.
        using var f = new AppointmentForm(this, _settings, null, meeting, DateTime.Today);
        if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
        // Not awaited: saving and any invitations carry on after the dialog has closed.
        _ = SaveAppointmentAsync(f.Result, null, this);
    }

    private void CheckCalendarReminders()
    {
        List<Occurrence> due;
        // A failure is logged and this check is skipped; the next timer tick tries again.
        try { due = Calendar.DueReminders(DateTime.Now); }
        catch (Exception e) { Log.Error(e, "CheckCalendarReminders"); return; }
        if (due.Count == 0) return;
        if (_reminderWindow == null || _reminderWindow.IsDisposed) _reminderWindow = new ReminderForm(this);
        // Only what Add hands back is announced; if it returns nothing, there is no sound, no
        // window shown and no speech.
        var fresh = _reminderWindow.Add(due);
        if (fresh.Count == 0) return;
        Sounds.Play(Sound.Reminder);
        if (!_reminderWindow.Visible) _reminderWindow.Show();
        _reminderWindow.Activate();
        // With three fresh reminders this says "Reminder: <first line>. And 2 more."; with one it
        // ends in a full stop.
        ScreenReader.Speak(_reminderWindow, "Reminder: " + ReminderForm.Line(fresh[0]) +
            (fresh.Count > 1 ? $". And {fresh.Count - 1} more." : "."), true);
    }

    /// <summary>True when two lists of invitees are the same people, whatever order they are in.</summary>
    private static bool SamePeople(List<Attendee> a, List<Attendee> b)
        => a.Select(p => p.Email.ToLowerInvariant()).OrderBy(x => x)
            .SequenceEqual(b.Select(p => p.Email.ToLowerInvariant()).OrderBy(x => x));

    /// <summary>The account a meeting belongs to, named by its organiser's address.</summary>
    private MailAccount? AccountFor(string email)
        => _settings.Account(email.Length > 0 ? email : DefaultAccountEmail()) ?? _settings.Account(DefaultAccountEmail());

    /// <summary>
    /// Saves an appointment, telling whoever should hear about it: the people you invited when you are
    /// organising, or the organiser when it is you who has moved or replaced the time.
    /// </summary>
    internal async Task SaveAppointmentAsync(Appointment a, Appointment? before, IWin32Window owner)
    {
        // Counting the attendees from before as well means that taking everyone off a meeting
        // still notifies the people who were taken off. A failed SendScheduling also skips the
        // else branch, because IAmOrganizer is true.
        if (a.IAmOrganizer && a.Attendees.Count + (before?.Attendees.Count ?? 0) > 0 && await SendScheduling(AccountFor(a.AccountId), a, before, owner))
        {
            // Done.
        }
        else if (!a.IAmOrganizer && a.OrganizerEmail.Length > 0 && a.MyResponse != "DECLINED"
                 && before != null && a.End > DateTime.Now && !SamePeople(before.Attendees, a.Attendees))
        {
            // Someone you had invited may have been dropped, and you can't write to them: say so, because
            // the organiser's copy of the meeting still has that person on it.
            var dropped = before.Attendees.Where(p => !a.Attendees.Any(q => q.Email.Equals(p.Email, StringComparison.OrdinalIgnoreCase))).ToList();
            // Matched on email without regard to case. For example, if before had a@x and b@x and
            // now only A@X, b@x is reported.
            if (dropped.Count > 0)
                MessageBox.Show(owner, (dropped.Count == 1
                        ? dropped[0].Name + " is no longer on the invitation."
                        : string.Join(", ", dropped.Select(p => p.Name)) + " are no longer on the invitation.") +
                    "\r\n\r\nOnly the person who made the appointment can take someone off it.",
                    "Email Desk", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        // The appointment is saved locally whatever happened with the mail.
        Calendar.Save(a);
        ScreenReader.Speak(this, "Saved.");
    }

    /// <summary>Deletes an appointment, for everyone if you made it and they had been invited.</summary>
    internal async Task DeleteAppointmentAsync(Appointment a, IWin32Window owner)
    {
        // A cancellation is offered only for meetings that ended less than a day ago or later.
        // Sequence goes up before the CANCEL is built, so it counts as newer than the earlier
        // request.
        if (a.IAmOrganizer && a.Attendees.Count > 0 && a.End > DateTime.Now.AddDays(-1) &&
            MessageBox.Show(owner, "Send a cancellation to the " + a.Attendees.Count +
                (a.Attendees.Count == 1 ? " person" : " people") + " you invited?", "Email Desk",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            var acc = AccountFor(a.AccountId);
            if (acc != null)
            {
                a.Sequence++;
                await SendCalendarMailAsync(acc, Calendar.BuildRequest(a, acc, "CANCEL"), owner);
            }
        }
        else if (!a.IAmOrganizer && a.OrganizerEmail.Length > 0 && a.MyResponse != "DECLINED" && a.End > DateTime.Now &&
            MessageBox.Show(owner, "Tell " + (a.OrganizerName.Length > 0 ? a.OrganizerName : a.OrganizerEmail) +
                " you won't be coming (send a decline)?", "Email Desk", MessageBoxButtons.YesNo,
                MessageBoxIcon.Question) == DialogResult.Yes)
        {
            var acc = AccountFor(a.AccountId);
            // Answers as whichever of your addresses is on the invite, otherwise as the account's
            // address. me is null only when acc is null, and then nothing is sent.
            var me = a.Attendees.FirstOrDefault(p => _settings.Addresses.Contains(p.Email, StringComparer.OrdinalIgnoreCase))?.Email
                     ?? acc?.Email;
            if (acc != null)
                await SendCalendarMailAsync(acc,
                    Calendar.BuildReply(Calendar.InviteFor(a), acc, me!, "DECLINED", ""), owner);
        }
        // Removed from the calendar whether or not a message was sent or answered.
        Calendar.Remove(a.Uid);
        ScreenReader.Speak(this, "Deleted.", true);
    }

    private async Task<bool> SendCalendarMailAsync(MailAccount acc, MimeMessage m, IWin32Window owner)
    {
        try
        {
            // saveCopy keeps a copy of the scheduling mail in the account.
            await ServiceFor(acc.Email).SendAsync(m, saveCopy: true);
            Sounds.Play(Sound.Sent);
            return true;
        }
        catch (Exception e)
        {
            Log.Error(e, "SendCalendarMailAsync");
            Sounds.Play(Sound.Problem);
            // Whether it is queued or not, the result is false: it was not sent now. A queued
            // message is retried five minutes from now.
            if (MessageBox.Show(owner, "It wasn't sent.\r\n\r\n" + Friendly(e) +
                    "\r\n\r\nPut it in the Outbox, to try again in a few minutes?",
                    "Email Desk", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                QueueForLater(acc.Email, m, DateTime.Now.AddMinutes(5));
            return false;
        }
    }

    /// <summary>Answers the meeting request in the selected message.</summary>
    private async Task AnswerSelectedMeetingAsync(string partstat)
    {
        // All three (address, folder and selected message) must be present, or nothing happens.
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is not { } line) return;
        try
        {
            var m = await ServiceFor(address).GetAsync(folder, line.Uid);
            await AnswerMeetingAsync(address, m, partstat);
        }
        catch (Exception e) { Log.Error(e, "AnswerSelectedMeetingAsync"); Problem(Friendly(e)); }
    }

    /// <summary>
    /// Tells the organiser you accept, tentatively accept, or can't make it.
    /// The copy in your calendar is kept up to date when the organiser sends changes, so you only need one place.
    /// </summary>
    public async Task AnswerMeetingAsync(string address, MimeMessage m, string partstat)
    {
        var invite = Calendar.ReadInvite(m);
        // Only these methods can be answered; a CANCEL, REPLY or non-invite message is refused out
        // loud.
        if (invite is not { Method: "REQUEST" or "PUBLISH" or "ADD" })
        { ScreenReader.Speak(this, "This message isn't a meeting request.", true); return; }
        var appt = invite.Item;
        var mine = appt.Attendees.FirstOrDefault(p => _settings.Addresses.Contains(p.Email, StringComparer.OrdinalIgnoreCase));
        // The account is chosen from your own attendee entry if there is one, otherwise from the
        // address the message would be sent from. AccountFor falls back to the default account.
        var acc = AccountFor(mine?.Email ?? SendingAddress(address, m));
        if (acc == null) { MessageBox.Show(this, "Add an email address first: answers are sent by email.", "Email Desk"); return; }
        var myEmail = mine?.Email ?? acc.Email;
        bool told = true;
        // A reply goes only for REQUEST and only when the organiser isn't you. For any other case
        // told stays true, but the announcement mentions the organiser only for REQUEST.
        if (invite.Method == "REQUEST" && appt.OrganizerEmail.Length > 0 &&
            !appt.OrganizerEmail.Equals(myEmail, StringComparison.OrdinalIgnoreCase))
            told = await SendCalendarMailAsync(acc, Calendar.BuildReply(invite, acc, myEmail, partstat, ""), this);
        var existing = Calendar.Find(appt.Uid);
        if (partstat == "DECLINED")
        {
            if (existing != null) Calendar.Remove(appt.Uid);
        }
        else
        {
            appt.MyResponse = partstat;
            appt.IAmOrganizer = false;
            appt.AccountId = acc.Email;
            // Keeps your earlier reminder setting, and keeps a dismissal only when the start time
            // is unchanged, so a meeting that has been moved reminds you again.
            appt.ReminderMinutes = existing?.ReminderMinutes ?? _settings.DefaultReminderMinutes;
            if (existing != null && existing.Start == appt.Start) appt.Dismissed = existing.Dismissed;
            var myAttendee = appt.Attendees.FirstOrDefault(p => p.Email.Equals(myEmail, StringComparison.OrdinalIgnoreCase));
            if (myAttendee != null) myAttendee.Status = partstat;
            Calendar.Save(appt);
        }
        var organiser = appt.OrganizerName.Length > 0 ? appt.OrganizerName : appt.OrganizerEmail;
        // For example, declining a meeting already on the calendar gives "Declined and taken off
        // your calendar", followed by ", and Sam was told." when the reply went out.
        var word = partstat switch { "ACCEPTED" => "Accepted. It's on your calendar", "TENTATIVE" => "Tentatively accepted. It's on your calendar", _ => "Declined" + (existing != null ? " and taken off your calendar" : "") };
        Announce(word + (invite.Method == "REQUEST" && told && organiser.Length > 0 ? ", and " + organiser + " was told." : "."));
    }

    /// <summary>Removes a meeting from your calendar, without telling the organiser.</summary>
    private async Task RemoveMeetingFromCalendarAsync()
    {
        if (CurrentAddress is not { } address || CurrentFolder is not { } folder || Selected is not { } line) return;
        var invite = Calendar.ReadInvite(await ServiceFor(address).GetAsync(folder, line.Uid));
        if (invite == null) { ScreenReader.Speak(this, "This message isn't about a meeting.", true); return; }
        // Checked first, so the speech can tell "not a meeting" apart from "not on your calendar".
        if (Calendar.Find(invite.Item.Uid) == null) { ScreenReader.Speak(this, "It isn't on your calendar.", true); return; }
        Calendar.Remove(invite.Item.Uid);
        Announce("Taken off your calendar.");
    }

    private bool _loading, _checking, _selecting;
    private int _total;
    private bool _wholeFolder; // true when every message in the list is selected, so one Delete removes them all
    private bool _updating;
    private bool _addressPending, _folderPending;
    private ToolStripMenuItem _classicItem = null!;
    private ToolStripMenuItem _reverseItem = null!;
    private ToolStripMenuItem _unreadOnlyItem = null!;
    private (ComposeForm form, string account, MimeMessage message, System.Windows.Forms.Timer timer)? _pendingSend;
    /// <summary>
    /// Keeps the last 100 undo entries, dropping the oldest once there are more.
    /// </summary>
    private void Remember((string, string, IList<UniqueId>, string, string, string) u)
    {
        _undo.Add(u);
        if (_undo.Count > 100) _undo.RemoveAt(0);
    }
    private System.Windows.Forms.Timer? _pushDelay;
    private bool _memoryReported;
    private bool _reminding;
    private bool _sendingDue;

    public IReadOnlyList<string> Addresses => _settings.Addresses;
    public string DisplayName(string address) => _settings.Account(address)?.DisplayName ?? "";
    public Settings Settings => _settings;

    /// <summary>
    /// Creates each address's MailService once and caches it in _services. "Local Folders" gets a
    /// service with no real account behind it.
    /// </summary>
    public MailService ServiceFor(string address)
    {
        if (!_services.TryGetValue(address, out var service))
        {
            if (address == "Local Folders") return _services[address] = new MailService(new MailAccount { Email = "Local Folders" });
            var account = _settings.Account(address);
            if (account == null)
            {
                // An address with no account gets a guessed one that is saved to settings straight
                // away, so calling this has a lasting side effect.
                account = MailAccount.Guess(address);
                _settings.Accounts.Add(account);
                _settings.Save();
            }
            _services[address] = service = new MailService(account);
        }
        return service;
    }

    private string? CurrentAddress => _address.SelectedItem as string;
    /// <summary>
    /// Both indexes are checked against _folders, which can be shorter than the combo box while
    /// folders are reloading, so this gives null instead of throwing.
    /// </summary>
    private string? CurrentFolder => _folder.SelectedIndex >= 0 && _folder.SelectedIndex < _folders.Count
        ? _folders[_folder.SelectedIndex].FullName : null;
    /// <summary>
    /// Gives null when nothing is selected or the index is past _lines.
    /// </summary>
    private MessageLine? Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _lines.Count ? _lines[_list.SelectedIndex] : null;

    /// <summary>
    /// Win32 calls used by ForceForeground to get the window past the system's rules on foreground
    /// windows.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr processId);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);
    [DllImport("user32.dll")] private static extern bool BringWindowToTop(IntPtr hWnd);
}
