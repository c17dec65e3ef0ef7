namespace EmailDesk;

// Placeholder until the issue 'The calendar: appointments, meeting requests and answers, reminders' is done
public class CalendarForm : Form
{
    public CalendarForm(MainForm main, Settings settings) => throw new NotImplementedException();
    public void GoToDay(DateTime day) => throw new NotImplementedException();
    public void FocusList() => throw new NotImplementedException();
}

// Placeholder until the issue 'The calendar: appointments, meeting requests and answers, reminders' is done
public class ReminderForm : Form
{
    public ReminderForm(MainForm main) => throw new NotImplementedException();
    public List<Occurrence> Add(List<Occurrence> due) => throw new NotImplementedException();
    public static string Line(Occurrence o) => throw new NotImplementedException();
}

// Placeholder until the issue 'The calendar: appointments, meeting requests and answers, reminders' is done
public class AppointmentForm : Form
{
    public AppointmentForm(MainForm main, Settings settings, Appointment? existing, bool meeting, DateTime day) => throw new NotImplementedException();
    public Appointment? Result => throw new NotImplementedException();
}
