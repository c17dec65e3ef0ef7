using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MimeKit;

namespace EmailDesk;

/// <summary>
/// One appointment or meeting, as kept in calendar.json. Times are local. The file is this class's
/// plain JSON, the same shape the older program's import copies in.
/// </summary>
public class Appointment
{
    public string Uid { get; set; } = "";
    /// <summary>The address it belongs to: meeting mail about it goes from that account.</summary>
    public string AccountId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Location { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime Start { get; set; }
    /// <summary>For an all-day appointment, midnight after its last day (as iCalendar's DTEND).</summary>
    public DateTime End { get; set; }
    public bool AllDay { get; set; }
    /// <summary>"" (never), "Daily", "Weekly", "Monthly" or "Yearly": iCalendar's FREQ.</summary>
    public string Repeat { get; set; } = "";
    /// <summary>The last day it repeats on; none repeats for ever.</summary>
    public DateTime? RepeatUntil { get; set; }
    /// <summary>Minutes before the start to remind; below 0, no reminder.</summary>
    public int ReminderMinutes { get; set; }
    /// <summary>The start of the last time whose reminder was dismissed, so a repeating one reminds again next time.</summary>
    public DateTime? Dismissed { get; set; }
    public bool IAmOrganizer { get; set; }
    public string OrganizerName { get; set; } = "";
    public string OrganizerEmail { get; set; } = "";
    /// <summary>Your answer as iCalendar's PARTSTAT: ACCEPTED, TENTATIVE or DECLINED.</summary>
    public string MyResponse { get; set; } = "";
    public int Sequence { get; set; }
    public List<Attendee> Attendees { get; set; } = new();
}

/// <summary>Someone invited to a meeting.</summary>
public class Attendee
{
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>iCalendar's PARTSTAT: NEEDS-ACTION, ACCEPTED, TENTATIVE or DECLINED.</summary>
    public string Status { get; set; } = "";
}

/// <summary>One time an appointment happens (a repeating one has many).</summary>
public class Occurrence
{
    public Appointment Item { get; set; } = new();
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    /// <summary>Tells apart the times of one repeating appointment.</summary>
    public string Key => Item.Uid + "|" + Start.Ticks;
}

/// <summary>The meeting in a message: what it asks (iCalendar's METHOD) and the meeting itself.</summary>
public class Invite
{
    public string Method { get; set; } = "";
    public Appointment Item { get; set; } = new();
}

/// <summary>
/// Email Desk's calendar, kept in calendar.json in the data folder, and the iCalendar (RFC 5545 and
/// 5546) mail that arranges meetings.
/// </summary>
public static class Calendar
{
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    static string FilePath => Path.Combine(Settings.Dir, "calendar.json");

