namespace EmailDesk;

// Placeholder until the issue 'New mail arriving: the check, POP3, push, rules on new mail, blocked senders, the tray and the hide key' is done
public sealed class InboxWatcher : IDisposable
{
    public InboxWatcher(MailAccount account, Action arrived) => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
