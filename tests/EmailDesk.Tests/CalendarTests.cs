/*
 * Checks that meetings survive the trip through mail and that the calendar store keeps them. An
 * Appointment is turned into a message by Calendar.BuildRequest or BuildReply, passed through Sent
 * so it is parsed as received mail, then read back with Calendar.ReadInvite and compared field by
 * field. Other tests drive the main window to answer or cancel a meeting, and use the shared
 * Calendar store (Save, Find, All, Between, Remove, DueReminders) directly. The store outlives
 * each test, so every appointment gets a fresh Guid Uid and assertions look only at those Uids.
 */
using MimeKit;

namespace EmailDesk.Tests;

public class CalendarTests
{
    /// <summary>
    /// Me is both the sending account and the meeting's organizer, so the reply test expects its
    /// address as the reply's only recipient.
    /// </summary>
    static readonly MailAccount Me = new() { Email = "me@example.test", DisplayName = "Me Myself" };

    /// <summary>
    /// Each call gives a new Uid, so tests that save a meeting never overwrite one another's;
    /// Sequence starts at 2 so the store test can see it become 3.
    /// </summary>
    static Appointment Meeting() => new()
    {
        Uid = Guid.NewGuid().ToString("N"),
        AccountId = Me.Email,
        // Commas, semicolons, a line break and a long line all have to survive iCalendar's escaping and folding.
        Title = "Plans; budget, and café",
        Location = "Room 4",
        Notes = "First line\r\n" + new string('x', 200),
        Start = new DateTime(2031, 3, 4, 9, 30, 0),
        End = new DateTime(2031, 3, 4, 10, 45, 0),
        Repeat = "Weekly",
        RepeatUntil = new DateTime(2031, 4, 29),
        IAmOrganizer = true,
        OrganizerName = "Me Myself",
        OrganizerEmail = Me.Email,
        Sequence = 2,
        Attendees = [new() { Email = "friend@example.test", Name = "Friend, Best" }, new() { Email = "outside@example.test" }],
    };

    /// <summary>As it would arrive: written out and read back.</summary>
    static MimeMessage Sent(MimeMessage m)
    {
        // Writing the message out and loading it again means assertions see what a receiver would
        // parse, not the objects built in memory.
        var s = new MemoryStream();
        m.WriteTo(s);
        // Rewinding is needed because Load reads from the current position, which after WriteTo is
        // the end of the stream.
        s.Position = 0;
        return MimeMessage.Load(s);
    }

    [Fact]
    public void RequestReadsBackAsTheSameMeetingFromTheCalendarPartOrTheAttachment()
    {
        var a = Meeting();
        // The attendees become the To recipients in their given order, and the account becomes
        // From.
        var m = Sent(Calendar.BuildRequest(a, Me, "REQUEST"));
        Assert.Equal(new[] { "friend@example.test", "outside@example.test" }, m.To.Mailboxes.Select(x => x.Address));
        Assert.Equal(Me.Email, m.From.Mailboxes.Single().Address);
        // The location must also show in the readable text part, not only in the calendar data.
        Assert.Contains("Room 4", m.TextBody);

        var invite = Calendar.ReadInvite(m)!;
        Assert.Equal("REQUEST", invite.Method);
        var b = invite.Item;
        // Comparing tuples checks every field in one assertion and reports all of them when one
        // differs.
        Assert.Equal((a.Uid, a.Title, a.Location, a.Notes, a.Start, a.End, a.Sequence), (b.Uid, b.Title, b.Location, b.Notes, b.Start, b.End, b.Sequence));
        Assert.Equal((a.Repeat, a.RepeatUntil, a.OrganizerName, a.OrganizerEmail), (b.Repeat, b.RepeatUntil, b.OrganizerName, b.OrganizerEmail));
        // An attendee with no name reads back as an empty string, and both start as NEEDS-ACTION
        // in a request.
        Assert.Equal(new[] { ("friend@example.test", "Friend, Best", "NEEDS-ACTION"), ("outside@example.test", "", "NEEDS-ACTION") },
            b.Attendees.Select(p => (p.Email, p.Name, p.Status)));

        // A program that only attaches the .ics: the same meeting from the attachment alone.
        var only = new MimeMessage();
        // Part 1 of the built request is taken as its calendar part and put after a plain-text
        // part in a new mixed message.
        only.Body = new Multipart("mixed") { new TextPart("plain") { Text = "See attached" }, ((Multipart)m.Body!)[1] };
        var attached = Calendar.ReadInvite(Sent(only))!;
        Assert.Equal(("REQUEST", a.Uid, a.Start), (attached.Method, attached.Item.Uid, attached.Item.Start));
        // A message with no calendar content gives null rather than an invite.
        Assert.Null(Calendar.ReadInvite(TestData.Message("friend@example.test", "No meeting")));
    }