    /// <summary>Every appointment; read afresh each time, the file is small.</summary>
    public static List<Appointment> All()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<Appointment>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception e) { Log.Error(e, "Calendar.All"); }
        return new();
    }

    static void Write(List<Appointment> all)
    {
        Directory.CreateDirectory(Settings.Dir);
        // Through .tmp, so a failure mid-write leaves the calendar whole.
        File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(all, Json));
        File.Move(FilePath + ".tmp", FilePath, true);
    }

    /// <summary>Adds the appointment, or replaces the one with its Uid.</summary>
    public static void Save(Appointment a)
    {
        var all = All();
        int i = all.FindIndex(x => x.Uid == a.Uid);
        if (i >= 0) all[i] = a; else all.Add(a);
        Write(all);
    }

    public static void Remove(string uid)
    {
        var all = All();
        if (all.RemoveAll(x => x.Uid == uid) > 0) Write(all);
    }

    public static Appointment? Find(string uid) => All().FirstOrDefault(x => x.Uid == uid);

    /// <summary>The start of the appointment's time number <paramref name="n"/> (0 is the first).</summary>
    static DateTime Nth(Appointment a, int n) => a.Repeat switch
    {
        "Daily" => a.Start.AddDays(n),
        "Weekly" => a.Start.AddDays(7 * n),
        // From the first start each time, so the 31st stays the 31st after a short month.
        "Monthly" => a.Start.AddMonths(n),
        "Yearly" => a.Start.AddYears(n),
        _ => a.Start,
    };

    /// <summary>The times of one appointment that start before <paramref name="to"/> and end after <paramref name="from"/>.</summary>
    static IEnumerable<Occurrence> Times(Appointment a, DateTime from, DateTime to)
    {
        var length = a.End > a.Start ? a.End - a.Start : TimeSpan.Zero;
        for (int n = 0; ; n++)
        {
            var start = Nth(a, n);
            if (start >= to || (n > 0 && (a.Repeat.Length == 0 || start.Date > a.RepeatUntil?.Date))) yield break;
            // A moment with no length still shows on its own day.
            if (start + length > from || (length == TimeSpan.Zero && start >= from))
                yield return new Occurrence { Item = a, Start = start, End = start + length };
        }
    }

    /// <summary>Everything on the calendar between two times, earliest first.</summary>
    public static List<Occurrence> Between(DateTime from, DateTime to)
        => All().SelectMany(a => Times(a, from, to)).OrderBy(o => o.Start).ThenBy(o => o.Item.Title).ToList();

    /// <summary>Times whose reminder has come and that have neither ended nor been dismissed.</summary>
    public static List<Occurrence> DueReminders(DateTime now)
        => All().Where(a => a.ReminderMinutes >= 0)
            .SelectMany(a => Times(a, now, now.AddMinutes(a.ReminderMinutes).AddTicks(1)))
            .Where(o => o.Item.Dismissed == null || o.Start > o.Item.Dismissed)
            .OrderBy(o => o.Start).ToList();

    /// <summary>
    /// The meeting in a message's text/calendar part or .ics attachment; null when it has none.
    /// </summary>
    public static Invite? ReadInvite(MimeMessage m)
    {
        var part = m.BodyParts.OfType<MimePart>()
            .Where(p => p.ContentType.IsMimeType("text", "calendar") || p.ContentType.IsMimeType("application", "ics") ||
                        (p.FileName ?? "").EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.ContentType.IsMimeType("text", "calendar") ? 0 : 1).FirstOrDefault();
        if (part == null) return null;
        string text;
        if (part is TextPart t) text = t.Text;
        else
        {
            using var s = new MemoryStream();
            part.Content?.DecodeTo(s);
            text = Encoding.UTF8.GetString(s.ToArray());
        }
        part.ContentType.Parameters.TryGetValue("method", out string? method);
        return Parse(text, method);
    }

    /// <summary>One content line: its name, parameters and value.</summary>
    record Line(string Name, Dictionary<string, string> Params, string Value)
    {
        public string Param(string name) => Params.TryGetValue(name, out var v) ? v : "";
    }

    static Line? Split(string line)
    {
        // The value starts at the first colon outside quotes; parameters are separated by semicolons.
        bool quoted = false;
        int colon = -1;
        var pieces = new List<string>();
        int from = 0;
        for (int i = 0; i < line.Length && colon < 0; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            else if (!quoted && (line[i] == ';' || line[i] == ':'))
            {
                pieces.Add(line[from..i]);
                from = i + 1;
                if (line[i] == ':') colon = i;
            }
        }
        if (colon < 0) return null;
        var ps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in pieces.Skip(1))
        {
            int eq = p.IndexOf('=');
            if (eq > 0) ps[p[..eq]] = p[(eq + 1)..].Trim('"');
        }
        return new Line(pieces[0].ToUpperInvariant(), ps, line[(colon + 1)..]);
    }

    /// <summary>Reads an iCalendar text: its METHOD and its first event.</summary>
    static Invite? Parse(string text, string? method)
    {
        var a = new Appointment();
        var lines = Regex.Replace(text, @"\r?\n[ \t]", "").Split('\n').Select(l => l.TrimEnd('\r'));
        int depth = 0;
        bool inEvent = false, seen = false, endSeen = false;
        TimeSpan? duration = null;
        foreach (var raw in lines)
        {
            if (Split(raw) is not { } l) continue;
            if (l.Name == "METHOD" && depth == 1) method = l.Value.Trim();
            else if (l.Name == "BEGIN")
            {
                depth++;
                if (l.Value.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase) && !seen) inEvent = seen = true;
            }
            else if (l.Name == "END")
            {
                if (l.Value.Trim().Equals("VEVENT", StringComparison.OrdinalIgnoreCase)) inEvent = false;
                depth--;
            }
            // Only the event's own lines, not an alarm's inside it.
            else if (inEvent && depth == 2)
                switch (l.Name)
                {
                    case "UID": a.Uid = l.Value.Trim(); break;
                    case "SUMMARY": a.Title = Unescape(l.Value); break;
                    case "LOCATION": a.Location = Unescape(l.Value); break;
                    case "DESCRIPTION": a.Notes = Unescape(l.Value); break;
                    case "SEQUENCE": a.Sequence = int.TryParse(l.Value.Trim(), out var n) ? n : 0; break;
                    case "DTSTART": a.Start = When(l, out var allDay); a.AllDay = allDay; break;
                    case "DTEND": a.End = When(l, out _); endSeen = true; break;
                    case "DURATION": duration = Duration(l.Value.Trim()); break;
                    case "RRULE": Rule(a, l.Value); break;
                    case "ORGANIZER":
                        a.OrganizerEmail = Address(l.Value);
                        a.OrganizerName = l.Param("CN");
                        break;
                    case "ATTENDEE":
                        a.Attendees.Add(new Attendee { Email = Address(l.Value), Name = l.Param("CN"), Status = l.Param("PARTSTAT") is { Length: > 0 } s ? s.ToUpperInvariant() : "NEEDS-ACTION" });
                        break;
                }
        }
        if (!seen || a.Uid.Length == 0) return null;
        // RFC 5545: with no end, a duration, or else one day for a date and no length for a time.
        if (!endSeen) a.End = duration is { } d ? a.Start + d : a.AllDay ? a.Start.AddDays(1) : a.Start;
        // A calendar file without a METHOD only tells of the meeting.
        return new Invite { Method = string.IsNullOrWhiteSpace(method) ? "PUBLISH" : method!.Trim().ToUpperInvariant(), Item = a };
    }

    static string Address(string value) => Regex.Replace(value.Trim(), "^mailto:", "", RegexOptions.IgnoreCase);

    static string Unescape(string v) => Regex.Replace(v, @"\\([\\;,nN])", m => m.Groups[1].Value is "n" or "N" ? "\r\n" : m.Groups[1].Value);

    static string Escape(string v) => v.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    /// <summary>A DATE or DATE-TIME as local time: UTC and TZID times are converted, floating ones kept.</summary>
    static DateTime When(Line l, out bool date)
    {
        var v = l.Value.Trim();
        date = v.Length == 8 || l.Param("VALUE").Equals("DATE", StringComparison.OrdinalIgnoreCase);
        if (date) return DateTime.ParseExact(v[..8], "yyyyMMdd", CultureInfo.InvariantCulture);
        var t = DateTime.ParseExact(v.TrimEnd('Z', 'z'), "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
        if (v.EndsWith("Z", StringComparison.OrdinalIgnoreCase))
            return DateTime.SpecifyKind(DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime(), DateTimeKind.Unspecified);
        if (l.Param("TZID").Length > 0)
            try { return TimeZoneInfo.ConvertTime(t, TimeZoneInfo.FindSystemTimeZoneById(l.Param("TZID")), TimeZoneInfo.Local); }
            catch (Exception) { }
        return t;
    }

    /// <summary>An RFC 5545 duration such as PT1H30M or P1D.</summary>
    static TimeSpan Duration(string v)
    {
        var m = Regex.Match(v, @"^([-+])?P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?$");
        if (!m.Success) return TimeSpan.Zero;
        int N(int g) => m.Groups[g].Success ? int.Parse(m.Groups[g].Value) : 0;
        var d = new TimeSpan(N(2) * 7 + N(3), N(4), N(5), N(6));
        return m.Groups[1].Value == "-" ? -d : d;
    }

    /// <summary>The repeating rule's FREQ and UNTIL, the parts an appointment keeps.</summary>
    static void Rule(Appointment a, string rule)
    {
        foreach (var part in rule.Split(';'))
        {
            var kv = part.Split('=');
            if (kv.Length != 2) continue;
            if (kv[0].Trim().ToUpperInvariant() == "FREQ" && kv[1].Trim().ToUpperInvariant() is "DAILY" or "WEEKLY" or "MONTHLY" or "YEARLY")
                a.Repeat = kv[1].Trim().Substring(0, 1).ToUpperInvariant() + kv[1].Trim().Substring(1).ToLowerInvariant();
            else if (kv[0].Trim().ToUpperInvariant() == "UNTIL")
                a.RepeatUntil = When(new Line("UNTIL", new(), kv[1]), out _).Date;
        }
    }

    static string Utc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    static string Day(DateTime d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>Adds one content line, folded at 75 octets as RFC 5545 asks (never inside a character).</summary>
    static void Add(StringBuilder sb, string line)
    {
        int octets = 0;
        foreach (char c in line)
        {
            int n = char.IsHighSurrogate(c) ? 4 : char.IsLowSurrogate(c) ? 0 : c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
            if (octets + n > 75) { sb.Append("\r\n "); octets = 1; }
            sb.Append(c);
            octets += n;
        }
        sb.Append("\r\n");
    }

    static string Person(string name, string email)
        => (name.Length > 0 ? ";CN=\"" + name.Replace("\"", "") + "\"" : "") + ":mailto:" + email;

    static string Ics(Appointment a, string method, (string Name, string Email) organiser, IEnumerable<Attendee> attendees, string comment)
    {
        var sb = new StringBuilder();
        foreach (var line in new[] { "BEGIN:VCALENDAR", "PRODID:-//Email Desk//EN", "VERSION:2.0", "CALSCALE:GREGORIAN", "METHOD:" + method, "BEGIN:VEVENT",
                     "UID:" + a.Uid, "SEQUENCE:" + a.Sequence, "DTSTAMP:" + Utc(DateTime.Now) })
            Add(sb, line);
        if (a.AllDay)
        {
            Add(sb, "DTSTART;VALUE=DATE:" + Day(a.Start));
            Add(sb, "DTEND;VALUE=DATE:" + Day(a.End > a.Start ? a.End : a.Start.AddDays(1)));
        }
        else
        {
            Add(sb, "DTSTART:" + Utc(a.Start));
            Add(sb, "DTEND:" + Utc(a.End));
        }
        if (a.Repeat.Length > 0)
            Add(sb, "RRULE:FREQ=" + a.Repeat.ToUpperInvariant() + (a.RepeatUntil is { } u
                ? ";UNTIL=" + (a.AllDay ? Day(u) : Utc(u.Date + a.Start.TimeOfDay)) : ""));
        Add(sb, "SUMMARY:" + Escape(a.Title));
        if (a.Location.Length > 0) Add(sb, "LOCATION:" + Escape(a.Location));
        if (a.Notes.Length > 0) Add(sb, "DESCRIPTION:" + Escape(a.Notes));
        if (method == "CANCEL") Add(sb, "STATUS:CANCELLED");
        Add(sb, "ORGANIZER" + Person(organiser.Name, organiser.Email));
        foreach (var p in attendees)
            Add(sb, "ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=" + (p.Status.Length > 0 ? p.Status : "NEEDS-ACTION") +
                    (method == "REQUEST" ? ";RSVP=TRUE" : "") + Person(p.Name, p.Email));
        if (comment.Length > 0) Add(sb, "COMMENT:" + Escape(comment));
        Add(sb, "END:VEVENT");
        Add(sb, "END:VCALENDAR");
        return sb.ToString();
    }

    /// <summary>The meeting's time in words, for the plain text part and the screen reader.</summary>
    public static string Describe(DateTime start, DateTime end, bool allDay)
    {
        if (allDay)
            return start.ToString("dddd, MMMM d, yyyy") + (end.Date.AddDays(-1) > start.Date ? " to " + end.AddDays(-1).ToString("dddd, MMMM d, yyyy") : "") + ", all day";
        return start.ToString("dddd, MMMM d, yyyy, h:mm tt") + " to " + (end.Date == start.Date ? end.ToString("h:mm tt") : end.ToString("dddd, MMMM d, h:mm tt"));
    }

    /// <summary>
    /// A message with a plain text part for people, the iCalendar part for their mail program, and the
    /// same as an .ics attachment for programs that only look there.
    /// </summary>
    static MimeMessage Mail(MailAccount from, IEnumerable<MailboxAddress> to, string subject, string text, Appointment a, string method, string ics)
    {
        var m = new MimeMessage();
        m.From.Add(new MailboxAddress(from.DisplayName, from.Email));
        m.To.AddRange(to);
        m.Subject = subject;
        var when = Describe(a.Start, a.End, a.AllDay) + (a.Repeat.Length > 0 ? ", repeating " + a.Repeat.ToLowerInvariant() + (a.RepeatUntil is { } u ? " until " + u.ToString("MMMM d, yyyy") : "") : "");
        var cal = new TextPart("calendar");
        cal.SetText("utf-8", ics);
        cal.ContentType.Parameters.Add("method", method);
        var file = new MimePart("application", "ics")
        {
            FileName = "invite.ics",
            Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(ics))),
            ContentTransferEncoding = ContentEncoding.Base64,
        };
        m.Body = new Multipart("mixed")
        {
            new MultipartAlternative
            {
                new TextPart("plain") { Text = text + "\r\n\r\nWhen: " + when + (a.Location.Length > 0 ? "\r\nWhere: " + a.Location : "") + (a.Notes.Length > 0 ? "\r\n\r\n" + a.Notes : "") + "\r\n" },
                cal,
            },
            file,
        };
        return m;
    }

    /// <summary>
    /// An invitation (or its update) to everyone on the meeting, or a cancellation: to everyone, or
    /// only to <paramref name="only"/>, the people taken off it.
    /// </summary>
    public static MimeMessage BuildRequest(Appointment a, MailAccount from, string method, List<Attendee>? only = null)
    {
        // A meeting you made is organised from the account it goes out from.
        var org = a.OrganizerEmail.Length > 0 ? (a.OrganizerName, a.OrganizerEmail) : (from.DisplayName, from.Email);
        var people = only ?? a.Attendees;
        string organiser = org.Item1.Length > 0 ? org.Item1 : org.Item2;
        var (subject, text) = method == "CANCEL"
            ? ("Cancelled: " + a.Title, only != null ? "You are no longer invited to " + a.Title + "." : organiser + " has cancelled " + a.Title + ".")
            : ((a.Sequence > 0 ? "Updated invitation: " : "Invitation: ") + a.Title, organiser + (a.Sequence > 0 ? " has changed " : " invites you to ") + a.Title + ".");
        return Mail(from, people.Select(p => new MailboxAddress(p.Name, p.Email)), subject, text, a, method, Ics(a, method, org, people, ""));
    }

    /// <summary>Your answer to an invitation, to its organiser.</summary>
    public static MimeMessage BuildReply(Invite invite, MailAccount from, string myEmail, string partstat, string comment)
    {
        var a = invite.Item;
        var mine = a.Attendees.FirstOrDefault(p => p.Email.Equals(myEmail, StringComparison.OrdinalIgnoreCase));
        var me = new Attendee { Email = myEmail, Name = mine?.Name is { Length: > 0 } n ? n : from.DisplayName, Status = partstat };
        var (word, verb) = partstat switch
        {
            "ACCEPTED" => ("Accepted", "accepted"),
            "TENTATIVE" => ("Tentative", "tentatively accepted"),
            _ => ("Declined", "declined"),
        };
        return Mail(from, new[] { new MailboxAddress(a.OrganizerName, a.OrganizerEmail) }, word + ": " + a.Title,
            me.Name + " has " + verb + " " + a.Title + "." + (comment.Length > 0 ? "\r\n\r\n" + comment : ""), a, "REPLY", Ics(a, "REPLY", (a.OrganizerName, a.OrganizerEmail), new[] { me }, comment));
    }

    /// <summary>A calendar appointment as the invitation it came from, to answer it again.</summary>
    public static Invite InviteFor(Appointment a) => new() { Method = "REQUEST", Item = a };
}
