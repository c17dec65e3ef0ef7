namespace EmailDesk;

// Placeholder until the issue 'Message rules and blocked senders: the dialogs, making rules from a message, applying them' is done
public class RulesDialog : Form
{
    public RulesDialog(List<MailRule> rules, List<(string Code, string Shown)> folders, List<string> addresses, MailRule? select) => throw new NotImplementedException();
    public List<MailRule> Rules => throw new NotImplementedException();
    public List<MailRule>? ApplyNow => throw new NotImplementedException();
}