    [Fact]
    public void AllDayMeetingKeepsItsDays()
    {
        var a = Meeting();
        // All-day with End two days after Start; the read-back must keep both dates exactly, with
        // no day gained or lost.
        a.AllDay = true;
        a.Start = new DateTime(2031, 3, 4);
        a.End = new DateTime(2031, 3, 6);
        var b = Calendar.ReadInvite(Sent(Calendar.BuildRequest(a, Me, "REQUEST")))!.Item;
        // RepeatUntil is checked again because an all-day meeting is compared on dates alone.
        Assert.Equal((true, a.Start, a.End, a.RepeatUntil), (b.AllDay, b.Start, b.End, b.RepeatUntil));
    }

    [Fact]
    public void ReplyCarriesMyAnswerToTheOrganiser()
    {
        var invite = Calendar.ReadInvite(Sent(Calendar.BuildRequest(Meeting(), Me, "REQUEST")))!;
        var friend = new MailAccount { Email = "friend@example.test", DisplayName = "Friend" };
        // The friend answers with TENTATIVE and a comment; the reply is addressed to the organizer
        // only.
        var m = Sent(Calendar.BuildReply(invite, friend, "friend@example.test", "TENTATIVE", "Might be late"));
        Assert.Equal(Me.Email, m.To.Mailboxes.Single().Address);
        var reply = Calendar.ReadInvite(m)!;
        Assert.Equal("REPLY", reply.Method);
        // A reply carries just the answering attendee and that attendee's status, under the same
        // Uid as the request.
        Assert.Equal(("friend@example.test", "TENTATIVE"), (reply.Item.Attendees.Single().Email, reply.Item.Attendees.Single().Status));
        Assert.Equal(invite.Item.Uid, reply.Item.Uid);
    }

    [Fact]
    public async Task AnsweringPutsTheMeetingOnTheCalendarAndDecliningTakesItOff()
    {
        // The window is set up with the friend's address and a guessed account, so it answers as
        // the friend.
        using var main = new MainForm();
        main.Settings.Addresses.Add("friend@example.test");
        main.Settings.Accounts.Add(MailAccount.Guess("friend@example.test"));
        // A published meeting is answered without mail, so no server is needed.
        var a = Meeting();
        // PUBLISH rather than REQUEST, so answering sends no mail and no server is needed.
        var m = Sent(Calendar.BuildRequest(a, Me, "PUBLISH"));

        await main.AnswerMeetingAsync("friend@example.test", m, "TENTATIVE");
        var saved = Calendar.Find(a.Uid)!;
        // The answered meeting is stored under its Uid with the answer, as not organized by the
        // user, under the answering address, and with the default reminder.
        Assert.Equal(("TENTATIVE", false, "friend@example.test", main.Settings.DefaultReminderMinutes), (saved.MyResponse, saved.IAmOrganizer, saved.AccountId, saved.ReminderMinutes));
        Assert.Equal("TENTATIVE", saved.Attendees.Single(p => p.Email == "friend@example.test").Status);

        // Declining the same meeting removes it from the store.
        await main.AnswerMeetingAsync("friend@example.test", m, "DECLINED");
        Assert.Null(Calendar.Find(a.Uid));
    }

    [Fact]
    public void CancelGoesToEveryoneOrOnlyToThoseTakenOff()
    {
        var a = Meeting();
        var removed = new List<Attendee> { a.Attendees[1] };
        // With a list of removed attendees, the cancellation goes only to them and lists only
        // them.
        var m = Sent(Calendar.BuildRequest(a, Me, "CANCEL", removed));
        Assert.Equal("outside@example.test", m.To.Mailboxes.Single().Address);
        var cancel = Calendar.ReadInvite(m)!;
        Assert.Equal(("CANCEL", "outside@example.test"), (cancel.Method, cancel.Item.Attendees.Single().Email));

        // With no list it goes to every attendee, here two.
        var all = Sent(Calendar.BuildRequest(a, Me, "CANCEL"));
        Assert.Equal(2, all.To.Count);
        Assert.Equal("CANCEL", Calendar.ReadInvite(all)!.Method);
    }

