using MimeKit;

namespace EmailDesk;

// Placeholder until the issue 'The calendar: appointments, meeting requests and answers, reminders' is done
public class Appointment
{
    public string Uid { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Location { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool AllDay { get; set; }
    public string Repeat { get; set; } = "";
    public DateTime? RepeatUntil { get; set; }
    public int ReminderMinutes { get; set; }
    public bool Dismissed { get; set; }
    public bool IAmOrganizer { get; set; }
    public string OrganizerName { get; set; } = "";
    public string OrganizerEmail { get; set; } = "";
    public string MyResponse { get; set; } = "";
    public int Sequence { get; set; }
    public List<Attendee> Attendees { get; set; } = new();
}

// Placeholder until the issue 'The calendar: appointments, meeting requests and answers, reminders' is done
public class Attendee
{
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
}

// Placeholder until the issue 'The calendar: appointments, meeting requests and answers, reminders' is done
public class Occurrence { }

// Placeholder until the issue 'The calendar: appointments, meeting requests and answers, reminders' is done
public class Invite
{
    public string Method { get; set; } = "";
    public Appointment Item { get; set; } = new();
}

// Placeholder until the issue 'The calendar: appointments, meeting requests and answers, reminders' is done
public static class Calendar
{
    public static List<Occurrence> DueReminders(DateTime now) => throw new NotImplementedException();
    public static void Save(Appointment a) => throw new NotImplementedException();
    public static void Remove(string uid) => throw new NotImplementedException();
    public static Appointment? Find(string uid) => throw new NotImplementedException();
    public static Invite? ReadInvite(MimeMessage m) => throw new NotImplementedException();
    public static Invite InviteFor(Appointment a) => throw new NotImplementedException();
    public static MimeMessage BuildRequest(Appointment a, MailAccount from, string method, List<Attendee>? only = null) => throw new NotImplementedException();
    public static MimeMessage BuildReply(Invite invite, MailAccount from, string myEmail, string partstat, string comment) => throw new NotImplementedException();
}
