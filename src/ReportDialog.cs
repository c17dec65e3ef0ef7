namespace EmailDesk;

// Placeholder until the issue 'Reports and updates: Report a Problem, Suggest a Feature, automatic error reports, Check for Updates' is done
public class ReportDialog : Form
{
    public ReportDialog(bool suggestion) => throw new NotImplementedException();
}