    [Fact]
    public async Task TakingEveryoneOffAMeetingSendsThemTheCancellation()
    {
        // A main window signed in as Me, which sends the cancellation through the mail server.
        using var main = TestData.MainWindow(Me.Email, _ => { });
        var before = Meeting();
        // The random suffix makes the subject unique, so the friend's inbox search matches only
        // this run's mail.
        before.Title = "Taken off " + Guid.NewGuid().ToString("N")[..8];
        before.Attendees = [new() { Email = "friend@example.test" }];
        var after = Meeting();
        (after.Uid, after.Title, after.Attendees) = (before.Uid, before.Title, []);
        await main.SaveAppointmentAsync(after, before, main);
        using var friend = new MailService(TestData.Account("friend@example.test"));
        // Until retries the check, allowing the mail time to arrive with a subject beginning
        // "Cancelled: ".
        await TestData.Until(async () => (await friend.UnreadInboxAsync()).Any(l => l.Subject == "Cancelled: " + before.Title));
    }

    [Fact]
    public void RemindersComeDueByTheirMinutesOnEachRepeatUntilDismissed()
    {
        // now is read once so every time below is measured from the same moment.
        var now = DateTime.Now;
        // A daily appointment that began three days ago, ten minutes from now each day.
        var a = new Appointment { Uid = Guid.NewGuid().ToString("N"), Title = "Stand-up", Start = now.AddDays(-3).AddMinutes(10), End = now.AddDays(-3).AddMinutes(40), Repeat = "Daily", ReminderMinutes = 15 };
        // Starts in 10 minutes with a 5-minute reminder, so it comes due 5 minutes from now, not
        // yet.
        var later = new Appointment { Uid = Guid.NewGuid().ToString("N"), Title = "Later", Start = now.AddMinutes(10), End = now.AddMinutes(20), ReminderMinutes = 5 };
        // Same times, but the repeat stopped yesterday, so there is no occurrence today.
        var ended = new Appointment { Uid = Guid.NewGuid().ToString("N"), Title = "Stopped", Start = a.Start, End = a.End, Repeat = "Daily", RepeatUntil = now.AddDays(-1).Date, ReminderMinutes = 15 };
        // ReminderMinutes of -1 gives no reminder even though the start is one minute away.
        var none = new Appointment { Uid = Guid.NewGuid().ToString("N"), Title = "Quiet", Start = now.AddMinutes(1), End = now.AddMinutes(2), ReminderMinutes = -1 };
        foreach (var x in new[] { a, later, ended, none }) Calendar.Save(x);
        var mine = new[] { a.Uid, later.Uid, ended.Uid, none.Uid };

        // The store may hold other tests' appointments, so only this test's Uids count.
        var due = Calendar.DueReminders(now).Where(o => mine.Contains(o.Item.Uid)).ToList();
        Assert.Equal(a.Uid, due.Single().Item.Uid);
        // Start of the due entry is today's occurrence, three days after the series start.
        Assert.Equal(a.Start.AddDays(3), due[0].Start);
        Assert.Contains("Stand-up", ReminderForm.Line(due[0]));

        // Dismissing by the occurrence's start silences only that occurrence; tomorrow's, ten
        // minutes after now plus a day, is due again.
        a.Dismissed = due[0].Start;
        Calendar.Save(a);
        Assert.DoesNotContain(Calendar.DueReminders(now), o => mine.Contains(o.Item.Uid));
        // The next day's time reminds again.
        Assert.Contains(Calendar.DueReminders(now.AddDays(1)), o => o.Item.Uid == a.Uid);
    }

    [Fact]
    public void AppointmentsAreKeptFoundReplacedAndRemoved()
    {
        var a = Meeting();
        Calendar.Save(a);
        a.Title = "Moved";
        // Sequence goes from 2 to 3, and saving under the same Uid replaces the stored copy rather
        // than adding one.
        a.Sequence++;
        Calendar.Save(a);
        var found = Calendar.Find(a.Uid)!;
        // The replacement keeps both attendees.
        Assert.Equal(("Moved", 3, 2), (found.Title, found.Sequence, found.Attendees.Count));
        Assert.Single(Calendar.All(), x => x.Uid == a.Uid);
        // Two weeks after the first start is a weekly repeat before RepeatUntil, so Between that
        // day and the next must return it.
        Assert.Contains(Calendar.Between(a.Start.AddDays(14).Date, a.Start.AddDays(15).Date), o => o.Item.Uid == a.Uid);
        Calendar.Remove(a.Uid);
        Assert.Null(Calendar.Find(a.Uid));
    }
}
