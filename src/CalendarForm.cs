/*
 * Three dialogs share this file: a calendar window, a reminders window and an appointment editor.
 * The calendar turns the View box and _day into a half-open date range, fetches that range's
 * occurrences from Calendar.Between into _items so list row i is _items[i], and sends new, open
 * and delete through AppointmentForm and MainForm before refilling and reselecting by Uid. The
 * reminders window lists due occurrences by their Key and keeps a static snooze table shared by
 * every instance. Dismissing writes the occurrence's start into the stored appointment. The editor
 * sets Result only when OK passes its checks.
 */
using System.Text.Json;
using MimeKit;

namespace EmailDesk;

/// <summary>
/// The calendar: a list of one day's appointments (or a week's or a month's, as the View box says),
/// moving between days, and making, changing and deleting appointments and meetings.
/// </summary>
public class CalendarForm : FieldDialog
{
    readonly MainForm _main;
    readonly Settings _settings;
    readonly ComboBox _view = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    readonly Label _heading = new() { Font = new Font(SystemFonts.MessageBoxFont ?? Control.DefaultFont, FontStyle.Bold) };
    readonly ListBox _list = new() { Height = 260, HorizontalScrollbar = true };
    DateTime _day = DateTime.Today;
    /// <summary>List rows follow this order; a row past its end is the "nothing here" line.</summary>
    List<Occurrence> _items = [];

