namespace EmailDesk.Imap;

// Placeholder until the issue 'Message rules and blocked senders: the dialogs, making rules from a message, applying them' is done
public class RuleEditor : Form
{
    public RuleEditor(MailRule rule, List<(string Code, string Shown)> folders, List<string> addresses, bool filing) => throw new NotImplementedException();
    public MailRule Rule => throw new NotImplementedException();
}
