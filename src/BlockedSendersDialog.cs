namespace EmailDesk;

// Placeholder until the issue 'Message rules and blocked senders: the dialogs, making rules from a message, applying them' is done
public class BlockedSendersDialog : Form
{
    public BlockedSendersDialog(List<string> blocked) => throw new NotImplementedException();
    public List<string> Blocked => throw new NotImplementedException();
}