    public CalendarForm(MainForm main, Settings settings) : base("Calendar - Email Desk")
    {
        _main = main;
        _settings = settings;
        // A window of its own, not a question: it stays open beside the mail.
        ShowInTaskbar = true;
        MinimizeBox = true;
        _view.Items.AddRange(new object[] { "Day", "Week", "Month" });
        // A saved view that isn't in the box gives IndexOf -1, and Max turns that into index 0,
        // Day.
        _view.SelectedIndex = Math.Max(0, _view.Items.IndexOf(settings.CalendarView));
        AddField("&View:", _view, 120);
        AddRow(_heading);
        AddField("&Appointments:", _list, 640);
        AddNote("Page Up and Page Down move to the previous and next day, week or month; Enter opens an appointment, Delete deletes it.");
        // Today moves _day and speaks the new period, just as Previous and Next do through Step.
        Buttons(("&Previous", () => Step(-1)), ("&Next", () => Step(1)), ("&Today", () => { GoToDay(DateTime.Today); SayPeriod(); }));
        // The returned task is discarded so the click handler stays synchronous; the dialog and
        // the save run on after the click returns.
        Buttons(("New Appoint&ment...", () => _ = NewAsync(false)), ("New Meeting &Request...", () => _ = NewAsync(true)));
        Buttons(("&Open...", () => _ = OpenAsync()), ("&Delete", () => _ = DeleteAsync()));
        var close = AddRow(new Button { Text = "&Close" });
        close.Click += (_, _) => Close();
        CancelButton = close;

        // Each change of view is saved to the settings at once, and the list is refetched for the
        // new range around the same _day.
        _view.SelectedIndexChanged += (_, _) =>
        {
            _settings.CalendarView = (string)_view.SelectedItem!;
            _settings.Save();
            Fill();
        };
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = OpenAsync(); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; _ = DeleteAsync(); }
            else if (e.KeyCode is Keys.PageUp or Keys.PageDown) { e.SuppressKeyPress = true; Step(e.KeyCode == Keys.PageUp ? -1 : 1); }
        };
        _list.DoubleClick += (_, _) => _ = OpenAsync();
        Fill();
    }

    /// <summary>A row of buttons side by side.</summary>
    void Buttons(params (string Text, Action Run)[] buttons)
    {
        var row = AddRow(new FlowLayoutPanel { WrapContents = false, Margin = Padding.Empty });
        foreach (var (text, run) in buttons)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => run();
            row.Controls.Add(b);
        }
    }

    string View => (string)_view.SelectedItem!;

    (DateTime From, DateTime To) Range()
    {
        if (View == "Week")
        {
            // Days back to the culture's first day of the week: with Sunday first and a Wednesday,
            // (7 + 3 - 0) % 7 = 3; with Monday first and a Sunday, (7 + 0 - 1) % 7 = 6. Adding 7
            // first keeps the remainder from going negative.
            int back = (7 + (int)_day.DayOfWeek - (int)System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek) % 7;
            return (_day.AddDays(-back), _day.AddDays(7 - back));
        }
        // first is day 1 of _day's month: on March 17, AddDays(1 - 17) gives March 1, and the
        // range ends at April 1, which itself is not included.
        if (View == "Month") { var first = _day.AddDays(1 - _day.Day); return (first, first.AddMonths(1)); }
        // Every range runs from its start up to, but not including, To; a day runs from its
        // midnight to the next.
        return (_day, _day.AddDays(1));
    }

    string Period() => View switch
    {
        "Week" => "Week of " + Range().From.ToString("MMMM d, yyyy"),
        "Month" => _day.ToString("MMMM yyyy"),
        _ => (_day == DateTime.Today ? "Today, " : "") + _day.ToString("dddd, MMMM d, yyyy"),
    };

    string LineFor(Occurrence o)
    {
        var a = o.Item;
        // In Day view every row falls on the same day, so only week and month rows name their day.
        string day = View == "Day" ? "" : o.Start.ToString("dddd, MMMM d") + ", ";
        string time = a.AllDay ? "all day" : o.Start.ToString("h:mm tt") + " to " + o.End.ToString("h:mm tt");
        string organiser = a.OrganizerName.Length > 0 ? a.OrganizerName : a.OrganizerEmail;
        // No attendees adds nothing; as organiser the count of people is given; otherwise the
        // organiser is named, by email when the name is empty, with a tentative reply noted.
        string meeting = a.Attendees.Count == 0 ? ""
            : a.IAmOrganizer ? $", meeting with {a.Attendees.Count} {(a.Attendees.Count == 1 ? "person" : "people")}"
            : ", meeting from " + organiser + (a.MyResponse == "TENTATIVE" ? ", tentative" : "");
        // A result might read "9:00 AM to 10:00 AM: Dentist, at Clinic, repeats weekly", with the
        // day in front in week and month views.
        return day + time + ": " + a.Title + (a.Location.Length > 0 ? ", at " + a.Location : "") + meeting + (a.Repeat.Length > 0 ? ", repeats " + a.Repeat.ToLowerInvariant() : "");
    }

    void Fill(string? select = null)
    {
        var (from, to) = Range();
        // _items is replaced before the rows are rebuilt so row positions match its indexes; the
        // placeholder row, when shown, sits at index _items.Count.
        _items = Calendar.Between(from, to);
        // Redrawing is held back until EndUpdate so the list isn't repainted for each row added.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var o in _items) _list.Items.Add(LineFor(o));
        if (_items.Count == 0) _list.Items.Add(View == "Day" ? "(nothing on this day)" : "(nothing this " + View.ToLowerInvariant() + ")");
        _list.EndUpdate();
        // FindIndex gives -1 when select is null or its Uid isn't in the range, and Max then picks
        // row 0, which is the placeholder when the range is empty.
        _list.SelectedIndex = Math.Max(0, _items.FindIndex(o => o.Item.Uid == select));
        _heading.Text = Period();
        // The list's name says which day it is, so the screen reader says it on arriving there.
        _list.AccessibleName = Period();
    }

    /// <summary>
    /// Spoken after moving, for example "Today, Monday, March 3, 2025: 2 appointments."
    /// </summary>
    void SayPeriod() => ScreenReader.Speak(this, Period() + ": " + (_items.Count == 0 ? "nothing." : _items.Count == 1 ? "1 appointment." : _items.Count + " appointments."), true);

    void Step(int by)
    {
        // AddMonths uses the last day of a shorter month, so January 31 plus one month gives
        // February 28 or 29, and _day stays on that day afterwards.
        _day = View switch { "Week" => _day.AddDays(7 * by), "Month" => _day.AddMonths(by), _ => _day.AddDays(by) };
        Fill();
        SayPeriod();
    }

    public void GoToDay(DateTime day)
    {
        // The time is dropped so Range and the Today test in Period work with whole days.
        _day = day.Date;
        Fill();
    }

    public void FocusList() => _list.Focus();

    /// <summary>
    /// The placeholder row's index equals _items.Count, so choosing it gives null and Open and
    /// Delete do nothing.
    /// </summary>
    Occurrence? Chosen() => _list.SelectedIndex >= 0 && _list.SelectedIndex < _items.Count ? _items[_list.SelectedIndex] : null;

    async Task NewAsync(bool meeting)
    {
        // The new appointment is proposed on the day on screen, _day.
        using var f = new AppointmentForm(_main, _settings, null, meeting, _day);
        if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
        // The saved appointment is then selected in the refilled list by its Uid; if its date is
        // outside the range, the first row is selected instead.
        await _main.SaveAppointmentAsync(f.Result, null, this);
        Fill(f.Result.Uid);
        _list.Focus();
    }

    async Task OpenAsync()
    {
        // The stored appointment is looked up again by Uid; if it has gone, nothing opens. A
        // repeating appointment opens as a whole, with the chosen occurrence's date passed as the
        // day.
        if (Chosen() is not { } o || Calendar.Find(o.Item.Uid) is not { } existing) return;
        // An appointment with any attendees opens as a meeting.
        using var f = new AppointmentForm(_main, _settings, existing, existing.Attendees.Count > 0, o.Start.Date);
        if (f.ShowDialog(this) != DialogResult.OK || f.Result == null) return;
        await _main.SaveAppointmentAsync(f.Result, existing, this);
        Fill(f.Result.Uid);
        _list.Focus();
    }

    async Task DeleteAsync()
    {
        if (Chosen() is not { } o || Calendar.Find(o.Item.Uid) is not { } a) return;
        // No is the default button, so pressing Enter alone doesn't delete.
        if (MessageBox.Show(this, "Delete " + a.Title + (a.Repeat.Length > 0 ? ", every time it repeats" : "") + "?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        // The row is kept before the list is refilled, so the selection stays near where it was.
        int at = _list.SelectedIndex;
        await _main.DeleteAppointmentAsync(a, this);
        Fill();
        // Deleting row 3 of 4 leaves 3 rows, and Min(3, 2) selects the new last row; an emptied
        // range leaves the placeholder at row 0.
        _list.SelectedIndex = Math.Min(at, _list.Items.Count - 1);
        _list.Focus();
    }
}

/// <summary>
/// Reminders that have come due. Each stays until it is dismissed; closing the window snoozes the
/// rest for five minutes.
/// </summary>
public class ReminderForm : FieldDialog
{
    readonly MainForm _main;
    readonly ListBox _list = new() { Height = 160, HorizontalScrollbar = true };
    /// <summary>
    /// Row i of the list is _shown[i]; the order is the order in which occurrences were added.
    /// </summary>
    readonly List<Occurrence> _shown = [];
    /// <summary>Kept past this window's closing, so a new window doesn't bring them straight back.</summary>
    static readonly Dictionary<string, DateTime> Snoozed = new();
    const int SnoozeMinutes = 5;

    public ReminderForm(MainForm main) : base("Reminders - Email Desk")
    {
        _main = main;
        ShowInTaskbar = true;
        AddField("&Reminders:", _list, 520);
        var row = AddRow(new FlowLayoutPanel { WrapContents = false, Margin = Padding.Empty });
        foreach (var (text, run) in new (string, Action)[] { ("&Open in Calendar", Open), ("&Dismiss", () => Dismiss(false)), ("Dismiss &All", () => Dismiss(true)), ($"&Snooze {SnoozeMinutes} Minutes", Snooze) })
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (_, _) => run();
            row.Controls.Add(b);
        }
        var close = AddRow(new Button { Text = "&Close" });
        close.Click += (_, _) => Close();
        CancelButton = close;
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Open(); }
            else if (e.KeyCode == Keys.Delete) { e.SuppressKeyPress = true; Dismiss(false); }
        };
        // Only what is still listed is snoozed on closing; dismissed and snoozed reminders have
        // already left _shown.
        FormClosing += (_, _) => { foreach (var o in _shown) Snoozed[o.Key] = DateTime.Now.AddMinutes(SnoozeMinutes); };
        Shown += (_, _) => _list.Focus();
    }

    /// <summary>Puts the due reminders in the list; returns those that weren't there or snoozed.</summary>
    public List<Occurrence> Add(List<Occurrence> due)
    {
        // An occurrence is fresh when no listed one has its Key and no snooze for it is still
        // running: one snoozed at 10:00 stays out until an Add after 10:05.
        var fresh = due.Where(o => _shown.All(s => s.Key != o.Key) && !(Snoozed.TryGetValue(o.Key, out var until) && until > DateTime.Now)).ToList();
        if (fresh.Count == 0) return fresh;
        _shown.AddRange(fresh);
        // The current row is kept; with nothing selected before, SelectedIndex is -1 and Fill
        // clamps it to row 0.
        Fill(_list.SelectedIndex);
        return fresh;
    }

    /// <summary>One reminder in words: what, when and where.</summary>
    public static string Line(Occurrence o)
    {
        var a = o.Item;
        // All-day reminders say today or the weekday and date; timed ones are worded by
        // WhenDialog.Describe.
        string when = a.AllDay ? (o.Start.Date == DateTime.Today ? "today" : o.Start.ToString("dddd, MMMM d")) + ", all day" : WhenDialog.Describe(o.Start);
        return a.Title + ", " + when + (a.Location.Length > 0 ? ", at " + a.Location : "");
    }

    void Fill(int select)
    {
        _list.Items.Clear();
        foreach (var o in _shown) _list.Items.Add(Line(o));
        // With no rows nothing is selected, since Clamp with a maximum of -1 below its minimum of
        // 0 would throw.
        if (_list.Items.Count > 0) _list.SelectedIndex = Math.Clamp(select, 0, _list.Items.Count - 1);
    }

    Occurrence? Chosen() => _list.SelectedIndex >= 0 && _list.SelectedIndex < _shown.Count ? _shown[_list.SelectedIndex] : null;

    void Open()
    {
        if (Chosen() is { } o) _main.ShowCalendar(o.Start.Date);
    }

    /// <summary>Dismissing marks the time in the calendar, so that time never reminds again.</summary>
    void Dismiss(bool all)
    {
        // Dismiss All takes a copy of _shown, because the loop removes from _shown itself.
        var gone = all ? _shown.ToList() : Chosen() is { } o ? [o] : [];
        foreach (var d in gone)
        {
            // Dismissed only ever moves forward: dismissing an occurrence earlier than the one
            // already marked leaves the mark where it is.
            if (Calendar.Find(d.Item.Uid) is { } a && (a.Dismissed == null || a.Dismissed < d.Start))
            {
                a.Dismissed = d.Start;
                Calendar.Save(a);
            }
            _shown.Remove(d);
        }
        // With nothing chosen there is nothing to say and the window stays as it was.
        if (gone.Count == 0) return;
        Done(gone.Count == 1 ? "Dismissed." : gone.Count + " dismissed.");
    }

    void Snooze()
    {
        if (Chosen() is not { } o) return;
        // Unlike closing, which snoozes everything listed, this snoozes only the chosen reminder
        // and takes it off the list.
        Snoozed[o.Key] = DateTime.Now.AddMinutes(SnoozeMinutes);
        _shown.Remove(o);
        Done($"Snoozed for {SnoozeMinutes} minutes.");
    }

    void Done(string said)
    {
        int at = _list.SelectedIndex;
        Fill(at);
        // The result is followed by the reminder now at the old row, clamped: removing row 2 of
        // three leaves two, and row 1 is spoken.
        ScreenReader.Speak(this, said + (_shown.Count == 0 ? "" : " " + Line(_shown[Math.Clamp(at, 0, _shown.Count - 1)])), true);
        // Once the last reminder is gone the window closes itself.
        if (_shown.Count == 0) Close();
    }
}

