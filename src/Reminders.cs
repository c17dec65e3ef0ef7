using System.Text.RegularExpressions;

namespace EmailDesk;

/// <summary>One pending reminder.</summary>
public class Reminder
{
    public DateTime When { get; set; }
    public string Address { get; set; } = "";
    public string Folder { get; set; } = "";
    public string MessageId { get; set; } = "";
    public string From { get; set; } = "";
    public string Subject { get; set; } = "";
}

/// <summary>Asks for a time. Offers choices a person can read out, and a box for typing one.</summary>
public class WhenDialog : FieldDialog
{
    public DateTime? When { get; private set; }
    private readonly ComboBox _pick = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _typed = new();

    public WhenDialog(string title, string what) : base(title)
    {
        AddText("What", what, 50);
        var now = DateTime.Now;
        List<(string Label, DateTime? When)> options =
        [
            ("In 1 hour", now.AddHours(1)),
            ("In 3 hours", now.AddHours(3)),
            ("This evening at 6 PM", now.Hour < 18 ? now.Date.AddHours(18) : null),
            ("Tomorrow morning at 8 AM", now.Date.AddDays(1).AddHours(8)),
            ("Tomorrow afternoon at 1 PM", now.Date.AddDays(1).AddHours(13)),
            ("Monday morning at 8 AM", NextMonday(now).AddHours(8)),
            ("In a week", now.AddDays(7)),
            ("The time I type below", null)
        ];
        // Keeps every choice with a time, plus the typed-time choice, which therefore stays last.
        var usable = options.Where(o => o.When != null || o.Label.StartsWith("The time")).ToList();
        foreach (var o in usable) _pick.Items.Add(o.Label);
        AddField("&When:", _pick, 300).SelectedIndex = 0;
        AddField("Or &type a time (8:30 pm, tomorrow 9am, 12/24 6pm):", _typed, 300);
        // Typing selects the last entry, so the typed text is what OK uses.
        _typed.TextChanged += (_, _) => { if (_typed.Text.Length > 0) _pick.SelectedIndex = usable.Count - 1; };
        var ok = AddButtons("OK", center: true);
        ok.Click += (_, _) =>
        {
            var choice = usable[Math.Max(0, _pick.SelectedIndex)];
            When = choice.When ?? Parse(_typed.Text);
            if (When == null)
            {
                // Setting None keeps the dialog open so the time can be corrected.
                DialogResult = DialogResult.None;
                Fail(_typed, "Type a time Email Desk understands, like 8:30 pm, tomorrow 9am, or 12/24 6pm.");
            }
            else if (When <= DateTime.Now)
            {
                DialogResult = DialogResult.None;
                Fail(_typed, "That time has already passed.");
                // Cleared so a closed dialog never reports a past time.
                When = null;
            }
        };
        Shown += (_, _) => _pick.Focus();
    }

    /// <summary>
    /// Starts from the next day, so on a Monday this gives the Monday a week later.
    /// </summary>
    private static DateTime NextMonday(DateTime d)
    {
        var x = d.Date.AddDays(1);
        while (x.DayOfWeek != DayOfWeek.Monday) x = x.AddDays(1);
        return x;
    }

    /// <summary>
    /// Returns null when the text isn't understood.
    /// </summary>
    public static DateTime? Parse(string text)
    {
        var s = text.Trim().ToLowerInvariant();
        if (s.Length == 0) return null;
        var d = DateTime.Today;
        var dayGiven = false;
        if (s.StartsWith("tomorrow"))
        {
            d = d.AddDays(1);
            s = s[8..].Trim();
            dayGiven = true;
        }
        else if (s.StartsWith("today"))
        {
            s = s[5..].Trim();
            dayGiven = true;
        }
        else
        {
            foreach (var wd in Enum.GetValues<DayOfWeek>())
            {
                var name = wd.ToString().ToLowerInvariant();
                if (s.StartsWith(name))
                {
                    // Starts from tomorrow, so naming today's weekday means a week from today.
                    d = DateTime.Today.AddDays(1);
                    while (d.DayOfWeek != wd) d = d.AddDays(1);
                    s = s[name.Length..].Trim();
                    dayGiven = true;
                    break;
                }
            }
        }
        // "8:30pm" reads badly to the parser, so put the space back.
        s = Regex.Replace(s, @"(\d)(am|pm)\b", "$1 $2");
        // A space in front, so the "at" left at the start once a day word is gone goes too.
        s = (" " + s).Replace(" at ", " ").Trim();
        // A day with no time means 8 AM. For example, "tomorrow" gives tomorrow at 8:00.
        if (s.Length == 0) return dayGiven ? d.AddHours(8) : null;
        // Read as a full date only with a '/', a '-', or a month-like word before digits.
        // Otherwise "8:30 pm" would parse as today and skip the roll-over below. A date with no
        // time still gets 8 AM; midnight written as "12 am" is a time given.
        if (DateTime.TryParse(s, out var exact) && Regex.IsMatch(s, @"[/\-]|[a-z]{3}\s+\d"))
            return exact.TimeOfDay == TimeSpan.Zero && !Regex.IsMatch(s, @":|\b[ap]m\b") ? exact.AddHours(8) : exact;
        // The fixed date lets the text parse as a time alone; only its time of day is used.
        if (DateTime.TryParse("1/1/2000 " + s, out var time))
        {
            var when = d.Add(time.TimeOfDay);
            // A bare time that has passed means tomorrow. At 9 PM, "8 pm" gives 8 PM the next day.
            if (!dayGiven && when <= DateTime.Now) when = when.AddDays(1);
            return when;
        }
        return null;
    }

    public static string Describe(DateTime when)
    {
        string day = when.Date == DateTime.Today ? "today" : when.Date == DateTime.Today.AddDays(1) ? "tomorrow" : when.ToString("dddd, MMMM d");
        return $"{day} at {when:h:mm tt}";
    }
}