/// <summary>
/// An appointment's fields, and the people to invite when it is a meeting. Result is a new
/// appointment; the one it started from is left as it was, for the caller to compare.
/// </summary>
public class AppointmentForm : FieldDialog
{
    const string DayFormat = "dddd, MMMM d, yyyy", TimeFormat = "dddd, MMMM d, yyyy  h:mm tt";
    public Appointment? Result { get; private set; }

    public AppointmentForm(MainForm main, Settings settings, Appointment? existing, bool meeting, DateTime day)
        : base((existing == null ? meeting ? "New Meeting Request" : "New Appointment" : meeting ? "Meeting" : "Appointment") + " - Email Desk")
    {
        // A new one starts at the next whole hour today, or at 9 on another day.
        var start = day.Date == DateTime.Today ? DateTime.Today.AddHours(DateTime.Now.Hour + 1) : day.Date.AddHours(9);
        // An existing appointment fills the form with its own values; a new one runs for an hour
        // and takes the default reminder.
        var a = existing ?? new Appointment { Start = start, End = start.AddHours(1), ReminderMinutes = settings.DefaultReminderMinutes };

        // Only someone invited by another organiser sees who organised it and what they answered.
        if (existing != null && !existing.IAmOrganizer && existing.OrganizerEmail.Length > 0)
            AddNote("Organised by " + (existing.OrganizerName.Length > 0 ? existing.OrganizerName + " (" + existing.OrganizerEmail + ")" : existing.OrganizerEmail) +
                    (existing.MyResponse.Length > 0 ? ". Your answer: " + existing.MyResponse.ToLowerInvariant() + "." : "."));
        var title = AddField("&Title:", new TextBox { Text = a.Title }, 400);
        var location = AddField("&Location:", new TextBox { Text = a.Location }, 400);
        var allDay = AddRow(new CheckBox { Text = "All da&y", Checked = a.AllDay });
        var from = AddField("&Starts:", new DateTimePicker { Format = DateTimePickerFormat.Custom, Value = a.Start }, 400);
        // An all-day appointment ends at midnight after its last day; the box shows that last day.
        var to = AddField("&Ends:", new DateTimePicker { Format = DateTimePickerFormat.Custom, Value = a.AllDay && a.End > a.Start ? a.End.AddDays(-1) : a.End }, 400);
        var repeat = AddField("&Repeats:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 160);
        repeat.Items.AddRange(new object[] { "Never", "Daily", "Weekly", "Monthly", "Yearly" });
        // The stored Repeat is one of the box's words; an empty or unknown value gives IndexOf -1,
        // and Max turns it into Never.
        repeat.SelectedIndex = Math.Max(0, repeat.Items.IndexOf(a.Repeat));
        var stops = AddRow(new CheckBox { Text = "Stops &after a date", Checked = a.RepeatUntil != null });
        // Without a stop date the box proposes one month after the start.
        var until = AddField("Last &date it repeats:", new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = DayFormat, Value = a.RepeatUntil ?? a.Start.Date.AddMonths(1) }, 400);
        var remind = AddRow(new CheckBox { Text = "Re&mind me", Checked = a.ReminderMinutes >= 0 });
        // ReminderMinutes of -1 means no reminder; the box then shows the default, and the value
        // is clamped into the box's 0 to 10080 range.
        var minutes = AddField("Minutes &before:", new NumericUpDown { Minimum = 0, Maximum = 10080, Value = Math.Clamp(a.ReminderMinutes >= 0 ? a.ReminderMinutes : settings.DefaultReminderMinutes, 0, 10080) }, 90);
        // Only meetings get the invite box; an organiser types the addresses, and an invitee sees
        // who was invited.
        var invite = meeting ? AddField(existing == null || existing.IAmOrganizer ? "&Invite (addresses, separated by commas):" : "&People invited:", new TextBox { Text = string.Join(", ", a.Attendees.Select(p => new MailboxAddress(p.Name, p.Email).ToString())) }, 400) : null;
        var notes = AddField("N&otes:", new TextBox { Text = a.Notes, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 90 }, 400);

        // Shape keeps the controls in step: the stop date needs both a repeat and the Stops box,
        // and the minutes need Remind me.
        void Shape()
        {
            from.CustomFormat = to.CustomFormat = allDay.Checked ? DayFormat : TimeFormat;
            stops.Enabled = repeat.SelectedIndex > 0;
            until.Enabled = stops.Enabled && stops.Checked;
            minutes.Enabled = remind.Checked;
        }
        // Run once so the formats and enabled states match the loaded values before any event
        // fires.
        Shape();
        allDay.CheckedChanged += (_, _) => Shape();
        repeat.SelectedIndexChanged += (_, _) => Shape();
        stops.CheckedChanged += (_, _) => Shape();
        remind.CheckedChanged += (_, _) => Shape();
        // Moving the start moves the end with it, keeping the length.
        var last = from.Value;
        // The end moves by the start's change: with 9:00 to 10:00, moving the start to 11:00 adds
        // two hours and the end becomes 12:00; last then holds 11:00 for the next change.
        from.ValueChanged += (_, _) => { to.Value = to.Value + (from.Value - last); last = from.Value; };

        // The button says Send only when this person organises the meeting.
        var ok = AddButtons(meeting && (existing == null || existing.IAmOrganizer) ? "Send" : "OK");
        ok.Click += (_, _) =>
        {
            // Seconds and fractions the pickers carry are cut off, so times compare by the minute.
            static DateTime Minute(DateTime t) => new(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
            // For all day the end is midnight after the last day shown: March 3 to March 4 is
            // stored as March 3 00:00 to March 5 00:00.
            DateTime s = allDay.Checked ? from.Value.Date : Minute(from.Value), e = allDay.Checked ? to.Value.Date.AddDays(1) : Minute(to.Value);
            var people = new List<MailboxAddress>();
            if (title.Text.Trim().Length == 0) { Fail(title, "Type a title."); return; }
            // An end equal to the start is accepted; only an earlier end is refused.
            if (e < s) { Fail(to, "It ends before it starts."); return; }
            // people is filled inside the condition, so it holds the parsed mailboxes when every
            // one has an @.
            if (invite != null && (!InternetAddressList.TryParse(invite.Text, out var list) ||
                    (people = list.Mailboxes.ToList()).Count == 0 || people.Any(p => !p.Address.Contains('@'))))
            { Fail(invite, "Type the addresses of the people to invite, separated by commas."); return; }

            // A copy, so the caller still has the appointment as it was.
            var r = existing == null
                ? new Appointment { Uid = Guid.NewGuid().ToString("N") + "@emaildesk", IAmOrganizer = true, AccountId = main.DefaultAccountEmail() }
                : JsonSerializer.Deserialize<Appointment>(JsonSerializer.Serialize(existing))!;
            // A new meeting's organiser is the account it is made under, with that account's
            // display name.
            if (meeting && r.IAmOrganizer && r.OrganizerEmail.Length == 0) { r.OrganizerEmail = r.AccountId; r.OrganizerName = main.DisplayName(r.AccountId); }
            r.Title = title.Text.Trim();
            r.Location = location.Text.Trim();
            r.Notes = notes.Text;
            r.AllDay = allDay.Checked;
            r.Start = s;
            r.End = e;
            r.Repeat = repeat.SelectedIndex > 0 ? (string)repeat.SelectedItem! : "";
            // A stop date is kept only when the appointment repeats and the Stops box is ticked.
            r.RepeatUntil = r.Repeat.Length > 0 && stops.Checked ? until.Value.Date : null;
            // Stored as -1 when unticked, which is what the check on ReminderMinutes >= 0 reads
            // when the form is opened again.
            r.ReminderMinutes = remind.Checked ? (int)minutes.Value : -1;
            // A new time reminds again.
            if (existing != null && existing.Start != s) r.Dismissed = null;
            // Each attendee keeps the status they had, matched by email without regard to case; a
            // newly invited person starts as NEEDS-ACTION.
            if (invite != null)
                r.Attendees = people.Select(p => new Attendee
                {
                    Email = p.Address,
                    Name = p.Name ?? "",
                    Status = existing?.Attendees.FirstOrDefault(x => x.Email.Equals(p.Address, StringComparison.OrdinalIgnoreCase))?.Status ?? "NEEDS-ACTION",
                }).ToList();
            // Result is set only after every check has passed, so a failed check leaves it null
            // and the calendar ignores that OK.
            Result = r;
        };
        Shown += (_, _) => title.Focus();
    }
}
